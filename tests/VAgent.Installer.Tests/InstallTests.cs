/*
 * Runs the built VAgent.Installer.exe under mono as its own process against a local ApiServer. The
 * stubs folder is put first on PATH, and ProgramFiles points to a new temporary folder. The test
 * then checks the downloaded package by its bytes, the lines the install step wrote to standard
 * output and the external references the program registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VAgent.Installer.Stubs;
using Xunit;

namespace VAgent.Installer.Tests
{
    /// <summary>
    /// The whole install, the program run as a user runs it
    /// </summary>
    public class InstallTests
    {
        [Fact]
        public void InstallsThePackageFromTheBackEnd()
        {
            string hostname;
            ApiServer server = StandIn.StartServer(out hostname);
            string programFiles = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" SecretKey={1} Hostname={2} AgentType=LocalAgent", Path.Combine(baseDirectory, "VAgent.Installer.exe"), StandIn.SECRET_KEY, hostname));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // The stubs folder lies five levels above the test's output folder; being first on
            // PATH, it is where the "msiexec" that ServiceUpdater starts by name is found, and
            // that program's output line is asserted below.
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(baseDirectory, "../../../../../stubs")) + ":" + info.EnvironmentVariables["PATH"];
            info.EnvironmentVariables["ProgramFiles"] = programFiles;
            string output;
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            // The file name follows ConvertVersionToOSName, so on a version it has no case for,
            // the package is named by the version itself, such as "5.1.msi".
            string package = Path.Combine(programFiles, "Eltario", "Topia", "Downloads", OSVersionInfo.ConvertVersionToOSName(Consts.eAgentType.LocalAgent, OSVersionInfo.GetOsVersion()) + ".msi");
            Assert.Equal(StandIn.PACKAGE, File.ReadAllBytes(package));
            Assert.Contains("msiexec: package: " + package, output);
            Assert.Contains("Installation exit code: 0", output);

            Dictionary<string, object> machine = Assert.Single(server.Machines);
            // Each reference's external id is taken out of its nested block; both the MAC address
            // and the upper-cased /etc/machine-id must be among them.
            IEnumerable<object> references = ((object[])machine["endpointEndpointExternalReferences"]).Select(reference => JsonUtil.ExtractValueFromDictionary(JsonUtil.ExtractValueFromDictionary(reference, "endpointExternalReferencesExternalReference"), "externalReferenceExternalId"));
            Assert.Contains(EndpointHelperUtil.GetMACAddress(), references);
            Assert.Contains(File.ReadAllText("/etc/machine-id").Trim().ToUpper(), references);
            server.Stop();
        }
    }
}
