/*
 * Blocking read and write helpers on a TcpClient, used by the connection code. Reads wait for data
 * with Socket.Poll, using ServiceConfig's ReceiveTimeout as the wait in microseconds, and stop
 * early on a timeout or a closed peer. Sends wait up to SendTimeout for the socket to become
 * writable. Each helper catches its own exceptions, so callers see failure only as a false result
 * or as data that never arrives.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace FileSyncServer.Service
{
    /// <summary>
    /// Socket 操作方法集
    /// </summary>
    public static class SocketUtils
    {
        /// <summary>
        /// 接收指定大小的数据
        /// </summary>
        /// <param name="client"></param>
        /// <param name="maxSize"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        internal static bool Receive(TcpClient client, uint maxSize, out byte[] buffer)
        {
            buffer = new byte[0];
            int hasRead = 0;
            int timeout = ServiceConfig.Instance.ReceiveTimeout;

            if (client.Connected)
            {
                try
                {
                    // The whole buffer is allocated up front. Callers pass the size from the
                    // protocol header, so that size bounds both the read and the allocation.
                    buffer = new byte[maxSize];

                    do
                    {
                        if (client.Available == 0)
                        {
                            // Poll waits up to timeout microseconds. False means no data arrived
                            // in time, and whatever was read so far is kept.
                            if (!client.Client.Poll(timeout, SelectMode.SelectRead))
                            {
                                break;
                            }

                            // A socket that polls readable with nothing available has been closed
                            // by the peer.
                            if (client.Available == 0) break;
                        }

                        int read = client.GetStream().Read(buffer, hasRead, buffer.Length - hasRead);
                        hasRead += read;

                    } while (hasRead < buffer.Length);


                    
                    // Example: with maxSize 100 and 60 bytes read before a timeout, the method
                    // returns a 60-byte array and true. If nothing was read, the full-size zeroed
                    // buffer is left in place and false is returned.
                    if (hasRead > 0 && hasRead < buffer.Length)
                    {
                        Array.Resize(ref buffer, hasRead);
                    }
                    
                }
                catch
                {
                    // Any socket or stream failure counts as nothing received.
                    hasRead = 0;
                }
            }

            return hasRead != 0;
        }

        /// <summary>
        /// 接收文件
        /// </summary>
        /// <param name="client"></param>
        /// <param name="fileName"></param>
        /// <param name="fileSize"></param>
        /// <returns></returns>
        internal static bool ReceiveFile(TcpClient client, string fileName, int fileSize)
        {
            int hasRead = 0;
            int timeout = ServiceConfig.Instance.ReceiveTimeout;

            if (client.Connected)
            {
                // Data goes to a temporary file first, so the target is replaced only once the
                // whole body has arrived.
                string tempFile = Path.GetTempFileName();
                byte[] bytes = new byte[1024];

                try
                {
                    using (FileStream fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                    {
                        while (hasRead < fileSize)
                        {
                            if (client.Available == 0)
                            {
                                if (!client.Client.Poll(timeout, SelectMode.SelectRead))
                                    break;

                                if (client.Available == 0) break;
                            }

                            // Reading at most the remaining byte count leaves the bytes of the
                            // next message on the stream.
                            int read = client.GetStream().Read(bytes, 0, Math.Min(bytes.Length, fileSize - hasRead));
                            hasRead += read;
                            // A zero-byte read means the peer closed the connection, which ends
                            // the loop short of fileSize.
                            if (read > 0)
                            {
                                fs.Write(bytes, 0, read);
                            }
                            else
                                break;

                        }
                    }
                }
                catch { hasRead = 0; }

                // 禁用残余文件下载
                if (hasRead >= fileSize)
                {
                    try
                    {
                        // Copy overwrites an existing target. A failed copy sets the result to
                        // false.
                        File.Copy(tempFile, fileName, true);
                    }
                    catch { hasRead = 0; }
                }

                try
                {
                    File.Delete(tempFile);
                }
                catch { }

            }

            // On a connected client, a fileSize of 0 reads nothing, copies an empty file into
            // place and returns true.
            return hasRead >= fileSize;
        }

        /// <summary>
        /// 发送文本
        /// </summary>
        /// <param name="client"></param>
        /// <param name="text"></param>
        internal static void Send(TcpClient client, string text)
        {
            Send(client, Utils.GetBytes(text));
        }

        /// <summary>
        /// 发送二进制数据
        /// </summary>
        /// <param name="client"></param>
        /// <param name="data"></param>
        internal static void Send(TcpClient client, byte[] data)
        {
            if (client.Connected)
            {
                try
                {
                    // If the socket does not become writable within SendTimeout microseconds, the
                    // data is dropped without notice; write errors are also swallowed.
                    if (client.Client.Poll(ServiceConfig.Instance.SendTimeout, SelectMode.SelectWrite))
                    {
                        NetworkStream ns = client.GetStream();
                        ns.Write(data, 0, data.Length);
                        ns.Flush();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// 发送文件
        /// </summary>
        /// <param name="client"></param>
        /// <param name="fileName"></param>
        internal static void SendFile(TcpClient client, string fileName)
        {
            if (client.Connected)
            {
                try
                {
                    if (client.Client.Poll(ServiceConfig.Instance.SendTimeout, SelectMode.SelectWrite))
                    {
                        NetworkStream ns = client.GetStream();
                        byte[] buffer = new byte[1024];
                        int hasRead = 0;

                        // Only raw file bytes are written, in 1024-byte chunks. The receiver knows
                        // where they end from the size sent before them in a file message.
                        using (FileStream fs = File.OpenRead(fileName))
                        {
                            while (fs.Position < fs.Length)
                            {
                                hasRead = fs.Read(buffer, 0, buffer.Length);
                                if (hasRead > 0)
                                {
                                    ns.Write(buffer, 0, hasRead);
                                }
                                else break;
                            }
                        }
                    }
                }
                catch { }
            }
        }
    }
}
