// Stand-in for Microsoft SQL Server (see Tds.cs and Database.cs):
// dotnet run --project stubs/SqlServer -- <port> <schema.sql> [<folder of data files>]
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <schema.sql> [<folder of data files>]");
                return 2;
            }
            var database = Database.Load(args[1], args.Length > 2 ? args[2] : null);
            new TdsServer(database).Start(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
