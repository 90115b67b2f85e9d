/*
 * Bundles stateless helpers for the course player: filesystem chores (listing file names, granting
 * the built-in Users group full control, deleting zero-length or pattern-matched files), network
 * probes (SOAP POST, HTTP GET, HEAD check, local and public IP lookup, link check), a Windows
 * version lookup, and a PDF watermarker that uses CalculateMaxFontSize to fit diagonal text under
 * each page. No fields are shared, so calls can come in any order; each method creates and
 * disposes its own reader, request or client. Most failures are swallowed: errors go to a message
 * box or the console, and the method returns a sentinel such as -1, false, an empty string or a
 * fixed Chinese message, so callers must check results rather than expect exceptions.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

using iTextSharp.text;
using iTextSharp.text.pdf;




namespace CoursePlayer
{
    /// <summary>
    /// Holds no fields; GetAllFileNames and IsServerFileExist are instance methods only by
    /// declaration and read no instance state.
    /// </summary>
    class ToolFunctions
    {
        /// <summary>
        /// Returns bare names, without the directory part, of files directly inside directoryPath;
        /// subfolders are neither listed nor searched. Order is whatever Directory.GetFiles yields,
        /// and errors for a missing or inaccessible folder reach the caller.
        /// </summary>
        public List<string> GetAllFileNames(string directoryPath)
        {
            List<string> list = new List<string>();
            string[] files = Directory.GetFiles(directoryPath);
            foreach (var file in files)
            {
                string fileName = Path.GetFileName(file);
                list.Add(fileName);
            }
            return list;
        }

        /// <summary>
        /// Adds an Allow rule giving BUILTIN\Users full control, inherited by child folders and
        /// files, then optionally repeats on each subfolder. Returns 0 on success and -1 after
        /// showing the error. A child's -1 is ignored by the loop, so the top-level result reflects
        /// only the starting folder.
        /// </summary>
        public static int SetFullControlForUsers(string path, bool isRecursion)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                DirectorySecurity security = directoryInfo.GetAccessControl();
                // Identifying the group by its well-known SID avoids depending on the localized
                // display name of the Users group.
                SecurityIdentifier usersIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

                // Add full control for Users group
                security.AddAccessRule(new FileSystemAccessRule(usersIdentity, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));

                // AddAccessRule only changes the in-memory descriptor; nothing reaches the
                // filesystem until it is written back here.
                directoryInfo.SetAccessControl(security);
                if (isRecursion)
                {
                    DirectoryInfo[] directoryInfos = directoryInfo.GetDirectories();
                    for (int i = 0; i < directoryInfos.Length; i++)
                    {
                        SetFullControlForUsers(directoryInfos[i].FullName, isRecursion);

                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Posts a fixed SOAP envelope to url and returns the raw response body as UTF-8 text; the
        /// envelope never depends on any argument. Nothing is caught here, so a WebException,
        /// including one raised for an error status, reaches the caller.
        /// </summary>
        public static string GetReturnedTextFromWebservice(string url)
        {
            // 创建WebRequest对象用于发送HTTP请求
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml;charset=utf-8";

            // 构建SOAP请求
            string soapRequest = @"<?xml version=""1.0"" encoding=""utf-8""?>
                <soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
                    <soap:Body>
                        <GetData xmlns=""http://www.example.com/"">
                            <param1>value1</param1>
                            <param2>value2</param2>
                        </GetData>
                    </soap:Body>
                </soap:Envelope>";

            // 将SOAP请求写入请求流
            byte[] data = Encoding.UTF8.GetBytes(soapRequest);
            // ContentLength must be set before GetRequestStream and counts UTF-8 bytes, not string
            // characters, so it can exceed soapRequest.Length for non-ASCII text.
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            // 发送请求并获取响应
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// A HEAD request fetches only headers. The result is true only for status 200: other 2xx
        /// codes give false, and 4xx/5xx or network errors arrive as exceptions that are logged and
        /// mapped to false.
        /// </summary>
        public bool IsServerFileExist(string url)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Method = "HEAD";
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse())
                if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of input and renders the 16-byte digest as 32 lowercase hex
        /// characters; the "x2" format keeps leading zeros, so byte 0x0A becomes "0a". A null input
        /// throws because GetBytes rejects null.
        /// </summary>
        public static string CalculateMD5(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Deletes zero-length files in this folder, then recurses into each subfolder; folders are
        /// kept even if they end up empty. Each level has its own catch, so an error stops only the
        /// remaining work in that folder, and its parent continues with the next sibling.
        /// </summary>
        public static void DeleteEmptyFiles(string directoryPath)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
                FileInfo[] files = directoryInfo.GetFiles();
                foreach (FileInfo file in files)
                {
                    if (file.Length == 0)
                    {
                        file.Delete();
                    }
                }
                DirectoryInfo[] directories = directoryInfo.GetDirectories();
                foreach (DirectoryInfo directory in directories)
                {
                    DeleteEmptyFiles(directory.FullName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Deletes files matching a search pattern such as "*.tmp" in this folder only, not in
        /// subfolders. The first failure ends the loop, files already deleted stay deleted, and the
        /// error is only written to the console.
        /// </summary>
        public static void DeleteFilesWithWildCards(string directoryPath, string fileWildCards)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);

                FileInfo[] files = directoryInfo.GetFiles(fileWildCards);
                foreach (FileInfo file in files)
                {
                    file.Delete();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Draws the watermark under each page's content into a sibling file, then replaces the
        /// original with it. A missing file or empty text returns silently. Errors are logged to
        /// the console; any raised before the delete step leave the original as it was.
        /// </summary>
        public static void AddWaterMarkToPDF(string fileName, string stringWaterMark)
        {
            try
            {
                // 检查文件是否存在
                if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                {
                    return;
                }

                if (string.IsNullOrEmpty(stringWaterMark))
                {
                    return;
                }

                // 生成临时文件名
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                string ext = Path.GetExtension(fileName);
                // For "C:\docs\report.pdf" the temporary path is "C:\docs\reportwithwm.pdf"; an
                // existing file there is overwritten by FileMode.Create.
                string tempFileName = fileNameWithoutExt + "withwm" + ext;
                string tempFilePath = Path.Combine(Path.GetDirectoryName(fileName), tempFileName);

                // 读取原始PDF
                using (PdfReader reader = new PdfReader(fileName))
                using (PdfStamper stamper = new PdfStamper(reader, new FileStream(tempFilePath, FileMode.Create)))
                {
                    // 使用更可靠的字体加载方式
                    BaseFont baseFont = null;

                    // 尝试多个字体路径和名称
                    string fontPath1 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "msyh.ttc,1");
                    string fontPath2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "simhei.ttf");
                    string fontPath3 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "simsun.ttc,0");

                    // Tries the three fonts in turn, each with Identity-H encoding and embedding;
                    // the ",1" and ",0" suffixes pick a face inside a .ttc collection. If none
                    // loads, the method returns from inside the using blocks, leaving the
                    // temporary file behind and the original unreplaced.
                    try
                    {
                        baseFont = BaseFont.CreateFont(fontPath1, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        try
                        {
                            baseFont = BaseFont.CreateFont(fontPath2, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
                        }
                        catch (Exception e2)
                        {
                            Console.WriteLine(e2.Message);
                            try
                            {
                                baseFont = BaseFont.CreateFont(fontPath3, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
                            }
                            catch (Exception e3)
                            {
                                Console.WriteLine(e3.Message);
                                return;
                            }
                        }
                    }

                    // 为每一页添加水印
                    int numberOfPages = reader.NumberOfPages;
                    // iText numbers pages from 1, so the loop covers 1 through NumberOfPages
                    // inclusive.
                    for (int pageNumber = 1; pageNumber <= numberOfPages; pageNumber++)
                    {
                        // 使用CropBox而不是MediaBox来确定页面可视区域
                        Rectangle cropBox = reader.GetCropBox(pageNumber) ?? reader.GetPageSizeWithRotation(pageNumber);

                        // 获取可视区域的宽度和高度
                        float width = cropBox.Width;
                        float height = cropBox.Height;
                        float left = cropBox.Left;
                        float bottom = cropBox.Bottom;

                        // 获取页面内容层
                        PdfContentByte cb = stamper.GetUnderContent(pageNumber);

                        // 使用字体度量精确计算最大字体大小
                        float margin = 20f; // 边距
                        // Worked example: a 595-point-wide page gives 555 available points. The
                        // size is fitted to the text's unrotated width and recomputed per page
                        // because page widths can differ.
                        float availableWidth = width - margin * 2f;
                        float fontSize = CalculateMaxFontSize(baseFont, stringWaterMark, availableWidth);

                        // 创建半透明字体
                        Font font = new Font(baseFont, fontSize, Font.BOLD, new BaseColor(220, 220, 220, 180));

                        // 创建水印内容
                        Phrase phrase = new Phrase(stringWaterMark, font);
                        phrase.Leading = fontSize; // 设置行间距（1倍字号）

                        // 保存当前图形状态
                        cb.SaveState();

                        try
                        {
                            // 计算页面中心点（相对于cropbox的位置）
                            float centerX = left + width / 2f;
                            float centerY = bottom + height / 2f;

                            // 移动到中心点
                            cb.ConcatCtm(1f, 0f, 0f, 1f, centerX, centerY);

                            // 45度旋转（Math.PI / 4 = 45度）
                            float angle = (float)Math.PI / 4f;
                            float cos = (float)Math.Cos(angle);
                            float sin = (float)Math.Sin(angle);
                            // The matrix (cos, sin, -sin, cos), about 0.7071 each, rotates 45
                            // degrees counter-clockwise in PDF's y-up space, so the text runs from
                            // lower left to upper right.
                            cb.ConcatCtm(cos, sin, -sin, cos, 0f, 0f);

                            // 绘制斜45度水印（无需预先增加宽度）
                            ColumnText.ShowTextAligned(
                                cb,
                                Element.ALIGN_CENTER,
                                phrase,
                                0f,
                                0f,
                                0f);
                        }
                        finally
                        {
                            // 恢复图形状态
                            cb.RestoreState();
                        }
                    }
                }

                // 替换原文件
                if (File.Exists(fileName))
                {
                    // File.Move throws if the target exists, so the original is deleted first;
                    // between the two calls only the temporary file holds the content.
                    File.Delete(fileName);
                }
                File.Move(tempFilePath, fileName);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        // 精确计算最大字体大小的方法
        private static float CalculateMaxFontSize(BaseFont baseFont, string text, float targetWidth)
        {
            // Bisects the size between 1 and 1000 for 20 rounds, starting at 100; width grows
            // linearly with size. Example: if the text is 400 points wide at size 100 and the
            // target is 555, then 100 fits (low=100, try 550, width 2200), 550 is too wide
            // (high=550, try 325), and so on, converging toward 138.75. Empty text always fits, so
            // the size climbs toward 1000; a negative target, from a page under 40 points wide,
            // drives it toward 1.
            float fontSize = 100f; // 初始猜测值
            float textWidth = baseFont.GetWidthPoint(text, fontSize);
            float low = 1f; // 最小字体大小
            float high = 1000f; // 最大字体大小

            // 二分法查找使文本宽度接近目标宽度的字体大小
            for (int i = 0; i < 20; i++)
            {
                if (textWidth > targetWidth)
                {
                    // 文本太宽，减小字体大小
                    high = fontSize;
                    fontSize = (low + high) / 2f;
                }
                else
                {
                    // 文本太窄，增大字体大小
                    low = fontSize;
                    fontSize = (low + high) / 2f;
                }

                // 重新计算当前字体大小下的文本宽度
                textWidth = baseFont.GetWidthPoint(text, fontSize);
            }

            return fontSize;
        }

        /// <summary>  
        /// 获取Windows系统版本号  
        /// </summary>  
        /// <returns>
        /// Windows版本号，如果无法获取则返回"未知"
        /// </returns>  
        public static string GetWindowsVersion()
        {
            // Reads the build number from the registry and maps it by threshold: 22631 gives "11",
            // 19045 gives "10", 9600 gives "8.1". Builds below 7601 return the raw ProductName. A
            // missing key or value, or a non-numeric build, throws and is turned into "未知".
            try
            {
                // 从注册表获取更准确的版本信息
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                string currentBuild = key.GetValue("CurrentBuildNumber").ToString();
                string productName = key.GetValue("ProductName").ToString();

                int build = int.Parse(currentBuild);

                // 根据构建号判断
                if (build >= 22000) return "11";
                if (build >= 10240) return "10";
                if (build >= 9600) return "8.1";
                if (build >= 9200) return "8";
                if (build >= 7601) return "7";

                return productName;
            }
            catch
            {
                return "未知";
            }
        }


        /// <summary>
        /// Removes every run of decimal digits, so "abc123def45" becomes "abcdef". In .NET, \d also
        /// matches non-ASCII Unicode digits. A null input throws.
        /// </summary>
        public static string RemoveNumbers(string input)
        {
            string pattern = @"\d+";
            return Regex.Replace(input, pattern, "");
        }

        /// <summary>
        /// GETs url and returns the body as UTF-8 text, or an empty string on any failure,
        /// including error statuses that GetResponse raises as WebException. An empty result
        /// therefore cannot be told apart from an empty body.
        /// </summary>
        public static string CreateGetHttpResponse(string url)
        {
            string returnValue = string.Empty;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // The response and reader are closed on the error path too.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    Stream responseStream = response.GetResponseStream();
                    using (StreamReader sr = new StreamReader(responseStream, Encoding.UTF8))
                    {
                        returnValue = sr.ReadToEnd();
                        sr.Close();
                        response.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
            }
            return returnValue;
        }
        /// <summary>
        /// Trims, then accepts any JSON value JToken.Parse can read: objects, arrays, strings,
        /// numbers and literals, so "42" counts as valid. Null, empty and whitespace-only input
        /// give false, and every parse exception becomes a plain false.
        /// </summary>
        public static bool IsValidJson(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            str = str.Trim();

            try
            {
                // 使用JToken.Parse进行更严格的验证
                JToken.Parse(str);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first IPv4 address resolved for this machine's host name. Without one, it
        /// falls back to the first address of any family, such as IPv6, or a fixed message when the
        /// list is empty. DNS errors are not caught.
        /// </summary>
        public static string GetLocalIPQuickly()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var address in host.AddressList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address.ToString();
                }
            }

            return host.AddressList.Length == 0 ? "未获取到IP地址" : host.AddressList[0].ToString();
        }



        /// <summary>
        /// True when at least one Ethernet or Wi-Fi interface is up and has a default gateway. Only
        /// local configuration is inspected and no traffic is sent, so a gateway with no onward
        /// route still counts, while PPP, tunnel and other interface types are ignored.
        /// </summary>
        public class NetworkConnectionChecker
        {
            public static bool IsConnectedToInternet()
            {
                bool isConnected = false;

                // 获取所有网络接口
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    // 检查网络接口类型为以太网或Wi-Fi
                    if ((networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                         networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet) &&
                          networkInterface.OperationalStatus == OperationalStatus.Up &&
                        (networkInterface.GetIPProperties().GatewayAddresses.Count > 0))
                    {
                        isConnected = true;
                        break;
                    }
                }

                return isConnected;
            }
        }

        /// <summary>
        /// 获取公网IP
        /// </summary>
        public static class IpGetHelper
        {
            /// <summary>
            /// 同步获取公网IP
            /// </summary>
            /// <returns></returns>
            public static string GetPublicIPSync()
            {
                // 主用API
                string[] apis = { "https://api.ipify.org", "https://icanhazip.com", "https://ipinfo.io/ip" };
                // Tries the three public IP services in order with one client and a 10-second
                // timeout, returning the first non-empty trimmed body. A responding service is
                // queried twice: GetAsync checks the status, then GetStringAsync fetches the body
                // again. .Result blocks the caller and wraps errors in AggregateException; the
                // catch logs them and moves on to the next service.
                using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    foreach (var api in apis)
                    {
                        try
                        {
                            var response = httpClient.GetAsync(api).Result;
                            if (response.IsSuccessStatusCode)
                            {
                                var ip = httpClient.GetStringAsync(api).Result;
                                ip = ip.Trim();
                                if (!string.IsNullOrEmpty(ip))
                                {
                                    return ip;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                    return "获取外网IP失败";
                }
            }

            /// <summary>
            /// 异步获取公网IP
            /// </summary>
            /// <returns></returns>
            public static async Task<string> GetPublicIPAsync()
            {
                // 主用API
                string[] apis = { "https://api.ipify.org", "https://icanhazip.com", "https://ipinfo.io/ip" };
                // Same order, timeout, double query and fallback message as the synchronous
                // version, but awaits each request instead of blocking a thread.
                using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    foreach (var api in apis)
                    {
                        try
                        {
                            var response = await httpClient.GetAsync(api);
                            if (response.IsSuccessStatusCode)
                            {
                                var ip = await httpClient.GetStringAsync(api);
                                ip = ip.Trim();
                                if (!string.IsNullOrEmpty(ip))
                                {
                                    return ip;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                    return "获取外网IP失败";
                }
            }
            /// <summary>
            /// Calls both variants one after the other and discards the results; Wait() blocks like
            /// the synchronous call, so each can hold the thread about 30 seconds when every
            /// service times out.
            /// </summary>
            public static void TestGetPublicIp()
            {
                // 同步调用（注意避免在UI线程直接调用，防止界面卡顿）
                string ipSync = GetPublicIPSync();

                // 异步调用（推荐）
                var taskAsync = GetPublicIPAsync();
                taskAsync.Wait();
                var ipAsync = taskAsync.Result;
            }
        }
    }
}
