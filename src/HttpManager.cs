/*
 * Carries the installer's conversation with the registration server: it fetches an anonymous token
 * with the organization secret key, registers the machine by posting a JSON description built from
 * EndpointHelperUtil, and downloads the installation package. The shared state is the session
 * token m_Token, replaced whenever a POST response or a heartbeat GET response carries the token
 * header, plus the anonymous token and agent type that Register stores. Calls are meant to go
 * GetAnonymousToken, then Register, then DownloadFileFromServer, because the download sends
 * m_Token and only a registration response sets it. Error bodies from POST requests are parsed, so
 * a missing or bad token triggers one re-registration and an expired token triggers a refresh GET.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace VAgent.Installer
{
    /// <summary>
    /// Http manager
    /// </summary>
    public class HttpManager
    {
        /// <summary>
        /// Empty until a server response supplies a token; Register's return value is just whether
        /// this is non-empty.
        /// </summary>
        private string m_Token = string.Empty;
        /// <summary>
        /// Set by Register right before its POST and sent only when HttpRequest is called with
        /// i_IsAnonymousToken set to true.
        /// </summary>
        private string m_AnonymousToken = string.Empty;
        /// <summary>
        /// Stops re-registration from recursing: parseResultFromServer calls Register, whose
        /// HttpRequest may fail and call parseResultFromServer again, and while this is true that
        /// inner call does not retry.
        /// </summary>
        private bool m_IsRegisterRetry = false;

        /// <summary>
        /// The same header name is used to send the secret key or a token and to read new tokens
        /// from responses.
        /// </summary>
        private const string VTOKEN_KEY = "Eltario-Token";
        public const string AUTHENTICATION_CODE = "AUTH_MODEL_NOT_EXIST";
        public const string TOKEN_EXPIRED_CODE = "TOKEN_EXPIRED";
        public const string BAD_TOKEN_CODE = "BAD_TOKEN";

        private CustomParameters m_Parameters;
        /// <summary>
        /// Remembered by Register so parseResultFromServer can re-register with the same type; it
        /// holds the enum default until Register has run.
        /// </summary>
        private Consts.eAgentType m_AgentType;

        /// <summary>
        /// The constructor of the class.
        /// </summary>
        public HttpManager(CustomParameters i_CustomParameters)
        {
            this.m_Parameters = i_CustomParameters;
        }

        /// <summary>
        /// Http Request (Rest API)
        /// </summary>
        /// <param name="i_URL">The URL to call to</param>
        /// <param name="i_Method">POST/GET</param>
        /// <param name="i_Json">Data to send</param>
        /// <param name="i_IsAnonymousToken">Indicates whether this request will used the anonymous token</param>
        /// <returns></returns>
        public string HttpRequest(string i_URL, string i_Method, string i_Json, bool i_IsAnonymousToken = false)
        {
            // Returns the body only for a successful response; empty arguments, error statuses and
            // exceptions all give "".
            string result = string.Empty;

            try
            {
                // An empty JSON body skips the request entirely, so this method cannot send a
                // request without a body.
                if (!string.IsNullOrEmpty(i_URL) && !string.IsNullOrEmpty(i_Method) && !string.IsNullOrEmpty(i_Json))
                {
                    HttpWebRequest requestHttp = (HttpWebRequest)HttpWebRequest.Create(i_URL);
                    requestHttp.Method = i_Method;
                    requestHttp.UserAgent = EndpointHelperUtil.GetUserAgent();
                    // Registration sends the anonymous token; every other call sends the current
                    // session token.
                    requestHttp.Headers.Add(VTOKEN_KEY, i_IsAnonymousToken ? m_AnonymousToken : m_Token);

                    byte[] byteData = UTF8Encoding.UTF8.GetBytes(i_Json);
                    requestHttp.ContentType = "application/json";
                    requestHttp.ContentLength = byteData.Length;
                    requestHttp.ProtocolVersion = HttpVersion.Version11;
                    // Without Expect: 100-continue the body is sent at once instead of waiting for
                    // an interim reply; the setting lives on the ServicePoint shared by requests
                    // to the same host.
                    requestHttp.ServicePoint.Expect100Continue = false;
                    // 600000 ms is ten minutes, applied to obtaining the request stream and the
                    // response.
                    requestHttp.Timeout = 600000;

                    // The proxy has to be set before GetRequestStream, because opening the stream
                    // starts the connection.
                    this.AddProxyWrapper(requestHttp);

                    using (Stream postData = requestHttp.GetRequestStream())
                    {
                        postData.Write(byteData, 0, byteData.Length);
                        postData.Close();
                    }

                    using (HttpWebResponse responseHttp = (HttpWebResponse)requestHttp.GetResponse())
                    {
                        // This is how Register obtains its session token: any token header on a
                        // successful response replaces m_Token.
                        if(responseHttp.Headers.Get(VTOKEN_KEY) != null)
                        {
                            m_Token = responseHttp.Headers[VTOKEN_KEY];
                        }

                        using (Stream responseStream = responseHttp.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
                            {
                                result = reader.ReadToEnd();
                                reader.Close();
                                responseStream.Close();
                                responseHttp.Close();
                                requestHttp = null;
                            }
                        }
                    }
                }
            }
            catch (WebException webx) when (webx.Response != null)
            {
                // Non-success statuses arrive as a WebException with the response attached; its
                // body is checked for a token error code while the method still returns "".
                using (WebResponse webResponse = webx.Response)
                {
                    using (Stream newstream = webResponse.GetResponseStream())
                    using (StreamReader sr = new StreamReader(newstream))
                    {
                        this.parseResultFromServer(sr.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures with no HTTP response, such as DNS or timeout errors, and any other
                // exception are only logged.
                Logger.Error(string.Format("HttpRequest(): {0}", ex.Message.ToString()));
            }

            return result;
        }

        /// <summary>
        /// Parse the response from the server
        /// </summary>
        /// <param name="i_Result">The result from the server</param>
        private void parseResultFromServer(string i_Result)
        {
            try
            {
                // Expects a body like
                // {"serverResponseResult":{"serverResponseResultCode":"BAD_TOKEN"}}; a body
                // lacking serverResponseResult throws on the dictionary lookup and is only logged.
                if (!string.IsNullOrEmpty(i_Result))
                {
                    var jsonParser = JsonUtil.JsonParser(i_Result);
                    if (jsonParser != null && jsonParser.Any())
                    {
                        var serverResponseResult = JsonUtil.ExtractValueFromDictionary(jsonParser["serverResponseResult"], "serverResponseResultCode");
                        if (serverResponseResult != null)
                        {
                            // Runs at most once per chain: BAD_TOKEN sets the flag, Register fails
                            // again with AUTH_MODEL_NOT_EXIST, the nested call sees the flag and
                            // stops; TOKEN_EXPIRED instead calls the refresh URI as a heartbeat
                            // GET so its token header replaces m_Token.
                            if (!this.m_IsRegisterRetry && (string.Equals(serverResponseResult.ToString(), HttpManager.AUTHENTICATION_CODE) || string.Equals(serverResponseResult.ToString(), HttpManager.BAD_TOKEN_CODE)))
                            {
                                // no token or bad token
                                // get new anonymous token and register once more
                                this.m_IsRegisterRetry = true;
                                // m_AgentType comes from the Register call whose request produced
                                // this error body.
                                string anonymousToken = this.GetAnonymousToken(m_AgentType);
                                this.Register(m_AgentType, anonymousToken);
                                // Cleared afterwards so a later, separate failure can retry again;
                                // Register and GetAnonymousToken catch their own exceptions, so
                                // this line is reached.
                                this.m_IsRegisterRetry = false;
                            }
                            else if(string.Equals(serverResponseResult.ToString(), HttpManager.TOKEN_EXPIRED_CODE))
                            {
                                // token expired
                                this.HttpGetRequest(this.m_Parameters.Hostname + Consts.VREFRESH_TOKEN_URI, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("parseResultFromServer(): {0}", ex.Message.ToString()));
            }
        }

        /// <summary>
        /// Http GET Request (Rest API)
        /// </summary>
        /// <param name="i_URL">The URL to call to</param>
        /// <returns></returns>
        public string HttpGetRequest(string i_URL, bool i_IsHeartbeat = false)
        {
            // Unlike HttpRequest, the body of an error response is returned too, so callers may
            // receive server error text instead of "".
            string result = string.Empty;

            try
            {
                if(!string.IsNullOrEmpty(i_URL))
                {
                    HttpWebRequest requestHttp = (HttpWebRequest)HttpWebRequest.Create(i_URL);
                    requestHttp.Method = "GET";
                    requestHttp.ContentType = "application/json";
                    requestHttp.UserAgent = EndpointHelperUtil.GetUserAgent();
                    requestHttp.Headers.Add(VTOKEN_KEY, m_Token);
                    // Automatic redirects are off so that a 302 can be followed by hand below.
                    requestHttp.AllowAutoRedirect = false;

                    this.AddProxyWrapper(requestHttp);

                    using (HttpWebResponse responseHttp = (HttpWebResponse)requestHttp.GetResponse())
                    {
                        // Refers to either the first response or the redirected one, whichever
                        // supplies the result.
                        HttpWebResponse response = responseHttp;

                        // follow a redirect manually
                        if (responseHttp.StatusCode == HttpStatusCode.Found && responseHttp.Headers["Location"] != null)
                        {
                            // Only a single 302 hop is followed; any other 3xx status falls
                            // through and gives "" because it is not OK.
                            requestHttp = (HttpWebRequest)HttpWebRequest.Create(responseHttp.Headers["Location"].ToString());
                            requestHttp.Method = "GET";
                            response = (HttpWebResponse)requestHttp.GetResponse();
                        }

                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                            {
                                result = reader.ReadToEnd();
                                // Only heartbeat calls, such as the token refresh, may replace the
                                // session token from a GET response.
                                if(i_IsHeartbeat && response.Headers.Get(VTOKEN_KEY) != null)
                                {
                                    this.m_Token = response.Headers[VTOKEN_KEY];
                                }
                            }
                        }

                        // Closes the redirected response; the first one is disposed by the using
                        // block.
                        response.Close();
                    }
                }
            }
            catch (WebException webx) when (webx.Response != null)
            {
                using (WebResponse webResponse = webx.Response)
                {
                    using (Stream newstream = webResponse.GetResponseStream())
                    using (StreamReader sr = new StreamReader(newstream))
                    {
                        // The server's error body becomes the return value rather than being
                        // parsed for token codes.
                        result = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // Tokens are masked, so the log shows only whether one existed.
                Logger.Error(string.Format("HttpGetRequest(): {0}, Token: {1}", result, maskToken(m_Token)));
                Logger.Error(string.Format("HttpGetRequest(): {0}, Token: {1}", ex.Message.ToString(), maskToken(m_Token)));
            }

            return result;
        }

        /// <summary>
        /// Get a new anonymous token
        /// </summary>
        /// <param name="i_AgentType">The agent type</param>
        /// <returns></returns>
        public string GetAnonymousToken(Consts.eAgentType i_AgentType)
        {
            string targetUri = string.Empty;
            string responseToken = string.Empty;

            try
            {
                // LocalAgent uses the endpoint API path; any other agent type uses the admin
                // internal-server path.
                targetUri = i_AgentType.Equals(Consts.eAgentType.LocalAgent) ? "/eltario-endpoint-api/endpoint/generateToken" : "/eltario-admin-api/internalServer/generateToken";

                Logger.Trace(string.Format("Trying to get anonymous token: {0}", (this.m_Parameters.Hostname + targetUri)));

                WebRequest requestTokenAnon = WebRequest.Create(this.m_Parameters.Hostname + targetUri);
                this.AddProxyWrapper(requestTokenAnon);
                // The organization secret key goes in the token header; the server replies with
                // the anonymous token in the same header.
                requestTokenAnon.Headers[VTOKEN_KEY] = this.m_Parameters.SecretKey;

                if (requestTokenAnon != null)
                {
                    using (WebResponse response = requestTokenAnon.GetResponse())
                    {
                        // Only the response header is read and the body is ignored; a missing
                        // header gives null, which callers treat like "".
                        responseToken = response.Headers[VTOKEN_KEY];
                    }
                }

                Logger.Trace(string.Format("Anonymous Token: {0}", maskToken(responseToken)));
                requestTokenAnon = null;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("GetAnonymousToken(): {0}, Uri: {1}, Anonymous Token: {2}", ex.Message.ToString(), (this.m_Parameters.Hostname + targetUri), maskToken(responseToken)));
            }

            return responseToken;
        }

        /// <summary>
        /// Register machine
        /// </summary>
        /// <param name="i_AgentType">Agent type</param>
        /// <param name="i_AnonymousToken">The token that will be used to fetch the real client token</param>
        public bool Register(Consts.eAgentType i_AgentType, string i_AnonymousToken)
        {
            // Stored first so that a re-registration triggered while posting uses the same agent
            // type.
            this.m_AgentType = i_AgentType;

            string targetUri = string.Empty;
            string response = string.Empty;
            string json = string.Empty;
            string externalReference = string.Empty;
            // Holds the comma-separated elements of the external-references JSON array.
            StringBuilder endpointExternalReferencesExternalReference = new StringBuilder();

            try
            {
                Logger.Trace("Trying to register machine.");

                // Counts the references already appended, to decide whether a comma must precede
                // the next one.
                int iTotalReferences = 0;
                string volumeSerial = EndpointHelperUtil.GetVolumeSerial();
                if (!string.IsNullOrEmpty(volumeSerial))
                {
                    // Doubled braces are literal braces for string.Format, {0} is the identifier
                    // and {1} the source label; other agent types fill
                    // Consts.REGISTER_SERVER_BLOCK with the same two arguments.
                    endpointExternalReferencesExternalReference.Append(string.Format(
                       i_AgentType.Equals(Consts.eAgentType.LocalAgent) ? "{{\n         \"endpointExternalReferencesExternalReference\": {{\n            \"externalReferenceExternalId\": \"{0}\",\n            \"externalReferenceExternalReferenceSource\": {{\n               \"externalReferenceSourceName\": \"{1}\"\n            }}\n         }}\n      }}" : Consts.REGISTER_SERVER_BLOCK,
                       volumeSerial,
                       "Volume Serial"));
                    iTotalReferences++;
                }

                string processorID = EndpointHelperUtil.GetProcessorID();
                if (!string.IsNullOrEmpty(processorID))
                {
                    // If the volume serial was empty but a processor ID exists the count is still
                    // 0, so no leading comma is written; serial plus MAC gives "{...},{...}".
                    if (iTotalReferences > 0)
                    {
                        endpointExternalReferencesExternalReference.Append(",");
                    }

                    endpointExternalReferencesExternalReference.Append(string.Format(
                        i_AgentType.Equals(Consts.eAgentType.LocalAgent) ? "{{\n         \"endpointExternalReferencesExternalReference\": {{\n            \"externalReferenceExternalId\": \"{0}\",\n            \"externalReferenceExternalReferenceSource\": {{\n               \"externalReferenceSourceName\": \"{1}\"\n            }}\n         }}\n      }}" : Consts.REGISTER_SERVER_BLOCK,
                        processorID,
                        "Processor ID"));

                    iTotalReferences++;
                }

                string mac = EndpointHelperUtil.GetMACAddress();
                if (!string.IsNullOrEmpty(mac))
                {
                    if (iTotalReferences > 0)
                    {
                        endpointExternalReferencesExternalReference.Append(",");
                    }

                    endpointExternalReferencesExternalReference.Append(
                        string.Format(
                            i_AgentType.Equals(Consts.eAgentType.LocalAgent) ? "{{\n         \"endpointExternalReferencesExternalReference\": {{\n            \"externalReferenceExternalId\": \"{0}\",\n            \"externalReferenceExternalReferenceSource\": {{\n               \"externalReferenceSourceName\": \"{1}\"\n            }}\n         }}\n      }}" : Consts.REGISTER_SERVER_BLOCK,
                            mac,
                            "MAC Address ID"));

                    iTotalReferences++;
                }

                // The UUID comes last, so nothing after it reads the counter.
                string uuid = EndpointHelperUtil.GetUUID();
                if (!string.IsNullOrEmpty(uuid))
                {
                    if (iTotalReferences > 0)
                    {
                        endpointExternalReferencesExternalReference.Append(",");
                    }

                    endpointExternalReferencesExternalReference.Append(
                        string.Format(
                            i_AgentType.Equals(Consts.eAgentType.LocalAgent) ? "{{\n         \"endpointExternalReferencesExternalReference\": {{\n            \"externalReferenceExternalId\": \"{0}\",\n            \"externalReferenceExternalReferenceSource\": {{\n               \"externalReferenceSourceName\": \"{1}\"\n            }}\n         }}\n      }}" : Consts.REGISTER_SERVER_BLOCK,
                            uuid,
                            "UUID"));
                }

                externalReference = endpointExternalReferencesExternalReference.ToString();

                // Local agents fill the inline template with the agent type from the parameters,
                // architecture, secret key, references array, computer name and OS caption; other
                // agents fill Consts.REGISTER_SERVER with references, caption, architecture,
                // computer name and secret key, in that order.
                json =
                    i_AgentType.Equals(Consts.eAgentType.LocalAgent) ?
                        string.Format("{{\n   \"endpointAuthenticatedModelType\": {{                       \n                        \"authenticatedModelTypeName\": \"{0}\"\n   }},\n   \"endpointArchitecture\": {{                       \n                        \"architectureName\": \"{1}\"\n   }},\n   \"endpointOrganization\": {{\n                        \"organizationSecretKey\":\"{2}\"\n   }},\n   \"endpointEndpointExternalReferences\": [{3}],\n   \"endpointName\": \"{4}\",\n   \"endpointOperatingSystem\": {{\n      \"operatingSystemName\": \"{5}\"\n   }}\n}}",
                            this.m_Parameters.AgentType.ToString(),
                            EndpointHelperUtil.GetOSArchitecture(),
                            this.m_Parameters.SecretKey,
                            externalReference,
                            EndpointHelperUtil.GetUserDomainName(),
                            EndpointHelperUtil.GetOSFriendlyName(),
                            EndpointHelperUtil.GetOSTypeName())
                        :
                        string.Format(Consts.REGISTER_SERVER,
                            externalReference,
                            EndpointHelperUtil.GetOSFriendlyName(),
                            EndpointHelperUtil.GetOSArchitecture(),
                            EndpointHelperUtil.GetUserDomainName(),
                            this.m_Parameters.SecretKey);

                // Must be set before the POST below, since HttpRequest reads it when
                // i_IsAnonymousToken is true.
                this.m_AnonymousToken = i_AnonymousToken;

                targetUri = i_AgentType.Equals(Consts.eAgentType.LocalAgent) ? "/eltario-endpoint-api/endpoint/register" : "/eltario-admin-api/internalServer/register";
                // A success response sets m_Token from its header; an error response may start one
                // nested re-registration before this call returns.
                response = this.HttpRequest(this.m_Parameters.Hostname + targetUri, "POST", json, true);

                Logger.Trace(string.Format("Method: {0} Uri: {1}", "POST", (this.m_Parameters.Hostname + targetUri)));
                // The secret key is part of the JSON, so it is masked before logging.
                Logger.Trace(string.Format("Json: {0}", this.maskSecretKey(json)));
                Logger.Trace(string.Format("Response: {0}", response));
                Logger.Trace(string.Format("Token: {0}", maskToken(this.m_Token)));
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Register(): {0}, Uri: {1}, Json: {2}, Response: {3}", ex.Message.ToString(), targetUri, this.maskSecretKey(json), response));
            }

            // Success means a session token is present, whatever the response body says.
            return !string.IsNullOrEmpty(this.m_Token);
        }

        /// <summary>
        /// Download a file from the server
        /// </summary>
        /// <param name="i_DownloadUrl">Server URL for download.</param>
        /// <param name="i_Filename">The destination path of the file.</param>
        /// <returns>Returns true if the download was completed.</returns>
        public bool DownloadFileFromServer(string i_DownloadUrl, string i_Filename)
        {
            // Starts as true, so an empty i_DownloadUrl skips everything and still reports
            // success.
            bool result = true;

            try
            {
                Logger.Trace(string.Format("Trying to download installation file to: {0}", i_Filename));
                Logger.Trace(string.Format("Uri: {0}", (this.m_Parameters.Hostname + i_DownloadUrl)));

                if (!string.IsNullOrEmpty(i_DownloadUrl))
                {
                    if(File.Exists(i_Filename))
                    {
                        // Removing an earlier copy first means no package from a previous run
                        // remains at the target path.
                        File.Delete(i_Filename);
                    }

                    using (WebClient httpClient = new WebClient())
                    {
                        httpClient.Headers[VTOKEN_KEY] = this.m_Token;

                        // WebClient does not pass through AddProxyWrapper, so the same proxy rule
                        // is applied here.
                        if (this.m_Parameters.ProxyAddress != string.Empty)
                        {
                            httpClient.Proxy = new WebProxy(this.m_Parameters.ProxyAddress);
                        }

                        // The URL is the hostname plus a relative path; WebClient follows HTTP
                        // redirects itself and sends the session token header.
                        httpClient.DownloadFile(this.m_Parameters.Hostname + i_DownloadUrl, i_Filename);

                        FileInfo info = new FileInfo(i_Filename);
                        // A zero-byte file counts as a failed download.
                        result = info.Length > 0 ? true : false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("DownloadFileFromServer(): {0}, Uri: {1}, Token: {2}", ex.Message.ToString(), (this.m_Parameters.Hostname + i_DownloadUrl), maskToken(this.m_Token)));
                result = false;
            }
            
            return result;
        }

        /// <summary>
        /// Add proxy support for communication
        /// </summary>
        /// <param name="i_WebRequest">WebRequest object.</param>
        public void AddProxyWrapper(WebRequest i_WebRequest)
        {
            // An empty ProxyAddress means a direct connection, and a null request is ignored.
            if (this.m_Parameters.ProxyAddress == string.Empty || i_WebRequest == null)
            {
                return;
            }

            try
            {
                // A malformed proxy address makes the WebProxy constructor throw; the error is
                // logged and the request keeps its default proxy.
                IWebProxy proxyObject = new WebProxy(this.m_Parameters.ProxyAddress);
                i_WebRequest.Proxy = proxyObject;
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("AddProxyWrapper(): {0}", ex.Message.ToString()));
            }
        }

        /// <summary>
        /// Hide a token value for logging
        /// </summary>
        /// <param name="i_Token">The token</param>
        /// <returns></returns>
        private static string maskToken(string i_Token)
        {
            // Reveals only whether a token exists: "" for none, "***" otherwise.
            return string.IsNullOrEmpty(i_Token) ? string.Empty : "***";
        }

        /// <summary>
        /// Hide the organization secret key inside a text for logging
        /// </summary>
        /// <param name="i_Text">The text to log</param>
        /// <returns></returns>
        private string maskSecretKey(string i_Text)
        {
            // With nothing to mask or no key to look for, the text is returned unchanged.
            if (string.IsNullOrEmpty(i_Text) || this.m_Parameters == null || string.IsNullOrEmpty(this.m_Parameters.SecretKey))
            {
                return i_Text;
            }

            // Every occurrence of the key is replaced, since it may appear more than once in the
            // JSON.
            return i_Text.Replace(this.m_Parameters.SecretKey, "***");
        }
    }
}
