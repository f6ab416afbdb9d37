using System;
using System.Diagnostics;

namespace VAgent.Installer
{
    /// <summary>
    /// Installs the downloaded installation package
    /// </summary>
    public class ServiceUpdater
    {
        private CustomParameters m_Parameters;
        private string m_PackagePath;
        private string m_RawArgs;

        /// <summary>
        /// The constructor of the class.
        /// </summary>
        /// <param name="i_CustomParameters">The installer's parameters</param>
        /// <param name="i_PackagePath">The downloaded installation package</param>
        /// <param name="i_RawArgs">The command line arguments, handed to the package as its properties</param>
        public ServiceUpdater(CustomParameters i_CustomParameters, string i_PackagePath, string i_RawArgs)
        {
            this.m_Parameters = i_CustomParameters;
            this.m_PackagePath = i_PackagePath;
            this.m_RawArgs = i_RawArgs;
        }

        /// <summary>
        /// Install the package with Windows Installer and wait for it to end
        /// </summary>
        public void UpdateService()
        {
            try
            {
                Logger.Trace(string.Format("Installing: {0}", this.m_PackagePath));

                ProcessStartInfo info = new ProcessStartInfo("msiexec", string.Format("/i \"{0}\" /qn {1}", this.m_PackagePath, this.m_RawArgs));
                info.UseShellExecute = false;

                using (Process proc = Process.Start(info))
                {
                    proc.WaitForExit();

                    if (proc.ExitCode == 0)
                    {
                        Logger.Trace(string.Format("Installation exit code: {0}", proc.ExitCode));
                    }
                    else
                    {
                        Logger.Error(string.Format("Installation exit code: {0}", proc.ExitCode));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("UpdateService(): {0}", ex.Message.ToString()));
            }
        }
    }
}
