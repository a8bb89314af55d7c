/*
 * Serves one client socket. Request queues DoRequest on the thread pool, which starts an
 * asynchronous read, and OnReceiveProtocolPackage gathers bytes until it holds a full 4-byte
 * header, then parses it and hands any non-empty package to the protocol processor. The processor,
 * authorization and file-transfer helpers are built with this connection, so they can use its
 * internal send and receive methods on the same client. After each handled header, reading starts
 * again while the server runs and the client stays connected. Otherwise the callback closes the
 * socket, sending Closed first when only the server has stopped.
 */
using FileSyncServer.Service.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FileSyncServer.Service {
    public class SyncConnection {
        // Request

        public static void Request(SyncServer server, TcpClient client) {
            SyncConnection conn = new SyncConnection(server, client);
            ThreadPool.QueueUserWorkItem(conn.DoRequest, conn);
        }

        private void DoRequest(object stateInfo) {
            _ProtocolPackageBuffer.Clear();
            // Reads at most one header's worth of bytes, and the callback carries on from there.
            Client.GetStream().BeginRead(_ReceiveBuffer, 0, _ReceiveBuffer.Length, _OnReceiveProtocolPackageCallBack, null);
        }

        // Service Functions
        
        internal void Send(byte[] data) {
            SocketUtils.Send(Client, data);
        }

        internal void SendProtocol(SyncProtocol protocol) {
            // The reply header carries a size of 0.
            Send(new SyncProtocolPackage(protocol).GetBytes());
        }

        internal void SendFile(string fileName) {
            SocketUtils.SendFile(Client, fileName);
        }

        /// <summary>
        /// The flag stops the callback from starting another read, and Client is null afterwards,
        /// which the callback's finally block checks before closing.
        /// </summary>
        public void Close() {
            _IsClientDisconnected = true;
            Client.Close();
            Client = null;
        }

        internal bool Receive(uint maxSize, out byte[] buffer) {
            return SocketUtils.Receive(Client, maxSize, out buffer);
        }

        internal bool ReceiveFile(string fileName, int fileSize) {
            return SocketUtils.ReceiveFile(Client, fileName, fileSize);
        }

        internal SyncProtocolPackage ReceiveProtocolPackage() {
            byte[] buffer;
            // This synchronous path needs exactly 4 bytes, and anything else becomes Empty.
            if (Receive(SyncProtocolPackage.ProtocolPackageSize, out buffer)) return SyncProtocolPackage.FromBytes(buffer);
            else return SyncProtocolPackage.Empty;
        }

        // Events Handlers

        private void OnReceiveProtocolPackage(IAsyncResult result) {
            try {
                int rec;
                lock (Client.GetStream()) {
                    rec = Client.GetStream().EndRead(result);
                }

                // A read of 0 bytes means the peer closed its side of the connection.
                if (rec < 1) {
                    _IsClientDisconnected = true;
                    return;
                }

                for (int i = 0; i < rec; i++) {
                    _ProtocolPackageBuffer.Add(_ReceiveBuffer[i]);
                }

                // While the header is incomplete the next read is chained for its missing bytes
                // only, so no payload byte is taken into the header.
                if (_ProtocolPackageBuffer.Count < SyncProtocolPackage.ProtocolPackageSize) {
                    Client.GetStream().BeginRead(_ReceiveBuffer, 0, SyncProtocolPackage.ProtocolPackageSize - _ProtocolPackageBuffer.Count, _OnReceiveProtocolPackageCallBack, Client.GetStream());
                    return;
                }

                SyncProtocolPackage protocolPackage = SyncProtocolPackage.FromBytes(_ProtocolPackageBuffer.ToArray());
                // A header that cannot be parsed is dropped without a reply, and reading goes on.
                if (!protocolPackage.IsEmpty) {
                    ProtocolProcessor.Process(protocolPackage);
                }

                if (Server.IsRunning && !_IsClientDisconnected) {
                    // The buffer is cleared only after processing, so the next header starts from
                    // an empty buffer.
                    _ProtocolPackageBuffer.Clear();
                    lock (Client.GetStream())
                        Client.GetStream().BeginRead(_ReceiveBuffer, 0, _ReceiveBuffer.Length, _OnReceiveProtocolPackageCallBack, null);
                }
            }
            catch {
                // Any exception, including one thrown while processing, ends the connection.
                _IsClientDisconnected = true;
            }
            finally {
                if (Client != null) {
                    if (_IsClientDisconnected || !Server.IsRunning) {
                        // Closed is sent only when the server stopped while the client was still
                        // connected, so a client that disconnected or failed gets no message.
                        if (!_IsClientDisconnected && !Server.IsRunning) {
                            SendProtocol(SyncProtocol.Closed);
                        }

                        Close();
                    }
                }
            }
        }

        // Instance

        private byte[] _ReceiveBuffer;
        private List<byte> _ProtocolPackageBuffer;
        private AsyncCallback _OnReceiveProtocolPackageCallBack;
        private bool _IsClientDisconnected;

        private SyncConnection(SyncServer server, TcpClient client) {
            Server = server;
            Client = client;

            // Sized to one header, so a full-length read never takes bytes past it.
            _ReceiveBuffer = new byte[SyncProtocolPackage.ProtocolPackageSize];
            _ProtocolPackageBuffer = new List<byte>();
            _OnReceiveProtocolPackageCallBack = new AsyncCallback(OnReceiveProtocolPackage);
            _IsClientDisconnected = false;

            // Each helper gets this connection, so protocol handling reads and writes the same
            // client stream that the header loop uses.
            ProtocolProcessor = new SyncProtocolProcessor(this);
            Authorization = new SyncAuthorization(this);
            FileTransfer = new SyncFileTransfer(this);
        }

        // Fields

        private SyncProtocolProcessor ProtocolProcessor;
        internal SyncAuthorization Authorization { get; private set; }
        internal SyncFileTransfer FileTransfer { get; private set; }

        // Properties

        private TcpClient Client { get; set; }
        private SyncServer Server { get; set; }
    }
}
