/*
 * Describes one file or folder entry exchanged during sync and converts it to and from bytes.
 * GetBytes lays out a one-byte set of type flags, a four-byte Int32 size and the UTF-8 path
 * relative to the sync root. It then wraps that payload in a SyncMessagePackage header for the
 * given protocol. FromBytes reverses the payload part and maps the path back under the root. Size
 * is read lazily from disk for outgoing files unless it was set from received data or cleared
 * through IsEmptySize.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace FileSyncServer.Service.Protocol
{
    public class SyncFileMessagePackage
    {
        /// <summary>
        /// -1 means not yet known. The Size getter replaces it on first read, so it stays negative
        /// only while IsEmptySize is set.
        /// </summary>
        private int _Size = -1;
        private bool _IsEmptySize = false;
        /// <summary>
        /// Bit flags combined in the first payload byte. For example, a folder sent as part of a
        /// multi-entry transfer carries 0x02 | 0x04 = 0x06.
        /// </summary>
        [Flags]
        private enum FileMessageType : byte
        {
            Unknown = 0x00,
            File = 0x01,
            Directory = 0x02,
            IsMultiple = 0x04,
        }

        /// <summary>
        /// 初始化文件信息实例
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="fileName"></param>
        public SyncFileMessagePackage(SyncProtocol protocol, string fileName)
        {
            MessageType = FileMessageType.File;
            FullName = fileName;
            IsMultiple = false;
            Protocol = protocol;
        }

        /// <summary>
        /// 初始化文件信息实例
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="fullName"></param>
        /// <param name="isDirectory"></param>
        public SyncFileMessagePackage(SyncProtocol protocol, string fullName, bool isDirectory)
        {
            MessageType = isDirectory ? FileMessageType.Directory : FileMessageType.File;
            FullName = fullName;
            IsMultiple = false;
            Protocol = protocol;
        }

        /// <summary>
        /// 初始化文件信息实例
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="fullName"></param>
        /// <param name="isDirectory"></param>
        public SyncFileMessagePackage(SyncProtocol protocol, string fullName, bool isDirectory, bool isMultiple)
        {
            MessageType = isDirectory ? FileMessageType.Directory : FileMessageType.File;
            FullName = fullName;
            IsMultiple = isMultiple;
            Protocol = protocol;
        }

        /// <summary>
        /// 获取操作类型
        /// </summary>
        public SyncProtocol Protocol { get; private set; }

        /// <summary>
        /// 获取文件信息类型
        /// </summary>
        private FileMessageType MessageType { get; set; }

        /// <summary>
        /// 获取从磁盘根目录开始的完整路径
        /// </summary>
        public string FullName { get; private set; }

        /// <summary>
        /// 获取一个值，表示是否是一个文件
        /// </summary>
        public bool IsFile
        {
            get
            {
                // A null or empty FullName makes both IsFile and IsDirectory false. FromBytes
                // produces one for paths that resolve outside the root and for payloads under five
                // bytes.
                return !String.IsNullOrEmpty(FullName) && (MessageType & FileMessageType.File) == FileMessageType.File;
            }
        }

        /// <summary>
        /// 获取一个值，表示是否是一个文件夹
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                return !String.IsNullOrEmpty(FullName) && (MessageType & FileMessageType.Directory) == FileMessageType.Directory;
            }
        }

        /// <summary>
        /// 获取一个值，表示是否是一个文件传输
        /// </summary>
        public bool IsMultiple { get; private set; }

        /// <summary>
        /// 提示包大小为空
        /// </summary>
        public bool IsEmptySize
        {
            get
            {
                return _IsEmptySize;
            }
            set
            {
                _IsEmptySize = value;
                // Setting true drops any known size, so the getter returns -1 without touching the
                // disk.
                if (value) _Size = -1;
            }
        }

        /// <summary>
        /// 文件大小
        /// </summary>
        public int Size
        {
            get
            {
                // The size is worked out once. For an existing file the disk length is cached,
                // otherwise 0. A negative size parsed from received data is also replaced here by
                // the local file's length.
                if (!_IsEmptySize && _Size < 0)
                {
                    _Size = 0;
                    if (IsFile)
                    {
                        var file = new FileInfo(FullName);
                        if (file.Exists) _Size = (int)file.Length;
                    }
                }
                return _Size;
            }
            private set
            {
                _Size = value;
            }
        }

        /// <summary>
        /// 获取二进制数据
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// 信息包类型为1字节，完整路径即为否是文件夹标识以及文件分包标识
        /// 从完整路径开始到信息结束，实际上字节非定长，但视为定长。
        /// </remarks>
        public virtual byte[] GetBytes()
        {
            // The flag is ORed into MessageType in place, so the object keeps it after the call;
            // repeating the call changes nothing further.
            if (IsMultiple)
            {
                MessageType = MessageType | FileMessageType.IsMultiple;
            }

            List<byte> bytes = new List<byte>();
            bytes.Add((byte)MessageType);
            // BitConverter uses the machine's byte order, and FromBytes reads it back with the
            // same converter.
            bytes.AddRange(BitConverter.GetBytes(Size));
            // Example: with root D:\Sync and FullName D:\Sync\a\b.txt, the path field carries
            // \a\b.txt.
            bytes.AddRange(Utils.GetBytes(SyncPathConfig.RemoveRootPath(FullName)));
            return new SyncMessagePackage(Protocol, bytes.ToArray()).GetBytes();
        }

        /// <summary>
        /// 将二进制数据转换为相应文件（夹）信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static SyncFileMessagePackage FromBytes(SyncProtocol protocol, byte[] data)
        {
            // Starts as a File entry with no name. A payload shorter than five bytes therefore
            // yields a package that is neither file nor folder, and its Size reads as 0.
            SyncFileMessagePackage package = new SyncFileMessagePackage(protocol, null);

            if (data.Length >= 5)
            {
                // 开始解析包
                package.MessageType = (FileMessageType)data[0];
                package.IsMultiple = (package.MessageType & FileMessageType.IsMultiple) == FileMessageType.IsMultiple;

                package.Size = BitConverter.ToInt32(data, 1);

                package.FullName = SyncPathConfig.CombineRootPath(Utils.GetString(data, 5));
            }

            return package;
        }
    }
}
