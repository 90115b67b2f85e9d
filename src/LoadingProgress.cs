using System.Drawing;
using System.Windows.Forms;

namespace CoursePlayer
{
    /// <summary>
    /// 无模式的“请稍候”提示框：界面线程忙时 Show() 后 Refresh() 即可画出文字。
    /// </summary>
    public class LoadingProgress : Form
    {
        private readonly Label lblMessage;

        public LoadingProgress() : this(GlobalResource.GetString("正在加载，请稍候..."))
        {
        }

        public LoadingProgress(string message)
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(260, 60);
            Text = GlobalResource.GetString("提示");

            lblMessage = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = message,
            };
            Controls.Add(lblMessage);
        }
    }
}
