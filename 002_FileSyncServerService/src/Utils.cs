using System.Text;
using System.Security.Cryptography;

using System.Net.Sockets;

namespace FileSyncServer.Service
{
    /// <summary>
    /// 静态方法集
    /// </summary>
    public static class Utils
    {
        #region 文本资源输入和输出操作

        /// <summary>
        /// 文本默认编码
        /// </summary>
        static Encoding Charset = Encoding.UTF8;

        /// <summary>
        /// 获取二进制流
        /// </summary>
        /// <param name="text">文本</param>
        /// <returns></returns>
        // get binary
        public static byte[] GetBytes(string text)
        {
            return Charset.GetBytes(text);
        }

        /// <summary>
        /// 取得文本内容
        /// </summary>
        /// <param name="data">二进制</param>
        /// <returns></returns>
        // get text
        public static string GetString(byte[] data)
        {
            return Charset.GetString(data);
        }

        /// <summary>
        /// 获取文本内容
        /// </summary>
        /// <param name="data"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static string GetString(byte[] data, int index)
        {
            // Decodes from index to the end, e.g. 20 bytes from index 5 decode 15 bytes.
            return Charset.GetString(data, index, data.Length - index);
        }

        #endregion

        #region 字符串加密解密

        /// <summary>
        /// 取得密钥（公钥和私钥）
        /// </summary>
        /// <param name="publicKeys"></param>
        /// <returns></returns>
        public static byte[] GetEncryptKeys(out byte[] publicKeys)
        {
            // Default key size of the provider; public blob only for the client, full blob kept
            // for decryption.
            using RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            publicKeys = rsa.ExportCspBlob(false);

            return rsa.ExportCspBlob(true);
        }

        /// <summary>
        /// 取得加密后的数据
        /// </summary>
        /// <param name="publicKeys">公钥加密</param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static byte[] EncryptData(byte[] publicKeys, string text)
        {
            byte[] bytes = GetBytes(text);
            using RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(publicKeys);
            // false selects PKCS#1 v1.5 padding; DecryptData must use the same setting.
            return rsa.Encrypt(bytes, false);
        }

        /// <summary>
        /// 解密数据
        /// </summary>
        /// <param name="privateKeys">私钥</param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string DecryptData(byte[] privateKeys, byte[] data)
        {
            using RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(privateKeys);
            byte[] bytes = rsa.Decrypt(data, false);

            return GetString(bytes);
        }

        #endregion
    }
}
