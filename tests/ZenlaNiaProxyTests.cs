/*
 * Runs ZenlaNiaApi through a proxy server with the Custom_Smart and Custom_Pass_Through types.
 * Each test instance starts a WebKeyProxyServer on a free loopback port and builds its URL. Api
 * pairs an environment with that URL, the key and a proxy type. Dispose shuts the server before
 * the base class clears the variables and removes the store folder.
 */
using WebKeyProxy;
using ZenlaNia;
using Xunit;
using Config = ZenlaNia.Configuration.Config;
using Environment = ZenlaNia.ZenlaNiaApi.DaldaBexWorkingEnvironment;

namespace Tests
{
    /// <summary>ZenlaNiaApi with the Smart and Passthrough proxy types, on the proxy stand-in.</summary>
    public class ZenlaNiaProxyTests : WebKeyTestBase
    {
        readonly WebKeyProxyServer _proxy;
        readonly string _proxyURL;

        public ZenlaNiaProxyTests()
        {
            int port = Stands.FreePort();
            _proxy = new WebKeyProxyServer(port);
            // The URL must use the same port the server was given, so it is built from this port
            // variable rather than from another FreePort call.
            _proxyURL = string.Format("http://127.0.0.1:{0}/WebKeyProxy/WebKeyProxy", port);
        }

        public override void Dispose()
        {
            _proxy.Dispose();
            base.Dispose();
        }

        ZenlaNiaApi Api(Environment environment, Config.ProxyTypeEnum type)
        {
            return new ZenlaNiaApi(environment, new Config(_proxyURL, "key", type));
        }

        [Fact]
        public void PassthroughEnrollThenIdentifyFindsThePerson()
        {
            PlaceFinger("erin");
            // Enrollment and identification use separate instances, so erin is found only if her
            // enrollment through the proxy reached the shared store.
            Assert.Equal(ZenlaNiaStatusCode.Success, Api(Environment.Enrollment, Config.ProxyTypeEnum.Custom_Pass_Through).Enroll("erin", 5000));
            ZenlaNiaIdentificationResponse identified = Api(Environment.Authentication, Config.ProxyTypeEnum.Custom_Pass_Through).Identify(5000);
            Assert.Equal(ZenlaNiaStatusCode.Success, identified.StatusCode);
            Assert.Equal("erin", identified.ZenlaNiaID);
        }

        [Fact]
        public void SmartIdentifyGivesTheEnrolledIdOrPersonNotFoundAndRefusesAliasSearch()
        {
            ZenlaNiaApi smart = Api(Environment.Authentication, Config.ProxyTypeEnum.Custom_Smart);
            PlaceFinger("frank");
            Assert.Equal(ZenlaNiaStatusCode.Success, Api(Environment.Enrollment, Config.ProxyTypeEnum.Custom_Smart).Enroll("frank", 5000));
            ZenlaNiaIdentificationResponse identified = smart.Identify(5000);
            Assert.Equal(ZenlaNiaStatusCode.Success, identified.StatusCode);
            Assert.Equal("frank", identified.ZenlaNiaID);

            PlaceFinger("stranger");
            // On the Smart type, an unenrolled finger gives PersonNotFound rather than Fail.
            Assert.Equal(ZenlaNiaStatusCode.PersonNotFound, smart.Identify(5000).StatusCode);

            // The Smart type refuses alias search with Fail.
            Assert.Equal(ZenlaNiaStatusCode.Fail, smart.AliasSearch(5000).StatusCode);
        }

        [Fact]
        public void TimedOutIdentifyIsAbortedSoTheNextOperationRuns()
        {
            PlaceFinger("hank");
            // Hank is enrolled with no Config, so this enrollment goes through no proxy.
            Assert.Equal(ZenlaNiaStatusCode.Success, new ZenlaNiaApi(Environment.Enrollment).Enroll("hank", 5000));
            // This listener is started but never answers: connections open yet no reply ever
            // comes, so the 1000 ms Identify can only end by timing out.
            var silentProxy = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            silentProxy.Start();
            try
            {
                string url = string.Format("http://127.0.0.1:{0}/WebKeyProxy/WebKeyProxy", ((System.Net.IPEndPoint)silentProxy.LocalEndpoint).Port);
                var api = new ZenlaNiaApi(Environment.Authentication, new Config(url, "key", Config.ProxyTypeEnum.Custom_Pass_Through));
                Assert.Equal(ZenlaNiaStatusCode.Fail, api.Identify(1000).StatusCode);
                // DeleteUser must still succeed, showing that the timed-out Identify was ended and
                // does not block the next call.
                Assert.Equal(ZenlaNiaStatusCode.Success, api.DeleteUser("hank", 5000));
            }
            finally
            {
                // Stopped in finally so the port is released even when an assertion throws.
                silentProxy.Stop();
            }
        }

        [Fact]
        public void ProxyErrorCodeGivesFail()
        {
            PlaceFinger("grace");
            var started = System.DateTime.Now;
            // No one is enrolled as nobody. Verify through the Smart proxy must fail within 4
            // seconds, well under its 5000 ms timeout, so the failure comes from the proxy's reply
            // and not from waiting out the timeout.
            Assert.Equal(ZenlaNiaStatusCode.Fail, Api(Environment.Authentication, Config.ProxyTypeEnum.Custom_Smart).Verify("nobody", 5000));
            Assert.True(System.DateTime.Now - started < System.TimeSpan.FromSeconds(4));
        }
    }
}
