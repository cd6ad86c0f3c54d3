using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using ElleLix.AFCommonTypes;
using Xunit;

namespace ElleLix.HistClient.Database.Tests
{
    /// <summary>
    /// A stand-in whose REST pages hold 5 entities, and an aaHttpServer of a list logged on to it on premises.
    /// </summary>
    public sealed class RestHistorian : IDisposable
    {
        public RestHistorian()
        {
            StandIn = StandIn.Start("--page-size", "5");
            Servers = new aaServers(false);
            Server = Add(Servers, "RestHist", StandIn.RestUrl);
            string message;
            Assert.True(Server.LogOn(out message), message);
        }

        internal StandIn StandIn { get; }
        public aaServers Servers { get; }
        public aaHttpServer Server { get; }

        /// <summary>An on-premises REST server of the list; Mono has no Negotiate sign-in, so it sends a bearer header,
        /// empty until SetAuthenticationToken (the stand-in's licence is not NameKey; its on-premises REST needs no token).</summary>
        public static aaHttpServer Add(aaServers servers, string name, string url)
        {
            aaHttpServer server = (aaHttpServer)servers.Add(name, true);
            server.BaseURLAddress = url;
            server.AIMSSOEnabled = true;
            return server;
        }

        public void Dispose()
        {
            Server.LogOff();
            StandIn.Dispose();
        }
    }

    /// <summary>
    /// The jobs of a REST historian on premises (aaHttpServer), against the stand-in's data (runtime-data.json).
    /// </summary>
    public class RestTests : IClassFixture<RestHistorian>
    {
        /// <summary>
        /// Every time in these tests is an offset from this anchor. It is in UTC, so no local-time
        /// shift enters.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly RestHistorian m_rest;

        public RestTests(RestHistorian rest)
        {
            m_rest = rest;
        }

        private aaHttpServer Server => m_rest.Server;

        /// <summary>ReactorTemp's stored value: a sine of base 80, amplitude 45 and period 12 h from Day.</summary>
        private static double Temp(DateTime t) => Math.Round(80 + 45 * Math.Sin(2 * Math.PI * (t - Day).TotalSeconds / 43200), 3);

        private static string[] Names(DataView view, string column = "TagName") => view.Cast<DataRowView>().Select(r => (string)r[column]).ToArray();

        /// <summary>
        /// The handler is attached before Add, so the three expected reports are all that Add and
        /// LogOn produce together. QuickLogon and Test succeed without logging on.
        /// LogonObeyingAutoConnect declines while AutoConnect is false, even with TrustedConnection
        /// set.
        /// </summary>
        [Fact]
        public void LogOnLogOffTestQuickLogonAndAutoConnectReportTheirStates()
        {
            aaServers servers = new aaServers(false);
            List<aaServerState> states = new List<aaServerState>();
            servers.OnServerStateChange += (s, e) => states.Add(e.State);
            aaHttpServer server = RestHistorian.Add(servers, "Hist", m_rest.StandIn.RestUrl);
            string message;
            Assert.True(server.LogOn(out message), message);
            Assert.Equal(new[] { aaServerState.NotLoggedOn, aaServerState.AttemptingLogon, aaServerState.LoggedOn }, states.ToArray());
            Assert.Equal("OnPremise Edition", server.RevisionNumber);
            server.LogOff();
            Assert.Equal(aaServerState.NotLoggedOn, states.Last());
            Assert.True(server.QuickLogon());
            Assert.True(server.Test(out message), message);
            Assert.Equal(aaServerState.NotLoggedOn, server.State);
            server.TrustedConnection = true;
            Assert.False(server.LogonObeyingAutoConnect());
            server.AutoConnect = true;
            Assert.True(server.LogonObeyingAutoConnect());
            Assert.Equal(aaServerState.LoggedOn, states.Last());
            server.LogOff();
        }

        [Fact]
        public void UnavailableOrUnreachableServiceFailsLogOnAndA503LogsOff()
        {
            string[] options = { "--page-size", "100" };
            using (StandIn standIn = StandIn.Start(options))
            {
                aaHttpServer server = RestHistorian.Add(new aaServers(false), "Hist", standIn.RestUrl);
                string message;
                Assert.True(server.LogOn(out message), message);
                standIn.Stop();
                options[0] = "--unavailable"; // the instance keeps the array: it comes back on its ports answering 503
                options[1] = string.Empty;
                standIn.Restart();
                // A 503 on a read gives an empty result rather than an exception, and drops the
                // server to LoggedOff.
                Assert.Empty(server.GetTags(server, new aaFilter()));
                Assert.Equal(aaServerState.LoggedOff, server.State);
                Assert.False(server.LogOn(out message));
                Assert.Equal("An error occurred while processing this request (503 Service Unavailable).", message);
                // Once stopped, nothing listens on the port, so the message is the
                // connection-refused text.
                standIn.Stop();
                Assert.False(server.LogOn(out message));
                Assert.Contains("refused", message);
                Assert.Equal(aaServerState.LoggedOff, server.State);
            }
        }

        [Fact]
        public void SetAuthenticationTokenReachesLoggedOnOnPremisesServers()
        {
            aaHttpServer notLoggedOn = RestHistorian.Add(m_rest.Servers, "Idle", m_rest.StandIn.RestUrl);
            // A logged-on SQL historian with UseHttp, listed before RestHist, gets no token and stops none.
            aaServer sqlOverHttp = LoggedOnHttpSqlServer.AddHttpSqlServer(m_rest.StandIn, m_rest.Servers);
            string message;
            Assert.True(sqlOverHttp.LogOn(out message), message);
            // Only the logged-on on-premises REST server takes the token; the idle one keeps null.
            // The read afterwards shows that requests still pass with the bearer set, and Discrete
            // gives PumpRunning alone.
            m_rest.Servers.SetAuthenticationToken(TempProfile.Secure("token-1"));
            Assert.Equal("token-1", Server.LoggedOnToken);
            Assert.Null(notLoggedOn.LoggedOnToken);
            Assert.Single(Server.GetTags(Server, new aaFilter { TagType = aaFilterTagType.Discrete }));
            sqlOverHttp.LogOff();
            m_rest.Servers.Remove(sqlOverHttp);
            m_rest.Servers.Remove(notLoggedOn);
        }

        [Fact]
        public void GroupTreeIsWalkedFromTheServer()
        {
            IGroup[] top = Server.GetGroups();
            Assert.Equal(new[] { "Plant", "Batches" }, top.Select(g => g.Name));
            IGroup[] plant = top[0].GetGroups();
            Assert.Equal(new[] { "Reactor", "Utilities" }, plant.Select(g => g.Name));
            Assert.Equal("Heating", Assert.Single(plant[0].GetGroups()).Name);
            Assert.Empty(top[1].GetGroups());
        }

        [Fact]
        public void GetTagsFiltersByTypeNameDescriptionGroupAndOrderAndPages()
        {
            aaFilter all = new aaFilter();
            // The first call returns one page of five and sets NextODataToken. Passing that token
            // back returns the last three and resets the token to null.
            string[] first = Names(Server.GetTags(Server, all));
            Assert.Equal(5, first.Length);
            string[] second = Names(Server.GetTags(Server, all, Server.NextODataToken));
            Assert.Null(Server.NextODataToken);
            Assert.Equal(new[] { "ReactorTemp", "ReactorLevel", "FlowRate", "OutsideTemp", "PumpRunning", "BatchName", "BatchEvent", "ReactorTempSummary" },
                first.Concat(second));

            // Matching ignores case: reactortemp with ExactMatch finds ReactorTemp, REACTOR as
            // part of a name finds three tags, and Temperature matches "Reactor temperature".
            // Descending sorts the five analog tags by name from Z to A, filling exactly one page.
            Assert.Equal(new[] { "PumpRunning" }, Names(Server.GetTags(Server, new aaFilter { TagType = aaFilterTagType.Discrete })));
            Assert.Equal(new[] { "ReactorTemp" }, Names(Server.GetTags(Server, new aaFilter { Name = "reactortemp", ExactMatch = true })));
            Assert.Equal(new[] { "ReactorTemp", "ReactorLevel", "ReactorTempSummary" }, Names(Server.GetTags(Server, new aaFilter { Name = "REACTOR" })));
            Assert.Equal(new[] { "ReactorTemp", "OutsideTemp", "ReactorTempSummary" }, Names(Server.GetTags(Server, new aaFilter { Description = "Temperature" })));
            Assert.Equal(new[] { "ReactorTempSummary", "ReactorTemp", "ReactorLevel", "OutsideTemp", "FlowRate" },
                Names(Server.GetTags(Server, new aaFilter { TagType = aaFilterTagType.Analog, Direction = aaSortDirection.Descending })));
            IGroup utilities = Server.GetGroups()[0].GetGroups()[1];
            Assert.Equal(new[] { "FlowRate", "PumpRunning", "OutsideTemp" }, Names(Server.GetTags(utilities, all)));
        }

        [Fact]
        public void GetTagGetTagsDetailsAndCreateTagReadTheTagFacts()
        {
            // Enum columns are compared as their stored types, int and byte. Assert.Equal on boxed
            // values does not equate an enum with its number.
            DataRowView temp = Server.GetTag("ReactorTemp")[0];
            Assert.Equal((int)aaTagType.Analog, temp["TagType"]);
            Assert.Equal("Reactor temperature", temp["Description"]);
            Assert.Equal("degC", temp["EU"]);
            Assert.Equal(150.0, temp["AnalogMaxEU"]);
            Assert.Equal((byte)aaInterpolationType.Linear, temp["InterpolationType"]);
            Assert.Equal("Temperature", temp["Dimension"]);
            Assert.Empty(Server.GetTag("NoSuchTag"));
            // Unknown names are dropped, and the other tags keep the order of the request list.
            Assert.Equal(new[] { "PumpRunning", "FlowRate", "BatchName" }, Names(Server.GetTagsDetails(new List<string> { "PumpRunning", "FlowRate", "NoSuchTag", "BatchName" })));
            // The REST service runs no SQL: the counts of a list or of all tags stay zero.
            Assert.Equal(new int[8], Server.CountTags(null));
            Assert.Equal(new int[8], Server.CountTags(new[] { "ReactorTemp" }));
            Assert.Equal(aaTagType.String, m_rest.Servers.CreateTag(Server.Name, "BatchName", false).TypeAsTagType);
        }

        [Fact]
        public void CyclicAndDeltaRetrievalFollowTheOptionsAndEveryPage()
        {
            // Traced through Temp: start is Day+6 h, phase 21600/43200, and sin π = 0 gives 80.
            // End is Day+7 h, and sin(7π/6) = -0.5 gives 57.5.
            DateTime start = Day.AddHours(6), end = Day.AddHours(7);
            ArrayList temp = new ArrayList { new aaTag("ReactorTemp", Server) };
            // 13 cycles over 60 minutes include both ends, 60 / 12 = 5 minutes apart. Values must
            // equal Temp exactly.
            DataView byCount = Server.GetProcessData(temp, new aaRetrievalOptions { CycleCount = 13 }, start, end);
            Assert.Equal(Enumerable.Range(0, 13).Select(i => start.AddMinutes(5 * i)), byCount.Cast<DataRowView>().Select(r => (DateTime)r["aaT"]));
            Assert.Equal(byCount.Cast<DataRowView>().Select(r => Temp((DateTime)r["aaT"])), byCount.Cast<DataRowView>().Select(r => (double)r["aaDV"]));
            Assert.Equal("degC", byCount[0]["aaUnit"]);

            // 600000 ms is 10 minutes, giving rows at 0, 10, …, 60 minutes, 7 in all. A
            // TimeDeadband of the same length keeps the same seven times.
            DataView byResolution = Server.GetProcessData(temp, new aaRetrievalOptions { Resolution = 600000 }, start, end);
            Assert.Equal(7, byResolution.Count);
            Assert.Equal(start.AddMinutes(10), byResolution[1]["aaT"]);
            DataView byTime = Server.GetProcessData(temp, new aaRetrievalOptions { RetrievalMode = aaRetrievalMode.Delta, TimeDeadband = 600000 }, start, end);
            Assert.Equal(Enumerable.Range(0, 7).Select(i => start.AddMinutes(10 * i)), byTime.Cast<DataRowView>().Select(r => (DateTime)r["aaT"]));

            // FlowRate cycles 250, 250.5, 251, 300, 40, 250 every 10 minutes; 1 % of its range 0..500 drops the small steps.
            DataView byValue = Server.GetProcessData(new ArrayList { new aaTag("FlowRate", Server) },
                new aaRetrievalOptions { RetrievalMode = aaRetrievalMode.Delta, ValueDeadband = 1 }, Day, Day.AddHours(1));
            // 1 % of 0..500 is 5. 250 is kept; 250.5 and 251 lie within 5 of it and are dropped;
            // 300 and 40 are kept; 250 at +50 min differs from 40 and is kept; 250.5 at +60 is
            // dropped.
            Assert.Equal(new[] { 250.0, 300, 40, 250 }, byValue.Cast<DataRowView>().Select(r => (double)r["aaDV"]));
            Assert.Equal(Day.AddMinutes(50), byValue[3]["aaT"]);
        }

        [Fact]
        public void RowLimitUnitExpressionAndMovingAverage()
        {
            DateTime start = Day.AddHours(6), end = Day.AddHours(7);
            aaTag temp = new aaTag("ReactorTemp", Server);
            Assert.Equal(3, Server.GetProcessData(new ArrayList { temp }, new aaRetrievalOptions { CycleCount = 13, RowLimit = 3 }, start, end).Count);

            aaRetrievalOptions inF = new aaRetrievalOptions { CycleCount = 2 };
            // The conversion is C * 1.8 + 32, rounded to 9 decimals, so 80 becomes 176 and 57.5
            // becomes 135.5.
            inF.UomMap["ReactorTemp"] = "degF";
            DataView converted = Server.GetProcessData(new ArrayList { temp }, inF, start, end);
            Assert.Equal(new[] { Math.Round(Temp(start) * 1.8 + 32, 9), Math.Round(Temp(end) * 1.8 + 32, 9) }, converted.Cast<DataRowView>().Select(r => (double)r["aaDV"]));
            Assert.Equal("degF", converted[0]["aaUnit"]);

            // The alias fills aaN, and the values are doubled: 160 at start and 115 at end.
            aaTag twice = new aaTag("ReactorTemp*2", Server) { IsExpression = true, Alias = "Twice" };
            DataView expression = Server.GetProcessData(new ArrayList { twice }, new aaRetrievalOptions { CycleCount = 2 }, start, end);
            Assert.Equal(new[] { "Twice", "Twice" }, Names(expression, "aaN"));
            Assert.Equal(new[] { 2 * Temp(start), 2 * Temp(end) }, expression.Cast<DataRowView>().Select(r => (double)r["aaDV"]));

            // Five cycles over the hour are 15 minutes apart, and each average takes the point
            // with the two stored points 15 and 30 minutes earlier. The first row therefore
            // reaches back before start.
            DataView averaged = Server.GetProcessData(new ArrayList { temp }, new aaRetrievalOptions { CycleCount = 5, MovingAverageValues = 3 }, start, end);
            Assert.Equal(5, averaged.Count);
            Assert.Equal(start, averaged[0]["aaT"]);
            Assert.Equal((Temp(start.AddMinutes(-30)) + Temp(start.AddMinutes(-15)) + Temp(start)) / 3, (double)averaged[0]["aaDV"], 9);
            Assert.Equal((Temp(end.AddMinutes(-30)) + Temp(end.AddMinutes(-15)) + Temp(end)) / 3, (double)averaged[4]["aaDV"], 9);
        }

        [Fact]
        public void LicenseServerUnitsOfADimensionAndDimensionColours()
        {
            Assert.Equal("licsrv01", Server.GetLicenseServer());
            Assert.Equal(new[] { "degC", "degF", "K" }, Server.GetSameDimensionEnggUnits("degC"));
            Assert.Empty(Server.GetSameDimensionEnggUnits(" "));
            // Colours are stored as SQL colour numbers (0xBBGGRR): Temperature 255 is red, Flow 16711680 blue.
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), Server.GetDimensionColor("Temperature", "degC"));
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), Server.GetDimensionColor("Flow", null));
            // A dimension without a colour gives Color.Empty. The unit argument may be null.
            Assert.Equal(Color.Empty, Server.GetDimensionColor("Pressure", "bar"));
        }
    }
}
