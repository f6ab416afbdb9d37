/*
 * Entry point of the installer: it reads the command-line parameters and, when a secret key, a
 * hostname and a defined agent type are present, makes up to five attempts to get an anonymous
 * token, register, download the installer for this OS version and pass it to ServiceUpdater. Each
 * attempt builds a new HttpManager, so no token survives from an earlier try. A failed token,
 * registration or download waits 30 seconds before the next attempt, while a completed download
 * ends the loop. Exceptions reaching the outer catch end the run after logging.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace VAgent.Installer
{
    /// <summary>
    /// Entry class
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Program entry point
        /// </summary>
        static void Main(string[] args)
        {
            int iRetries = 0;
            bool bIsRegistered = false;
            string anonymousToken = string.Empty;

            try
            {
                try
                {
                    // Restricts later HTTPS connections to TLS 1.2; if setting it throws, the
                    // default protocols stay in effect.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch
                {
                }

                Logger.Trace("   \n        Agent Installer\n\n" + 
                    string.Format("Ver. {0}\n", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion));

                // Creating an event source usually needs administrative rights; an exception here
                // ends the run through the outer catch.
                if (!EventLog.SourceExists("Eltario Agent"))
                {
                    EventLog.CreateEventSource("Eltario Agent", "Application");
                }

                CustomParameters parameters = new CustomParameters(new Arguments(args));

                // Only whether a secret key was given is logged, never its value.
                Logger.Trace("SecretKey: " + (string.IsNullOrEmpty(parameters.SecretKey) ? string.Empty : "***"));
                Logger.Trace("Hostname: " + parameters.Hostname);
                Logger.Trace("AgentType: " + parameters.AgentType.ToString());
                Logger.Trace("ProxyAddress: " + parameters.ProxyAddress);
                Logger.Trace("EndpointTag: " + parameters.EndpointTag);

                // If any of the three is missing, nothing is attempted and the program ends after
                // the trace lines.
                if (!string.IsNullOrEmpty(parameters.SecretKey) && !string.IsNullOrEmpty(parameters.Hostname) && !Consts.eAgentType.Undefined.Equals(parameters.AgentType))
                {
                    do
                    {
                        HttpManager httpManager = new HttpManager(parameters);

                        // Get new anonymous token
                        anonymousToken = httpManager.GetAnonymousToken(parameters.AgentType);

                        // Register to get the installation package
                        if (!string.IsNullOrEmpty(anonymousToken))
                        {
                            bIsRegistered = httpManager.Register(parameters.AgentType, anonymousToken);
                            if (bIsRegistered)
                            {
                                string version = OSVersionInfo.GetOsVersion();
                                // The package name is the OS name mapped from the version string
                                // plus ".msi".
                                string downloadFile = OSVersionInfo.ConvertVersionToOSName(parameters.AgentType, version) + ".msi";
                                // Stored under the Program Files folder, in a subfolder chosen by
                                // agent type.
                                string downloadFullPath = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Eltario", parameters.AgentType == Consts.eAgentType.LocalAgent ? "Topia" : "Remote Topia", "Downloads", downloadFile);

                                if(!Directory.Exists(Path.GetDirectoryName(downloadFullPath)))
                                {
                                    // CreateDirectory also creates any missing parent folders.
                                    Directory.CreateDirectory(Path.GetDirectoryName(downloadFullPath));
                                }

                                // bIsRegistered is reused for the download result, so a failed
                                // download keeps the loop running.
                                bIsRegistered = httpManager.DownloadFileFromServer(
                                   parameters.AgentType.Equals(Consts.eAgentType.LocalAgent) ? "/eltario-endpoint-api/organizationInstallations/redirectToActiveOrganizationInstallations" : "/eltario-admin-api/organizationInstallations/redirectToActiveOrganizationInstallations",
                                   downloadFullPath);

                                if (bIsRegistered)
                                {
                                    Logger.Trace("Downloaded was completed.");

                                    // The original arguments are handed on, joined by spaces, to
                                    // ServiceUpdater.
                                    string rawArgs = string.Join(" ", args);

                                    // Update service
                                    ServiceUpdater serviceUpdater = new ServiceUpdater(parameters, downloadFullPath, rawArgs);
                                    serviceUpdater.UpdateService();
                                }
                                else
                                {
                                    Logger.Trace("Failed to download installation file (Cannot complete the installation).");
                                }
                            }
                            else
                            {
                                Logger.Trace("Failed to register machine.");
                            }
                        }
                        else
                        {
                            Logger.Trace("Failed to get anonymous token.");
                        }

                        iRetries++;

                        // There is no wait after the fifth attempt or after success; five failed
                        // attempts span at least two minutes of sleeping.
                        if (iRetries < 5)
                        {
                            if (string.IsNullOrEmpty(anonymousToken) || !bIsRegistered)
                            {
                                Thread.Sleep(30 * 1000);
                                Logger.Trace(string.Format("Failed to complete the process (Resuming in {0} sec).", 30));
                            }
                        }

                    } while (iRetries < 5 && (string.IsNullOrEmpty(anonymousToken) || !bIsRegistered));
                }
            }
            catch(Exception ex)
            {
                Logger.Error(string.Format("Main(): {0}", ex.Message.ToString()));
            }
        }
    }
}
