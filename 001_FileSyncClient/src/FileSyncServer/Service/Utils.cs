/*
 * Shared helpers for UTF-8 text conversion and RSA encryption of short strings, used on both sides
 * of the sign-in exchange.
 */
using System.Text;
using System.Security.Cryptography;

namespace FileSyncServer.Service
{
    public static class Utils
    {
        /// <summary>
        /// 字符编码
        /// </summary>
        private static Encoding Charset = System.Text.Encoding.UTF8;
        public static byte[] GetBytes(string text)
        {
            return Charset.GetBytes(text);
        }
        public static string GetString(byte[] data)
        {
            return Charset.GetString(data);
        }
        public static string GetString(byte[] data, int index)
        {
            // Decodes from index to the end of the array.
            return Charset.GetString(data, index, data.Length - index);
        }
        /// <summary>
        /// 获取加密公钥
        /// </summary>
        public static byte[] GetEncryptKeys(out byte[] publicKeys)
        {
            using RSACryptoServiceProvider RSAProvider = new RSACryptoServiceProvider();
            // Each call makes a fresh key pair; the public blob goes out through publicKeys, and
            // the private blob, which DecryptData needs, is returned.
            publicKeys = RSAProvider.ExportCspBlob(false);
            return RSAProvider.ExportCspBlob(true);//私钥
        }
        public static byte[] EncryptData(byte[] publicKeys, string text)
        {
            byte[] data = GetBytes(text);
            using RSACryptoServiceProvider RSAProvider = new RSACryptoServiceProvider();
            RSAProvider.ImportCspBlob(publicKeys);
            // false selects PKCS#1 v1.5 padding, so the UTF-8 text can be at most the key length
            // minus 11 bytes, for example 117 bytes with a 1024-bit key; longer text makes Encrypt
            // throw.
            return RSAProvider.Encrypt(data, false);
        }
        public static string DecryptData(byte[] privateKeys, byte[] data)
        {
            using RSACryptoServiceProvider RSAProvider = new RSACryptoServiceProvider();
            RSAProvider.ImportCspBlob(privateKeys);
            // Needs the same padding as EncryptData and the private blob from the GetEncryptKeys
            // call whose public blob did the encrypting.
            byte[] result = RSAProvider.Decrypt(data, false);
           
            return GetString(result);
        }
    }
}
