using System.Collections.Generic;
using Xunit;

namespace ElleLix.HistClient.Database.Tests
{
    /// <summary>
    /// Two mended slips of aaHttpServer: SetRestrictedGrpNode stored null for its own groups (it cast them to aaGroup),
    /// and TriggerStateNotification reported no state to the list; on a server logged on to the stand-in's REST service.
    /// </summary>
    public class SlipTests : IClassFixture<RestHistorian>
    {
        private readonly RestHistorian m_rest;

        public SlipTests(RestHistorian rest)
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
