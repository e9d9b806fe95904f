/*
 * Sends licence requests to a server over HTTP and reads its JSON replies. Each public method
 * fills a different set of request fields and posts them to one path through PostAsync, which
 * serializes the request, sends it and turns the reply into a typed response or a
 * ServiceException. RequestCodeAsync takes either credentials or a stored key and returns a code.
 * Activate, refresh and deactivate each send such a code with a machine id. All calls share one
 * static HttpClient.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace App.Dialogs
{
    /// <summary>
    /// Client of the licence server. Credentials or the stored key buy a one-time code (with a
    /// rotated key); activate, refresh and deactivate each spend such a code for this machine. The
    /// server's address is the setting ZENDABEX_LICENSE_SERVER (an environment variable).
    /// </summary>
    internal sealed class AuthApi
    {
        public const string ServerSetting = "ZENDABEX_LICENSE_SERVER";
        /// <summary>
        /// Because one client serves every call, the 30-second timeout applies to each post, and a
        /// timeout surfaces as HttpClient's own exception rather than as a ServiceException.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public Task<AuthCodeResponse> RequestCodeAsync(string username, string password)
        {
            return PostAsync<AuthCodeResponse>("auth/code", new AuthRequest { Username = username, Password = password });
        }

        /// <summary>
        /// Only Key is set here, and null members are omitted when serialized, so the JSON body
        /// holds just the key.
        /// </summary>
        public Task<AuthCodeResponse> RequestCodeAsync(string key)
        {
            return PostAsync<AuthCodeResponse>("auth/code", new AuthRequest { Key = key });
        }

        public Task<TokenResponse> ActivateAsync(string code, string machineId, string machineName)
        {
            return PostAsync<TokenResponse>("auth/activate", new AuthRequest { Code = code, MachineId = machineId, MachineName = machineName });
        }

        public Task<TokenResponse> RefreshAsync(string code, string machineId)
        {
            return PostAsync<TokenResponse>("auth/refresh", new AuthRequest { Code = code, MachineId = machineId });
        }

        public Task<ValidationResponse> DeactivateAsync(string code, string machineId)
        {
            return PostAsync<ValidationResponse>("auth/deactivate", new AuthRequest { Code = code, MachineId = machineId });
        }

        /// <summary>
        /// A status other than 2xx becomes a ServiceException carrying the server's error code: the
        /// "error" member of a JSON body, else the body text, else the reason phrase.
        /// </summary>
        private static async Task<T> PostAsync<T>(string path, AuthRequest request) where T : class
        {
            // The address is read again on every call and never cached, so changing the variable
            // takes effect on the next request.
            string server = Environment.GetEnvironmentVariable(ServerSetting);
            if (string.IsNullOrWhiteSpace(server))
            {
                throw new InvalidOperationException("No licence server is set (" + ServerSetting + ").");
            }

            // The serializer produces UTF-8 bytes, which are decoded to a string only because
            // StringContent takes text, and StringContent encodes them back as UTF-8.
            var content = new StringContent(Encoding.UTF8.GetString(Write(request)), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await Client.PostAsync(new Uri(new Uri(server.TrimEnd('/') + "/"), path), content).ConfigureAwait(false))
            {
                // The body is read before the status check so that the error branch can use it.
                byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    string code = null;
                    // A body the serializer rejects with SerializationException is ignored here,
                    // and the code then falls back to the raw text.
                    try { code = Read<ErrorResponse>(body)?.Error; } catch (SerializationException) { }
                    if (string.IsNullOrWhiteSpace(code)) code = Encoding.UTF8.GetString(body).Trim();
                    // Example: a 401 reply with the body {"error":"bad_key"} gives the message
                    // "bad_key", and a 401 reply with an empty body gives the reason phrase.
                    throw new ServiceException((int)response.StatusCode, string.IsNullOrWhiteSpace(code) ? response.ReasonPhrase : code);
                }

                // On success there is no fallback, so a body the serializer rejects throws from
                // this line.
                return Read<T>(body);
            }
        }

        private static byte[] Write(AuthRequest request)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(AuthRequest)).WriteObject(stream, request);
                return stream.ToArray();
            }
        }

        private static T Read<T>(byte[] body) where T : class
        {
            using (var stream = new MemoryStream(body))
            {
                return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
            }
        }

        [DataContract]
        private sealed class AuthRequest
        {
            /// <summary>
            /// EmitDefaultValue = false drops null members, so each request carries only the fields
            /// its method set.
            /// </summary>
            [DataMember(Name = "username", EmitDefaultValue = false)] public string Username { get; set; }
            [DataMember(Name = "password", EmitDefaultValue = false)] public string Password { get; set; }
            [DataMember(Name = "key", EmitDefaultValue = false)] public string Key { get; set; }
            [DataMember(Name = "code", EmitDefaultValue = false)] public string Code { get; set; }
            [DataMember(Name = "machineId", EmitDefaultValue = false)] public string MachineId { get; set; }
            [DataMember(Name = "machineName", EmitDefaultValue = false)] public string MachineName { get; set; }
        }

        [DataContract]
        private sealed class ErrorResponse
        {
            [DataMember(Name = "error")] public string Error { get; set; }
        }
    }

    /// <summary>A one-time code, and the rotated sign-in key when the server issues a new one.</summary>
    [DataContract]
    internal sealed class AuthCodeResponse
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        /// <summary>
        /// Left null when the reply has no key member.
        /// </summary>
        [DataMember(Name = "key")] public string Key { get; set; }
    }

    [DataContract]
    internal sealed class TokenResponse
    {
        [DataMember(Name = "token")] public string Token { get; set; }
    }

    [DataContract]
    internal sealed class ValidationResponse
    {
        [DataMember(Name = "success")] public bool Success { get; set; }
    }

    /// <summary>A refusal by the licence server: its HTTP status and its error code as the message.</summary>
    internal sealed class ServiceException : Exception
    {
        /// <summary>
        /// StatusCode lets callers tell a refusal, such as 401, from a server failure, such as 500,
        /// while the message keeps the server's code.
        /// </summary>
        public ServiceException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
