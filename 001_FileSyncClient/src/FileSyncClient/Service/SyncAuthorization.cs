/*
 * Signs the client in over an already open SyncConnection: it asks the server for a public key,
 * encrypts the configured password with that key and sends it back, and an OK reply marks the
 * session authorized. IsAuthorized is set back to false at the start of every SignIn, so a failed
 * attempt never leaves an earlier success standing.
 */
using System.Text;

namespace FileSyncClient.Service
{
    public class SyncAuthorization
    {
        public SyncAuthorization(SyncConnection connection)
        {
            this.Connection = connection;
            this.IsAuthorized = false;
        }
        public SyncConnection Connection { get; private set; }
        public bool IsAuthorized { get; internal set; }
        /// <summary>
        /// 授权用户
        /// </summary>
        public void SignIn()
        {
            this.IsAuthorized = false;
            if (this.Connection.IsConnected)
            {
                FileSyncServer.Service.Protocol.SyncProtocolPackage receivePackage = this.Connection.SendProtocolAndReceiveReply(FileSyncServer.Service.Protocol.SyncProtocol.GetAuthToken);
                if (receivePackage.Protocol == FileSyncServer.Service.Protocol.SyncProtocol.AuthToken)
                {
                    // The key bytes follow the AuthToken header, whose Size gives their length; a
                    // short read fails the check below and leaves IsAuthorized false without
                    // sending the password.
                    this.Connection.Receive(receivePackage.Size, out _PublicEncryptKeys);
                    if (this._PublicEncryptKeys.Length == receivePackage.Size)
                    {
                        FileSyncServer.Service.Protocol.SyncMessagePackage messagePackage = new FileSyncServer.Service.Protocol.SyncMessagePackage(FileSyncServer.Service.Protocol.SyncProtocol.VerifyPassword, FileSyncServer.Service.Utils.EncryptData(this._PublicEncryptKeys, this.Password));
                        receivePackage = this.Connection.SendAndReceiveReply(messagePackage.GetBytes());
                        this.IsAuthorized = receivePackage.Protocol == FileSyncServer.Service.Protocol.SyncProtocol.OK;
                    }
                }
            }
        }
        private byte[] _PublicEncryptKeys;

        private string Password { get { return FileSyncServer.Service.ServiceConfig.Instance.AuthorizedPassword; } }
    }
}
