/*
 * Prints a DbContext's connection string before and after ChangeDatabeConnection so the two can be
 * compared.
 */
using System;
using System.Data.Entity;
using EFConnectionTools;

namespace Examples
{
    /// <summary>Points a DbContext at another database: efconnectiontools [catalog] [server] [user] [password].</summary>
    public static class EFConnectionToolsExample
    {
        public static int Run(string[] args)
        {
            using (var ctx = new DbContext("Data Source=srv1;Initial Catalog=Old;Integrated Security=True"))
            {
                Console.WriteLine("before: " + ctx.Database.Connection.ConnectionString);
                // Index 0 holds the part name, so catalog, server, user and password are args 1 to
                // 4; a missing catalog becomes "NewDb", the others empty text.
                ctx.ChangeDatabeConnection(Arg(args, 1, "NewDb"), Arg(args, 2, ""), Arg(args, 3, ""), Arg(args, 4, ""), true);
                Console.WriteLine("after:  " + ctx.Database.Connection.ConnectionString);
            }
            return 0;
        }

        private static string Arg(string[] args, int i, string otherwise)
        {
            return args.Length > i ? args[i] : otherwise;
        }
    }
}
