/*
 * STAND-IN for Microsoft SQL Server: starts the stand-in server.
 * Usage: SqlServerStandIn [--port 1433] [--data folder]
 */
using System;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 1433;
            string data = "data";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--data") data = args[i + 1];
            }
            new TdsServer(new Engine(data)).Run(port);
        }
    }
}
