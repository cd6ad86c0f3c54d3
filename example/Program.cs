using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using ElleLix.HistClient.Database;
using ElleLix.HistClient.Database.Server;

namespace ElleLix.HistClient.Example
{
    /// <summary>
    /// A short program that uses the library as a client program does: it makes a server list,
    /// adds the server named on its command line, logs on, prints the state, versions and first
    /// groups, and the process history of a tag over a period; or opens and closes the sign-in dialog.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "dialog")
            {
                return ShowDialog();
            }
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe sql <name,port> <login> <password> [tag start end]");
                Console.WriteLine("       Example.exe sqlhttp <url> <login> <password> [tag start end]");
                Console.WriteLine("       Example.exe rest <url> [tag start end]");
                Console.WriteLine("       Example.exe cloud <url containing .com> [tag start end]");
                Console.WriteLine("       Example.exe dialog");
                return 2;
            }

            aaServers servers = new aaServers(false);
            servers.OnServerStateChange += (sender, e) => Console.WriteLine("state: {0} {1} {2}", e.Server.Name, e.State, e.Message);

            IServerInterface server;
            int next;
            if (args[0] == "rest" || args[0] == "cloud")
            {
                // A URL containing ".com" signs in to the cloud: a token from the sign-in SDK, then
                // the REST URL from the URL's settings, then the token on every request.
                aaHttpServer http = (aaHttpServer)servers.Add(new Uri(args[1]).Host, true);
                http.BaseURLAddress = args[1];
                // Mono has no Windows (Negotiate) sign-in, so the on-premises requests carry a bearer
                // header instead, as under single sign-on. Without a NameKey licence the logon does
                // not copy the list's token, so the bearer is empty until SetAuthenticationToken;
                // the stand-in's on-premises REST needs none.
                http.AIMSSOEnabled = args[0] == "rest";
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
            Console.WriteLine("edition: {0}, authentication: {1}", http.RevisionNumber, http.AuthenticationMethod);
            if (!http.isOnPrem)
            {
                Console.WriteLine("token tenant: {0}", http.GetTenantId(http.LoggedOnToken));
            }
        }

        /// <summary>
        /// Opens the sign-in dialog, lets it run for two seconds and closes it. Under Mono its
        /// browser has no engine, so no page loads and the callback is never called.
        /// </summary>
        private static int ShowDialog()
        {
            string handedOver = null;
            using (BrowserForm form = new BrowserForm("https://signin.example/return", "https://signin.example/signout",
                "https://signin.example/signout/complete", text => handedOver = text))
            {
                form.Title = "Example historian";
                form.Show();
                form.Browser.Navigate("https://signin.example/authorize");
                DateTime until = DateTime.Now.AddSeconds(2);
                while (DateTime.Now < until)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Console.WriteLine("dialog: \"{0}\", shown: {1}, page loaded: {2}", form.Text, form.Visible, form.Browser.Document != null);
                form.Close();
                Console.WriteLine("dialog closed: {0}, handed over: {1}", form.IsDisposed, handedOver ?? "nothing");
            }
            return 0;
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
