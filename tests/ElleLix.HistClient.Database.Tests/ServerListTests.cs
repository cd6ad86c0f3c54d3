/*
 * Checks the server list of aaServers and its servers.xml file without contacting a historian. An
 * instance built with true or with a key string reads servers.xml when constructed and writes it
 * back after Add and Update, so a second instance shows what the first one saved. The tests cover
 * the list and its events, the localized argument errors, the overall status, password handling,
 * and older file formats such as LGH entries, defaults and a DPAPI-wrapped list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using ElleLix.HistClient.Util;
using Xunit;

namespace ElleLix.HistClient.Database.Tests
{
    /// <summary>
    /// The server-list jobs of aaServers, which need no historian: the list itself, its events,
    /// its argument checks and its persistence in servers.xml.
    /// </summary>
    public class ServerListTests
    {
        /// <summary>
        /// Same resource the library reads, so expected messages match whatever text the
        /// localization holds and are not typed into the tests.
        /// </summary>
        private static readonly aaLocalizer Texts = aaLocalizer.GetLocalizer("ElleLix.HistClient.Database.Localization");

        [Fact]
        public void AddFindUpdateRemoveAndEnumerateRaiseTheirEvents()
        {
            using (new TempProfile())
            {
                aaServers servers = new aaServers(false);
                List<string> events = new List<string>();
                servers.OnServerAdded += (s, e) => events.Add("added " + e.Server.Name);
                servers.OnServerUpdated += (s, e) => events.Add("updated " + e.Server.Name);
                servers.OnServerRemoved += (s, e) => events.Add("removed " + e.Server.Name);

                // Surrounding spaces are trimmed on add: the events at the end say "Hist01", and
                // the lookup below finds this instance despite different case and spacing.
                IServerInterface sql = servers.Add(" Hist01 ");
                // The second argument picks the HTTP kind, so this entry is an aaHttpServer rather
                // than an aaServer.
                IServerInterface rest = servers.Add("RestHist", true);
                Assert.IsType<aaServer>(sql);
                Assert.IsType<aaHttpServer>(rest);
                Assert.Same(sql, servers.GetServer("  hist01"));
                Assert.Equal(2, servers.Count);
                List<object> enumerated = new List<object>();
                // Plain enumeration yields DictionaryEntry items with the server as Value, while
                // Items gives the servers directly.
                foreach (System.Collections.DictionaryEntry entry in servers)
                {
                    enumerated.Add(entry.Value);
                }
                Assert.Contains(sql, enumerated);
                Assert.Contains(rest, servers.Items);

                Assert.True(servers.Update(sql));
                // An unlisted server is refused with false and raises no event; the event list
                // below holds only one "updated".
                Assert.False(servers.Update(new aaServer("NotListed")));
                Assert.True(servers.Remove(rest));
                // After removal a lookup in any case returns null rather than throwing.
                Assert.Null(servers.GetServer("RESTHIST"));
                Assert.Equal(new[] { "added Hist01", "added RestHist", "updated Hist01", "removed RestHist" }, events);
            }
        }

        [Fact]
        public void DuplicateAddKeepsTheServerAlreadyListed()
        {
            aaServers servers = new aaServers(false);
            IServerInterface first = servers.Add("Hist01");
            // Duplicates are found ignoring case and trailing spaces, and AddServer reports the
            // clash with false.
            Assert.False(servers.AddServer(new aaServer("HIST01 ")));
            // Add hands back the listed instance even when the HTTP kind is asked for, so the
            // existing entry's kind wins and the count stays 1.
            Assert.Same(first, servers.Add("hist01", true));
            Assert.Equal(1, servers.Count);
        }

        [Fact]
        public void ArgumentErrorsCarryTheLocalizedMessages()
        {
            aaServers servers = new aaServers(false);
            string serverNameText = Texts.GetString("aaServers_ServerNameCantBeNull");
            // These two checks make sure the resource actually resolves; without them a missing
            // entry would give the same fallback on both sides and the comparisons below would
            // still pass.
            Assert.False(string.IsNullOrEmpty(serverNameText));
            Assert.NotEqual("aaServers_ServerNameCantBeNull", serverNameText);
            // The localized text goes into ParamName, not into Message.
            Assert.Equal(serverNameText, Assert.Throws<ArgumentNullException>(() => servers.Add(null)).ParamName);
            Assert.Equal(serverNameText, Assert.Throws<ArgumentNullException>(() => servers.GetServer(null)).ParamName);
            string serverText = Texts.GetString("aaServers_ServerCantBeNull");
            Assert.Equal(serverText, Assert.Throws<ArgumentNullException>(() => servers.AddServer(null)).ParamName);
            Assert.Equal(serverText, Assert.Throws<ArgumentNullException>(() => servers.Update(null)).ParamName);
            Assert.Equal(serverText, Assert.Throws<ArgumentNullException>(() => servers.Remove(null)).ParamName);
            // The list is empty, so "Hist01" is unknown here: getting ArgumentNullException shows
            // the tag name is checked before the server name is looked up.
            Assert.Equal(Texts.GetString("aaServers_TagNameCantBeNull"),
                Assert.Throws<ArgumentNullException>(() => servers.CreateTag("Hist01", null, false)).ParamName);
        }

        [Fact]
        public void StatusOfAnEmptyListAndOfServersNotLoggedOn()
        {
            aaServers servers = new aaServers(false);
            int on, off;
            // An empty list reports Empty.
            Assert.Equal(aaServersStatus.Empty, servers.GetStatus(out on, out off));
            servers.Add("Hist01");
            servers.Add("Hist02", true);
            // Neither server has logged on, so both kinds count as off: 0 on, 2 off.
            Assert.Equal(aaServersStatus.AllOff, servers.GetStatus(out on, out off));
            Assert.Equal(0, on);
            Assert.Equal(2, off);
        }

        [Fact]
        public void ServersXmlIsWrittenAndReadBackUnderAKeyAndWithoutOne()
        {
            using (TempProfile profile = new TempProfile())
            {
                aaServers plain = new aaServers(true);
                aaServer sql = (aaServer)plain.Add("HistA");
                sql.TrustedConnection = false;
                sql.LoginID = "histuser";
                sql.PlainPassword = "Hist-Pass1";
                sql.RetainPassword = true;
                plain.Update(sql);
                // A keyed instance saves its servers in a separate list marked KEY="ProjectX"; the
                // plain instance below reads back only HistA.
                new aaServers("ProjectX").Add("RestB", true);

                string xml = File.ReadAllText(profile.ServersXml);
                Assert.Contains("KEY=\"ProjectX\"", xml);
                Assert.Contains("PASSWORD=", xml);
                // The password is written to the file, but not as plain text.
                Assert.DoesNotContain("Hist-Pass1", xml);

                aaServers plainAgain = new aaServers(true);
                aaServer readBack = Assert.IsType<aaServer>(Assert.Single(plainAgain.Items));
                Assert.Equal("HistA", readBack.Name);
                Assert.Equal("histuser", readBack.LoginID);
                // Reading back turns the stored PASSWORD attribute into the original text again.
                Assert.Equal("Hist-Pass1", readBack.PlainPassword);
                Assert.IsType<aaHttpServer>(Assert.Single(new aaServers("ProjectX").Items));
            }
        }

        [Fact]
        public void PasswordIsDroppedWhenNotRetained()
        {
            using (TempProfile profile = new TempProfile())
            {
                aaServers servers = new aaServers(true);
                aaServer sql = (aaServer)servers.Add("HistA");
                sql.TrustedConnection = false;
                sql.LoginID = "histuser";
                sql.PlainPassword = "Hist-Pass1";
                sql.RetainPassword = false;
                servers.Update(sql);

                // The leading space restricts the match to an attribute named exactly PASSWORD.
                Assert.DoesNotContain(" PASSWORD=", File.ReadAllText(profile.ServersXml));
                aaServer readBack = (aaServer)Assert.Single(new aaServers(true).Items);
                Assert.True(string.IsNullOrEmpty(readBack.PlainPassword));
            }
        }

        [Fact]
        public void LghEntriesAreSkippedUnlessEnabledAndHttpDefaultsApply()
        {
            using (TempProfile profile = new TempProfile())
            {
                // A hand-written file with a defaults element, a PROTECTED list, an LGH entry of
                // SERVER_TYPE 3 and an HTTP entry with a base address.
                string xml = "<root version=\"2.0\"><defaults TokenValidityInDays=\"30\" NCHQueryString=\"odata/v4\"/>" +
                    "<serverLists PROTECTED=\"TRUE\"><serverList>" +
                    "<server NAME=\"Lgh01\" SERVER_TYPE=\"3\" UNC_PATH=\"/tmp/lgh\"/>" +
                    "<server NAME=\"Rest01\" SERVER_TYPE=\"1\" USE_HTTP=\"TRUE\" BASEURLADDRESS=\"http://localhost:8580\"/>" +
                    "</serverList></serverLists></root>";
                File.WriteAllText(profile.ServersXml, xml);
                // The second constructor flag admits LGH entries; type 3 comes back as DasLGHSWS.
                aaServers withLgh = new aaServers(true, true);
                Assert.Equal(2, withLgh.Count);
                Assert.Equal(aaServerType.DasLGHSWS, ((aaServer)withLgh.GetServer("LGH01")).ServerType);

                // Written again so that the second instance reads the same input whatever the
                // first one saved.
                File.WriteAllText(profile.ServersXml, xml);
                aaServers withoutLgh = new aaServers(true, false);
                aaHttpServer rest = Assert.IsType<aaHttpServer>(Assert.Single(withoutLgh.Items));
                // The skipped LGH entry is still in the file, so leaving it out of the list does
                // not delete it.
                Assert.Contains("NAME=\"Lgh01\"", File.ReadAllText(profile.ServersXml));
                // HTTP servers take their token validity and query string from the defaults
                // element.
                Assert.Equal(30, rest.TokenDurationInDays);
                Assert.Equal("odata/v4", rest.VirtualDirectoryName);
            }
        }

        [Fact]
        public void WrappedServerListIsReadAndRewrittenPlain()
        {
            using (TempProfile profile = new TempProfile())
            {
                string plainList = "<serverLists><serverList><server NAME=\"Hist01\" TRUSTED_CONNECTION=\"FALSE\" LOGIN_ID=\"histuser\"/></serverList></serverLists>";
                // The list is encrypted with DPAPI for the current user and stored as Base64
                // inside a serverLists element marked AAWRAPPED.
                string wrapped = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainList), null, DataProtectionScope.CurrentUser));
                File.WriteAllText(profile.ServersXml, "<root version=\"2.0\"><serverLists AAWRAPPED=\"TRUE\">" + wrapped + "</serverLists></root>");

                aaServer server = Assert.IsType<aaServer>(Assert.Single(new aaServers(true).Items));
                Assert.Equal("histuser", server.LoginID);
                // After loading, the file has been saved again without the wrapper: the marker is
                // gone and the server appears as plain XML.
                string rewritten = File.ReadAllText(profile.ServersXml);
                Assert.DoesNotContain("AAWRAPPED", rewritten);
                Assert.Contains("NAME=\"Hist01\"", rewritten);
            }
        }
    }
}
