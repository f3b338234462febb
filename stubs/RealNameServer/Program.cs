// Stand-in for the maker's real-name and login server: dotnet run --project stubs/RealNameServer -- PORT [--pending-seconds N]
using System;
using System.Threading;

namespace BraroNia.RealName.Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var pendingSeconds = 0;
            var pendingIndex = Array.IndexOf(args, "--pending-seconds");
            if (args.Length == 0 || !int.TryParse(args[0], out var port)
                || pendingIndex > 0 && (pendingIndex + 1 >= args.Length || !int.TryParse(args[pendingIndex + 1], out pendingSeconds)))
            {
                Console.Error.WriteLine("usage: RealNameServer PORT [--pending-seconds N]");
                return 2;
            }

            using (var server = RealNameStubServer.Start(port, pendingSeconds))
            {
                Console.WriteLine($"stand-in real-name server listening on 127.0.0.1:{server.Port}, pending {pendingSeconds}s");
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
