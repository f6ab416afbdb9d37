/*
 * Fills the REGISTER_SERVER and REGISTER_SERVER_BLOCK formats from Consts and parses the result
 * back with JsonUtil. It also checks how JsonUtil reads the back end's answer shape,
 * serverResponseObject and serverResponseResult, and what it returns for malformed text.
 */
using System.Collections.Generic;
using Xunit;

namespace VAgent.Installer.Tests
{
    /// <summary>
    /// The register JSON and the reading of the back end's answers
    /// </summary>
    public class JsonUtilTests
    {
        [Fact]
        public void RegisterServerJsonReadsBack()
        {
            // Two blocks joined by a comma fill the {0} array slot; the doubled braces in both
            // formats turn into single braces through string.Format, so the text parses as JSON.
            string blocks = string.Format(Consts.REGISTER_SERVER_BLOCK, "AA:BB", "MAC Address ID") + "," + string.Format(Consts.REGISTER_SERVER_BLOCK, "U-1", "UUID");
            Dictionary<string, object> json = JsonUtil.JsonParserNested(string.Format(Consts.REGISTER_SERVER, blocks, "Microsoft Windows Server", "x64", "HOST", "KEY"));

            // The array comes back as object[] with each item as a nested dictionary, hence the
            // chained ExtractValueFromDictionary calls; index 1 is the "U-1" block.
            object[] references = (object[])json["internalServerInternalServerExternalReferences"];
            object reference = JsonUtil.ExtractValueFromDictionary(references[1], "internalServerExternalReferencesExternalReference");
            Assert.Equal(2, references.Length);
            Assert.Equal("U-1", JsonUtil.ExtractValueFromDictionary(reference, "externalReferenceExternalId"));
            Assert.Equal("UUID", JsonUtil.ExtractValueFromDictionary(JsonUtil.ExtractValueFromDictionary(reference, "externalReferenceExternalReferenceSource"), "externalReferenceSourceName"));
            Assert.Equal("Microsoft Windows Server", JsonUtil.ExtractValueFromDictionary(json["internalServerOperatingSystem"], "operatingSystemName"));
            Assert.Equal("x64", JsonUtil.ExtractValueFromDictionary(json["internalServerArchitecture"], "architectureName"));
            Assert.Equal("HOST", json["internalServerName"]);
            Assert.Equal("KEY", JsonUtil.ExtractValueFromDictionary(json["internalServerOrganization"], "organizationSecretKey"));
        }

        [Fact]
        public void ServerAnswersAreRead()
        {
            // A numeric id is expected back as the string "7", and a key that is absent as an
            // empty string.
            Assert.Equal("7", JsonUtil.ExtractValue("{\"serverResponseObject\":{\"id\":7}}", "id"));
            Assert.Equal(string.Empty, JsonUtil.ExtractValue("{\"serverResponseObject\":{\"id\":7}}", "name"));
            Assert.Equal(2, JsonUtil.ConvertServerResponseToObjectArray("{\"serverResponseObject\":[{\"id\":1},{\"id\":2}]}").Length);

            Dictionary<string, object> error = JsonUtil.JsonParser("{\"serverResponseResult\":{\"serverResponseResultCode\":\"BAD_TOKEN\"}}");
            Assert.Equal("BAD_TOKEN", JsonUtil.ExtractValueFromDictionary(error["serverResponseResult"], "serverResponseResultCode"));
        }

        [Fact]
        public void BadJsonGivesEmptyResult()
        {
            // Malformed text is expected to give an empty dictionary and an empty string rather
            // than an exception.
            Assert.Empty(JsonUtil.JsonParser("{not json"));
            Assert.Equal(string.Empty, JsonUtil.ExtractValue("{not json", "id"));
        }
    }
}
