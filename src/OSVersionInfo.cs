using System;

namespace VAgent.Installer
{
    /// <summary>
    /// Operating system version info
    /// </summary>
    public static class OSVersionInfo
    {
        /// <summary>
        /// Get the running operating system's version
        /// </summary>
        /// <returns>The version as "major.minor"</returns>
        public static string GetOsVersion()
        {
            string result = string.Empty;

            try
            {
                Version version = Environment.OSVersion.Version;
                result = string.Format("{0}.{1}", version.Major, version.Minor);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("GetOsVersion(): {0}", ex.Message.ToString()));
            }

            return result;
        }

        /// <summary>
        /// Convert an operating system version into the name of its installation package
        /// </summary>
        /// <param name="i_AgentType">The agent type</param>
        /// <param name="i_Version">The version ("major.minor")</param>
        /// <returns>The OS name, or the version itself when it is unknown</returns>
        public static string ConvertVersionToOSName(Consts.eAgentType i_AgentType, string i_Version)
        {
            string result = i_Version;
            bool isLocalAgent = i_AgentType.Equals(Consts.eAgentType.LocalAgent);

            switch (i_Version)
            {
                case "6.1":
                    result = isLocalAgent ? "Windows7" : "WindowsServer2008R2";
                    break;
                case "6.2":
                    result = isLocalAgent ? "Windows8" : "WindowsServer2012";
                    break;
                case "6.3":
                    result = isLocalAgent ? "Windows81" : "WindowsServer2012R2";
                    break;
                case "10.0":
                    result = isLocalAgent ? "Windows10" : "WindowsServer2016";
                    break;
            }

            return result;
        }
    }
}
