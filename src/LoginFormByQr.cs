/*
 * Gets a login token from a web service, shows it as a QR code and polls the service every 2
 * seconds until the code is scanned or expires. The uuid field holds the whole reply text, and
 * every request re-extracts the token from it with ExtractUuidWithRegex. On success the user
 * details go into MainForm's static fields. The course licence reply adds course numbers to
 * MainForm.CourseNumList, is saved encrypted to Courses\license.json, and the form closes. On
 * expiry, polling stops until the refresh button requests a new token.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZXing;
using ZXing.QrCode;
using System.Text.RegularExpressions;

namespace CoursePlayer
{
    public partial class LoginFormByQr : Form
    {
        //QRCode的具体内容，用于传送
        private string uuid;
        /// <summary>
        /// Resolves to the Windows Forms timer, so Tick and the awaits after it run on the UI
        /// thread. The timer keeps ticking while a check awaits, so a reply slower than 2 seconds
        /// can overlap the next check.
        /// </summary>
        private Timer checkTimer; //检查二维码是否被激活
        private HttpClient httpClient;

        public string CompanyNo;
        public string UserAccount;
        /// <summary>
        /// Stays -1 until a successful check sets it to 0; nothing sets any other value.
        /// </summary>
        public int IsScanSucceeded = -1;
        /// <summary>
        /// Set to false only by the expiry reply; the next tick then stops the timer, and refresh
        /// sets it back to true.
        /// </summary>
        private bool isQrCodeValid = true; //标识二维码是否有效组成

        public LoginFormByQr()
        {
            InitializeComponent();
            StartPosition = FormStartPosition.CenterScreen;

            // One client is reused for every token and status request this form makes.
            httpClient = new HttpClient();

            checkTimer = new Timer();
            checkTimer.Interval = 2000;    //2秒检查一次
            checkTimer.Tick += CheckTimer_Tick;

            //生成二维码
            GetUUID();
        }

        /// <summary>
        /// The constructor does not wait for this async void call, so the label shows its designer
        /// text until the reply arrives.
        /// </summary>
        private async void GetUUID()
        {

            try
            {
                string url = "https://www.courseservice.example/COSCenter/CosCenter.aspx?method=getUUID";

                var response = await httpClient.GetStringAsync(url);

                // The server reply is stored whole in uuid; the QR payload carries only the value
                // extracted from its "uuid" field. If that field is missing, no code is shown and
                // no polling starts.
                uuid = response.Trim();
                string uuidValue = ExtractUuidWithRegex(uuid);

                if (!string.IsNullOrEmpty(uuidValue))
                {
                    // The payload is a fixed prefix followed by the extracted value, so a reply
                    // whose uuid is "ab12" encodes the prefix plus "ab12".
                    GenerateQRCode("cosQRCodeLogin:"+ uuidValue);
                    checkTimer.Start(); //开始检查登录状态
                    lblStatus.Text = GlobalResource.GetString("请使用COSAPP扫描二维码登录");
                }
                else
                {
                    lblStatus.Text = GlobalResource.GetString("获取UUID失败，请重试！");
                }

            }
            catch (Exception ex)
            {
                // The timer is not started here, so only the refresh button can try again.
                lblStatus.Text = "Failed to get UUID: " + ex.Message;
            }
        }

        //检查二维码是否已被激活(登录)
        private async void CheckTimer_Tick(object sender, EventArgs e)
        {

            //如果二维码无效了
            if (!isQrCodeValid)
            {
                checkTimer.Stop();
                return;
            }
            //否则检查二维码状态
            await CheckUUIDStatus();
        }

        /// <summary>
        /// A reply with no usable ret matches neither branch below, so polling simply continues on
        /// the next tick.
        /// </summary>
        private async Task CheckUUIDStatus()
        {
            try
            {
                // 获取并检查UUID
                string id = ExtractUuidWithRegex(uuid);
                if (string.IsNullOrWhiteSpace(id))
                {
                    Console.WriteLine("提取的UUID为空，跳过本次检查");
                    return;
                }

                // 构建URL
                string url = $"https://www.courseservice.example/COSCenter/CosCenter.aspx?method=checkUUID" + $"&uuid={id}";

                var response = await httpClient.GetStringAsync(url);

                string ret = "-1";

                // 解析JSON
                JObject json = JObject.Parse(response);
                if (json != null)
                {

                    // A missing ret becomes "-1". The MainForm fields are overwritten on every
                    // poll, with empty strings for absent keys, even before the user has signed
                    // in.
                    ret = json["ret"]?.ToString() ?? "-1";
                    MainForm.STAFFID = json["userStaffID"]?.ToString() ?? string.Empty;
                    MainForm.STAFFNAME = json["userName"]?.ToString() ?? string.Empty;
                    MainForm.COSNUM = json["CosNum"]?.ToString() ?? string.Empty;
                }
                else
                {
                    Console.WriteLine("返回的JSON为空，无法解析");
                    return;
                }

                if (ret.Equals("1"))
                {
                    IsScanSucceeded = 0;

                    CompanyNo = MainForm.COSNUM;
                    UserAccount = json["mobile"]?.ToString() ?? string.Empty;

                    checkTimer.Stop();
                    lblStatus.Text = GlobalResource.GetString("登录成功！");
                    lblStatus.Refresh();

                    //根据CosNum查询绑定的课程
                    string returnResult = "";
                    // The licence is fetched only when STOREID is "cos". Otherwise returnResult
                    // stays empty, the parse below throws, and the catch shows the error with the
                    // timer already stopped.
                    if ((MainForm.STOREID != null) && MainForm.STOREID.Equals("cos"))
                    {
                        returnResult = ToolFunctions.GetReturnedTextFromWebservice(
                            @"https://www.courseservice.example/COSCenter/CosCenter.aspx?method=getCourseLicenseForTv&cosNum=" + MainForm.COSNUM);
                    }
                    JObject licenseJson = JObject.Parse(returnResult);

                    // 解析返回值.stat
                    if (licenseJson["stat"].ToString().Equals("1"))
                    {
                        // Each element of data adds its Course_Num; an element without that key
                        // throws and skips the saving and closing steps.
                        for (int i = 0; i < licenseJson["data"].Count(); i++)
                        {
                            JObject record = JObject.Parse(licenseJson["data"][i].ToString());
                            MainForm.CourseNumList.Add(record["Course_Num"].ToString());
                        }
                    }

                    //将License保存到本地
                    string filePath = (System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory))
                        + "\\Courses\\license.json";
                    //创建License目录
                    string licenseDirectory = System.IO.Path.GetDirectoryName(filePath);
                    // BaseDirectory ends in a separator that GetDirectoryName strips, so "C:\App\"
                    // gives "C:\App\Courses\license.json" and this creates "C:\App\Courses".
                    if (!System.IO.Directory.Exists(licenseDirectory))
                    {
                        System.IO.Directory.CreateDirectory(licenseDirectory);
                    }

                    //加密后保存
                    string encrypted = EncryptStringHelper.Encrypt(returnResult, "YOUR_LICENSE_KEY");
                    //写入允许使用的课程
                    System.IO.File.WriteAllText(filePath, encrypted);

                    //添加通用WEB课程许可
                    MainForm.CourseNumList.Add("TEACHER_ENTRY");

                    // Closing comes last, after the licence file is written and the extra course
                    // entry is added.
                    Close();
                }
                else if (ret.IndexOf("您的二维码已经失效") != -1)
                {
                    // This matches when ret contains the expiry text. Stopping here and clearing
                    // the flag keeps a tick that is already queued from polling again.
                    checkTimer.Stop();
                    isQrCodeValid = false;
                    lblStatus.Text = GlobalResource.GetString("二维码已失效，请刷新！");
                    lblStatus.Refresh();

                    // 显示刷新按钮
                    btnRefresh.Visible = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                // A failure after the timer stopped (the sign-in's licence step) is shown, with
                // the refresh button to start again.
                lblStatus.Text = ex.Message;
                // The button is shown only when the timer has already stopped, so an error during
                // normal polling leaves it hidden while the checks go on.
                btnRefresh.Visible = !checkTimer.Enabled;
            }
        }

        //刷新二维码
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Resetting the flag first lets the restarted timer poll again instead of stopping on
            // its first tick.
            isQrCodeValid = true;   //二维码恢复有效
            btnRefresh.Visible = true;
            // A new UUID replaces the old one; the timer is restarted only if the reply holds a
            // uuid.
            GetUUID();
        }

        /// <summary>
        /// The bitmap is rendered at the picture box size, 200 by 185 from the designer, and
        /// StretchImage fits it to the box if the two differ.
        /// </summary>
        private void GenerateQRCode(string content)
        {

            try
            {
                // 创建二维码参数
                var encodingOptions = new QrCodeEncodingOptions
                {
                    DisableECI = true,
                    CharacterSet = "UTF-8",
                    Width = picQRCode.Width,
                    Height = picQRCode.Height,
                    Margin = 1
                };

                // Write returns a bitmap that replaces whatever image the box held before.
                var barcodeWriter = new BarcodeWriter
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = encodingOptions
                };

                // 生成二维码图片
                var qrCodeBitmap = barcodeWriter.Write(content);
                picQRCode.Image = qrCodeBitmap;

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                lblStatus.Text = $"Failed to generate QRCode: {ex.Message}";
            }

        }

        /// <summary>
        /// 从JSON字符串中提取uuid值
        /// 例如：{"ret":"您的二维码已经失效,请刷新！","uuid":"53b9dfee-7b95-4bb6-9541-5b1583528238"}
        /// 提取结果：53b9dfee-7b95-4bb6-9541-5b1583528238
        /// </summary>
        /// <param name="jsonString">JSON格式的字符串</param>
        /// <returns>提取的uuid值，如果未找到则返回null</returns>
        public static string ExtractUuidWithRegex(string jsonString)
        {
            // 正则表达式匹配"uuid":"值"格式
            var match = Regex.Match(jsonString, "\"uuid\":\"([^\"]+)\"");
            // Only the compact form "uuid":"value" with no spaces around the colon matches, and
            // the first occurrence wins. A null input makes Regex.Match throw, and that exception
            // is caught by the calling method.
            if (match.Success)
            {
                return match.Groups[1].Value; // 返回匹配的uuid值
            }
            return null; // 未找到则返回null
        }
    }
}
