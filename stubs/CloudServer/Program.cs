// Stands in for the add-in maker's cloud service: runs the stand-in as a console program.
using System;
using System.Globalization;
using System.Threading;

namespace CloudServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8765;
            var server = new CloudStandIn(port);
            server.Start();
            Console.WriteLine(server.BaseUrl);
            // Serve until the process is killed.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
