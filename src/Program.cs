using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace CoursePlayer
{
    internal static class Program
    {
        /// <summary>
        /// 扫码登录（离线时改用树缓存与已保存的课程许可），学校授权通过后打开主窗口。
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Relative paths such as "TreeCache" and Courses/license.json resolve against the
            // program folder, whatever folder the program was started from.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            MainForm.IsOffline = !ToolFunctions.NetworkConnectionChecker.IsConnectedToInternet();

            string companyNo;
            string userAccount;
            if (!MainForm.IsOffline)
            {
                LoginFormByQr loginForm = new LoginFormByQr();
                Application.Run(loginForm);
                // Any value other than 0 ends the program here, before the hardware check and
                // without the main window.
                if (loginForm.IsScanSucceeded != 0)
                {
                    return;
                }
                companyNo = loginForm.CompanyNo;
                userAccount = loginForm.UserAccount;
            }
            else
            {
                // Offline there is no login, so the company number comes from the tree cache and
                // the account stays empty.
                companyNo = MainForm.ParseFilesAndGetFirstCOSNUM("TreeCache");
                userAccount = "";
                LoadSavedLicense();
            }

            if (!AuthVerifyHelper.HardwareAuth(companyNo, userAccount))
            {
                return;
            }

            Application.Run(new MainForm());
        }

        /// <summary>
        /// 离线时从 Courses/license.json（登录时保存的课程许可）读出可用的课程编号
        /// </summary>
        private static void LoadSavedLicense()
        {
            try
            {
                string license = EncryptStringHelper.Decrypt(File.ReadAllText(Path.Combine("Courses", "license.json")), "YOUR_LICENSE_KEY");
                JObject licenseJson = JObject.Parse(license);
                if (licenseJson["stat"].ToString().Equals("1"))
                {
                    foreach (JToken record in licenseJson["data"])
                    {
                        MainForm.CourseNumList.Add(record["Course_Num"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            // This is added after the try, so TEACHER_ENTRY is listed even when the license file
            // is missing, unreadable or its stat is not "1".
            MainForm.CourseNumList.Add("TEACHER_ENTRY");
        }
    }
}
