using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CoursePlayer.Tests
{
    /// <summary>
    /// Opens MainForm the way Program does after a sign-in: the statics that LoginFormByQr sets,
    /// then the form itself.
    /// </summary>
    public static class Session
    {
        public static MainForm OpenMainForm(bool offline = false)
        {
            System.IO.Directory.CreateDirectory("Courses");
            MainForm.IsOffline = offline;
            MainForm.COSNUM = "COS1001";
            MainForm.STAFFID = "8001";
            MainForm.STAFFNAME = "测试教师";
            MainForm.CourseNumList.Clear();
            MainForm.CourseNumList.Add("TEACHER_ENTRY");
            return Ui.Run(() =>
            {
                var form = new MainForm();
                form.Show();
                return form;
            });
        }

        public static void Close(MainForm form)
        {
            Ui.Run(() => { form.Hide(); form.Dispose(); });
        }

        public static IEnumerable<TabPage> Cast(this TabControl.TabPageCollection pages)
        {
            return pages.OfType<TabPage>();
        }
    }
}
