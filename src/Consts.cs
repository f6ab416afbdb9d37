namespace VAgent.Installer
{
    /// <summary>
    /// Constants
    /// </summary>
    public static class Consts
    {
        /// <summary>
        /// The agent type to install
        /// </summary>
        public enum eAgentType
        {
            Undefined,
            LocalAgent,
            RemoteAgent
        }

        /// <summary>
        /// The refresh token call
        /// </summary>
        public const string VREFRESH_TOKEN_URI = "/eltario-endpoint-api/endpoint/refreshToken";

        /// <summary>
        /// An external reference of an internal server ({0} external id, {1} source name)
        /// </summary>
        public const string REGISTER_SERVER_BLOCK = "{{\n         \"internalServerExternalReferencesExternalReference\": {{\n            \"externalReferenceExternalId\": \"{0}\",\n            \"externalReferenceExternalReferenceSource\": {{\n               \"externalReferenceSourceName\": \"{1}\"\n            }}\n         }}\n      }}";

        /// <summary>
        /// The register JSON of an internal server ({0} external references, {1} OS friendly name, {2} architecture, {3} machine name, {4} organization secret key)
        /// </summary>
        public const string REGISTER_SERVER = "{{\n   \"internalServerInternalServerExternalReferences\": [{0}],\n   \"internalServerOperatingSystem\": {{\n      \"operatingSystemName\": \"{1}\"\n   }},\n   \"internalServerArchitecture\": {{\n      \"architectureName\": \"{2}\"\n   }},\n   \"internalServerName\": \"{3}\",\n   \"internalServerOrganization\": {{\n      \"organizationSecretKey\": \"{4}\"\n   }}\n}}";
    }
}
