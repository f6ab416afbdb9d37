/*
 * Builds CustomParameters from Arguments as a command line would give them, and checks how
 * OSVersionInfo maps an OS version and agent type to a package name.
 */
using Xunit;

namespace VAgent.Installer.Tests
{
    /// <summary>
    /// Command line arguments and the package name
    /// </summary>
    public class ParametersTests
    {
        [Fact]
        public void ArgumentsAreReadByNameInAnyCase()
        {
            // "secretkey=K=1" is split at its first '=' only, so the value keeps "=1"; names match
            // in any case because of OrdinalIgnoreCase, and "remoteagent" parses because
            // Enum.TryParse is called with ignoreCase true.
            CustomParameters parameters = new CustomParameters(new Arguments(new[] { "secretkey=K=1", "HOSTNAME=http://127.0.0.1:8080", "agentType=remoteagent", "ProxyAddress=http://127.0.0.1:3128", "EndpointTag=tag" }));

            Assert.Equal("K=1", parameters.SecretKey);
            Assert.Equal("http://127.0.0.1:8080", parameters.Hostname);
            Assert.Equal(Consts.eAgentType.RemoteAgent, parameters.AgentType);
            Assert.Equal("http://127.0.0.1:3128", parameters.ProxyAddress);
            Assert.Equal("tag", parameters.EndpointTag);
        }

        [Fact]
        public void MissingOrUnknownArgumentsGiveDefaults()
        {
            CustomParameters missing = new CustomParameters(new Arguments(new[] { "SecretKey=K" }));
            // "Desktop" is no eAgentType member, so TryParse fails and AgentType falls back to
            // Undefined; a missing AgentType reads as string.Empty and fails the same way, and a
            // missing ProxyAddress reads as string.Empty.
            CustomParameters unknown = new CustomParameters(new Arguments(new[] { "AgentType=Desktop" }));

            Assert.Equal(Consts.eAgentType.Undefined, missing.AgentType);
            Assert.Equal(Consts.eAgentType.Undefined, unknown.AgentType);
            Assert.Equal(string.Empty, missing.ProxyAddress);
        }

        [Fact]
        public void VersionNamesThePackageByAgentType()
        {
            Assert.Equal("Windows81", OSVersionInfo.ConvertVersionToOSName(Consts.eAgentType.LocalAgent, "6.3"));
            Assert.Equal("Windows10", OSVersionInfo.ConvertVersionToOSName(Consts.eAgentType.LocalAgent, "10.0"));
            Assert.Equal("WindowsServer2012R2", OSVersionInfo.ConvertVersionToOSName(Consts.eAgentType.RemoteAgent, "6.3"));
            Assert.Equal("WindowsServer2016", OSVersionInfo.ConvertVersionToOSName(Consts.eAgentType.RemoteAgent, "10.0"));
            // "5.1" matches no case in the switch, so the version string itself is returned.
            Assert.Equal("5.1", OSVersionInfo.ConvertVersionToOSName(Consts.eAgentType.LocalAgent, "5.1"));
        }
    }
}
