/*
 * Checks that GetOSFriendlyName, with ProductName and CSDVersion given to RegistryValue, yields
 * "Microsoft", the product name and the service pack joined by single spaces; the Registry
 * collection keeps it from running alongside the other tests in that collection.
 */
using Xunit;

namespace VAgent.Installer.Tests
{
    /// <summary>
    /// The machine's identity
    /// </summary>
    [Collection("Registry")]
    public class EndpointHelperUtilTests
    {
        [Fact]
        public void FriendlyNameFallsBackToRegistry()
        {
            using (new RegistryValue("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "Windows 10 Pro"))
            using (new RegistryValue("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CSDVersion", "Service Pack 1"))
            {
                Assert.Equal("Microsoft Windows 10 Pro Service Pack 1", EndpointHelperUtil.GetOSFriendlyName());
            }
        }
    }
}
