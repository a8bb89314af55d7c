/*
 * Wraps the TCP socket to the sync server and gives the authorization and transfer helpers their
 * send and receive primitives. Each request is written and its reply read on the calling thread,
 * and replies are matched to requests only by their order on the stream. Close, and Connect
 * through it, drop authorization, so every new connection needs a new sign-in.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using FileSyncServer.Service;

namespace FileSyncClient.Service
{
    public class SyncConnection : IDisposable
    {
        /// <summary>
        /// Set to null by Close and recreated by Connect, because a closed TcpClient cannot connect
        /// again.
        /// </summary>
        private TcpClient Server;
        public SyncConnection(SyncClient client)
        {
            this.IsConnected = false;
            this.Client = client;
            this.Server = new TcpClient();
            this.Authorization = new SyncAuthorization(this);
            this.FileTransfer = new SyncFileTransfer(this);
        }
        public SyncClient Client { get; private set; }
        public string ServerIP { get; private set; }
        public ushort ServerPort { get; private set; }
        public bool IsConnected { get; private set; }
        internal SyncAuthorization Authorization { get; private set; }
        internal SyncFileTransfer FileTransfer { get; private set; }

        public void Connect(string ip, ushort port)
        {
            // Reconnecting closes the old session first, which also sends the server a Closed
            // message.
            if (this.IsConnected) this.Close();
            this.ServerIP = ip;
            this.ServerPort = port;
            if (!this.IsConnected)
            {
                // Any connect failure, such as a refused connection or a bad address, is
                // swallowed; callers learn of it only through IsConnected staying false.
                try
                {
                    if (this.Server == null) this.Server = new TcpClient();
                    Server.Connect(ServerIP, this.ServerPort);
                    this.IsConnected = this.Server.Connected;
                }
                catch { }
            }
        }
        public void Close()
        {
            if (this.Server != null)
            {
                if (this.IsConnected)
                {
                    // The server is told the session is ending before the socket goes away;
                    // joining the current thread with a 10 ms timeout simply waits that long
                    // first.
                    this.SendProtocol(FileSyncServer.Service.Protocol.SyncProtocol.Closed);
                    System.Threading.Thread.CurrentThread.Join(10);
                }
                this.Server.Close();
                this.Server = null;
            }
            // Authorization is dropped even when no socket existed, so IsAuthorized never outlives
            // the connection.
            this.Authorization.IsAuthorized=false;
            this.IsConnected = false;
        }

        #region 数据发送和接收
        /// <summary>
        /// 发送数据
        /// </summary>
        internal void Send(byte[] data)
        {
            SocketUtils.Send(this.Server, data);
        }
        internal void SendProtocol(FileSyncServer.Service.Protocol.SyncProtocol protocol)
        {
            this.Send(new FileSyncServer.Service.Protocol.SyncProtocolPackage(protocol).GetBytes());
        }
        internal void SendFile(string fileName)
        {
            SocketUtils.SendFile(this.Server, fileName);
        }
        internal FileSyncServer.Service.Protocol.SyncProtocolPackage SendAndReceiveReply(byte[] data)
        {
            this.Send(data);
            return this.ReceiveProtocolPackage();
        }
        internal FileSyncServer.Service.Protocol.SyncProtocolPackage SendProtocolAndReceiveReply(FileSyncServer.Service.Protocol.SyncProtocol protocol)
        {
            this.SendProtocol(protocol);
            return this.ReceiveProtocolPackage();
        }
        /// <summary>
        /// maxSize is the byte count announced by the header read just before.
        /// </summary>
        internal bool Receive(uint maxSize,out byte[] buffer)
        {
            return SocketUtils.Receive(this.Server, maxSize, out buffer);
        }
        internal bool ReceiveFile(string fileName,int fileSize)
        {
            return SocketUtils.ReceiveFile(this.Server, fileName, fileSize);
        }
        /// <summary>
        /// Reads one fixed-size header; a failed read returns SyncProtocolPackage.Empty instead of
        /// throwing, so callers must treat an unrecognized protocol as failure.
        /// </summary>
        internal FileSyncServer.Service.Protocol.SyncProtocolPackage ReceiveProtocolPackage()
        {
            byte[] buffer;
            if (this.Receive(FileSyncServer.Service.Protocol.SyncProtocolPackage.ProtocolPackageSize,out buffer))
            {
                return FileSyncServer.Service.Protocol.SyncProtocolPackage.FromBytes(buffer);
            }
            return FileSyncServer.Service.Protocol.SyncProtocolPackage.Empty;
        }
        #endregion

        public void Dispose()
        {
            if (IsConnected) this.Close();
            // Close already clears Server when connected; this block covers a socket that was
            // created but never connected.
            if (this.Server != null)
            {
                this.Server.Close();
                this.Server = null;
            }
        }

    }
}
