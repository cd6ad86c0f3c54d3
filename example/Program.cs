using System;
using System.Collections;
using System.Data;
using System.Globalization;
using ElleLix.HistClient.Database;

namespace ElleLix.HistClient.Example
{
    /// <summary>
    /// A short program that uses the library as a client program does: it makes a server list,
    /// adds the server named on its command line, logs on, prints the state, versions and first
    /// groups, and the process history of a tag over a period.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe sql <name,port> <login> <password> [tag start end]");
                Console.WriteLine("       Example.exe sqlhttp <url> <login> <password> [tag start end]");
                Console.WriteLine("       Example.exe rest <url> [tag start end]");
                return 2;
            }

            aaServers servers = new aaServers(false);
            servers.OnServerStateChange += (sender, e) => Console.WriteLine("state: {0} {1} {2}", e.Server.Name, e.State, e.Message);

            IServerInterface server;
            int next;
            if (args[0] == "rest")
            {
                aaHttpServer http = (aaHttpServer)servers.Add(new Uri(args[1]).Host, true);
                http.BaseURLAddress = args[1];
                // Mono has no Windows (Negotiate) sign-in, so the on-premises requests carry the
                // list's authentication token instead, as they do under single sign-on.
                http.AIMSSOEnabled = true;
                server = http;
                next = 2;
            }
            else
            {
                aaServer sql = (aaServer)servers.Add(args[0] == "sqlhttp" ? new Uri(args[1]).Host : args[1]);
                if (args[0] == "sqlhttp")
                {
                    sql.BaseURLAddress = args[1];
                    sql.UseHttp = true;
                }
                sql.TrustedConnection = false;
                sql.LoginID = args[2];
                sql.PlainPassword = args[3];
                server = sql;
                next = 4;
            }

            string message;
            bool loggedOn = server.LogOn(out message);
            Console.WriteLine("logon: {0} ({1})", loggedOn, message);
            if (!loggedOn)
            {
                return 1;
            }

            PrintFacts(server);
            PrintGroups(((IGroup)server).GetGroups(), "  ", 2);

            if (args.Length >= next + 3)
            {
                DateTime start = DateTime.Parse(args[next + 1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                DateTime end = DateTime.Parse(args[next + 2], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                PrintHistory(servers, server, args[next], start, end);
            }

            server.LogOff();
            return 0;
        }

        private static void PrintFacts(IServerInterface server)
        {
            aaServer sql = server as aaServer;
            if (sql != null)
            {
                Console.WriteLine("system version: {0}, revision {1}, patch {2}, build {3}", sql.SystemVersion, sql.RevisionNumber, sql.PatchLevel, sql.Build);
                Console.WriteLine("machine: {0}, schema {1}, time zone {2}, UTC offset {3} min", sql.MachineName, sql.SchemaVersion, sql.TimeZoneRegistryName, sql.UTCOffset);
                Console.WriteLine("licence server: {0}, access: {1}", sql.GetLicenseServer(), sql.AccessMethod);
                return;
            }
            aaHttpServer http = (aaHttpServer)server;
            Console.WriteLine("system version: {0}, licence server: {1}, access: {2}", http.SystemVersion, http.GetLicenseServer(), http.AccessMethod);
        }

        private static void PrintGroups(IGroup[] groups, string indent, int depth)
        {
            foreach (IGroup group in groups)
            {
                Console.WriteLine("{0}group {1}", indent, group.Name);
                if (depth > 1)
                {
                    PrintGroups(group.GetGroups(), indent + "  ", depth - 1);
                }
            }
        }

        private static void PrintHistory(aaServers servers, IServerInterface server, string tagName, DateTime start, DateTime end)
        {
            ArrayList tags = new ArrayList { servers.CreateTag(server.Name, tagName, false) };
            aaRetrievalOptions options = new aaRetrievalOptions { RetrievalMode = ElleLix.AFCommonTypes.aaRetrievalMode.Cyclic, CycleCount = 5 };
            DataView history = (server is aaServer)
                ? ((aaServer)server).GetProcessData(tags, options, start, end)
                : ((aaHttpServer)server).GetProcessData(tags, options, start, end);
            Console.WriteLine("history of {0}, cyclic, 5 cycles:", tagName);
            foreach (DataRowView row in history)
            {
                Console.WriteLine("  {0:yyyy-MM-dd HH:mm:ss}  {1}  {2}  {3}", row["aaT"], row["aaN"], row["aaDV"], row["aaUnit"]);
            }
        }
    }
}
