/*
 * Runs the data jobs of aaServer against a SQL historian reached over TDS. The LoggedOnSqlServer
 * fixture gives every test in the class the same logged-on server. Tests that change data, or that
 * need a database set up differently, start their own StandIn with command-line options, then log
 * on and off themselves. Expected history values come from ReactorTemp and FlowRate, which
 * recompute the StandIn's rules, so assertions compare against computed numbers instead of stored
 * ones. Tags are made through the fixture's aaServers.CreateTag and passed as ArrayList, the type
 * the retrieval methods take.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ElleLix.AFCommonTypes;
using ElleLix.HistClient.Util;
using Xunit;

namespace ElleLix.HistClient.Database.Tests
{
    /// <summary>The data jobs of a SQL historian (the stand-in over TDS): groups, tags, history, alarms,
    /// annotations, summaries, raw SQL and the repair of missing database objects.</summary>
    public class SqlDataJobTests : IClassFixture<LoggedOnSqlServer>
    {
        /// <summary>
        /// Used to build expected exception messages from the same resources the library formats
        /// them with.
        /// </summary>
        private static readonly aaLocalizer Texts = aaLocalizer.GetLocalizer("ElleLix.HistClient.Database.Localization");
        /// <summary>
        /// UTC midnight that both history rules are anchored to; every queried period is an offset
        /// from it.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// One fixture serves every test in the class, so a test that writes data uses its own
        /// StandIn instead of this server.
        /// </summary>
        private readonly LoggedOnSqlServer m_fixture;
        private readonly aaServer m_server;

        public SqlDataJobTests(LoggedOnSqlServer fixture)
        {
            m_fixture = fixture;
            m_server = fixture.Server;
        }

        /// <summary>
        /// Resolves each name by the shared server's name through the fixture's aaServers, so tag
        /// type and metadata come from the historian.
        /// </summary>
        private ArrayList Tags(params string[] names)
        {
            return new ArrayList(names.Select(n => m_fixture.Servers.CreateTag(m_server.Name, n, false)).ToList());
        }

        /// <summary>
        /// Converts each cell with the invariant culture, so keys and numbers compare as text like
        /// "1" even while a test has switched the thread culture.
        /// </summary>
        private static string[] Column(DataView view, string column)
        {
            return view.Cast<DataRowView>().Select(r => Convert.ToString(r[column], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        // The stand-in's history rules (runtime-data.json): ReactorTemp a sine every minute, FlowRate a cycle every 10 min.
        private static double ReactorTemp(DateTime t)
        {
            // A 12-hour sine (43200 s) around 80 with amplitude 45, rounded to three decimals; one
            // hour after Day gives sin(π/6) = 0.5, so 80 + 22.5 = 102.5.
            return Math.Round(80 + 45 * Math.Sin(2 * Math.PI * (t - Day).TotalSeconds / 43200), 3);
        }

        private static double FlowRate(DateTime t)
        {
            // Picks by ten-minute slot modulo 6, so the cycle repeats hourly: 35 minutes is slot
            // 3, giving 300, and every whole hour is slot 0, giving 250.
            return new[] { 250, 250.5, 251, 300, 40, 250 }[(int)((t - Day).TotalMinutes / 10) % 6];
        }

        [Fact]
        public void GroupsOfBothNamespacesDownTheTreeAndMaroonedCounts()
        {
            IGroup[] roots = m_server.GetGroups();
            // Plant and Batches are the public roots and My Tags the private one; the order of the
            // roots is asserted as well.
            Assert.Equal(new[] { "Plant", "Batches", "My Tags" }, roots.Select(g => g.Name).ToArray());
            Assert.All(roots, g => Assert.IsType<aaGroup>(g));
            IGroup[] plant = roots[0].GetGroups();
            Assert.Equal(new[] { "Reactor", "Utilities" }, plant.Select(g => g.Name).ToArray());
            Assert.Equal("Heating", Assert.Single(plant[0].GetGroups()).Name);
            Assert.Empty(roots[1].GetGroups());
            IGroup favourites = Assert.Single(roots[2].GetGroups());
            Assert.Equal("Night Shift", Assert.Single(favourites.GetGroups()).Name);
            // TestDatabase reports the orphaned tag counts of both namespaces as a single text.
            Assert.Equal("Public marooned tags: 1 Private marooned tags: 1", m_server.TestDatabase());

            m_server.SetRestrictedGrpNode(plant[0]);
            // A null node leaves the node set before in place, as the next assertion shows.
            m_server.SetRestrictedGrpNode(null);
            Assert.Same(plant[0], m_server.GetRestrictedGrpNode());
            m_server.RestrictedPath = "Plant.Reactor";
            // Likewise an empty path keeps the previous path, and switching the mode on keeps it
            // too.
            m_server.RestrictedPath = "";
            m_server.RestrictedMode = true;
            Assert.Equal("Plant.Reactor", m_server.RestrictedPath);
            Assert.True(m_server.RestrictedMode);
        }

        [Fact]
        public void TagsAreCreatedFilledInAndCounted()
        {
            // Each type comes from the historian's own tag metadata: string, event, analog summary
            // and analog.
            Assert.Equal(new[] { aaTagType.String, aaTagType.Event, aaTagType.AnalogSummary, aaTagType.Analog },
                Tags("BatchName", "BatchEvent", "ReactorTempSummary", "FlowRate").Cast<aaTag>().Select(t => t.TypeAsTagType).ToArray());
            // An unknown server name raises ApplicationException carrying the formatted localized
            // message with that name.
            ApplicationException unknown = Assert.Throws<ApplicationException>(() => m_fixture.Servers.CreateTag("NoSuchServer", "FlowRate", false));
            Assert.Equal(Texts.Format("aaServers_UnknownServerName", "NoSuchServer"), unknown.Message);
            using (TempProfile profile = new TempProfile())
            {
                // An LGH server whose UNC path points at the temporary folder.
                File.WriteAllText(profile.ServersXml, "<root version=\"2.0\"><serverLists><serverList><server NAME=\"Lgh01\" SERVER_TYPE=\"3\" UNC_PATH=\""
                    + profile.Folder + "\"/></serverList></serverLists></root>");
                // BatchName is a String tag on SQL but comes out Analog here, so an LGH tag's type
                // does not come from the SQL historian.
                Assert.Equal(aaTagType.Analog, new aaServers(true, true).CreateTag("Lgh01", "BatchName", false).TypeAsTagType);
            }

            // Null counts every tag: the first of the eight counters is the total of 8.
            Assert.Equal(new[] { 8, 4, 1, 1, 0, 1, 0, 1 }, m_server.CountTags(null));
            // Only three of the four names are counted; NoSuchTag adds nothing.
            Assert.Equal(new[] { 3, 1, 1, 1, 0, 0, 0, 0 }, m_server.CountTags(new[] { "FlowRate", "PumpRunning", "BatchName", "NoSuchTag" }));
            // An empty array yields all zeros, unlike null, which stands for all tags.
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 0 }, m_server.CountTags(new string[0]));
        }

        [Fact]
        public void TagDetailsLimitsComputersAndUnits()
        {
            aaTag batchEvent = (aaTag)Tags("BatchEvent")[0];
            // Asks which tags the event tag snapshots; both come back with their hierarchical
            // names.
            DataView snapshot = m_server.GetSnapshotTags(batchEvent, 1);
            Assert.Equal(new[] { "ReactorTemp", "ReactorLevel" }, Column(snapshot, "TagName"));
            Assert.Equal(new[] { "Plant.Reactor.Temperature", "Plant.Reactor.Level" }, Column(snapshot, "HierarchicalName"));
            Assert.Equal(new[] { "1 Normal operation", "2 Start-up" }, m_server.GetAlarmLimitContexts().Cast<DataRowView>().Select(r => r[0] + " " + r[1]).ToArray());
            DataView limits = m_server.GetAlarmLimits(new[] { "ReactorTemp", "FlowRate" }, 1);
            // Only limits of the listed tags in context 1 appear, with HiHi before Hi for
            // ReactorTemp.
            Assert.Equal(new[] { "ReactorTemp HiHi 120 degC", "ReactorTemp Hi 100 degC", "FlowRate Lo 50 m3/h" },
                limits.Cast<DataRowView>().Select(r => r["TagName"] + " " + r["Name"] + " " + r["Value"] + " " + r["Unit"]).ToArray());
            // Sorted here because the order of the computers is not asserted.
            Assert.Equal(new[] { "IOHOST01", "IOHOST02" }, Column(m_server.GetIOServerComputers(), "ComputerName").OrderBy(c => c).ToArray());
            Assert.Equal(new[] { "HISTSTANDIN" }, Column(m_server.GetStorageNodeComputers(), "ComputerName"));
            // The list includes the unit asked for alongside the others of the same dimension.
            Assert.Equal(new[] { "degC", "degF", "K" }, m_server.GetSameDimensionEnggUnits("degF").ToArray());
            Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 255, 0), m_server.GetDimensionColor("Length", "cm"));
            // A unit without an assigned colour yields Color.Empty rather than an error.
            Assert.Equal(System.Drawing.Color.Empty, m_server.GetDimensionColor("Length", "inch"));
        }

        [Fact]
        public void ProcessHistoryFollowsTheRetrievalOptions()
        {
            ArrayList tags = Tags("ReactorTemp", "FlowRate");
            // Five cycles over four hours put a row at each whole hour, ends included, so 10 rows;
            // FlowRate is 250 at every hour (slot 0), ReactorTemp follows the sine.
            DataView cyclic = m_server.GetProcessData(tags, new aaRetrievalOptions { CycleCount = 5 }, Day, Day.AddHours(4));
            Assert.Equal(Enumerable.Range(0, 5).SelectMany(h => new[] { ReactorTemp(Day.AddHours(h)), FlowRate(Day.AddHours(h)) }),
                cyclic.Cast<DataRowView>().OrderBy(r => (DateTime)r["aaT"]).ThenBy(r => (string)r["aaN"] == "FlowRate").Select(r => (double)r["aaDV"]));
            Assert.Equal("degC", cyclic.Cast<DataRowView>().First(r => (string)r["aaN"] == "ReactorTemp")["aaUnit"]);
            // Rows already come back ordered by time; the sort above only fixes the tag order
            // within each timestamp.
            Assert.True(cyclic.Cast<DataRowView>().Select(r => (DateTime)r["aaT"]).SequenceEqual(cyclic.Cast<DataRowView>().Select(r => (DateTime)r["aaT"]).OrderBy(t => t)));

            // Resolution is in milliseconds: 1800000 is 30 minutes, giving rows at 0, 30 and 60
            // minutes for two tags, 6 in all.
            DataView resolution = m_server.GetProcessData(tags, new aaRetrievalOptions { Resolution = 1800000 }, Day, Day.AddHours(1));
            Assert.Equal(6, resolution.Count);
            Assert.Equal(ReactorTemp(Day.AddMinutes(30)), resolution.Cast<DataRowView>().Single(r => (string)r["aaN"] == "ReactorTemp" && (DateTime)r["aaT"] == Day.AddMinutes(30))["aaDV"]);

            ArrayList flow = Tags("FlowRate");
            DataView delta = m_server.GetProcessData(flow, new aaRetrievalOptions { RetrievalMode = aaRetrievalMode.Delta, ValueDeadband = 0.2 }, Day, Day.AddHours(1));
            // The small steps at 10 and 20 minutes stay inside the deadband, and the 250 at 60
            // minutes repeats the value at 50, so only 0, 30, 40 and 50 are reported.
            Assert.Equal(new[] { 0, 30, 40, 50 }, delta.Cast<DataRowView>().Select(r => (int)((DateTime)r["aaT"] - Day).TotalMinutes).ToArray());
            // The row limit counts per tag: 3 each for two tags gives 6.
            Assert.Equal(6, m_server.GetProcessData(tags, new aaRetrievalOptions { CycleCount = 5, RowLimit = 3 }, Day, Day.AddHours(4)).Count);
            // The lead-in rows of a moving average do not count against the row limit.
            Assert.Equal(3, m_server.GetProcessData(flow, new aaRetrievalOptions { CycleCount = 5, RowLimit = 3, MovingAverageValues = 2 }, Day, Day.AddHours(4)).Count);

            DataView average = m_server.GetProcessData(Tags("ReactorTemp"), new aaRetrievalOptions { CycleCount = 3, MovingAverageValues = 2 }, Day, Day.AddHours(2));
            double[] values = { ReactorTemp(Day), ReactorTemp(Day.AddHours(1)), ReactorTemp(Day.AddHours(2)) };
            // The first row has nothing to average with, so it keeps its own value; each later row
            // averages itself with the one before.
            Assert.Equal(new[] { values[0], (values[0] + values[1]) / 2, (values[1] + values[2]) / 2 },
                average.Cast<DataRowView>().Select(r => (double)r["aaDV"]).ToArray());
        }

        [Fact]
        public void ProcessHistoryGivesTheCallerItsCultureBackOnEveryWayOut()
        {
            // The caller's culture is saved so the finally block can restore it, keeping the
            // Finnish setting from leaking into other tests on this thread.
            CultureInfo caller = Thread.CurrentThread.CurrentCulture;
            CultureInfo finnish = new CultureInfo("fi-FI");
            Thread.CurrentThread.CurrentCulture = finnish;
            try
            {
                // Null options make the job return null, and the culture set before the call is
                // still in place afterwards.
                Assert.Null(m_server.GetProcessData(Tags("ReactorTemp"), null, Day, Day.AddHours(1)));
                Assert.Same(finnish, Thread.CurrentThread.CurrentCulture);
                // The same holds for an HTTP server that is not logged on.
                Assert.Null(new aaHttpServer("RestHist").GetProcessData(new ArrayList(), null, Day, Day.AddHours(1)));
                Assert.Same(finnish, Thread.CurrentThread.CurrentCulture);
                using (StandIn withoutHistory = StandIn.Start("--without-objects", "History"))
                {
                    aaServer server = withoutHistory.AddSqlServer(new aaServers(false));
                    string message;
                    Assert.True(server.LogOn(out message), message);
                    // Without the History object the query throws, and the culture is still
                    // restored on this failing path.
                    Assert.ThrowsAny<Exception>(() => server.GetProcessData(new ArrayList { new aaTag("ReactorTemp", server) }, new aaRetrievalOptions(), Day, Day.AddHours(1)));
                    Assert.Same(finnish, Thread.CurrentThread.CurrentCulture);
                    server.LogOff();
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = caller;
            }
        }

        [Fact]
        public void AlarmsAndEventsOfTheTagsInThePeriod()
        {
            DataView events = m_server.GetAlarmsData(Tags("ReactorTemp", "FlowRate"), Day, Day.AddDays(1));
            // The day's events for both tags, in time order, all in the Plant namespace.
            Assert.Equal(new[] { "Alarm.Set", "Alarm.Acknowledged", "Alarm.Clear", "Alarm.Set", "Alarm.Clear", "User.Write.Verified" }, Column(events, "Type"));
            Assert.All(Column(events, "Namespace"), n => Assert.Equal("Plant", n));
            // A half-hour window around the sixth hour keeps only ReactorTemp's set and
            // acknowledge.
            Assert.Equal(new[] { "Alarm.Set", "Alarm.Acknowledged" }, Column(m_server.GetAlarmsData(Tags("ReactorTemp"), Day.AddHours(6), Day.AddHours(6.5)), "Type"));

            // A StandIn reporting an older system version.
            using (StandIn older = StandIn.Start("--system-version", "17,1,0,0"))
            {
                aaServers servers = new aaServers(false);
                aaServer server = older.AddSqlServer(servers);
                string message;
                Assert.True(server.LogOn(out message), message);
                DataView oldEvents = server.GetAlarmsData(new ArrayList { servers.CreateTag(server.Name, "FlowRate", false) }, Day, Day.AddDays(1));
                // On the older version the acknowledgement is absent and the namespace column is
                // empty.
                Assert.Equal(new[] { "Alarm.Set", "Alarm.Clear", "User.Write.Verified" }, Column(oldEvents, "Type"));
                Assert.All(Column(oldEvents, "Namespace"), n => Assert.Equal("", n));
                Assert.True(server.EventBlockStorageStatus);
                server.LogOff();
            }
        }

        [Fact]
        public void AnnotationsAreReadAddedUpdatedAndRemoved()
        {
            // A private StandIn, because annotations are added and removed here.
            using (StandIn own = StandIn.Start())
            {
                aaServers servers = new aaServers(false);
                aaServer server = own.AddSqlServer(servers);
                string message;
                Assert.True(server.LogOn(out message), message);
                string[] tags = { "ReactorTemp", "FlowRate" };
                DateTime start = new DateTime(2026, 12, 1), end = new DateTime(2026, 12, 2);
                // The flags choose public only, private only, or all users; the third argument
                // lists tags to leave out.
                Func<bool, bool, string[], string[]> keys = (publicUser, allUsers, ignored) =>
                    Column(server.GetAnnotations(tags, ignored, start, end, publicUser, allUsers), "AnnotationKey");
                Assert.Equal(new[] { "1", "4" }, keys(true, false, null));
                Assert.Equal(new[] { "2" }, keys(false, false, null));
                Assert.Equal(new[] { "1", "2", "3", "4" }, keys(false, true, null));
                // Leaving out FlowRate drops keys 3 and 4, so those two belong to it.
                Assert.Equal(new[] { "1", "2" }, keys(false, true, new[] { "FlowRate" }));

                aaTag tag = servers.CreateTag(server.Name, "FlowRate", false);
                // The new key follows the highest existing one, 4.
                Assert.Equal(5, server.AddAnnotation(tag, new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc), true, "Valve 'B' replaced"));
                DataRowView added = server.GetAnnotations(tags, null, start, end, true, false).Cast<DataRowView>().Single(r => (int)r["AnnotationKey"] == 5);
                // The UTC time passed in comes back as 10:00 without a kind, so the value read is
                // not the UTC value stored.
                Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), added["DateTime"]);
                // The single quotes in the text survive the round trip unchanged.
                Assert.Equal("Valve 'B' replaced", added["Content"]);
                server.UpdateAnnotation(5, tag, new DateTime(2026, 12, 1, 9, 30, 0, DateTimeKind.Utc), true, "Valve replaced");
                Assert.Contains("Valve replaced", Column(server.GetAnnotations(tags, null, start, end, true, false), "Content"));
                // Key 3 is not a public annotation of this tag, so no row is updated and the count
                // 0 is reported in the exception.
                ApplicationException update = Assert.Throws<ApplicationException>(() => server.UpdateAnnotation(3, tag, start, false, "not mine"));
                Assert.Equal(Texts.Format("aaServer_UnexpectedNumberOfRowsUpdated", 0), update.Message);
                server.RemoveAnnotation(5);
                // A second delete finds no row and fails the same way with the deleted count.
                ApplicationException remove = Assert.Throws<ApplicationException>(() => server.RemoveAnnotation(5));
                Assert.Equal(Texts.Format("aaServer_UnexpectedNumberOfRowsDeleted", 0), remove.Message);
                Assert.Equal(new[] { "1", "2", "3", "4" }, keys(false, true, null));
                server.LogOff();
            }
        }

        [Fact]
        public void SummaryDataAvailableAcrossADaylightSavingChange()
        {
            DateTime start = new DateTime(2026, 10, 24, 22, 0, 0, DateTimeKind.Utc), end = start.AddHours(8);
            ArrayList ranges = null;
            // Ranges starts as null and is filled in; eight hours from 22:00 UTC cross a
            // daylight-saving change.
            m_server.BuildTimeRanges(ref ranges, start, end);
            // The offset drops from 120 to 60 minutes at 01:00 UTC: a 3-hour range, then a 5-hour
            // range ending at start plus 8 hours.
            Assert.Equal(new[] { "120 2026-10-24T22:00:00.000 2026-10-25T01:00:00.000", "60 2026-10-25T01:00:00.000 2026-10-25T06:00:00.000" },
                ranges.Cast<aaTimeZoneRange>().Select(r => r.Offset + " " + aaSqlTools.DateTimeToString(r.Start) + " " + aaSqlTools.DateTimeToString(r.End)).ToArray());
            // Hourly summaries exist for this period, daily ones do not, and a period two days
            // later has none.
            Assert.True(m_server.SummaryDataAvailable(start, end, "ReactorTemp", 3600));
            Assert.False(m_server.SummaryDataAvailable(start, end, "ReactorTemp", 86400));
            Assert.False(m_server.SummaryDataAvailable(start.AddDays(2), end.AddDays(2), "ReactorTemp", 3600));
            // An empty tag name gives false rather than an error.
            Assert.False(m_server.SummaryDataAvailable(start, end, "", 3600));
        }

        [Fact]
        public void RawSqlThroughDataViewsNonQueriesAndCursors()
        {
            Assert.Equal(new[] { "ReactorTemp", "ReactorLevel", "FlowRate", "OutsideTemp" }, Column(m_server.CreateDataView("SELECT TagName FROM Tag WHERE TagType = 1"), "TagName"));
            const string byName = "SELECT TagName, Description FROM Tag WHERE TagName = @expression";
            Assert.Equal(new[] { "Feed pump running" }, Column(m_server.CreateDataViewForWorker(byName, new List<SqlParameter> { new SqlParameter("@expression", "PumpRunning") }), "Description"));
            foreach (string value in new[] { "Pump'Läuft", "Насос'1" })
            {
                // Non-Latin text with a single quote goes through the parameter and comes back
                // unchanged.
                Assert.Equal(new[] { value }, Column(m_server.CreateDataViewForWorker("SELECT Echo=@expression", new List<SqlParameter> { new SqlParameter("@expression", value) }), "Echo"));
            }

            // The return value is the number of rows affected: 1 for an existing parameter, 0 when
            // nothing matches.
            Assert.Equal(1, m_server.ExecuteNonQuery("UPDATE SystemParameter SET Value = '1' WHERE Name = 'InterpolationTypeReal'"));
            Assert.Equal(0, m_server.ExecuteNonQuery("UPDATE SystemParameter SET Value = '1' WHERE Name = 'NoSuchParameter'"));

            string cursor = m_server.CreateCursorNoLock("SELECT TagName FROM Tag");
            // Cursor names are CRSR followed by digits.
            Assert.Matches("^CRSR[0-9]+$", cursor);
            m_server.OpenCursorNoLock(cursor);
            m_server.CloseCursor(cursor);
            m_server.DeallocateCursor(cursor);
            // After deallocation the cursor is gone, so closing it again fails with SqlException.
            Assert.Throws<SqlException>(() => m_server.CloseCursor(cursor));
            // Each call hands out a new name.
            Assert.NotEqual(cursor, m_server.CreateCursorNoLock("SELECT TagName FROM Tag"));
        }

        [Fact]
        public void MissingObjectsAreCreatedAndTheSchemaUpdated()
        {
            // Two objects are left out so that logging on has to recreate them.
            using (StandIn repaired = StandIn.Start("--without-objects", "aaAnnotationInsert,faaPublicNameKeySelect"))
            {
                string message;
                aaServer first = repaired.AddSqlServer(new aaServers(false));
                // Logging on without the database check lets the schema version be set back to 5
                // before the real logon.
                Assert.True(first.LogOnNoDBCheck(out message), message);
                first.ExecuteNonQuery("UPDATE SystemParameter SET Value = '5' WHERE Name = 'aaHistClientSchemaVersion'");
                first.LogOff();

                aaServers servers = new aaServers(false);
                int notifications = 0;
                // The handler only counts; the assertion below shows that repairing these objects
                // needs no user notification.
                servers.OnNotifyUser += (IServerInterface s, aaUserNotification n, string text, ref object data) => ++notifications > 0;
                aaServer server = repaired.AddSqlServer(servers);
                Assert.True(server.LogOn(out message), message);
                // The normal logon recreated the missing objects and raised the schema version to
                // 6.
                Assert.Equal("6", server.SchemaVersion);
                Assert.Equal(0, notifications);
                // Key 5 shows the recreated insert procedure works.
                Assert.Equal(5, server.AddAnnotation(servers.CreateTag(server.Name, "FlowRate", false), Day, true, "after repair"));
                server.LogOff();
            }
        }

        [Fact]
        public void MissingObjectsThatCannotBeRepairedFailTheLogOnUnlessAnAdminRepairsThem()
        {
            // The missing job object and schema parameter cannot be repaired by this login, so
            // logon has to ask the user.
            using (StandIn broken = StandIn.Start("--without-objects", "aaSysjobExists", "--without-parameter", "aaHistClientSchemaVersion"))
            {
                aaServers servers = new aaServers(false);
                aaServer reader = broken.AddSqlServer(servers);
                // Logs on as histreader rather than with the StandIn's default credentials; the
                // admin server below keeps those.
                reader.LoginID = "histreader";
                reader.PlainPassword = "Reader-Pass1";
                aaServer admin = broken.AddSqlServer(new aaServers(false));
                List<IServerInterface> asked = new List<IServerInterface>();
                bool agree = false;
                servers.OnNotifyUser += (IServerInterface s, aaUserNotification n, string text, ref object answer) =>
                {
                    Assert.Equal(aaUserNotification.MissingDatabaseObjects, n);
                    asked.Add(s);
                    // The answer passed back by ref is the server the repair is done through; the
                    // return value tells whether the user agreed.
                    answer = admin;
                    return agree;
                };
                string message;
                // When the user declines, logon fails with the localized missing-objects message
                // after asking once about the reader.
                Assert.False(reader.LogOn(out message));
                Assert.Equal(Texts.GetString("aaServer_MissingDatabaseObjects"), message);
                Assert.Equal(new[] { reader }, asked.ToArray());

                // Agreeing hands over an admin server, whose logon creates the object and the schema parameter.
                asked.Clear();
                agree = true;
                Assert.True(reader.LogOn(out message), message);
                Assert.Equal(new[] { reader }, asked.ToArray());
                Assert.Equal("6", reader.SchemaVersion);
                // The admin server did the repair, yet it is not left logged on afterwards.
                Assert.False(admin.LoggedOn);
                reader.LogOff();
            }
        }
    }
}
