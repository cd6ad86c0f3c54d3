using System.Collections.Generic;
using Xunit;

namespace ElleLix.HistClient.Database.Tests
{
    /// <summary>
    /// aaHttpServer's restricted group node and state notification, on a server logged on to the stand-in's REST service:
    /// SetRestrictedGrpNode keeps the server's own group, and TriggerStateNotification reports the state to the list.
    /// </summary>
    public class HttpServerGroupAndStateTests : IClassFixture<RestHistorian>
    {
        private readonly RestHistorian m_rest;

        public HttpServerGroupAndStateTests(RestHistorian rest)
        {
            m_rest = rest;
        }

        [Fact]
        public void RestrictedNodeOfAnHttpServerIsItsOwnGroup()
        {
            IGroup plant = m_rest.Server.GetGroups()[0];
            m_rest.Server.SetRestrictedGrpNode(plant);
            Assert.Same(plant, m_rest.Server.GetRestrictedGrpNode());
        }

        [Fact]
        public void TriggerStateNotificationReportsTheStateToTheList()
        {
            List<aaServerStateChangeArgs> reported = new List<aaServerStateChangeArgs>();
            m_rest.Servers.OnServerStateChange += (s, e) => reported.Add(e);
            m_rest.Server.TriggerStateNotification();
            aaServerStateChangeArgs args = Assert.Single(reported);
            Assert.Same(m_rest.Server, args.Server);
            Assert.Equal(aaServerState.LoggedOn, args.State);
        }
    }
}
