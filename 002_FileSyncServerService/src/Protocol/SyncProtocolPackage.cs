/*
 * Defines the fixed 4-byte header that starts each message exchanged with a client: a SyncProtocol
 * code followed by a 16-bit size, both written and read with BitConverter. GetBytes and FromBytes
 * are inverses. FromBytes reports any unusable input by returning the shared Empty instance, which
 * IsEmpty detects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FileSyncServer.Service.Protocol {
    public class SyncProtocolPackage {
        // Statics

        public const int ProtocolPackageSize = 4;
        public static SyncProtocolPackage Empty = new SyncProtocolPackage();

        // Instance

        private SyncProtocolPackage() {
            Protocol = SyncProtocol.Empty;
            Size = 0;
        }

        public SyncProtocolPackage(SyncProtocol protocol) {
            this.Protocol = protocol;
            this.Size = 0;
        }

        public SyncProtocolPackage(SyncProtocol protocol, UInt16 size) {
            this.Protocol = protocol;
            this.Size = size;
        }

        // Functions

        public byte[] GetBytes() {
            List<byte> buffer = new List<byte>();

            // On a little-endian host, UploadFile with size 300 becomes 59 02 2C 01: the code 601
            // comes first, then the size, each in host byte order.
            buffer.AddRange(BitConverter.GetBytes((UInt16)Protocol));
            buffer.AddRange(BitConverter.GetBytes(Size));

            return buffer.ToArray();
        }

        public static SyncProtocolPackage FromBytes(byte[] data) {
            // Any length other than 4 yields Empty, while any 16-bit code is accepted, even one
            // not named in the enum.
            if (data.Length != ProtocolPackageSize) return Empty;

            try {
                return new SyncProtocolPackage((SyncProtocol)BitConverter.ToUInt16(data, 0), BitConverter.ToUInt16(data, 2));
            }
            catch {
                return Empty;
            }
        }

        // Properties

        public SyncProtocol Protocol { get; private set; }
        public UInt16 Size { get; private set; }
        public bool IsEmpty { get {
                return Protocol == SyncProtocol.Empty;
            } }
    }
    public enum SyncProtocol : ushort {
        Empty = 0,

        GetAuthToken = 501,
        VerifyPassword = 502,

        UploadFile = 601,
        DownloadFile = 602,
        RemoveFile = 603,

        OK = 100,
        Error = 101,
        Denial = 102,

        AuthToken = 505,

        FileData = 605,

        Closed = 886,
    }
}
