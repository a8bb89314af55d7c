/*
 * Signs in to the server set in ServiceConfig, then runs the command named by the first argument
 * on the remaining arguments and prints each completion event the client raises.
 */
using System;
using System.IO;
using System.Linq;
using FileSyncClient.Service;
using FileSyncServer.Service;

namespace FileSyncClientExample
{
    /// <summary>
    /// Example: signs in with the client's config.xml, then runs upload|download|remove PATH...
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The handlers are attached before sign-in and before any command, so every completion
            // event the command raises is printed.
            SyncClient client = new SyncClient();
            client.ReceiveFileComplete += (sender, e) => Console.WriteLine("received {0} ({1} bytes)", e.FullName, e.FileSize);
            client.TransferFileComplete += (sender, e) => Console.WriteLine("uploaded {0}: {1}", e.FullName, e.Result);
            client.RemoveFileComplete += (sender, e) => Console.WriteLine("removed {0}: {1}", e.FullName, e.Result);

            client.SignIn(ServiceConfig.Instance.ServerIP, ServiceConfig.Instance.ServerPort);
            Console.WriteLine(client.IsSignIn ? "signed in" : "sign-in failed");

            // Everything after the command is made absolute against the current directory. A
            // missing or unknown command matches no case, so the client only signs in and closes.
            string[] paths = args.Skip(1).Select(Path.GetFullPath).ToArray();
            switch (args.Length > 0 ? args[0] : "")
            {
                case "upload": client.UploadFile(paths); break;
                case "download": client.DownloadFile(paths); break;
                case "remove": client.RemoveFile(paths); break;
            }

            client.Close();
        }
    }
}
