using System;

namespace FileSyncServer
{
    /// <summary>
    /// Console host: starts the server and runs until a non-empty line is typed or input ends.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Service.SyncServer server = new Service.SyncServer();
            if (!server.Start())
            {
                Console.WriteLine("服务启动失败");
                return;
            }

            Console.WriteLine("服务已启动...");
            Console.WriteLine("如果需要停止服务,请输入任意字符按回车");

            // Empty lines are ignored; a line with text, or the end of input, stops the server.
            while (Console.ReadLine() == String.Empty)
            {

            }

            server.Stop();
            server = null;
            // Waits for one more line so the console stays open after shutdown.
            Console.ReadLine();
        }
    }
}
