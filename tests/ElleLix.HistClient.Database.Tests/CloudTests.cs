using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ElleLix.AFCommonTypes;
using ElleLix.HistClient.Util;
using Microsoft.Win32;
using Xunit;

namespace ElleLix.HistClient.Database.Tests
{
    /// <summary>
    /// The cloud logon of aaHttpServer (a base URL containing ".com"), against the stand-in: the sign-in SDK stand-in's
    /// token, the settings request for the REST URL and the bearer token on every REST request; and the COM hooks.
    /// </summary>
    public class CloudTests
    {
        private const string Tenant = "7d3c2b1a-0000-4000-8000-00000000c10d";

        private static aaHttpServer AddCloud(aaServers servers, StandIn standIn)
        {
            aaHttpServer server = (aaHttpServer)servers.Add("CloudHist", true);
            server.BaseURLAddress = "http://127.0.0.1:" + standIn.HttpPort + "/tenant.com";
            return server;
        }

        /// <summary>
        /// Builds an unsigned token: base64url header, a dot, base64url claims, and a final dot
        /// with an empty signature. Base64url here trims '=' and maps '+' and '/' to '-' and '_',
        /// so "ab" (Base64 "YWI=") becomes "YWI".
        /// </summary>
        private static string Jwt(object claims)
        {
            Func<string, string> part = text => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return part("{\"alg\":\"none\"}") + "." + part(new JavaScriptSerializer().Serialize(claims)) + ".";
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CloudLogOnFindsTheRestUrlAndReadsWithTheToken(bool redirectSettings)
        {
            Environment.SetEnvironmentVariable("HISTCLIENT_TENANT_ID", Tenant);
            using (StandIn standIn = redirectSettings ? StandIn.Start("--redirect-settings") : StandIn.Start())
            {
                aaHttpServer server = AddCloud(new aaServers(false), standIn);
                string message;
                Assert.True(server.LogOn(out message), message);
                Assert.Equal(aaServerState.LoggedOn, server.State);
                Assert.Equal("Online Edition", server.RevisionNumber);
                Assert.Equal(Tenant, server.GetTenantId(server.LoggedOnToken));
                Assert.Equal(8, server.GetTags(server, new aaFilter()).Count);
                Assert.Equal(6, server.GetGroups().Length);
                server.LogOff();
            }
        }

        [Fact]
        public void DesignModeDeclinesTheCloudSignInAndLeavesTheServerNotLoggedOn()
        {
            aaHttpServer server = (aaHttpServer)new aaServers(false).Add("CloudHist", true);
            server.BaseURLAddress = "https://historian.tenant.com";
            server.DesignMode = true;
            string message;
            Assert.False(server.LogOn(out message));
            Assert.Equal("DesignModeSet", message);
            Assert.Equal(aaServerState.NotLoggedOn, server.State);
        }

        [Fact]
        public void CancelledSignInFailsTheLogOn()
        {
            aaHttpServer server = (aaHttpServer)new aaServers(false).Add("CloudHist", true);
            server.BaseURLAddress = "https://historian.tenant.com";
            Environment.SetEnvironmentVariable("HISTCLIENT_SIGNIN_CANCELLED", "1");
            try
            {
                string message = null;
                // LogOn runs on a pool thread, so a sign-in that never returns fails the test
                // after 20 seconds instead of hanging it. The lambda's out argument writes
                // message, which is read only after Wait reports completion.
                Task<bool> logOn = Task.Run(() => server.LogOn(out message));
                Assert.True(logOn.Wait(TimeSpan.FromSeconds(20)), "the logon waits for the cancelled sign-in");
                Assert.False(logOn.Result);
                Assert.Equal("Invalid LoggedOnToken", message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HISTCLIENT_SIGNIN_CANCELLED", null);
            }
        }

        [Fact]
        public void SettingsWithoutValueFailTheLogOn()
        {
            // When the settings answer has no value, LogOn fails with the administrator message
            // and leaves LoggedOff, unlike the design-mode case.
            using (StandIn standIn = StandIn.Start("--settings-without-value"))
            {
                aaHttpServer server = AddCloud(new aaServers(false), standIn);
                string message;
                Assert.False(server.LogOn(out message));
                Assert.Equal("Could not locate the Historian Server. Please contact cloud Administrator.", message);
                Assert.Equal(aaServerState.LoggedOff, server.State);
            }
        }

        [Fact]
        public void TenantIdOfTokensWithANullClaimWithoutItAndOfNoToken()
        {
            // No list or logon is needed, because GetTenantId reads only the token text. A null
            // claim and a missing claim both give an empty string; text that is not a token throws
            // SecurityException.
            aaHttpServer server = new aaHttpServer("CloudHist");
            Assert.Equal(string.Empty, server.GetTenantId(Jwt(new Dictionary<string, object> { { "tenantid", null } })));
            Assert.Equal(string.Empty, server.GetTenantId(Jwt(new Dictionary<string, object> { { "sub", "user" } })));
            Assert.Throws<SecurityException>(() => server.GetTenantId("not a token"));
        }

        [Fact]
        public void ComRegisterFunctionAddsAndRemovesTheProgrammableKey()
        {
            string programmable = @"CLSID\{" + typeof(aaServer).GUID.ToString().ToUpperInvariant() + @"}\Programmable";
            MethodInfo register = typeof(aaServer).GetMethod("ComRegister", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo unregister = typeof(aaServer).GetMethod("ComUnregister", BindingFlags.NonPublic | BindingFlags.Static);
            // Registration calls the hook marked with this attribute. The hooks are private
            // static, so reflection needs NonPublic | Static and passes the type as their one
            // argument.
            Assert.NotNull(register.GetCustomAttribute<System.Runtime.InteropServices.ComRegisterFunctionAttribute>());
            try
            {
                register.Invoke(null, new object[] { typeof(aaServer) });
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(programmable))
                {
                    Assert.NotNull(key);
                }
                unregister.Invoke(null, new object[] { typeof(aaServer) });
                Assert.Null(Registry.ClassesRoot.OpenSubKey(programmable));
            }
            finally
            {
                // Removes the type's whole CLSID entry. throwOnMissingSubKey is false, so the
                // cleanup passes even when unregister already removed it or nothing was written.
                Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\{" + typeof(aaServer).GUID.ToString().ToUpperInvariant() + "}", false);
            }
        }
    }
}
