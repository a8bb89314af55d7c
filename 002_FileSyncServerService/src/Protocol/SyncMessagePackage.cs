/*
 * Prefixes a payload with a SyncProtocolPackage header that carries the protocol and the payload
 * length, producing the bytes written to the socket. Both constructors fix the length at
 * construction, so the header always matches Data.
 */
using System.Collections.Generic;

namespace FileSyncServer.Service.Protocol
{
    /// <summary>
    /// 信息包
    /// </summary>
    public class SyncMessagePackage
    {
        /// <summary>
        /// 协议包头
        /// </summary>
        protected SyncProtocolPackage ProtocolPackage { get; private set; }

        /// <summary>
        /// 数据源
        /// </summary>
        protected virtual byte[] Data { get; private set; }

        /// <summary>
        /// 初始化协议包头
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="message"></param>
        public SyncMessagePackage(SyncProtocol protocol, string message)
        {
            Data = Utils.GetBytes(message);
            // The length is cast to ushort, so the header can describe payloads of at most 65535
            // bytes.
            ProtocolPackage = new SyncProtocolPackage(protocol, (ushort)Data.Length);
        }

        /// <summary>
        /// 初始化协议包头
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="data"></param>
        public SyncMessagePackage(SyncProtocol protocol, byte[] data)
        {
            Data = data;
            ProtocolPackage = new SyncProtocolPackage(protocol, (ushort)Data.Length);
        }

        /// <summary>
        /// 获取二进制数据
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(ProtocolPackage.GetBytes());
            // A null or empty payload yields the header alone.
            if (Data != null && Data.Length > 0) bytes.AddRange(Data);

            return bytes.ToArray();
        }
    }
}
