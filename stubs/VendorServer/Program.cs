// 替代品：厂商 Web 服务器的本机替身，在命令行给出的回环地址上监听。
// 用法：mono VendorServer.exe http://127.0.0.1:8090/ [文件夹]
using System;
using System.Threading;

namespace VendorServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("用法：VendorServer <监听地址，如 http://127.0.0.1:8090/> [文件夹]");
                return;
            }
            Server server = new Server(args[0], args.Length > 1 ? args[1] : ".");
            server.Start();
            Console.WriteLine("正在监听 " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
