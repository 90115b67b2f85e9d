/*
 * Binds this machine to a school with a signed authorization code. A 16-character machine code is
 * the hashed pair of the first disk and baseboard serial numbers that WMI returns. A code of the
 * form signature_yyyyMMdd_type is accepted only if its signature equals the SHA-256 of machine
 * code, school code, date, type and the shared key. HardwareAuth drives the flow: it re-verifies
 * any entry saved in the current user's registry, and otherwise shows AuthVerifyForm, verifies
 * what was entered and saves it. Saved data is the pipe-joined AuthInfo string, AES-encrypted with
 * the key's first 16 characters and stored as Base64.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Bee.Definition;

namespace CoursePlayer
{
    /// <summary>
    /// 学校授权验证帮助类
    /// 实现：机器码生成、授权码校验、注册表存储授权信息
    /// </summary>
    public static class AuthVerifyHelper
    {
        #region 常量定义
        // 核心密钥（与授权生成器保持一致）
        private const string CoreSecretKey = CommonConst.AUTHORIZATION_CORE_SECRET_KEY;
        // 注册表存储授权信息的键名
        private const string RegKey_SchoolAuth = "CoursePlayer_SchoolAuth";
        #endregion


        #region 对外核心接口
        /// <summary>
        /// 学校授权验证主函数（双版本适配）
        /// 流程：1. 已授权则直接验证；2. 未授权则弹出授权窗口；3. 验证成功则保存授权信息到注册表
        /// </summary>
        /// <returns>true=授权有效，false=授权失败/未授权</returns>
        public static bool HardwareAuth(string SchoolCode, string UserAccount)
        {
            bool isGlobal = GlobalResource.IsGlobalVersion();
            // 1. 获取本机机器码
            string machineCode = GetMachineCode();
            // GetMachineCode returns this sentinel when any WMI step throws. VerifyAuthCode would
            // also reject it, but stopping here shows a specific hardware error before any dialog
            // opens.
            if (machineCode == "ERROR_MACHINE_CODE")
            {
                MessageBox.Show(GlobalResource.GetString("无法获取本机硬件信息，程序无法运行！"), GlobalResource.GetString("错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            LoginInfoHelper loginInfoHelper = new LoginInfoHelper();
            string logStudyEventTimeR = DateTime.Now.ToString();
            string ipAddress = ToolFunctions.GetLocalIPQuickly();

            string promptPermanent_zhcn = "";
            string promptExpire_zhcn = "";

            // 2. 优先读取注册表中已保存的授权信息
            AuthInfo savedAuth = GetSchoolAuthFromRegistry();
            // A saved entry decides the outcome on its own: every path through this branch returns
            // without showing the dialog. A machine already bound to another school therefore
            // cannot enter a new code until the entry is cleared.
            if (savedAuth != null)
            {
                // 2.1 已有授权信息，直接验证
                AuthVerifyResult verifyResult = VerifyAuthCode(new AuthRequestModel
                {
                    SchoolCode = savedAuth.SchoolCode,
                    MachineCode = machineCode,
                    InputAuthCode = savedAuth.AuthCode
                });

                // The saved code is checked against the current machine code, not the stored one,
                // so changed hardware makes the signature mismatch and lands in the failure
                // branch. Success also requires the bound school to equal the SchoolCode argument.
                if (verifyResult.IsSuccess && verifyResult.SchoolCode == SchoolCode)
                {
                    promptPermanent_zhcn = GlobalResource.GetString("当前机器绑定学校：") + savedAuth.SchoolCode + "\n" + GlobalResource.GetString("永久授权验证成功！");
                    promptExpire_zhcn = GlobalResource.GetString("当前机器绑定学校：") + savedAuth.SchoolCode + "\n" + GlobalResource.GetString("期间限定授权验证成功！过期时间：") + verifyResult.ExpireTime.ToShortDateString();

                    return true;
                }
                else
                {
                    // 已绑定过机构，上次授权无效
                    if (!verifyResult.IsSuccess)
                    {
                        // 授权失效（过期/格式错误），提示重新授权
                        promptPermanent_zhcn = GlobalResource.GetString("已有授权失效：") + verifyResult.ErrorMsg + "\n" + GlobalResource.GetString("需要重新授权！");
                        // Only a failed verification clears the entry, so the next call reaches
                        // the dialog again.
                        MessageBox.Show(promptPermanent_zhcn, GlobalResource.GetString("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // 清除无效授权信息
                        ClearSchoolAuthFromRegistry();
                    }
                    else if ((verifyResult.SchoolCode != SchoolCode))
                    {
                        // The entry is left in place here, so every later call with a different
                        // SchoolCode ends at this same message.
                        MessageBox.Show(GlobalResource.GetString("本机已经授权给了另外的机构！"), GlobalResource.GetString("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                return false;
            }

            // 2.2 未授权，弹出授权验证窗口
            AuthVerifyForm authForm = new AuthVerifyForm(machineCode, SchoolCode, UserAccount);
            // Any result other than OK, including simply closing the window, saves nothing and
            // returns false.
            if (authForm.ShowDialog() != DialogResult.OK)
            {
                // 取消授权，使用基本级功能
                return false;
            }

            // 3. 验证新输入的授权码
            AuthVerifyResult newVerifyResult = VerifyAuthCode(new AuthRequestModel
            {
                SchoolCode = authForm.SchoolCode,
                MachineCode = machineCode,
                InputAuthCode = authForm.InputAuthCode
            });

            // The school code read back from the form, not the argument, is what gets verified and
            // stored, so the school confirmed in the dialog becomes the binding.
            if (!newVerifyResult.IsSuccess)
            {
                // 验证失败
                MessageBox.Show(GlobalResource.GetString("授权失败：") + newVerifyResult.ErrorMsg, GlobalResource.GetString("错误"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Save errors are reported but do not undo the success: the method still returns true,
            // and because nothing was stored the dialog reappears on the next call.
            try
            {
                // 4. 保存授权信息到注册表
                AuthInfo authInfo = new AuthInfo
                {
                    MachineCode = machineCode,
                    SchoolCode = authForm.SchoolCode,
                    AuthCode = authForm.InputAuthCode,
                    AuthType = newVerifyResult.AuthType,
                    ExpireTime = newVerifyResult.ExpireTime
                };
                // Besides throwing, this also returns silently without storing when the edition
                // subkey does not exist, since it only opens keys and never creates them.
                SaveSchoolAuthToRegistry(authInfo);
            }
            catch (Exception ex)
            {
                promptPermanent_zhcn = GlobalResource.GetString("授权信息保存失败：") + ex.Message;
                MessageBox.Show(promptPermanent_zhcn, GlobalResource.GetString("提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            promptPermanent_zhcn = GlobalResource.GetString("机器绑定学校：") + authForm.SchoolCode + "\n" + GlobalResource.GetString("永久授权成功！");
            promptExpire_zhcn = GlobalResource.GetString("机器绑定学校：") + authForm.SchoolCode + "\n" + GlobalResource.GetString("期间限定授权成功！过期时间：") + newVerifyResult.ExpireTime.ToShortDateString();
            
            // Only an AuthType of exactly PERMANENT gets the permanent text; any other type shows
            // the expiry date taken from the code.
            MessageBox.Show(((newVerifyResult.AuthType == "PERMANENT") ? promptPermanent_zhcn : promptExpire_zhcn), GlobalResource.GetString("授权成功"), MessageBoxButtons.OK, MessageBoxIcon.Information);

            // 5. 授权验证通过
            return true;
        }

        /// <summary>
        /// 生成本机机器码（获取本机硬件信息）
        /// 基于主板ID+硬盘ID生成SHA256哈希，取前16位
        /// </summary>
        /// <returns>本机唯一机器码</returns>
        public static string GetMachineCode()
        {
            // Any exception from the WMI queries or the hashing yields the sentinel instead of
            // propagating to the caller.
            try
            {
                // 获取硬盘序列号
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_PhysicalMedia");
                string diskSerial = "";
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Only the first returned object is read. A missing serial becomes an empty
                    // string rather than an error, so a machine exposing neither serial still gets
                    // a code: the hash of "_" alone.
                    diskSerial = obj["SerialNumber"]?.ToString() ?? "";
                    break;
                }

                // 获取主板序列号
                searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                string motherboardSerial = "";
                foreach (ManagementObject obj in searcher.Get())
                {
                    motherboardSerial = obj["SerialNumber"]?.ToString() ?? "";
                    break;
                }

                // 拼接并加密，取前16位作为机器码
                string rawCode = diskSerial + "_" + motherboardSerial;
                // The digest is 64 uppercase hex characters; keeping the first 16 gives a code
                // that covers 8 bytes of the hash.
                string md5Hash = GetSHA256Hash(rawCode);
                return md5Hash.Substring(0, 16);
            }
            catch
            {
                return "ERROR_MACHINE_CODE";
            }
        }

        /// <summary>
        /// 核心授权校验：验证输入的授权码是否有效（与生成器算法一致）
        /// </summary>
        /// <param name="model">授权请求信息</param>
        /// <returns>授权验证结果</returns>
        public static AuthVerifyResult VerifyAuthCode(AuthRequestModel model)
        {
            // Starts as a failure so every early return carries only ErrorMsg; AuthType,
            // ExpireTime and SchoolCode are filled in only once the signature matches.
            AuthVerifyResult result = new AuthVerifyResult { IsSuccess = false };

            // 基础校验
            if (string.IsNullOrEmpty(model.SchoolCode))
            {
                result.ErrorMsg = GlobalResource.GetString("学校码不能为空");
                return result;
            }
            // Checked before the code itself so the sentinel can never take part in a signature
            // comparison.
            if (model.MachineCode == "ERROR_MACHINE_CODE")
            {
                result.ErrorMsg = GlobalResource.GetString("无法获取本机硬件信息");
                return result;
            }
            if (string.IsNullOrEmpty(model.InputAuthCode))
            {
                result.ErrorMsg = GlobalResource.GetString("授权码不能为空");
                return result;
            }

            // 解析授权码结构：签名码_到期时间_授权类型
            string[] codeParts = model.InputAuthCode.Split(new char[1] { '_' });
            if (codeParts.Length != 3)
            {
                result.ErrorMsg = GlobalResource.GetString("授权码格式错误");
                return result;
            }
            string signCode = codeParts[0];
            string expireDateStr = codeParts[1];
            string authType = codeParts[2];

            // 解析到期时间
            if (!DateTime.TryParseExact(expireDateStr, "yyyyMMdd", null, DateTimeStyles.None, out var expireTime))
            {
                result.ErrorMsg = GlobalResource.GetString("授权码过期时间格式错误");
                return result;
            }

            // 过期时间校验（PERMANENT永久授权除外）
            if (expireTime < DateTime.Now && authType != "PERMANENT")
            {
                result.ErrorMsg = GlobalResource.GetString("授权码已过期");
                return result;
            }

            // 重新计算签名码，进行比对校验
            string correctSignRaw = model.MachineCode + "_" + model.SchoolCode + "_" + expireDateStr + "_" + authType + "_" + CoreSecretKey;
            string correctSignCode = GetSHA256Hash(correctSignRaw);
            // GetSHA256Hash emits uppercase hex, and the case-insensitive comparison also accepts
            // the same signature typed in lowercase.
            if (string.Compare(signCode, correctSignCode, StringComparison.OrdinalIgnoreCase) != 0)
            {
                result.ErrorMsg = GlobalResource.GetString("授权码无效（不匹配当前机器或者学校）");
                return result;
            }

            // 校验通过
            result.IsSuccess = true;
            result.AuthType = authType;
            // A permanent code reports DateTime.MaxValue instead of the date it carries, and that
            // is the value callers display and store.
            result.ExpireTime = (authType == "PERMANENT") ? DateTime.MaxValue : expireTime;
            result.SchoolCode = model.SchoolCode;
            return result;
        }
        #endregion

        #region 注册表操作
        /// <summary>
        /// 将授权信息保存到注册表
        /// 注册表路径：HKEY_CURRENT_USER下的应用注册表项
        /// </summary>
        private static void SaveSchoolAuthToRegistry(AuthInfo authInfo)
        {
            // The edition picks which subkey of HKEY_CURRENT_USER holds the value. Reading and
            // clearing make the same choice, so an entry saved under one edition is not seen by
            // the other.
            string appKey = GlobalResource.IsGlobalVersion() ? CommonConst.REGISTRY_KEY_GLOBAL : CommonConst.REGISTRY_KEY_CHINA;

            try
            {
                // 将授权信息加密后存储（防止明文泄露）
                string authJoinStr = authInfo.ToJoinString();
                // Substring(0, 16) throws if the key is shorter than 16 characters. Sixteen
                // single-byte UTF-8 characters form a 16-byte AES-128 key, and
                // GetSchoolAuthFromRegistry must take the same slice or decryption fails.
                string encryptedAuth = EncryptString(authJoinStr, CoreSecretKey.Substring(0, 16));

                // 写入注册表
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(appKey, true))
                {
                    // OpenSubKey does not create a missing subkey, so in that case the save ends
                    // here with no error.
                    if (regKey == null) return;
                    regKey.SetValue(RegKey_SchoolAuth, encryptedAuth);
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception with a localized prefix;
                // HardwareAuth catches it and shows it as a warning.
                throw new Exception(GlobalResource.GetString("注册表写入失败：") + ex.Message);
            }
        }

        /// <summary>
        /// 从注册表读取授权信息
        /// </summary>
        /// <returns>授权信息对象，无授权则返回null</returns>
        public static AuthInfo GetSchoolAuthFromRegistry()
        {
            string appKey = GlobalResource.IsGlobalVersion() ? CommonConst.REGISTRY_KEY_GLOBAL : CommonConst.REGISTRY_KEY_CHINA;

            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(appKey))
                {
                    if (regKey == null) return null;

                    // 读取加密的授权信息
                    string encryptedAuth = regKey.GetValue(RegKey_SchoolAuth)?.ToString();
                    // A missing or empty value means there is no saved authorization.
                    if (string.IsNullOrEmpty(encryptedAuth)) return null;

                    // 解密
                    string decryptedAuth = DecryptString(encryptedAuth, CoreSecretKey.Substring(0, 16));
                    // Decryption errors such as bad Base64 or bad padding throw and are caught
                    // below; this check only filters a successful but empty result.
                    if (string.IsNullOrEmpty(decryptedAuth)) return null;

                    // 解析为授权信息对象
                    return AuthInfo.FromJoinString(decryptedAuth);
                }
            }
            catch
            {
                // Any failure while reading, decoding or parsing counts as no saved entry, so
                // HardwareAuth falls through to the dialog rather than failing.
                return null;
            }
        }

        /// <summary>
        /// 清除注册表中的授权信息（用于机构已绑定，但授权已失效情况）
        /// </summary>
        public static void ClearSchoolAuthFromRegistry()
        {
            string appKey = GlobalResource.IsGlobalVersion() ? CommonConst.REGISTRY_KEY_GLOBAL : CommonConst.REGISTRY_KEY_CHINA;

            try
            {
                // The key is opened writable because DeleteValue needs write access. Passing false
                // to DeleteValue makes an already missing value a no-op instead of an exception.
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(appKey, true))
                {
                    if (regKey == null) return;
                    // 删除授权信息键
                    regKey.DeleteValue(RegKey_SchoolAuth, false);
                }
            }
            catch
            {
                // 清除失败不影响主流程
            }
        }
        #endregion

        #region 加密工具方法
        /// <summary>
        /// SHA256哈希加密（用于机器码、授权码签名）
        /// </summary>
        private static string GetSHA256Hash(string input)
        {
            // Hashes the UTF-8 bytes, so a given string always yields the same 64-character
            // uppercase hex digest on any machine. Both machine codes and signatures rely on this.
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = sha256.ComputeHash(inputBytes);

                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("X2")); // 转为大写十六进制
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// AES加密（用于注册表存储授权信息防明文泄露，Base64编码）
        /// </summary>
        /// <param name="plainText">明文</param>
        /// <param name="key">16位AES密钥</param>
        /// <returns>Base64加密字符串</returns>
        private static string EncryptString(string plainText, string key)
        {
            using (Aes aesAlg = Aes.Create())
            {
                // The UTF-8 bytes of the key become the AES key, so their length must be a valid
                // AES size, here 16 for AES-128; otherwise setting Key throws.
                aesAlg.Key = Encoding.UTF8.GetBytes(key);
                aesAlg.IV = new byte[16]; // 固定IV

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (System.IO.StreamWriter swEncrypt = new System.IO.StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                    // ToArray runs only after the writer and the CryptoStream are disposed,
                    // because disposing flushes the final padded block. Reading the stream earlier
                    // would lose it.
                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }

        /// <summary>
        /// AES解密（与加密方法对应）
        /// </summary>
        /// <param name="cipherText">Base64加密密文</param>
        /// <param name="key">16位AES密钥</param>
        /// <returns>解密后的明文</returns>
        private static string DecryptString(string cipherText, string key)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(key);
                aesAlg.IV = new byte[16]; // 固定IV，与加密一致

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // FromBase64String throws on malformed input, and GetSchoolAuthFromRegistry turns
                // that into no authorization.
                using (System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream(Convert.FromBase64String(cipherText)))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (System.IO.StreamReader srDecrypt = new System.IO.StreamReader(csDecrypt))
                {
                    // The StreamWriter in EncryptString writes UTF-8 by default, and this reader
                    // decodes UTF-8 by default, so the text round-trips.
                    return srDecrypt.ReadToEnd();
                }
            }
        }
        #endregion
    }

    #region 授权结果/请求模型
    /// <summary>
    /// 授权验证结果模型
    /// </summary>
    public class AuthVerifyResult
    {
        /// <summary>
        /// False on every result VerifyAuthCode returns except the final one. Apart from ErrorMsg,
        /// the other fields are set only on success.
        /// </summary>
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Only the exact value PERMANENT is special-cased in code; any other string is treated as
        /// time-limited.
        /// </summary>
        public string AuthType { get; set; }       // PERMANENT=永久 PERIOD=期限
        /// <summary>
        /// Holds DateTime.MaxValue for permanent codes.
        /// </summary>
        public DateTime ExpireTime { get; set; }   // 授权过期时间
        public string ErrorMsg { get; set; }       // 验证失败原因
        public string SchoolCode { get; set; }     // 学校码
    }

    /// <summary>
    /// 授权校验请求模型
    /// </summary>
    public class AuthRequestModel
    {
        /// <summary>
        /// VerifyAuthCode rejects a null or empty school code or auth code, and the machine-code
        /// sentinel, before it parses anything.
        /// </summary>
        public string SchoolCode { get; set; }     // 学校码
        public string MachineCode { get; set; }    // 机器码
        public string InputAuthCode { get; set; }  // 用户输入的授权码
    }

    /// <summary>
    /// 授权信息实体（存储到注册表）
    /// </summary>
    public class AuthInfo
    {
        public string MachineCode { get; set; }    // 授权机器码
        public string SchoolCode { get; set; }     // 绑定学校码
        /// <summary>
        /// HardwareAuth re-verifies a saved entry from AuthCode and SchoolCode plus the current
        /// machine code. The MachineCode, AuthType and ExpireTime stored here are not consulted by
        /// it.
        /// </summary>
        public string AuthCode { get; set; }       // 授权码
        public string AuthType { get; set; }       // 授权类型
        public DateTime ExpireTime { get; set; }   // 授权过期时间

        /// <summary>
        /// 转为分隔符拼接的字符串（便于加密存储）
        /// </summary>
        public string ToJoinString()
        {
            // 拼接格式：机器码|学校码|授权码|过期时间|授权类型，用|分隔
            return $"{MachineCode}|{SchoolCode}|{AuthCode}|{ExpireTime:yyyyMMdd}|{AuthType}";
        }

        /// <summary>
        /// 从分隔符拼接的字符串解析为授权信息
        /// </summary>
        public static AuthInfo FromJoinString(string joinStr)
        {
            if (string.IsNullOrEmpty(joinStr)) return null;
            string[] parts = joinStr.Split(new char[1] { '|' });
            // Exactly five fields are required, so a pipe inside any stored value makes the whole
            // entry unreadable, and it is treated as absent.
            if (parts.Length != 5) return null;

            // The parse result is not checked: an unparseable date leaves ExpireTime at
            // DateTime.MinValue instead of rejecting the entry.
            DateTime.TryParseExact(parts[3], "yyyyMMdd", null, DateTimeStyles.None, out DateTime expireTime);

            return new AuthInfo
            {
                MachineCode = parts[0],
                SchoolCode = parts[1],
                AuthCode = parts[2],
                ExpireTime = expireTime,
                AuthType = parts[4]
            };
        }
    }
    #endregion
}
