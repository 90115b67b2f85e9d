using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CoursePlayer
{
    /// <summary>
    /// 字符串加解密：AES-256-CBC，密钥取自密码的 SHA-256，随机 IV 放在密文前，结果为 Base64 文本。
    /// 用于课程目录、课程系列定义、license.json 和传给网页的 cosNum。
    /// </summary>
    public static class EncryptStringHelper
    {
        public static string Encrypt(string text, string password)
        {
            using (Aes aes = CreateAes(password))
            {
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(text ?? "");
                        cs.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Decrypt(string text, string password)
        {
            byte[] data = Convert.FromBase64String(text.Trim());
            using (Aes aes = CreateAes(password))
            {
                byte[] iv = new byte[16];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes CreateAes(string password)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
            }
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
