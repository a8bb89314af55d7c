/*
 * Integration tests that host the real server on loopback and drive the real client against it,
 * covering sign-in, upload, download, removal, ending a session, the console host's start failure,
 * a request sent before sign-in, and package round trips. The extern alias keeps the client
 * assembly's ServiceConfig and event types apart from the server's, which share namespace names.
 * Each test gets a fresh instance: the constructor picks a port, makes temp roots, points both
 * configs at them and starts the server, and Dispose stops the server and deletes the roots.
 * Handlers attached in SignIn collect completion events into lists that the assertions count.
 */
extern alias client;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FileSyncServer.Service;
using FileSyncServer.Service.Protocol;
using Xunit;
using ClientConfig = client::FileSyncServer.Service.ServiceConfig;
using ReceiveFileDataEventArgs = client::FileSyncClient.Service.ReceiveFileDataEventArgs;
using SyncClient = client::FileSyncClient.Service.SyncClient;
using TransferFileDataEventArgs = client::FileSyncClient.Service.TransferFileDataEventArgs;
using TransferFileDataResult = client::FileSyncClient.Service.TransferFileDataResult;

// Both sides read one ServiceConfig singleton each, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileSync.Tests
{
    /// <summary>
    /// Hosts the real SyncServer on a free loopback port, with temp folders as the server's and
    /// the client's roots, and drives the real SyncClient against it.
    /// </summary>
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own pair of empty roots.
        /// </summary>
        readonly string _ServerRoot = Directory.CreateTempSubdirectory("filesync-server").FullName;
        readonly string _ClientRoot = Directory.CreateTempSubdirectory("filesync-client").FullName;
        readonly SyncServer _Server = new SyncServer();
        /// <summary>
        /// These lists are shared by every client a test signs in, so a count covers all of that
        /// test's clients.
        /// </summary>
        readonly List<TransferFileDataEventArgs> _Transferred = new List<TransferFileDataEventArgs>();
        readonly List<TransferFileDataEventArgs> _Removed = new List<TransferFileDataEventArgs>();
        readonly List<ReceiveFileDataEventArgs> _Received = new List<ReceiveFileDataEventArgs>();

        public SyncTests()
        {
            // Binding port 0 makes the OS choose a free port. The probe is stopped so the server
            // can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ushort port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // These configs are process-wide singletons, so each test resets them here. This also
            // undoes the wrong password set by the sign-in test. The client's password is copied
            // from the server's so that sign-in succeeds by default.
            ServiceConfig.Instance.ServerPort = port;
            ServiceConfig.Instance.ServicePath = _ServerRoot;
            ClientConfig.Instance.ServerPort = port;
            ClientConfig.Instance.ServicePath = _ClientRoot;
            ClientConfig.Instance.AuthorizedPassword = ServiceConfig.Instance.AuthorizedPassword;
            // If the server fails to start, the test fails during construction.
            Assert.True(_Server.Start());
        }

        public void Dispose()
        {
            _Server.Stop();
            // Recursive deletes remove whatever the test or the server wrote under the roots.
            Directory.Delete(_ServerRoot, true);
            Directory.Delete(_ClientRoot, true);
        }

        SyncClient SignIn()
        {
            // A new client is made on each call, and its handlers are in place before sign-in. A
            // failed sign-in does not throw, so callers check IsSignIn.
            SyncClient client = new SyncClient();
            client.TransferFileComplete += (sender, e) => _Transferred.Add(e);
            client.RemoveFileComplete += (sender, e) => _Removed.Add(e);
            client.ReceiveFileComplete += (sender, e) => _Received.Add(e);
            client.SignIn(ClientConfig.Instance.ServerIP, ClientConfig.Instance.ServerPort);
            return client;
        }

        static string Write(string root, string relative, string text)
        {
            // Missing parent folders are created so nested relatives such as dir/sub/b.txt can be
            // written. The full path is returned for use in client calls.
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void SignInSucceedsOnlyWithTheRightPassword()
        {
            SyncClient client = SignIn();
            Assert.True(client.IsSignIn);
            client.Close();

            // Only the client's copy of the password changes, so the server still expects the
            // original one.
            ClientConfig.Instance.AuthorizedPassword = "wrong password";
            client = SignIn();
            Assert.False(client.IsSignIn);
            client.Close();
        }

        [Fact]
        public void UploadPutsAFileAndAFolderUnderTheServerRoot()
        {
            string file = Write(_ClientRoot, "a.txt", "file a");
            Write(_ClientRoot, "dir/sub/b.txt", "file b");

            SyncClient client = SignIn();
            // A folder path uploads its whole tree, and each entry raises its own completion
            // event.
            client.UploadFile(file, Path.Combine(_ClientRoot, "dir"));
            client.Close();

            Assert.Equal("file a", File.ReadAllText(Path.Combine(_ServerRoot, "a.txt")));
            Assert.Equal("file b", File.ReadAllText(Path.Combine(_ServerRoot, "dir", "sub", "b.txt")));
            // a.txt, dir, dir/sub and dir/sub/b.txt
            Assert.Equal(4, _Transferred.Count);
            Assert.All(_Transferred, e => Assert.Equal(TransferFileDataResult.Success, e.Result));
        }

        [Fact]
        public void DownloadBringsTheServersFileAndFolderIntoTheClientRoot()
        {
            Write(_ServerRoot, "a.txt", "server a");
            Write(_ServerRoot, "dir/top.txt", "server top");
            Write(_ServerRoot, "dir/sub/b.txt", "server b");
            Directory.CreateDirectory(Path.Combine(_ServerRoot, "dir", "empty"));
            string file = Write(_ClientRoot, "a.txt", "old local a");
            string localOnly = Write(_ClientRoot, "local.txt", "only here");

            SyncClient client = SignIn();
            // The existing local a.txt must be replaced by the server's content.
            client.DownloadFile(file, false);
            client.DownloadFile(Path.Combine(_ClientRoot, "dir"), true);
            // local.txt has no counterpart on the server: it keeps its content and adds no
            // received event.
            client.DownloadFile(localOnly, false);
            client.Close();

            Assert.Equal("server a", File.ReadAllText(file));
            Assert.Equal("only here", File.ReadAllText(localOnly));
            Assert.Equal("server top", File.ReadAllText(Path.Combine(_ClientRoot, "dir", "top.txt")));
            Assert.Equal("server b", File.ReadAllText(Path.Combine(_ClientRoot, "dir", "sub", "b.txt")));
            Assert.True(Directory.Exists(Path.Combine(_ClientRoot, "dir", "empty")));
            // a.txt, then dir's top.txt, sub, b.txt, empty and the closing dir message
            Assert.Equal(6, _Received.Count);
        }

        [Fact]
        public void RemoveDeletesAFileAndAFolderOnTheServer()
        {
            Write(_ServerRoot, "a.txt", "server a");
            Write(_ServerRoot, "dir/sub/b.txt", "server b");
            string file = Write(_ClientRoot, "a.txt", "local a");
            // dir is taken from a local file's parent so the folder exists locally. On the server,
            // dir holds a nested sub and must be removed as a whole.
            string dir = Path.GetDirectoryName(Write(_ClientRoot, "dir/b.txt", "local b"));

            SyncClient client = SignIn();
            client.RemoveFile(file, dir);
            client.Close();

            Assert.False(File.Exists(Path.Combine(_ServerRoot, "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(_ServerRoot, "dir")));
            // There is one event per path passed, not per entry inside the removed folder, so the
            // count is 2.
            Assert.Equal(2, _Removed.Count);
            Assert.All(_Removed, e => Assert.Equal(TransferFileDataResult.Success, e.Result));
        }

        [Fact]
        public void OneServerServesClientsOneAfterTheOther()
        {
            // Two clients in turn against the same server instance, each upload checked before the
            // next sign-in.
            for (int i = 0; i < 2; i++)
            {
                SyncClient client = SignIn();
                Assert.True(client.IsSignIn);
                client.UploadFile(Write(_ClientRoot, i + ".txt", "client " + i));
                client.Close();
                Assert.Equal("client " + i, File.ReadAllText(Path.Combine(_ServerRoot, i + ".txt")));
            }
        }

        [Fact]
        public void CloseAndStopEndTheSession()
        {
            SyncClient client = SignIn();
            client.Close();
            // After Close, uploads raise no completion events, which leaves the list empty.
            Assert.False(client.IsSignIn);
            client.UploadFile(Write(_ClientRoot, "a.txt", "a"));
            Assert.Empty(_Transferred);

            client = SignIn();
            // The earlier client stays connected while the server stops, but a new sign-in is
            // refused.
            _Server.Stop();
            Assert.False(_Server.IsRunning);
            Assert.False(SignIn().IsSignIn);

            // The request already on its way is served, then the server says Closed; what
            // follows is not uploaded and must not be reported as a success.
            client.UploadFile(Write(_ClientRoot, "b.txt", "b"), Write(_ClientRoot, "c.txt", "c"));
            // [^1] is the last recorded event: it must be Error.
            Assert.Equal(TransferFileDataResult.Error, _Transferred[^1].Result);
            Assert.False(File.Exists(Path.Combine(_ServerRoot, "c.txt")));
        }

        [Fact]
        public void TheConsoleHostSaysWhenItCannotStart()
        {
            // The test's own server already holds the configured port.
            StringWriter output = new StringWriter();
            // Input is emptied and output captured so the server's entry point can run in-process.
            // The trimmed output must equal the host's start-failure message only.
            Console.SetIn(new StringReader(""));
            Console.SetOut(output);
            typeof(SyncServer).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            Assert.Equal("服务启动失败", output.ToString().Trim());
        }

        [Fact]
        public void DownloadBeforeSignInIsDenied()
        {
            using (TcpClient raw = new TcpClient("127.0.0.1", ServiceConfig.Instance.ServerPort))
            {
                NetworkStream stream = raw.GetStream();
                // The header comes in two parts, the second one only after a pause.
                byte[] request = new SyncProtocolPackage(SyncProtocol.DownloadFile).GetBytes();
                stream.Write(request, 0, 2);
                System.Threading.Thread.Sleep(200);
                stream.Write(request, 2, 2);
                // The timeout makes a missing reply fail the test instead of hanging. ReadExactly
                // throws if the connection closes before a full header arrives.
                raw.ReceiveTimeout = 5000;
                byte[] reply = new byte[SyncProtocolPackage.ProtocolPackageSize];
                stream.ReadExactly(reply);
                Assert.Equal(SyncProtocol.Denial, SyncProtocolPackage.FromBytes(reply).Protocol);
            }
        }

        [Fact]
        public void PackagesAndPathsFollowTheirRules()
        {
            // A relative path that climbs out of the root is rejected with null.
            Assert.Null(SyncPathConfig.CombineRootPath("../outside.txt"));

            // FromBytes reports this short input as an empty package instead of throwing.
            Assert.True(SyncProtocolPackage.FromBytes(new byte[] { 0x59, 0x02, 0x0A }).IsEmpty);

            string file = Write(_ServerRoot, "sub/a.txt", "12345");
            byte[] bytes = new SyncFileMessagePackage(SyncProtocol.UploadFile, file, false, true).GetBytes();
            // The header fills the first ProtocolPackageSize bytes. Its Size counts only the body
            // that follows, and the body is parsed with the header's protocol. Size 5 is the byte
            // length of "12345".
            SyncProtocolPackage header = SyncProtocolPackage.FromBytes(bytes[..SyncProtocolPackage.ProtocolPackageSize]);
            SyncFileMessagePackage message = SyncFileMessagePackage.FromBytes(header.Protocol, bytes[SyncProtocolPackage.ProtocolPackageSize..]);
            Assert.Equal(SyncProtocol.UploadFile, header.Protocol);
            Assert.Equal(bytes.Length - SyncProtocolPackage.ProtocolPackageSize, header.Size);
            Assert.Equal(file, message.FullName);
            Assert.True(message.IsFile && message.IsMultiple);
            Assert.Equal(5, message.Size);
        }
    }
}
