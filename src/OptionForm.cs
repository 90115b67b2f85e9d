using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CoursePlayer
{
    /// <summary>
    /// 选项：PDF 打开方式（PdfOpenMethod："1" PDF 阅读器，"2" 转为图片）与网页打开方式
    /// （UrlOpenMethod："Courseware Player Window" 课件播放窗口，其它为系统默认浏览器），存于 HKCU。
    /// </summary>
    public class OptionForm : Form
    {
        /// <summary>
        /// These strings are the stored registry values. The player string is compared on read, so
        /// changing it makes saved choices read as browser.
        /// </summary>
        private const string UrlInPlayerWindow = "Courseware Player Window";
        private const string UrlInSystemBrowser = "System Default Browser";

        private readonly RadioButton rbPdfViewer;
        private readonly RadioButton rbPdfPictures;
        private readonly RadioButton rbUrlPlayer;
        private readonly RadioButton rbUrlBrowser;

        public OptionForm()
        {
            Text = GlobalResource.GetString("选项");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(340, 230);

            GroupBox gbPdf = new GroupBox { Text = GlobalResource.GetString("PDF打开方式"), Location = new Point(12, 10), Size = new Size(316, 80) };
            rbPdfViewer = new RadioButton { Name = "rbPdfViewer", Text = GlobalResource.GetString("在PDF阅读器中打开"), Location = new Point(12, 22), AutoSize = true };
            rbPdfPictures = new RadioButton { Name = "rbPdfPictures", Text = GlobalResource.GetString("转换为图片打开"), Location = new Point(12, 48), AutoSize = true };
            gbPdf.Controls.Add(rbPdfViewer);
            gbPdf.Controls.Add(rbPdfPictures);

            GroupBox gbUrl = new GroupBox { Text = GlobalResource.GetString("网页打开方式"), Location = new Point(12, 100), Size = new Size(316, 80) };
            rbUrlPlayer = new RadioButton { Name = "rbUrlPlayer", Text = GlobalResource.GetString("在课件播放窗口打开"), Location = new Point(12, 22), AutoSize = true };
            rbUrlBrowser = new RadioButton { Name = "rbUrlBrowser", Text = GlobalResource.GetString("在系统默认浏览器打开"), Location = new Point(12, 48), AutoSize = true };
            gbUrl.Controls.Add(rbUrlPlayer);
            gbUrl.Controls.Add(rbUrlBrowser);

            Button btnOK = new Button { Name = "btnOK", Text = GlobalResource.GetString("确定"), Location = new Point(172, 192) };
            btnOK.Click += btnOK_Click;
            Button btnCancel = new Button { Text = GlobalResource.GetString("取消"), Location = new Point(253, 192), DialogResult = DialogResult.Cancel };

            Controls.Add(gbPdf);
            Controls.Add(gbUrl);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;

            // If the key is absent, both values are null. The defaults are then pictures for PDF
            // and the player window for web pages.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SubKey))
            {
                string pdf = key?.GetValue("PdfOpenMethod") as string;
                string url = key?.GetValue("UrlOpenMethod") as string;
                // Only "1" selects the PDF viewer. A missing value, "2" or anything else selects
                // pictures.
                rbPdfViewer.Checked = pdf == "1";
                rbPdfPictures.Checked = !rbPdfViewer.Checked;
                // An empty or missing value counts as the player window. Any other non-empty value
                // selects the browser.
                rbUrlBrowser.Checked = !string.IsNullOrEmpty(url) && url != UrlInPlayerWindow;
                rbUrlPlayer.Checked = !rbUrlBrowser.Checked;
            }
        }

        /// <summary>
        /// Global and China builds use separate keys, so settings do not carry across. Reading and
        /// writing share this property.
        /// </summary>
        private static string SubKey => GlobalResource.IsGlobalVersion() ? CommonConst.REGISTRY_KEY_GLOBAL : CommonConst.REGISTRY_KEY_CHINA;

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // CreateSubKey opens or creates the key, so the first save works when nothing is
            // stored yet.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SubKey))
            {
                key.SetValue("PdfOpenMethod", rbPdfViewer.Checked ? "1" : "2");
                key.SetValue("UrlOpenMethod", rbUrlPlayer.Checked ? UrlInPlayerWindow : UrlInSystemBrowser);
            }
            // Cancel closes through its DialogResult without writing anything. Only this path
            // saves.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
