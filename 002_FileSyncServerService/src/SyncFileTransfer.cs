/*
 * Carries out the download, upload and remove requests of one connection. Each public method first
 * checks Connection.Authorization.IsAuthorized and replies Denial if it is not set. It then reads
 * package.Size payload bytes and parses them with SyncFileMessagePackage.FromBytes, which maps the
 * client path under the sync root. Uploads and removals act on the disk and reply with a single
 * protocol code. Downloads reply with file messages followed by raw file bytes, and folders are
 * streamed recursively.
 */
using System.IO;

using FileSyncServer.Service.Protocol;

namespace FileSyncServer.Service
{
    public class SyncFileTransfer
    {
        /// <summary>
        /// 链接对象
        /// </summary>
        public SyncConnection Connection { get; private set; }

        /// <summary>
        /// 初始化文件传输处理程序
        /// </summary>
        /// <param name="connection"></param>
        public SyncFileTransfer(SyncConnection connection)
        {
            Connection = connection;
        }

        #region DownloadFile 下载文件方法

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="package"></param>
        public void DownloadFile(SyncProtocolPackage package)
        {
            // 判断是否授权
            if (Connection.Authorization.IsAuthorized)
            {
                byte[] bytes = null;
                if (Connection.Receive(package.Size, out bytes))
                {
                    SyncFileMessagePackage msg = SyncFileMessagePackage.FromBytes(package.Protocol, bytes);
                    // Anything that is neither file nor folder, such as a path outside the root,
                    // gets a plain OK, the same reply as a missing file.
                    if (msg.IsFile) TransferFile(msg);
                    else if (msg.IsDirectory) TransferDirectory(msg);
                    else Connection.SendProtocol(SyncProtocol.OK);

                }
                else
                {
                    Connection.SendProtocol(SyncProtocol.Error);
                }
            }
            else
            {
                Connection.SendProtocol(SyncProtocol.Denial);
            }
        }

        // 传输文件
        void TransferFile(SyncFileMessagePackage package)
        {
            // A fresh package built from the path reads its size from disk when GetBytes runs, and
            // that size tells the client how many raw bytes follow.
            SyncFileMessagePackage pck = new SyncFileMessagePackage(SyncProtocol.DownloadFile, package.FullName);
            // A file missing on the server gets a plain OK, so the client keeps its own copy.
            if (!File.Exists(pck.FullName)) Connection.SendProtocol(SyncProtocol.OK);
            else
            {
                Connection.Send(pck.GetBytes());
                Connection.SendFile(pck.FullName);
            }
        }

        // 传输文件夹
        void TransferDirectory(SyncFileMessagePackage package)
        {
            // A missing folder gets OK. An existing one is answered with a stream of file messages
            // and closes with a folder message that lacks the IsMultiple flag, which marks the end
            // of the transfer.
            var directory = new DirectoryInfo(package.FullName);
            if (!directory.Exists) Connection.SendProtocol(SyncProtocol.OK);
            else
            {
                // 看看这个文件夹下有没有文件
                var files = directory.GetFiles();
                // Example: folder A holding file x and subfolder B with file y is sent as x (file,
                // multiple), B (folder, multiple), y (file, multiple), then A (folder, not
                // multiple).
                var dirs = directory.GetDirectories();

                // With no entries, the loops are skipped and only the closing folder message goes
                // out.
                if (files.Length > 0 || dirs.Length > 0)
                {
                    // 如果有文件，则先把文件发送完
                    foreach (var f in files)
                    {
                        var pck = new SyncFileMessagePackage(SyncProtocol.DownloadFile, f.FullName, false, true);
                        Connection.Send(pck.GetBytes());
                        Connection.SendFile(f.FullName);
                    }

                    // 子文件夹
                    foreach (var dir in dirs)
                    {
                        TransferDirectory(dir);
                    }
                }
                
 
                // 最后，文件(夹)发送完后，发送一个确认信息
                var con = new SyncFileMessagePackage(SyncProtocol.DownloadFile, package.FullName, true);
                Connection.Send(con.GetBytes());
            }
        }

        void TransferDirectory(DirectoryInfo dir)
        {
            // The subfolder message goes before its contents, so the receiver can create the
            // folder before its files arrive. Subfolders get no closing message of their own.
            var pck = new SyncFileMessagePackage(SyncProtocol.DownloadFile, dir.FullName, true, true);
            Connection.Send(pck.GetBytes());

            foreach (var f in dir.GetFiles())
            {
                var pck2 = new SyncFileMessagePackage(SyncProtocol.DownloadFile, f.FullName, false, true);
                Connection.Send(pck2.GetBytes());
                Connection.SendFile(f.FullName);

            }

            // Recursion is depth-first, with one level of call stack per folder level.
            foreach (var d in dir.GetDirectories())
            {
                TransferDirectory(d);
            }
        }

        #endregion

        #region UploadFile 上传文件方法

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="package"></param>
        public void UploadFile(SyncProtocolPackage package)
        {
            // 先判断是否授权
            if (Connection.Authorization.IsAuthorized) ReceiveFile(package);
            else Connection.SendProtocol(SyncProtocol.Denial);
        }

        // 接收文件操作方法
        void ReceiveFile(SyncProtocolPackage package)
        {
            // Only UploadFile is acted on; any other protocol value gets no reply at all. A path
            // that is neither file nor folder, such as one outside the root, gets Error.
            if (package.Protocol == SyncProtocol.UploadFile)
            {
                byte[] buffer = null; 
                // 由于包头中已有下一段数据的长度了，所以直接读文件名（文件夹名）就行了
                if (Connection.Receive(package.Size, out buffer))
                {

                    // The header payload holds only the file message. For a file, its Size field
                    // gives the number of raw bytes that follow on the stream.
                    var msg = SyncFileMessagePackage.FromBytes(package.Protocol, buffer);
                    if (msg.IsDirectory)
                    {
                        // 客户端上传文件夹，直接创建
                        try
                        {
                            // CreateDirectory also succeeds when the folder already exists, so a
                            // repeated folder upload still answers OK.
                            Directory.CreateDirectory(msg.FullName);
                            Connection.SendProtocol(SyncProtocol.OK);
                        }
                        catch
                        {
                            Connection.SendProtocol(SyncProtocol.Error);
                        }                       
                    }
                    else if (msg.IsFile)
                    {
                        // 客户端上传文件
                        bool isOK = true;

                        // 先判断文件夹是否存在，不存在，则创建。防止接收文件时磁盘异常
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(msg.FullName));
                        }
                        catch { isOK = false; }

                        // ReceiveFile returns true only when the full declared size was read and
                        // copied into place; it runs first so the body is read off the stream
                        // even when the folder could not be made.
                        if (Connection.ReceiveFile(msg.FullName, msg.Size) && isOK)
                            Connection.SendProtocol(SyncProtocol.OK);
                        else
                            Connection.SendProtocol(SyncProtocol.Error);
                    }
                    else Connection.SendProtocol(SyncProtocol.Error);
                }
                else
                {
                    // Error is also sent when the file message could not be read; no file is
                    // written in that case.
                    Connection.SendProtocol(SyncProtocol.Error);
                }
            }
        }

        #endregion

        #region RemoveFile 移除文件

        /// <summary>
        /// 移除文件
        /// </summary>
        public void RemoveFile(SyncProtocolPackage package)
        {
            // Deletion is recursive for folders; a path outside the root gives null FullName and,
            // like an unmatched type, gets Error.
            if (Connection.Authorization.IsAuthorized)
            {
                byte[] bytes = null;
                if (Connection.Receive(package.Size, out bytes))
                {
                    // Whether a folder or a file is removed depends on the type flag sent by the
                    // client, not on what is on disk.
                    SyncFileMessagePackage msg = SyncFileMessagePackage.FromBytes(package.Protocol, bytes);
                    if (msg.IsDirectory)
                    {
                        try
                        {
                            // The recursive flag removes the folder with all its contents, and a
                            // missing folder throws and answers Error. An empty or lone-separator
                            // path resolves to the root itself, so that request deletes the whole
                            // sync root.
                            Directory.Delete(msg.FullName, true);
                            Connection.SendProtocol(SyncProtocol.OK);
                        }
                        catch
                        {
                            Connection.SendProtocol(SyncProtocol.Error);
                        }
                    }
                    else if (msg.IsFile)
                    {
                        try
                        {
                            // File.Delete does not throw for a missing file, so removing an absent
                            // file still answers OK.
                            File.Delete(msg.FullName);
                            Connection.SendProtocol(SyncProtocol.OK);
                        }
                        catch
                        {
                            Connection.SendProtocol(SyncProtocol.Error);
                        }
                    }
                    else Connection.SendProtocol(SyncProtocol.Error);
                }
                else
                {
                    Connection.SendProtocol(SyncProtocol.Error);
                }
            }
            else
            {
                Connection.SendProtocol(SyncProtocol.Denial);
            }
        }

        #endregion
    }
}
