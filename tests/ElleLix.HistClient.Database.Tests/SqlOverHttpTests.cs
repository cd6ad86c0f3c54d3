using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElleLix.HistClient.Util;
using Xunit;

namespace ElleLix.HistClient.Database.Tests
{
    /// <summary>A stand-in instance and a historian of it reached by SQL over HTTP, logged on for the tests of a class.</summary>
    public sealed class LoggedOnHttpSqlServer : IDisposable
    {
        public LoggedOnHttpSqlServer()
        {
            StandIn = StandIn.Start();
            Servers = new aaServers(false);
            Server = AddHttpSqlServer(StandIn, Servers);
            string message;
            Assert.True(Server.LogOn(out message), message);
        }

        internal StandIn StandIn { get; }
        public aaServers Servers { get; }
        public aaServer Server { get; }

        internal static aaServer AddHttpSqlServer(StandIn standIn, aaServers servers)
        {
            aaServer server = (aaServer)servers.Add("localhost");
            server.UseHttp = true;
            server.BaseURLAddress = standIn.RestUrl;
            server.TrustedConnection = false;
            server.LoginID = StandIn.Login;
            server.PlainPassword = StandIn.Password;
            return server;
        }

        public void Dispose()
        {
            Server.LogOff();
            StandIn.Dispose();
        }
    }

    /// <summary>An aaServer with UseHttp set: its SQL goes through aaSqlHttpConnection to the stand-in's HTTP side.</summary>
    public class SqlOverHttpTests : IClassFixture<LoggedOnHttpSqlServer>
    {
        private static readonly aaLocalizer Texts = aaLocalizer.GetLocalizer("ElleLix.HistClient.Database.Localization");
        private readonly LoggedOnHttpSqlServer m_fixture;

        public SqlOverHttpTests(LoggedOnHttpSqlServer fixture)
        {
            m_fixture = fixture;
        }

        private aaServer Server => m_fixture.Server;

        [Fact]
        public void LogOnAndLogOffOverHttp()
        {
            aaServers servers = new aaServers(false);
            aaServer server = LoggedOnHttpSqlServer.AddHttpSqlServer(m_fixture.StandIn, servers);
            List<aaServerState> states = new List<aaServerState>();
            servers.OnServerStateChange += (s, e) => states.Add(e.State);
            string message;

            Assert.True(server.LogOn(out message), message);
            Assert.Equal(new[] { aaServerState.LoggingOn, aaServerState.LoggedOn }, states.Skip(states.Count - 2).ToArray());
            // AccessMethod has to equal the localized aaServer_UsingHTTP text.
            Assert.Equal(Texts.GetString("aaServer_UsingHTTP"), server.AccessMethod);
            server.LogOff();
            Assert.Equal(aaServerState.LoggedOff, states.Last());
            Assert.False(server.LoggedOn);
        }

        [Fact]
        public void WrongPasswordFailsWithTheServersMessage()
        {
            aaServer server = LoggedOnHttpSqlServer.AddHttpSqlServer(m_fixture.StandIn, new aaServers(false));
            server.PlainPassword = "wrong";
            string message;
            Assert.False(server.LogOn(out message));
            // Unlike over TDS, over HTTP the out message is exactly the server's own login error.
            Assert.Equal("Login failed for user 'histuser'.", message);
            Assert.Equal(aaServerState.LogOnFailed, server.State);
        }

        [Fact]
        public void ServerFactsComeOverHttp()
        {
            TimeZoneInfo berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
            Assert.Equal("23,1,0,0", Server.SystemVersion);
            Assert.Equal("HISTSTANDIN", Server.MachineName);
            Assert.Equal("6", Server.SchemaVersion);
            Assert.Equal("licsrv01", Server.GetLicenseServer());
            Assert.Equal("Europe/Berlin", Server.TimeZoneRegistryName);
            Assert.Equal((int)berlin.GetUtcOffset(DateTime.UtcNow).TotalMinutes, Server.UTCOffset);
            DateTime summer = new DateTime(2026, 7, 1, 12, 0, 0, DateTimeKind.Utc);
            // In summer the Berlin zone is two hours ahead, so a UTC noon converts to 14:00.
            Assert.Equal(summer.AddHours(2), Server.TimeZone.FromUtc(summer));
        }

        [Fact]
        public void GroupsComeFromTheTemporaryTableFormOfTheNamespaceQuery()
        {
            IGroup[] roots = Server.GetGroups();
            // The root groups are checked in order, and the nesting is then followed down to the
            // third level.
            Assert.Equal(new[] { "Plant", "Batches", "My Tags" }, roots.Select(g => g.Name).ToArray());
            IGroup[] plant = roots[0].GetGroups();
            Assert.Equal(new[] { "Reactor", "Utilities" }, plant.Select(g => g.Name).ToArray());
            Assert.Equal("Heating", Assert.Single(plant[0].GetGroups()).Name);
            IGroup favourites = Assert.Single(roots[2].GetGroups());
            Assert.Equal("Favourites", favourites.Name);
            Assert.Equal("Night Shift", Assert.Single(favourites.GetGroups()).Name);
        }

        [Fact]
        public void CountTagsCountsAllTagsAndAList()
        {
            Assert.Equal(new[] { 8, 4, 1, 1, 0, 1, 0, 1 }, Server.CountTags(null));
            // Of the three names one does not exist, so the first count is 2.
            Assert.Equal(new[] { 2, 1, 1, 0, 0, 0, 0, 0 }, Server.CountTags(new[] { "ReactorTemp", "PumpRunning", "NoSuchTag" }));
        }

        [Fact]
        public void AnnotationsAreReadAddedUpdatedAndRemoved()
        {
            string[] tags = { "ReactorTemp", "FlowRate" };
            DateTime start = new DateTime(2026, 12, 1), end = new DateTime(2026, 12, 2);
            Func<bool, bool, int[]> keys = (publicUser, allUsers) => Server.GetAnnotations(tags, null, start, end, publicUser, allUsers)
                .Cast<DataRowView>().Select(r => (int)r["AnnotationKey"]).OrderBy(k => k).ToArray();
            // With allUsers the keys are 1 to 4, with publicUser only 1 and 4, and with neither
            // only 2.
            Assert.Equal(new[] { 1, 2, 3, 4 }, keys(false, true));
            Assert.Equal(new[] { 1, 4 }, keys(true, false));
            Assert.Equal(new[] { 2 }, keys(false, false));

            aaTag tag = new aaTag("ReactorTemp", Server);
            int key = Server.AddAnnotation(tag, new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc), false, "Sampled");
            // The new annotation takes the next key after the existing four.
            Assert.Equal(5, key);
            Server.UpdateAnnotation(key, tag, new DateTime(2026, 12, 1, 9, 30, 0, DateTimeKind.Utc), false, "Sampled twice");
            DataRowView added = Server.GetAnnotations(new[] { "ReactorTemp" }, null, start, end, false, false)
                .Cast<DataRowView>().Single(r => (int)r["AnnotationKey"] == key);
            Assert.Equal("Sampled twice", added["Content"]);
            // The time is stored as 9:30 UTC and read back as 10:30, which is the one-hour winter
            // offset of the server's zone.
            Assert.Equal(new DateTime(2026, 12, 1, 10, 30, 0), added["DateTime"]);
            Server.RemoveAnnotation(key);
            // Removing the annotation leaves the shared fixture with its original annotations.
            Assert.Equal(new[] { 2 }, keys(false, false));
            // Updating a removed key changes 0 rows, which throws an ApplicationException with the
            // localized message formatted with 0.
            Assert.Equal(Texts.Format("aaServer_UnexpectedNumberOfRowsUpdated", 0),
                Assert.Throws<ApplicationException>(() => Server.UpdateAnnotation(key, tag, start, false, "gone")).Message);
        }

        [Fact]
        public void CreateTagAndProcessHistoryBindTheirParameterOverHttp()
        {
            aaTag tag = m_fixture.Servers.CreateTag(Server.Name, "ReactorTemp", false);
            Assert.Equal(aaTagType.Analog, tag.TypeAsTagType);
            DateTime day = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
            DataView history = Server.GetProcessData(new ArrayList { tag }, new aaRetrievalOptions { CycleCount = 3 }, day, day.AddHours(2));
            // With CycleCount 3 over two hours there are three rows, expected as 80, 80 +
            // 45·sin(π/6) = 102.5 and 80 + 45·sin(π/3) ≈ 118.971, rounded to three places for the
            // exact comparison.
            Assert.Equal(new[] { 80, 80 + 45 * Math.Sin(Math.PI / 6), 80 + 45 * Math.Sin(Math.PI / 3) }.Select(v => Math.Round(v, 3)),
                history.Cast<DataRowView>().Select(r => (double)r["aaDV"]));
            Assert.All(history.Cast<DataRowView>(), r => Assert.Equal("degC", r["aaUnit"]));
        }

        [Fact]
        public void CreateDataViewAndExecuteNonQueryRunTheirSql()
        {
            const string select = "SELECT Value FROM RuntimeParameter WHERE Name = 'EventStorageMode'";
            Assert.Equal("1", Server.CreateDataView(select)[0]["Value"]);
            // ExecuteNonQuery returns the affected row count: 1 for each update of the existing
            // name and 0 when no row matches.
            Assert.Equal(1, Server.ExecuteNonQuery("UPDATE RuntimeParameter SET Value = '2' WHERE Name = 'EventStorageMode'"));
            Assert.Equal("2", Server.CreateDataView(select)[0]["Value"]);
            // The value is set back to "1" so the shared fixture ends as it began.
            Assert.Equal(1, Server.ExecuteNonQuery("UPDATE RuntimeParameter SET Value = '1' WHERE Name = 'EventStorageMode'"));
            Assert.Equal(0, Server.ExecuteNonQuery("UPDATE RuntimeParameter SET Value = '1' WHERE Name = 'NoSuchName'"));
            // A query that returns no rows throws, and the server's error text for a missing table
            // is passed into the exception message.
            Assert.Throws<ApplicationException>(() => Server.CreateDataView("SELECT Value FROM RuntimeParameter WHERE Name = 'NoSuchName'"));
            Assert.Contains("Invalid object name 'NoSuchTable'",
                Assert.Throws<ApplicationException>(() => Server.CreateDataView("SELECT * FROM NoSuchTable")).Message);
        }

        [Fact]
        public void MissingObjectsAreCreatedThroughRawSqlAtLogOn()
        {
            using (StandIn bare = StandIn.Start("--without-objects", "aaAnnotationInsert,faaPublicNameKeySelect"))
            {
                aaServer server = LoggedOnHttpSqlServer.AddHttpSqlServer(bare, new aaServers(false));
                string message;
                Assert.True(server.LogOn(out message), message);
                Assert.Equal(5, server.AddAnnotation(new aaTag("FlowRate", server), DateTime.UtcNow, true, "Created"));
                server.LogOff();
            }
        }
    }
}
