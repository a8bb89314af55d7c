/*
 * Gives callers one object for connecting, signing in and moving files to and from the sync
 * server. SyncClient owns a SyncConnection, which carries the authorization and file-transfer
 * helpers; the constructor subscribes to the transfer helper's three completion events and
 * re-raises them with SyncClient as the sender. SignIn must succeed before any download, upload or
 * remove does anything, because each one checks IsSignIn first and silently returns otherwise. The
 * event-argument classes copy name, size and kind from a file message package, and the transfer
 * one also maps the server's reply to a TransferFileDataResult.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace FileSyncClient.Service
{
    /// <summary>
    /// 文件传输事件参数
    /// </summary>
    public class ReceiveFileDataEventArgs : EventArgs
    {
        /// <summary>
        /// 文件全名
        /// </summary>
        public string FullName { get; private set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public int FileSize { get; private set; }
        public bool IsFile { get; private set; }
        public bool IsDirectory { get; private set; }
        /// <summary>
        /// Raised after the directory has been created or the file written at FullName, so FullName
        /// is the local path the data went to.
        /// </summary>
        internal ReceiveFileDataEventArgs(FileSyncServer.Service.Protocol.SyncFileMessagePackage package)
        {
            this.FullName = package.FullName;
            this.IsFile = package.IsFile;
            this.IsDirectory = package.IsDirectory;
            this.FileSize = package.Size;
        }
    }
    /// <summary>
    /// 文件传输事件参数
    /// </summary>
    public class TransferFileDataEventArgs : EventArgs
    {
        /// <summary>
        /// 文件全名
        /// </summary>
        public string FullName { get; private set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public int FileSize { get; private set; }
        public bool IsFile { get; private set; }
        public bool IsDirectory { get; private set; }
        public TransferFileDataResult Result { get; private set; }
        internal TransferFileDataEventArgs(FileSyncServer.Service.Protocol.SyncFileMessagePackage package, FileSyncServer.Service.Protocol.SyncProtocolPackage replyPackage)
        {
            this.FullName = package.FullName;
            this.IsFile = package.IsFile;
            this.IsDirectory = package.IsDirectory;
            this.FileSize = package.Size;
            // Only OK counts as success; Denial is kept apart, and Error or any other reply code
            // becomes Error.
            switch (replyPackage.Protocol)
            {
                case FileSyncServer.Service.Protocol.SyncProtocol.Denial: this.Result = TransferFileDataResult.Denial; break;
                case FileSyncServer.Service.Protocol.SyncProtocol.Error: this.Result = TransferFileDataResult.Error; break;
                case FileSyncServer.Service.Protocol.SyncProtocol.OK: this.Result = TransferFileDataResult.Success; break;
                default: this.Result = TransferFileDataResult.Error; break;
            }
        }
    }
    /// <summary>
    /// 文件传输结果
    /// </summary>
    public enum TransferFileDataResult
    {
        Success,
        Error,
        Denial
    }
    /// <summary>
    /// 文件同步客户端
    /// </summary>
    public class SyncClient : IDisposable
    {
        /// <summary>
        /// The private field events hold the subscribers; the public events only forward add and
        /// remove to them, and the private handlers below invoke them.
        /// </summary>
        event EventHandler<ReceiveFileDataEventArgs> _ReceiveFileComplete;
        /// <summary>
        /// 接收文件事件
        /// </summary>
        public event EventHandler<ReceiveFileDataEventArgs> ReceiveFileComplete { add { _ReceiveFileComplete += value; } remove { _ReceiveFileComplete -= value; } }
        event EventHandler<TransferFileDataEventArgs> _TransferFileComplete;
        /// <summary>
        /// 发送文件事件
        /// </summary>
        public event EventHandler<TransferFileDataEventArgs> TransferFileComplete { add { _TransferFileComplete += value; } remove { _TransferFileComplete -= value; } }
        event EventHandler<TransferFileDataEventArgs> _RemoveFileComplete;
        /// <summary>
        /// 删除文件
        /// </summary>
        public event EventHandler<TransferFileDataEventArgs> RemoveFileComplete { add { _RemoveFileComplete += value; } remove { _RemoveFileComplete -= value; } }
        public SyncClient()
        {
            // Creating the connection builds the TCP client and the authorization and transfer
            // helpers but opens nothing; SignIn does the connecting.
            this.Connection = new SyncConnection(this);
            // Forwarding is wired once here, and Connect reuses the same SyncConnection and
            // helpers, so handlers attached to SyncClient hear every transfer even after a
            // reconnect.
            this.Connection.FileTransfer.ReceiveFileComplete += new EventHandler<ReceiveFileDataEventArgs>(FileTransfer_ReceiveFileComplete);
            this.Connection.FileTransfer.TransferFileComplete += new EventHandler<TransferFileDataEventArgs>(FileTransfer_TransferFileComplete);
            this.Connection.FileTransfer.RemoveFileComplete += new EventHandler<TransferFileDataEventArgs>(FileTransfer_RemoveFileComplete);
        }
        protected SyncConnection Connection { get; private set; }
        public bool IsSignIn { get; private set; }
        /// <summary>
        /// 用户登陆
        /// </summary>
        public void SignIn(string ip, ushort port)
        {
            // Connect first closes any existing session, so calling SignIn again starts over; a
            // failed connect leaves IsConnected false and authorization is skipped.
            this.Connection.Connect(ip, port);
            if (this.Connection.IsConnected)
            {
                this.Connection.Authorization.SignIn();
            }
            // IsAuthorized was reset either by the Close inside Connect or by the SignIn call
            // itself, so a failed connect or a rejected password leaves IsSignIn false.
            this.IsSignIn = this.Connection.Authorization.IsAuthorized;
        }
        public void Close()
        {
            // Clearing IsSignIn makes every transfer method a no-op until the next successful
            // SignIn.
            this.IsSignIn = false;
            this.Connection.Close();
        }
        /// <summary>
        /// 下载文件
        /// </summary>
        public void DownloadFile(string fullName, bool isDirectory)
        {
            // Blocks until the whole reply has been read, including every entry of a directory
            // download.
            if (this.IsSignIn) this.Connection.FileTransfer.DownloadFile(fullName, isDirectory);
        }
        /// <summary>
        /// 多文件下载
        /// </summary>
        public void DownloadFile(params string[] fullNames)
        {
            if (this.IsSignIn)
            {
                foreach (string fullName in fullNames)
                {
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        // Each name is requested as a file if a local file exists at that path, as
                        // a directory if a local directory does, and is skipped when null, empty
                        // or neither; the check runs on the local file system, not the server.
                        if (File.Exists(fullName)) this.DownloadFile(fullName, false);
                        else if (Directory.Exists(fullName)) this.DownloadFile(fullName, true);
                    }
                }
            }
        }
        /// <summary>
        /// 上传
        /// </summary>
        public void UploadFile(string fullName, bool isDirectory)
        {
            if (this.IsSignIn) this.Connection.FileTransfer.UploadFile(fullName, isDirectory);
        }
        /// <summary>
        /// 多文件上传
        /// </summary>
        public void UploadFile(params string[] fullNames)
        {
            if (this.IsSignIn)
            {
                foreach (string fullName in fullNames)
                {
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        // Uses the same local existence test as the batch download, so a missing
                        // path sends nothing and raises no event.
                        if (File.Exists(fullName)) this.UploadFile(fullName, false);
                        else if (Directory.Exists(fullName)) this.UploadFile(fullName, true);
                    }
                }
            }
        }
        public void RemoveFile(string fullName, bool isDirectory)
        {
            if (this.IsSignIn) this.Connection.FileTransfer.RemoveFile(fullName, isDirectory);
        }

        /// <summary>
        /// 删除多个文件或文件夹
        /// </summary>
        public void RemoveFile(params string[] fullNames)
        {
            if (this.IsSignIn)
            {
                foreach (string fullName in fullNames)
                {
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        // A name that is neither a local file nor a local directory produces no
                        // request and no event.
                        if (File.Exists(fullName)) this.RemoveFile(fullName, false);
                        else if (Directory.Exists(fullName)) this.RemoveFile(fullName,true);
                    }
                }
            }
        }
       
        /// <summary>
        /// 接收文件完成事件
        /// </summary>
        private void FileTransfer_ReceiveFileComplete(object sender, ReceiveFileDataEventArgs e)
        {
            // Re-raised with SyncClient as the sender; the transfer helper that raised it is not
            // passed on.
            if (this._ReceiveFileComplete != null) this._ReceiveFileComplete(this, e);
        }
        /// <summary>
        /// 文件上传完成事件
        /// </summary>
        private void FileTransfer_TransferFileComplete(object sender, TransferFileDataEventArgs e)
        {
            if (this._TransferFileComplete != null) this._TransferFileComplete(this, e);
        }
        /// <summary>
        /// 删除文件事件
        /// </summary>
        private void FileTransfer_RemoveFileComplete(object sender, TransferFileDataEventArgs e)
        {
            if (this._RemoveFileComplete != null) this._RemoveFileComplete(this, e);
        }
        public void Dispose()
        {
            // Closing through Dispose still sends the server the Closed message first when the
            // connection is up.
            this.Connection.Dispose();
            this.Connection = null;
        }
    }
}
