/*
 * Routes each incoming protocol header to the handler that owns it. Token and password requests go
 * to the connection's SyncAuthorization; download, upload and remove go to its SyncFileTransfer;
 * Closed closes the connection. Each handler reads its own payload using the size in the header.
 */
using FileSyncServer.Service.Protocol;

namespace FileSyncServer.Service
{
    public class SyncProtocolProcessor
    {
        public SyncConnection Connection { get; private set; }

        /// <summary>
        /// 初始化协议处理
        /// </summary>
        /// <param name="connection"></param>
        public SyncProtocolProcessor(SyncConnection connection)
        {
            Connection = connection;
        }

        #region 协议处理方法

        /// <summary>
        /// 处理客户端发过来的协议
        /// </summary>
        /// <param name="package"></param>
        public void Process(SyncProtocolPackage package)
        {
            // Protocol values not listed here fall through with no reply, and their payload is
            // left unread on the stream.
            switch (package.Protocol)
            {
                case SyncProtocol.GetAuthToken:
                    Connection.Authorization.SendAuthToken();
                    break;
                case SyncProtocol.VerifyPassword:
                    Connection.Authorization.VerifyPassword(package);
                    break;
                case SyncProtocol.DownloadFile:
                    Connection.FileTransfer.DownloadFile(package);
                    break;
                case SyncProtocol.UploadFile:
                    Connection.FileTransfer.UploadFile(package);
                    break;
                case SyncProtocol.RemoveFile:
                    Connection.FileTransfer.RemoveFile(package);
                    break;
                case SyncProtocol.Closed:
                    Connection.Close();
                    break;
            }
        }

        #endregion
    }
}
