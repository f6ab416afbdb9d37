/*
 * Runs HttpManager calls against an ApiServer that StandIn.StartServer opens on a local address,
 * one server per test, stopped at its end. The server issues an anonymous token only for the
 * matching secret key. It keeps each registered machine in its Machines list and sends the package
 * only to a token it issued at registration. This lets each test read back what the manager sent
 * or got. Being in the Registry collection keeps these tests from running in parallel with the
 * others in it.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VAgent.Installer.Stubs;
using Xunit;

namespace VAgent.Installer.Tests
{
    /// <summary>
    /// The back end's calls, against its stand-in
    /// </summary>
    [Collection("Registry")]
    public class HttpManagerTests
    {
        /// <summary>
        /// ApiServer answers this path with a redirect to its package, but only for a token it
        /// issued at registration that is no older than its lifetime.
        /// </summary>
        private const string DOWNLOAD_URI = "/eltario-endpoint-api/organizationInstallations/redirectToActiveOrganizationInstallations";

        [Fact]
        public void AnonymousTokenNeedsTheOrganizationKey()
        {
            string hostname;
            ApiServer server = StandIn.StartServer(out hostname);

            // The second manager is given "other-key" as the secret key, which the server refuses
            // with 401; the test expects an empty token then.
            Assert.NotEmpty(StandIn.Manager(hostname, "LocalAgent").GetAnonymousToken(Consts.eAgentType.LocalAgent));
            Assert.Empty(StandIn.Manager(hostname, "LocalAgent", "other-key").GetAnonymousToken(Consts.eAgentType.LocalAgent));
            server.Stop();
        }

        [Fact]
        public void RegisterRemoteAgentSendsTheServer()
        {
            string hostname;
            ApiServer server = StandIn.StartServer(out hostname);
            HttpManager manager = StandIn.Manager(hostname, "RemoteAgent");

            // ComputerName and ProductName are given to RegistryValue for the length of the block;
            // the asserts below expect the name unchanged and "Microsoft " put ahead of the
            // product name.
            using (new RegistryValue("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ComputerName", "ComputerName", "SERVER-1"))
            using (new RegistryValue("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "Windows Server 2016"))
            {
                Assert.True(manager.Register(Consts.eAgentType.RemoteAgent, manager.GetAnonymousToken(Consts.eAgentType.RemoteAgent)));
            }

            // The server stores the posted JSON with its organization block removed and an id
            // added, so the sent fields are read straight from it.
            Dictionary<string, object> machine = Assert.Single(server.Machines);
            Assert.Equal("SERVER-1", machine["internalServerName"]);
            Assert.Equal("Microsoft Windows Server 2016", JsonUtil.ExtractValueFromDictionary(machine["internalServerOperatingSystem"], "operatingSystemName"));
            Assert.Equal(EndpointHelperUtil.GetOSArchitecture(), JsonUtil.ExtractValueFromDictionary(machine["internalServerArchitecture"], "architectureName"));
            server.Stop();
        }

        [Fact]
        public void DownloadReplacesTheFileOnlyWithARegisteredToken()
        {
            string hostname;
            ApiServer server = StandIn.StartServer(out hostname);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "older package");

            // A manager that never registered holds no token the server issued at registration, so
            // the server answers 401 and the download must report false.
            Assert.False(StandIn.Manager(hostname, "LocalAgent").DownloadFileFromServer(DOWNLOAD_URI, file));

            HttpManager manager = StandIn.Manager(hostname, "LocalAgent");
            manager.Register(Consts.eAgentType.LocalAgent, manager.GetAnonymousToken(Consts.eAgentType.LocalAgent));
            Assert.True(manager.DownloadFileFromServer(DOWNLOAD_URI, file));
            // The file must now hold exactly the bytes the server read from its package file.
            Assert.Equal(StandIn.PACKAGE, File.ReadAllBytes(file));
            server.Stop();
        }

        [Fact]
        public void BadTokenRegistersWithANewAnonymousToken()
        {
            string hostname;
            ApiServer server = StandIn.StartServer(out hostname);

            // The server never issued "never-issued", so it refuses that token with BAD_TOKEN;
            // Register is still expected to succeed with the right key, and to fail with
            // "other-key", for which no anonymous token can be had.
            Assert.True(StandIn.Manager(hostname, "LocalAgent").Register(Consts.eAgentType.LocalAgent, "never-issued"));
            Assert.Single(server.Machines);
            Assert.False(StandIn.Manager(hostname, "LocalAgent", "other-key").Register(Consts.eAgentType.LocalAgent, "never-issued"));
            server.Stop();
        }

        [Fact]
        public void UnreachableBackEndGivesEmptyAnswers()
        {
            string hostname;
            // The server is stopped at once, so nothing answers on hostname; both requests are
            // expected to return empty strings rather than throw.
            StandIn.StartServer(out hostname).Stop();
            HttpManager manager = StandIn.Manager(hostname, "LocalAgent");

            Assert.Empty(manager.HttpRequest(hostname + "/eltario-endpoint-api/endpoint/register", "POST", "{}"));
            Assert.Empty(manager.HttpGetRequest(hostname + Consts.VREFRESH_TOKEN_URI));
        }

        [Fact]
        public void ExpiredTokenIsRefreshed()
        {
            string hostname;
            // A 2-second token lifetime: after the 2.5-second sleep below, both the anonymous
            // token and the token from the first Register are too old. The second Register and the
            // download must still succeed. The server's refresh path accepts expired tokens, and
            // Assert.Single shows the second Register added no machine.
            ApiServer server = StandIn.StartServer(out hostname, 2);
            HttpManager manager = StandIn.Manager(hostname, "LocalAgent");
            string anonymousToken = manager.GetAnonymousToken(Consts.eAgentType.LocalAgent);

            Assert.True(manager.Register(Consts.eAgentType.LocalAgent, anonymousToken));
            Thread.Sleep(2500);
            Assert.True(manager.Register(Consts.eAgentType.LocalAgent, anonymousToken));
            Assert.True(manager.DownloadFileFromServer(DOWNLOAD_URI, Path.GetTempFileName()));
            Assert.Single(server.Machines);
            server.Stop();
        }

        [Fact]
        public void ProxyAddressIsUsed()
        {
            // Mono sends no request for a loopback address through a proxy: the back end is named by a host that only the proxy could reach
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // The accepted connection is closed at once with no reply, so the token call is
            // expected to come back empty; the 5-second wait then shows the manager did connect to
            // the proxy's port.
            Task accepted = proxy.AcceptTcpClientAsync().ContinueWith(client => client.Result.Close());

            Assert.Empty(StandIn.Manager("http://backend.invalid", "LocalAgent", StandIn.SECRET_KEY, "http://" + proxy.LocalEndpoint).GetAnonymousToken(Consts.eAgentType.LocalAgent));
            Assert.True(accepted.Wait(5000));
            proxy.Stop();
        }
    }
}
