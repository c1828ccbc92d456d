/*
 * Decrypts hex ciphertext produced by page scripts with AES, using the UTF-8 bytes of the JsAesKey
 * setting as both key and IV.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace altaTec.Utility
{
    /// <summary>
    /// 解密页面脚本（crypto-js的AES，CBC/Pkcs7，密钥和向量为设置JsAesKey的16个字符，密文为16进制）加密的文本
    /// </summary>
    public static class JsSecurity
    {
        public static string DecryptByAES(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            Aes aes = Aes.Create();
            // The setting must encode to 16, 24 or 32 bytes, or assigning Key throws. CBC with
            // PKCS7 padding is the Aes default.
            aes.Key = aes.IV = Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["JsAesKey"]);
            byte[] data = DataManager.FromHex(s);
            return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
        }
    }
}
