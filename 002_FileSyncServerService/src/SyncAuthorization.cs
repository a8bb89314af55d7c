/*
 * Checks the password for one connection. Each instance makes its own RSA key pair, and
 * SendAuthToken sends the public key blob to the client in an AuthToken package. A later
 * VerifyPassword request carries ciphertext, which is decrypted with the private key and compared
 * with the configured password. The resulting IsAuthorized flag gates the file operations in
 * SyncFileTransfer.
 */
using System.Security.Cryptography;

using FileSyncServer.Service.Protocol;

namespace FileSyncServer.Service
{
    /// <summary>
    /// 权限验证
    /// </summary>
    public class SyncAuthorization
    {
        /// <summary>
        /// 验证所需的私钥加密
        /// </summary>
        byte[] _PrivateEncryptKeys;

        /// <summary>
        /// 验证所需的公钥加密
        /// </summary>
        byte[] _PublicEncryptKeys;

        /// <summary>
        /// 关联链接对象
        /// </summary>
        public SyncConnection Connection { get; private set; }

        /// <summary>
        /// 是否已授权访问
        /// </summary>
        public bool IsAuthorized { get; private set; }

        /// <summary>
        /// 授权密码
        /// </summary>
        string Password { get { return ServiceConfig.Instance.AuthorizedPassword; } }

        /// <summary>
        /// 初始化权限访问
        /// </summary>
        /// <param name="connection"></param>
        public SyncAuthorization(SyncConnection connection)
        {
            Connection = connection;
            IsAuthorized = false;

            _PrivateEncryptKeys = Utils.GetEncryptKeys(out _PublicEncryptKeys);
        }

        /// <summary>
        /// 发送授权验证码信息
        /// </summary>
        public void SendAuthToken()
        {
            SyncMessagePackage pck = new SyncMessagePackage(SyncProtocol.AuthToken, _PublicEncryptKeys);
            Connection.Send(pck.GetBytes());
        }

        /// <summary>
        /// 验证授权
        /// </summary>
        /// <param name="package"></param>
        public void VerifyPassword(SyncProtocolPackage package)
        {
            SyncProtocol protocol = SyncProtocol.Error;
            // Only payloads of 11 to 1023 bytes are read. Other sizes get Error, and their payload
            // is left unread on the stream.
            if (package.Size > 10 && package.Size < 1024)
            {
                byte[] bytes = null;
                if (Connection.Receive(package.Size, out bytes))
                {
                    // Assigned on every attempt, so a wrong password after a correct one revokes
                    // access. string.Equals here compares ordinally and is case-sensitive.
                    IsAuthorized = Password.Equals(Utils.DecryptData(_PrivateEncryptKeys, bytes));
                    protocol = IsAuthorized ? SyncProtocol.OK : SyncProtocol.Denial;
                }
            }

            Connection.SendProtocol(protocol);
        }
    }
}
