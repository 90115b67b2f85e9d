/*
 * Tests the QR sign-in form LoginFormByQr and the authorisation checks of AuthVerifyHelper. The
 * server address is read from the http_proxy environment variable, and tests trigger the scan and
 * the expiry through StandIn.Get. A successful sign-in fills MainForm's statics (COSNUM, STAFFID,
 * CourseNumList) and writes an encrypted license.json under Courses; these tests clear them first,
 * so the values asserted come from the sign-in.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CoursePlayer.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// The QR sign-in against the server stand-in: a shown code, no login before the phone
        /// confirms it, then the account and the licence (refused) after it.
        /// </summary>
        [Fact]
        public void QrSignInLogsInAfterTheScan()
        {
            Ui.Reset();
            // The licence file is removed, so the one read afterwards must have been written by
            // this sign-in.
            File.Delete(Path.Combine("Courses", "license.json"));
            MainForm.COSNUM = "";
            MainForm.CourseNumList.Clear();
            LoginFormByQr login = Ui.Run(() => { var f = new LoginFormByQr(); f.Show(); return f; });
            try
            {
                Assert.True(Ui.WaitFor(() => Ui.Get<PictureBox>(login, "picQRCode").Image != null));
                Assert.Equal("请使用COSAPP扫描二维码登录", Ui.Run(() => Ui.Get<Label>(login, "lblStatus").Text));
                // Without a scan, IsScanSucceeded must still be -1 after 2.5 seconds: no login
                // happens before the phone confirms.
                System.Threading.Thread.Sleep(2500);
                Assert.Equal(-1, Ui.Run(() => login.IsScanSucceeded));

                StandIn.Scan();
                Assert.True(Ui.WaitFor(() => login.IsScanSucceeded == 0));
                Assert.Equal("COS1001", MainForm.COSNUM);
                Assert.Equal("8001", MainForm.STAFFID);
                Assert.Equal("COS1001", login.CompanyNo);
                Assert.Equal("13800000001", login.UserAccount);
                Assert.Equal(new object[] { "TEACHER_ENTRY" }, MainForm.CourseNumList.ToArray());
                // The licence is decrypted with the key given here; its "stat" field is expected
                // to be "0".
                string license = EncryptStringHelper.Decrypt(File.ReadAllText(Path.Combine("Courses", "license.json")), "YOUR_LICENSE_KEY");
                Assert.Equal("0", JObject.Parse(license)["stat"].ToString());
            }
            finally
            {
                Ui.Run(() => login.Dispose());
            }
        }
    }

    public class SignInRefusalTests
    {
        /// <summary>
        /// A code that nobody scans expires: the form says so, offers its refresh button, and the
        /// refresh shows a new code that is polled again.
        /// </summary>
        [Fact]
        public void ExpiredQrCodeOffersRefresh()
        {
            Ui.Reset();
            LoginFormByQr login = Ui.Run(() => { var f = new LoginFormByQr(); f.Show(); return f; });
            try
            {
                Assert.True(Ui.WaitFor(() => Ui.Get<PictureBox>(login, "picQRCode").Image != null));
                // The server is told to expire the shown code, and the status label and refresh
                // button must follow.
                StandIn.Get("/expire");
                Assert.True(Ui.WaitFor(() => Ui.Get<Label>(login, "lblStatus").Text == "二维码已失效，请刷新！"));
                Assert.True(Ui.Run(() => Ui.Get<Button>(login, "btnRefresh").Visible));
                Assert.Equal(-1, login.IsScanSucceeded);

                Ui.Run(() => Ui.Call(login, "btnRefresh_Click", login, EventArgs.Empty));
                Assert.True(Ui.WaitFor(() => Ui.Get<Label>(login, "lblStatus").Text == "请使用COSAPP扫描二维码登录"));
                StandIn.Scan();
                // On failure, the status label text is given as the assertion message.
                Assert.True(Ui.WaitFor(() => login.IsScanSucceeded == 0), Ui.Run(() => Ui.Get<Label>(login, "lblStatus").Text));
            }
            finally
            {
                Ui.Run(() => login.Dispose());
            }
        }

        /// <summary>
        /// The school authorisation refuses every code it cannot verify, and on a machine whose
        /// hardware cannot be read it refuses before asking for one.
        /// </summary>
        [Fact]
        public void AuthorisationRefusesCodesItCannotVerify()
        {
            // A fixed machine code is used for every refusal except the hardware one.
            string machine = "0123456789abcdef";
            // Asserts the verification failed and returns its error message for comparison.
            string Refusal(string school, string code)
            {
                var result = AuthVerifyHelper.VerifyAuthCode(new AuthRequestModel { SchoolCode = school, MachineCode = machine, InputAuthCode = code });
                Assert.False(result.IsSuccess);
                return result.ErrorMsg;
            }
            // The codes have the form part_date_term; the cases are an empty school, an empty
            // code, no underscore parts, a dated date instead of eight digits, a past date, and a
            // well-formed future code that matches neither the machine nor the school.
            Assert.Equal("学校码不能为空", Refusal("", "x_20991231_PERMANENT"));
            Assert.Equal("授权码不能为空", Refusal("COS1001", ""));
            Assert.Equal("授权码格式错误", Refusal("COS1001", "not-a-code"));
            Assert.Equal("授权码过期时间格式错误", Refusal("COS1001", "abc_2099-12-31_PERMANENT"));
            Assert.Equal("授权码已过期", Refusal("COS1001", "abc_20200101_TERM"));
            Assert.Equal("授权码无效（不匹配当前机器或者学校）", Refusal("COS1001", "0f3a9c_20991231_PERMANENT"));
            // The machine code ERROR_MACHINE_CODE is refused with the hardware message even with a
            // well-formed code.
            Assert.Equal("无法获取本机硬件信息",
                AuthVerifyHelper.VerifyAuthCode(new AuthRequestModel { SchoolCode = "COS1001", MachineCode = "ERROR_MACHINE_CODE", InputAuthCode = "a_20991231_PERMANENT" }).ErrorMsg);

            Ui.Reset();
            // In this environment the machine code cannot be read, so HardwareAuth returns false
            // after showing a single message.
            Assert.Equal("ERROR_MACHINE_CODE", AuthVerifyHelper.GetMachineCode());
            Assert.False(Ui.Run(() => AuthVerifyHelper.HardwareAuth("COS1001", "13800000001")));
            Assert.Equal(new[] { "无法获取本机硬件信息，程序无法运行！" }, Ui.Messages);
        }
    }

    /// <summary>The parts of the server stand-in that a test drives itself.</summary>
    public static class StandIn
    {
        public static string Address => Environment.GetEnvironmentVariable("http_proxy");

        public static void Scan() => Get("/scan");

        public static string Get(string path)
        {
            // UseProxy is false, so the request goes straight to the address taken from http_proxy
            // rather than through it as a proxy.
            using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }))
            {
                // TrimEnd avoids a double slash before the path; .Result blocks until the response
                // text arrives.
                return client.GetStringAsync(Address.TrimEnd('/') + path).Result;
            }
        }
    }
}
