/*
 * Builds an outgoing message as a protocol header whose size field holds the payload length,
 * followed by the payload bytes; string messages are UTF-8 encoded through Utils first.
 */
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using FileSyncServer.Service;

namespace FileSyncServer.Service.Protocol
{
    public class SyncMessagePackage
    {
        public SyncMessagePackage(SyncProtocol protocol,string message)
        {
            this.Data = Utils.GetBytes(message);
            // The length is cast to ushort, so a payload of 65,536 bytes or more announces a
            // wrapped size; 70,000 bytes would announce 4,464.
            this.ProtocolPackage = new SyncProtocolPackage(protocol, (ushort)(this.Data.Length));
        }
        public SyncMessagePackage(SyncProtocol protocol, byte[] data)
        {
            this.Data = data;
            this.ProtocolPackage = new SyncProtocolPackage(protocol, (ushort)(this.Data.Length));
        }

        protected SyncProtocolPackage ProtocolPackage { get; private set; }
        protected virtual byte[] Data { get; private set; }

        public byte[] GetBytes()
        {
            List<byte> list = new List<byte>();
            list.AddRange(this.ProtocolPackage.GetBytes());
            // Null or empty data yields the header alone.
            if (this.Data != null && this.Data.Length != 0) list.AddRange(this.Data);
            return list.ToArray();
        }
    }
}
