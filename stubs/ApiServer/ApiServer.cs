// Stand-in for the installer's back end: a small working replacement server that issues tokens,
// keeps registered machines in memory and hands out one installation package file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VAgent.Installer.Stubs
{
    /// <summary>
    /// Stand-in back end server
    /// </summary>
    public class ApiServer
    {
        private const string TOKEN_KEY = "Eltario-Token";
        private const string PACKAGE_PATH = "/installations/package.msi";

        private HttpListener m_Listener = new HttpListener();
        private JavaScriptSerializer m_Serializer = new JavaScriptSerializer();
        private Dictionary<string, DateTime> m_AnonymousTokens = new Dictionary<string, DateTime>();
        private Dictionary<string, DateTime> m_ClientTokens = new Dictionary<string, DateTime>();
        private string m_Prefix;
        private string m_SecretKey;
        private string m_PackageFile;
        private TimeSpan m_TokenLifetime;

        /// <summary>
        /// The machines registered so far
        /// </summary>
        public List<Dictionary<string, object>> Machines { get; private set; }

        /// <summary>
        /// Start the server: PREFIX SECRET_KEY PACKAGE_FILE [TOKEN_LIFETIME_SECONDS]
        /// </summary>
        static void Main(string[] args)
        {
            new ApiServer(args[0], args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 3600).Start();
            Console.WriteLine("Listening on {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// The constructor of the class.
        /// </summary>
        /// <param name="i_Prefix">The URL prefix to listen on (http://127.0.0.1:PORT/)</param>
        /// <param name="i_SecretKey">The organization's secret key</param>
        /// <param name="i_PackageFile">The installation package that it hands out</param>
        /// <param name="i_TokenLifetimeSeconds">How long a token lasts</param>
        public ApiServer(string i_Prefix, string i_SecretKey, string i_PackageFile, int i_TokenLifetimeSeconds)
        {
            this.m_Prefix = i_Prefix.TrimEnd('/');
            this.m_SecretKey = i_SecretKey;
            this.m_PackageFile = i_PackageFile;
            this.m_TokenLifetime = TimeSpan.FromSeconds(i_TokenLifetimeSeconds);
            this.Machines = new List<Dictionary<string, object>>();
            this.m_Listener.Prefixes.Add(i_Prefix);
        }

        /// <summary>
        /// Start serving requests in the background
        /// </summary>
        public void Start()
        {
            this.m_Listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = this.m_Listener.GetContext();
                    }
                    catch
                    {
                        return;
                    }

                    try
                    {
                        this.handle(context);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("ApiServer: {0}", ex.Message);
                        context.Response.Abort();
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Stop serving
        /// </summary>
        public void Stop()
        {
            this.m_Listener.Close();
        }

        /// <summary>
        /// Answer one request
        /// </summary>
        /// <param name="i_Context">The request's context</param>
        private void handle(HttpListenerContext i_Context)
        {
            HttpListenerRequest request = i_Context.Request;
            HttpListenerResponse response = i_Context.Response;
            string path = request.Url.AbsolutePath;
            string token = request.Headers[TOKEN_KEY];
            string api = path.StartsWith("/eltario-endpoint-api/") ? "endpoint" : path.StartsWith("/eltario-admin-api/") ? "internalServer" : string.Empty;

            if (path == "/eltario-endpoint-api/endpoint/generateToken" || path == "/eltario-admin-api/internalServer/generateToken")
            {
                if (token == this.m_SecretKey)
                {
                    response.Headers[TOKEN_KEY] = this.issue(this.m_AnonymousTokens);
                    this.answer(response, 200, "SUCCESS", null);
                }
                else
                {
                    this.answer(response, 401, "ORGANIZATION_NOT_EXIST", null);
                }
            }
            else if (path == "/eltario-endpoint-api/endpoint/register" || path == "/eltario-admin-api/internalServer/register")
            {
                this.register(request, response, api, token);
            }
            else if (api != string.Empty && path.EndsWith("/organizationInstallations/redirectToActiveOrganizationInstallations"))
            {
                string fault = this.check(token, this.m_ClientTokens, false);
                if (fault == null)
                {
                    response.Redirect(this.m_Prefix + PACKAGE_PATH);
                    response.Close();
                }
                else
                {
                    this.answer(response, 401, fault, null);
                }
            }
            else if (path == "/eltario-endpoint-api/endpoint/refreshToken")
            {
                string fault = this.check(token, this.m_ClientTokens, true);
                if (fault == null)
                {
                    response.Headers[TOKEN_KEY] = this.issue(this.m_ClientTokens);
                }

                this.answer(response, fault == null ? 200 : 401, fault ?? "SUCCESS", null);
            }
            else if (path == PACKAGE_PATH)
            {
                byte[] bytes = File.ReadAllBytes(this.m_PackageFile);
                response.ContentType = "application/octet-stream";
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            else
            {
                this.answer(response, 404, "NOT_FOUND", null);
            }
        }

        /// <summary>
        /// Register a machine (the endpoint or the internal-server JSON)
        /// </summary>
        private void register(HttpListenerRequest i_Request, HttpListenerResponse i_Response, string i_Api, string i_Token)
        {
            string fault = this.check(i_Token, this.m_AnonymousTokens, false);
            if (fault != null)
            {
                this.answer(i_Response, 401, fault, null);
                return;
            }

            Dictionary<string, object> machine;
            using (StreamReader reader = new StreamReader(i_Request.InputStream, Encoding.UTF8))
            {
                machine = (Dictionary<string, object>)this.m_Serializer.DeserializeObject(reader.ReadToEnd());
            }

            object organization;
            machine.TryGetValue(i_Api + "Organization", out organization);
            if (!(organization is Dictionary<string, object>) || !this.m_SecretKey.Equals(((Dictionary<string, object>)organization)["organizationSecretKey"]))
            {
                this.answer(i_Response, 401, "ORGANIZATION_NOT_EXIST", null);
                return;
            }

            machine.Remove(i_Api + "Organization");
            lock (this.Machines)
            {
                machine["id"] = this.Machines.Count + 1;
                this.Machines.Add(machine);
            }

            Console.WriteLine("Registered {0}: {1}", i_Api, this.m_Serializer.Serialize(machine));
            i_Response.Headers[TOKEN_KEY] = this.issue(this.m_ClientTokens);
            this.answer(i_Response, 200, "SUCCESS", machine);
        }

        /// <summary>
        /// Check a token against the ones issued
        /// </summary>
        /// <returns>The fault's code, null when the token is good</returns>
        private string check(string i_Token, Dictionary<string, DateTime> i_Tokens, bool i_AllowExpired)
        {
            DateTime issued;

            lock (i_Tokens)
            {
                if (string.IsNullOrEmpty(i_Token))
                {
                    return "AUTH_MODEL_NOT_EXIST";
                }

                if (!i_Tokens.TryGetValue(i_Token, out issued))
                {
                    return "BAD_TOKEN";
                }
            }

            return !i_AllowExpired && DateTime.UtcNow - issued > this.m_TokenLifetime ? "TOKEN_EXPIRED" : null;
        }

        /// <summary>
        /// Issue a new random token
        /// </summary>
        private string issue(Dictionary<string, DateTime> i_Tokens)
        {
            string token = Guid.NewGuid().ToString("N");

            lock (i_Tokens)
            {
                i_Tokens[token] = DateTime.UtcNow;
            }

            return token;
        }

        /// <summary>
        /// Write a JSON answer
        /// </summary>
        private void answer(HttpListenerResponse i_Response, int i_Status, string i_Code, object i_Object)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["serverResponseResult"] = new Dictionary<string, object> { { "serverResponseResultCode", i_Code } };
            if (i_Object != null)
            {
                result["serverResponseObject"] = i_Object;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(this.m_Serializer.Serialize(result));
            i_Response.StatusCode = i_Status;
            i_Response.ContentType = "application/json";
            i_Response.OutputStream.Write(bytes, 0, bytes.Length);
            i_Response.Close();
        }
    }
}
