using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ElleLix.HistClient.Database.Tests
{
    /// <summary>A stand-in instance and a SQL historian of it that stays logged on for the read-only tests of a class.</summary>
    public sealed class LoggedOnSqlServer : IDisposable
    {
        /// <summary>
        /// Asserts the logon here, so a failed logon fails the fixture and each test of the class
        /// reports the server's message.
        /// </summary>
        public LoggedOnSqlServer()
        {
            StandIn = StandIn.Start();
            // A list built with false is the kind that, as the partner test shows, writes nothing
            // to the servers XML.
            Servers = new aaServers(false);
            Server = StandIn.AddSqlServer(Servers);
            string message;
            Assert.True(Server.LogOn(out message), message);
        }

        internal StandIn StandIn { get; }
        public aaServers Servers { get; }
        public aaServer Server { get; }

        public void Dispose()
        {
            Server.LogOff();
            StandIn.Dispose();
        }
    }

    /// <summary>Logon, logoff and the server's facts of a SQL historian (the stand-in over TDS).</summary>
    public class SqlLogOnTests : IClassFixture<LoggedOnSqlServer>
    {
        private readonly LoggedOnSqlServer m_fixture;

        public SqlLogOnTests(LoggedOnSqlServer fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void EveryLogOnEntryLogsOnAndReportsItsStates()
        {
            // A fresh list keeps this handler and the state changes it records away from the
            // fixture's server.
            aaServers servers = new aaServers(false);
            aaServer server = m_fixture.StandIn.AddSqlServer(servers);
            List<aaServerState> states = new List<aaServerState>();
            servers.OnServerStateChange += (s, e) => states.Add(e.State);
            string message;

            // The logon does not wait out its connection time-out.
            server.LoginTimeout = 10;
            // The 5000 ms bound is half of the 10 s LoginTimeout, so a logon that waited out its
            // time-out fails here.
            Stopwatch logOnTime = Stopwatch.StartNew();
            Assert.True(server.LogOn(out message), message);
            Assert.InRange(logOnTime.ElapsedMilliseconds, 0, 5000);
            // Only the last two states are compared, so states raised before this logon do not
            // matter.
            Assert.Equal(new[] { aaServerState.LoggingOn, aaServerState.LoggedOn }, states.Skip(states.Count - 2).ToArray());
            // The message carries the machine name the historian reports, the same value as
            // MachineName in the facts test.
            Assert.Contains("HISTSTANDIN", message);
            server.LogOff();
            Assert.Equal(aaServerState.LoggedOff, states.Last());
            Assert.False(server.LoggedOn);

            // Each further logon entry point is run in turn with a LogOff in between, so each one
            // starts from logged off.
            Assert.True(server.LogIn(out message, true) && server.LoggedOn, message);
            server.LogOff();
            // Test reports success but leaves the server logged off, as the next assertion shows.
            Assert.True(server.Test(out message), message);
            Assert.False(server.LoggedOn);
            Assert.True(server.QuickLogon() && server.LoggedOn);
            // QuickLogon on a server that is already logged on still returns true.
            Assert.True(server.QuickLogon());
            server.LogOff();
            // With AutoConnect false this entry point refuses to log on, and with AutoConnect true
            // it logs on.
            Assert.False(server.LogonObeyingAutoConnect());
            server.AutoConnect = true;
            Assert.True(server.LogonObeyingAutoConnect() && server.LoggedOn);
            server.LogOff();
            Assert.True(server.LogOnNoDBCheck(out message) && server.LoggedOn, message);
            server.LogOff();
            Assert.Equal(aaServerState.LoggedOff, server.State);
        }

        [Fact]
        public void WrongPasswordFailsWithTheServersMessage()
        {
            aaServers servers = new aaServers(false);
            aaServer server = m_fixture.StandIn.AddSqlServer(servers);
            server.PlainPassword = "wrong";
            StringWriter trace = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            // Trace.Listeners is process-wide, so the listener is removed in finally even if an
            // assertion fails.
            Trace.Listeners.Add(listener);
            try
            {
                string message;
                Assert.False(server.LogOn(out message));
                // The out message is a general failure text, while the server's own login error
                // shows up only in the trace.
                Assert.Contains("Unable to reach", message);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.Equal(aaServerState.LogOnFailed, server.State);
            // This is checked after the listener is removed, because the text is already held in
            // the StringWriter.
            Assert.Contains("Login failed for user 'histuser'.", trace.ToString());
        }

        [Fact]
        public void IncompatibleVersionIsReportedThroughOnNotifyUser()
        {
            using (StandIn old = StandIn.Start("--system-version", "7,0,0,0"))
            {
                aaServers servers = new aaServers(false);
                aaServer server = old.AddSqlServer(servers);
                List<aaUserNotification> notifications = new List<aaUserNotification>();
                servers.OnNotifyUser += (IServerInterface s, aaUserNotification n, string text, ref object data) =>
                {
                    notifications.Add(n);
                    return false;
                };
                string message;
                Assert.False(server.LogOn(out message));
                // The logon has to raise exactly one notification, IncompatibleVersion, and fail.
                Assert.Equal(new[] { aaUserNotification.IncompatibleVersion }, notifications.ToArray());
                Assert.Contains("7.0", message);
                Assert.False(server.LoggedOn);
            }
        }

        [Fact]
        public void ServerFactsComeFromTheHistorian()
        {
            // Only reads from the shared fixture server.
            aaServer server = m_fixture.Server;
            Assert.Equal("23,1,0,0", server.SystemVersion);
            Assert.Equal("23.1", server.RevisionNumber);
            Assert.Equal("0", server.PatchLevel);
            Assert.Equal("0", server.Build);
            Assert.Equal(new Version(23, 1, 0, 0), server.ServerVersion);
            Assert.True(server.IsVersion9OrHigher && server.IsVersion10Pt2OrHigher && server.IsVersion20Major1MinorOrHigher
                && server.IsVersion23OrHigher && server.IsVersion231OrHigher);
            Assert.Equal("HISTSTANDIN", server.MachineName);
            Assert.Equal("6", server.SchemaVersion);
            Assert.False(server.IsCaseSensitive);
            // The database names are compared in order.
            Assert.Equal(new[] { "master", "tempdb", "model", "msdb", "Runtime", "Holding" }, server.Databases.Cast<object>().Select(o => o.ToString()));
            Assert.Equal(aaInterpolationType.Stepped, server.InterpolationTypeInteger);
            Assert.Equal(aaInterpolationType.Linear, server.InterpolationTypeReal);
            Assert.Equal("licsrv01", server.GetLicenseServer());
            Assert.True(server.EventBlockStorageStatus);
        }

        [Fact]
        public void TimeFactsAndSessionSettings()
        {
            aaServer server = m_fixture.Server;
            TimeZoneInfo berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
            Assert.Equal("Europe/Berlin", server.TimeZoneRegistryName);
            Assert.NotNull(server.TimeZone);
            // The expected value comes from .NET's own conversion, so the test holds whatever
            // daylight-saving rule applies.
            Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(new DateTime(2026, 7, 1, 12, 0, 0), berlin),
                server.TimeZone.FromUtc(new DateTime(2026, 7, 1, 12, 0, 0)));
            // The offset is taken at the current instant, so it is 60 or 120 minutes depending on
            // the season.
            Assert.Equal((int)berlin.GetUtcOffset(DateTime.UtcNow).TotalMinutes, server.UTCOffset);
            // ServerTime is compared with UtcNow, allowing one minute either way.
            Assert.InRange(server.ServerTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

            // The session settings of the shared server are changed and then set back to Runtime
            // with QuotedIdentifier true, so later tests see the same session; the count of 8
            // shows the session still works.
            server.QuotedIdentifier = false;
            server.Database = "Holding";
            Assert.Equal("Holding", server.Database);
            server.Database = "Runtime";
            server.QuotedIdentifier = true;
            Assert.Equal(8, server.CountTags(null)[0]);
        }

        [Fact]
        public void PartnerReportedByTheHistorianIsSavedIntoServersXml()
        {
            using (TempProfile profile = new TempProfile())
            using (StandIn paired = StandIn.Start("--partner", "histpartner"))
            {
                // A list built with true stores its servers in the temporary profile's servers
                // XML.
                aaServers servers = new aaServers(true);
                aaServer server = paired.AddSqlServer(servers);
                // Saves the server before logon, so the XML already holds an entry for the partner
                // to be attached to.
                servers.Update(server);
                string message;
                Assert.True(server.LogOn(out message), message);
                Assert.True(server.IsDualModeEnabled);
                server.LogOff();
                Assert.Contains("<partner NAME=\"HISTPARTNER," + paired.TdsPort + "\"", File.ReadAllText(profile.ServersXml));
            }
        }

        [Fact]
        public void ChangedPartnerIsUpdatedInServersXmlAndAListWithoutPersistenceWritesNothing()
        {
            using (TempProfile profile = new TempProfile())
            using (StandIn paired = StandIn.Start("--partner", "otherpartner"))
            {
                aaServers servers = new aaServers(true);
                aaServer server = paired.AddSqlServer(servers);
                servers.Add("SavedA");
                // This snapshot is the baseline that a logon through a list without persistence
                // must leave unchanged, byte for byte.
                string saved = File.ReadAllText(profile.ServersXml);
                aaServer unsaved = paired.AddSqlServer(new aaServers(false));
                string message;
                Assert.True(unsaved.LogOn(out message), message);
                unsaved.LogOff();
                Assert.Equal(saved, File.ReadAllText(profile.ServersXml));

                File.WriteAllText(profile.ServersXml, Regex.Replace(saved, "(<server NAME=\"" + paired.SqlName + "\"[^>]*)/>", "$1 PERSIST_PRIMARY=\"TRUE\"><partner NAME=\"HISTPARTNER\"/></server>"));
                Assert.True(server.LogOn(out message), message);
                server.LogOff();
                Assert.Contains("<partner NAME=\"OTHERPARTNER," + paired.TdsPort + "\"", File.ReadAllText(profile.ServersXml));
            }
        }

        [Fact]
        public void EventBlocksBeginAtVersion11_6_131()
        {
            using (StandIn first = StandIn.Start("--system-version", "11,6,131,0"))
            {
                aaServer server = first.AddSqlServer(new aaServers(false));
                string message;
                Assert.True(server.LogOn(out message), message);
                Assert.True(server.EventBlockCompatibleVersion);
                Assert.True(server.EventBlockStorageStatus);
                server.LogOff();
            }
        }

        [Fact]
        public void DroppedConnectionIsLoggedOnAgainByTheReconnectionTimer()
        {
            using (TempProfile profile = new TempProfile())
            using (StandIn standIn = StandIn.Start())
            {
                // A 2 s reconnection interval lets the timer retry well within the 20 s wait
                // below.
                File.WriteAllText(Path.Combine(profile.Folder, "win.ini"), "[HistClient]\r\nRECONNECTION_INTERVAL_SECS=2\r\n");
                aaServers saved = new aaServers(true);
                aaServer original = standIn.AddSqlServer(saved);
                // The password is retained and saved, so the server that a second list reads back
                // from the servers XML can log on again without being given one.
                original.RetainPassword = true;
                saved.Update(original);
                aaServers servers = new aaServers(true);
                aaServer server = (aaServer)servers.GetServer(standIn.SqlName);
                List<aaServerState> states = new List<aaServerState>();
                servers.OnServerStateChange += (s, e) =>
                {
                    // The reconnection raises state changes from a timer thread, so every add and
                    // read of states is locked.
                    lock (states)
                    {
                        states.Add(e.State);
                    }
                };
                // A logon raises OnUpdateTagList once; a reconnection once more after its logon (aaServer.AttemptReconnection).
                int updates = 0;
                ManualResetEvent reconnected = new ManualResetEvent(false);
                servers.OnUpdateTagList += (primary, connected) =>
                {
                    // Count 1 comes from the first logon, 2 from the reconnection's logon and 3
                    // from the raise after it, so the event is set only when the reconnection has
                    // finished.
                    if (Interlocked.Increment(ref updates) == 3)
                    {
                        reconnected.Set();
                    }
                };
                string message;
                Assert.True(server.LogOn(out message), message);

                standIn.Stop();
                Assert.ThrowsAny<Exception>(() => server.CountTags(null));
                for (int i = 0; i < 50 && server.LoggedOn; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.False(server.LoggedOn);
                lock (states)
                {
                    // Clearing here keeps only the states raised by the reconnection.
                    states.Clear();
                }
                standIn.Restart();
                Assert.True(reconnected.WaitOne(TimeSpan.FromSeconds(20)));
                lock (states)
                {
                    Assert.Equal(new[] { aaServerState.LoggedOff, aaServerState.LoggingOn, aaServerState.LoggedOn }, states.Skip(states.Count - 3).ToArray());
                }
                // A count of 8 proves queries work again over the restored connection.
                Assert.Equal(8, server.CountTags(null)[0]);
                server.LogOff();
            }
        }

        [Fact]
        public void QueryFailingUnderTheConnectionLockWhileALogOnWaitsForItThrowsWithoutDeadlock()
        {
            using (StandIn standIn = StandIn.Start())
            {
                aaServer server = standIn.AddSqlServer(new aaServers(false));
                string message;
                Assert.True(server.LogOn(out message), message);
                standIn.Stop();
                // The second logon holds the logon lock and waits for the connection lock that the query holds.
                Thread logOn = new Thread(() => server.LogOn(out message)) { IsBackground = true };
                // The task takes ConnectionLock first, starts the logon and sleeps 1 s so the
                // logon is already waiting when the query runs under the lock and has to throw
                // instead of hanging.
                Task<Exception> query = Task.Run(() =>
                {
                    lock (server.ConnectionLock)
                    {
                        logOn.Start();
                        Thread.Sleep(1000);
                        return Record.Exception(() => server.ExecuteNonQuery("SET NOCOUNT ON"));
                    }
                });
                // The 20 s bounds turn a deadlock into a test failure, and the background thread
                // keeps a hung logon from holding the process open.
                Assert.True(query.Wait(TimeSpan.FromSeconds(20)), "the query and the logon wait for each other");
                Assert.NotNull(query.Result);
                Assert.True(logOn.Join(TimeSpan.FromSeconds(20)));
                Assert.False(server.LoggedOn);
                server.LogOff();
            }
        }

        [Fact]
        public void LghServerIsLoggedOnWhenItsFolderExists()
        {
            using (TempProfile profile = new TempProfile())
            {
                string missing = Path.Combine(profile.Folder, "missing");
                // Both entries have SERVER_TYPE 3: Lgh01 points at the existing profile folder and
                // Lgh02 at a subfolder that does not exist.
                File.WriteAllText(profile.ServersXml, "<root version=\"2.0\"><serverLists><serverList>" +
                    "<server NAME=\"Lgh01\" SERVER_TYPE=\"3\" UNC_PATH=\"" + profile.Folder + "\"/>" +
                    "<server NAME=\"Lgh02\" SERVER_TYPE=\"3\" UNC_PATH=\"" + missing + "\"/>" +
                    "</serverList></serverLists></root>");
                aaServers servers = new aaServers(true, true);
                string message;
                aaServer present = (aaServer)servers.GetServer("Lgh01");
                Assert.True(present.LogOn(out message));
                // On success and on failure alike, the message names the folder that was checked.
                Assert.Contains(profile.Folder, message);
                Assert.Equal(aaServerState.LoggedOn, present.State);
                present.LogOff();
                Assert.Equal(aaServerState.LoggedOff, present.State);

                aaServer absent = (aaServer)servers.GetServer("Lgh02");
                Assert.False(absent.LogOn(out message));
                Assert.Contains(missing, message);
                Assert.Equal(aaServerState.LogOnFailed, absent.State);
            }
        }
    }
}
