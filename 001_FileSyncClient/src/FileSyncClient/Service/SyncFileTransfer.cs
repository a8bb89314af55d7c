/*
 * Carries out downloads, uploads and removals over a SyncConnection, one synchronous request and
 * reply at a time, and raises a completion event for each file or directory handled. A download
 * sends one request and then reads a chain of entries, following it while the server marks each
 * entry as one of several, and writes an entry only if its path lies inside the requested name.
 * Uploads walk a local directory depth first, announcing each directory before sending its files
 * and then its subdirectories. Removal sends one request and reports the reply.
 */
using System;
using System.Text;
using System.IO;
using FileSyncServer.Service;

namespace FileSyncClient.Service
{
    /// <summary>
    /// 文件传输
    /// </summary>
    public class SyncFileTransfer
    {
        public SyncFileTransfer(SyncConnection connection)
        {
            this.Connection = connection;
        }
        public SyncConnection Connection { get; private set; }
        /// <summary>
        /// 下载文件
        /// </summary>
        public void DownloadFile(string fullName, bool isDirectory)
        {
            FileSyncServer.Service.Protocol.SyncFileMessagePackage sendPackage = new FileSyncServer.Service.Protocol.SyncFileMessagePackage(
                 FileSyncServer.Service.Protocol.SyncProtocol.DownloadFile, fullName, isDirectory);
           
            // Download and remove requests carry a path but no file content, so both set
            // IsEmptySize.
            sendPackage.IsEmptySize = true;
            FileSyncServer.Service.Protocol.SyncProtocolPackage receivePackage = this.Connection.SendAndReceiveReply(sendPackage.GetBytes());
            this.ReceiveFile(receivePackage, fullName);
        }
        /// <summary>
        /// 判断路径是否位于请求的文件或文件夹之内
        /// </summary>
        private static bool IsWithin(string baseName, string name)
        {
            // Both paths are made absolute and compared case-insensitively, with trailing
            // separators trimmed so a base with or without a final slash behaves the same.
            // Example: base C:\sync\docs accepts C:\sync\docs and C:\sync\docs\a.txt but rejects
            // C:\sync\docs2\a.txt, because the prefix test needs a separator right after the base.
            string basePath = Path.GetFullPath(baseName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string path = Path.GetFullPath(name);
            return string.Equals(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), basePath, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        private void ReceiveFile(FileSyncServer.Service.Protocol.SyncProtocolPackage package, string baseName)
        {
            // Any other header ends the download without an event.
            if (package.Protocol == FileSyncServer.Service.Protocol.SyncProtocol.DownloadFile)//文件数据
            {
                byte[] buffer;
                // The header's Size is the length of the file message that follows; a file's
                // content comes after that message.
                if (this.Connection.Receive(package.Size, out buffer))
                {
                    FileSyncServer.Service.Protocol.SyncFileMessagePackage receivePackage = FileSyncServer.Service.Protocol.SyncFileMessagePackage.FromBytes(package.Protocol, buffer);
                    // An entry outside the requested name ends the whole chain, not just that
                    // entry, and nothing further is read.
                    if (!IsWithin(baseName, receivePackage.FullName)) return;
                    if (receivePackage.IsDirectory)
                    {
                        Directory.CreateDirectory(receivePackage.FullName);
                        OnReceiveFileComplete(receivePackage);
                    }
                    else if (receivePackage.IsFile)
                    {
                        // Parent folders are created first so a file can be written even when no
                        // directory entry came before it.
                        Directory.CreateDirectory(Path.GetDirectoryName(receivePackage.FullName));
                        // Here Size is the file's byte count, read straight after the message.
                        this.Connection.ReceiveFile(receivePackage.FullName, receivePackage.Size);
                        OnReceiveFileComplete(receivePackage);
                    }
                    // IsMultiple means another entry follows: the next header is read and handled
                    // by this same method, so a download of n entries recurses n levels deep.
                    if (receivePackage.IsMultiple) this.ReceiveFile(this.Connection.ReceiveProtocolPackage(), baseName);
                }
            }
        }
        /// <summary>
        /// 上传
        /// </summary>
        public void UploadFile(string fullName, bool isDirectory)
        {
            if (isDirectory)
            {
                this.TransferDirectory(new DirectoryInfo(fullName));
            }
            else
            {
                this.TransferFile(fullName);
            }
        }
        /// <summary>
        /// 遍历文件夹并上传文件
        /// </summary>
        private void TransferDirectory(DirectoryInfo dir)
        {
            // A missing directory is skipped with no request and no event.
            if (!dir.Exists) return;
            FileSyncServer.Service.Protocol.SyncFileMessagePackage package = new FileSyncServer.Service.Protocol.SyncFileMessagePackage(
                  FileSyncServer.Service.Protocol.SyncProtocol.UploadFile, dir.FullName, true);
            // Each directory is announced and its reply awaited before any of its contents are
            // sent, so the server sees parents before children.
            FileSyncServer.Service.Protocol.SyncProtocolPackage replyPackage = this.Connection.SendAndReceiveReply(package.GetBytes());
            this.OnTransferFileComplete(package, replyPackage);
            foreach (FileInfo file in dir.GetFiles())
            {
                this.TransferFile(file.FullName);
            }
            foreach (DirectoryInfo directory in dir.GetDirectories())
            {
                this.TransferDirectory(directory);
            }
        }
        /// <summary>
        /// 上传文件
        /// </summary>
        private void TransferFile(string fileName)
        {
            FileSyncServer.Service.Protocol.SyncFileMessagePackage package = new FileSyncServer.Service.Protocol.SyncFileMessagePackage(
               FileSyncServer.Service.Protocol.SyncProtocol.UploadFile, fileName);
            // Header and file content go out back to back with no reply between them; the one
            // reply after the content gives the result for that file.
            this.Connection.Send(package.GetBytes());
            this.Connection.SendFile(fileName);
            FileSyncServer.Service.Protocol.SyncProtocolPackage replyPackage = this.Connection.ReceiveProtocolPackage();
            this.OnTransferFileComplete(package, replyPackage);
        }
        public void RemoveFile(string fullName, bool isDirectory)
        {
            FileSyncServer.Service.Protocol.SyncFileMessagePackage sendPackage = new FileSyncServer.Service.Protocol.SyncFileMessagePackage(
                 FileSyncServer.Service.Protocol.SyncProtocol.RemoveFile, fullName, isDirectory);

            sendPackage.IsEmptySize = true;
            FileSyncServer.Service.Protocol.SyncProtocolPackage receivePackage = this.Connection.SendAndReceiveReply(sendPackage.GetBytes());
            // Removal has its own event but reuses TransferFileDataEventArgs, so Result carries
            // the server's answer.
            this.OnRemoveFileComplete(sendPackage, receivePackage);
        }

        #region 事件
        /// <summary>
        /// Events fire on the thread that made the request, in the middle of the exchange, so a
        /// slow handler delays the next read from the stream.
        /// </summary>
        event EventHandler<ReceiveFileDataEventArgs> _ReceiveFileComplete;
        /// <summary>
        /// 接收文件事件
        /// </summary>
        public event EventHandler<ReceiveFileDataEventArgs> ReceiveFileComplete { add { _ReceiveFileComplete += value; } remove { _ReceiveFileComplete -= value; } }
        event EventHandler<TransferFileDataEventArgs> _TransferFileComplete;
        /// <summary>
        /// 文件上传完成事件
        /// </summary>
        public event EventHandler<TransferFileDataEventArgs> TransferFileComplete { add { _TransferFileComplete += value; } remove { _TransferFileComplete -= value; } }
        event EventHandler<TransferFileDataEventArgs> _RemoveFileComplete;
        /// <summary>
        /// 被删除时触发
        /// </summary>
        public event EventHandler<TransferFileDataEventArgs> RemoveFileComplete { add { _RemoveFileComplete += value; } remove { _RemoveFileComplete -= value; } }
        protected virtual void OnReceiveFileComplete(FileSyncServer.Service.Protocol.SyncFileMessagePackage package)
        {
            if (this._ReceiveFileComplete != null) this._ReceiveFileComplete(this, new ReceiveFileDataEventArgs(package));
        }
        protected virtual void OnTransferFileComplete(FileSyncServer.Service.Protocol.SyncFileMessagePackage package, FileSyncServer.Service.Protocol.SyncProtocolPackage replyPackage)
        {
            if (this._TransferFileComplete != null) this._TransferFileComplete(this, new TransferFileDataEventArgs(package, replyPackage));
        }
        protected virtual void OnRemoveFileComplete(FileSyncServer.Service.Protocol.SyncFileMessagePackage package, FileSyncServer.Service.Protocol.SyncProtocolPackage replyPackage)
        {
            if (this._RemoveFileComplete != null) this._RemoveFileComplete(this, new TransferFileDataEventArgs(package, replyPackage));
        }
        #endregion
    }
}
