using System;

namespace VAgent.Installer
{
    /// <summary>
    /// The installer's parameters
    /// </summary>
    public class CustomParameters
    {
        /// <summary>
        /// The organization's secret key
        /// </summary>
        public string SecretKey { get; private set; }

        /// <summary>
        /// The back end's base URL
        /// </summary>
        public string Hostname { get; private set; }

        /// <summary>
        /// The agent type to install
        /// </summary>
        public Consts.eAgentType AgentType { get; private set; }

        /// <summary>
        /// The proxy address (string.Empty for none)
        /// </summary>
        public string ProxyAddress { get; private set; }

        /// <summary>
        /// The endpoint tag
        /// </summary>
        public string EndpointTag { get; private set; }

        /// <summary>
        /// The constructor of the class.
        /// </summary>
        /// <param name="i_Arguments">The command line arguments</param>
        public CustomParameters(Arguments i_Arguments)
        {
            Consts.eAgentType agentType;

            this.SecretKey = i_Arguments["SecretKey"];
            this.Hostname = i_Arguments["Hostname"];
            this.AgentType = Enum.TryParse(i_Arguments["AgentType"], true, out agentType) && Enum.IsDefined(typeof(Consts.eAgentType), agentType) ? agentType : Consts.eAgentType.Undefined;
            this.ProxyAddress = i_Arguments["ProxyAddress"];
            this.EndpointTag = i_Arguments["EndpointTag"];
        }
    }
}
