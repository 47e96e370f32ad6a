// Starts the stand-in comparison server: dotnet run --project stubs/ComparisonServer -- [PORT [USER PASSWORD]]
using System;
using System.Threading;

namespace PDFCNUnit.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9900;
            var server = new ComparisonServer(port, args.Length > 2 ? args[1] : null, args.Length > 2 ? args[2] : null, Console.Out);
            server.Start();
            Console.WriteLine("Listening on http://localhost:" + port + "/websocket");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
