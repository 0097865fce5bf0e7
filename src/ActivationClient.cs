/*
 * Wraps a small JSON-over-HTTP activation API and keeps an unfinished request on disk between
 * launches. Each public call builds a dictionary body, sends it through Post and maps the reply
 * into a plain result object with Str, which turns missing or null fields into empty strings.
 * Every failure, whether network, HTTP error or unreadable body, reaches the caller as an
 * ActivationException with a short code and an optional retry hint. Submit returns the request id
 * and secret that Status needs, Status can return the token that Lease takes, and
 * PendingActivation stores the id and secret so polling can resume later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NitroMethod {
    /// <summary>
    /// Code is a short machine-readable reason: the server's error field, http_ plus the status
    /// number, network, or bad_response. RetryAfter is the server's retry_after value, or 0 when it
    /// is absent or does not convert.
    /// </summary>
    internal sealed class ActivationException : Exception {
        public readonly string Code;
        public readonly int RetryAfter;
        public ActivationException(string code, int retryAfter, string detail)
            : base(detail) { Code = code; RetryAfter = retryAfter; }
    }

    /// <summary>
    /// Fields copy the same-named reply fields and stay empty strings, never null, when the server
    /// omits them.
    /// </summary>
    internal sealed class ActivationState {
        public string Status = "", Token = "", Reason = "";
    }

    internal sealed class SubmitResult {
        public string RequestId = "", Secret = "";
        public ActivationState State = new ActivationState();
    }

    internal sealed class LeaseResult {
        public string Status = "", Lease = "", Token = "";
    }

    internal sealed class TrialResult {
        public string Ticket = "";
        /// <summary>
        /// -1 means the reply lacked the field or it did not parse as an integer, so callers can
        /// tell it apart from a real zero.
        /// </summary>
        public int PerDay = -1, Remaining = -1;
    }

    // The installer's HTTP client. Error responses are still deserialized,
    // so the server's error code and retry hint reach the caller.
    internal static class ActivationClient {
        private const string DefaultUrl = "https://api.activation.example";
        private static readonly HttpClient Http;
        private static readonly JavaScriptSerializer Json;

        /// <summary>
        /// TLS 1.2 is OR-ed into the process-wide setting because .NET Framework 4.5 does not
        /// enable it by default. One shared HttpClient serves every call, and its 20-second timeout
        /// surfaces as a network ActivationException through Post.
        /// </summary>
        static ActivationClient() {
            Json = new JavaScriptSerializer();
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Http = new HttpClient();
            Http.Timeout = TimeSpan.FromSeconds(20);
        }

        // NITRO_ACTIVATION_URL overrides the server: any https URL, or plain
        // http on the local machine only.
        private static string BaseUrl {
            get {
                string url = Environment.GetEnvironmentVariable("NITRO_ACTIVATION_URL");
                if (!string.IsNullOrEmpty(url)) {
                    Uri parsed;
                    if (Uri.TryCreate(url, UriKind.Absolute, out parsed)
                        && (parsed.Scheme == Uri.UriSchemeHttps
                            || (parsed.Scheme == Uri.UriSchemeHttp
                                && (parsed.Host == "127.0.0.1" || parsed.Host == "localhost"))))
                        return url.TrimEnd('/');
                }
                return DefaultUrl;
            }
        }

        /// <summary>
        /// Returns no data; success only means that Post did not throw.
        /// </summary>
        public static Task RequestCode(string email) {
            var body = new Dictionary<string, object>();
            body["email"] = email;
            return Post("/v1/otp/request", body);
        }

        public static async Task<SubmitResult> Submit(string email, string code, string machine, string name) {
            var body = new Dictionary<string, object>();
            body["email"] = email;
            body["code"] = code;
            body["machine_id"] = machine;
            body["name"] = name;
            var data = await Post("/v1/activation/submit", body);
            var r = new SubmitResult();
            r.RequestId = Str(data, "request_id");
            r.Secret = Str(data, "secret");
            r.State = ReadState(data);
            // Status needs both values later, so a reply lacking either is treated as malformed
            // even on HTTP success.
            if (r.RequestId.Length == 0 || r.Secret.Length == 0)
                throw new ActivationException("bad_response", 0, "missing request id");
            return r;
        }

        public static async Task<ActivationState> Status(string requestId, string secret) {
            var body = new Dictionary<string, object>();
            body["request_id"] = requestId;
            body["secret"] = secret;
            return ReadState(await Post("/v1/activation/status", body));
        }

        public static async Task<LeaseResult> Lease(string token, string machine) {
            var body = new Dictionary<string, object>();
            body["token"] = token;
            body["machine_id"] = machine;
            // Fields are returned as sent and may be empty; unlike Submit, none of them is checked
            // here.
            var data = await Post("/v1/license/lease", body);
            var r = new LeaseResult();
            r.Status = Str(data, "status");
            r.Lease = Str(data, "lease");
            r.Token = Str(data, "token");
            return r;
        }

        public static async Task<TrialResult> TrialStatus(string trialId) {
            var body = new Dictionary<string, object>();
            body["trial_id"] = trialId;
            return ReadTrial(await Post("/v1/trial/status", body));
        }

        public static async Task<TrialResult> TrialTicket(string trialId, string nonce) {
            var body = new Dictionary<string, object>();
            body["trial_id"] = trialId;
            body["nonce"] = nonce;
            var r = ReadTrial(await Post("/v1/trial/ticket", body));
            // Only the ticket is required; the counts may stay at -1.
            if (r.Ticket.Length == 0)
                throw new ActivationException("bad_response", 0, "missing ticket");
            return r;
        }

        private static TrialResult ReadTrial(Dictionary<string, object> data) {
            var r = new TrialResult();
            r.Ticket = Str(data, "ticket");
            int n;
            // Str stringifies the value first, so a JSON number 5 and a string "5" both parse, and
            // the invariant culture keeps parsing independent of the user's locale.
            if (int.TryParse(Str(data, "per_day"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                r.PerDay = n;
            if (int.TryParse(Str(data, "remaining"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                r.Remaining = n;
            return r;
        }

        private static ActivationState ReadState(Dictionary<string, object> data) {
            var s = new ActivationState();
            s.Status = Str(data, "status");
            s.Token = Str(data, "token");
            s.Reason = Str(data, "reason");
            return s;
        }

        private static async Task<Dictionary<string, object>> Post(
            string path, Dictionary<string, object> body
        ) {
            HttpResponseMessage res;
            string text;
            // Sending and reading sit in one try, so DNS, TLS and timeout failures all become a
            // network error carrying the innermost exception's message.
            try {
                var content = new StringContent(
                    Json.Serialize(body), Encoding.UTF8, "application/json");
                res = await Http.PostAsync(BaseUrl + path, content);
                text = await res.Content.ReadAsStringAsync();
            } catch (Exception ex) {
                while (ex.InnerException != null) ex = ex.InnerException;
                throw new ActivationException("network", 0, ex.Message);
            }
            Dictionary<string, object> data = null;
            try {
                // The body is parsed before the status check so that error replies can supply
                // their code. Valid JSON that is not an object, such as an array, becomes null
                // through the as cast.
                data = Json.DeserializeObject(text) as Dictionary<string, object>;
            } catch { /* non-JSON body: handled below */ }
            if (!res.IsSuccessStatusCode) {
                // Example: a 429 reply with error set to slow_down and retry_after set to 30
                // throws code slow_down with RetryAfter 30, while a 502 HTML page throws http_502
                // with 0.
                string code = data != null && data.ContainsKey("error")
                    ? Str(data, "error") : ("http_" + (int)res.StatusCode);
                int retry = 0;
                if (data != null && data.ContainsKey("retry_after")) {
                    try {
                        retry = Convert.ToInt32(
                            data["retry_after"], CultureInfo.InvariantCulture);
                    } catch { }
                }
                throw new ActivationException(code, retry,
                    "HTTP " + (int)res.StatusCode + " " + path);
            }
            // A success status with a body that is not a JSON object is still an error, so callers
            // always receive a non-null dictionary.
            if (data == null)
                throw new ActivationException(
                    "bad_response", 0, "HTTP " + (int)res.StatusCode + " " + path);
            return data;
        }

        private static string Str(Dictionary<string, object> d, string key) {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return "";
            // Non-string values are formatted in the invariant culture; for example, a JSON true
            // becomes True.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }

    // The pending request is kept on disk so a later launch can resume it.
    // File format: one key=value per line.
    internal sealed class PendingActivation {
        public string Email = "", Name = "", RequestId = "", Secret = "";

        /// <summary>
        /// Status needs both values, so an email alone does not count as a request.
        /// </summary>
        public bool HasRequest {
            get { return RequestId.Length > 0 && Secret.Length > 0; }
        }

        private static string FilePath {
            get {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Stored per user under the roaming application data folder.
                return Path.Combine(Path.Combine(appData, "Nitro Method"), "activation.txt");
            }
        }

        /// <summary>
        /// A missing or unreadable file yields an empty object and never throws. Lines without a
        /// key before = are skipped, unknown keys are ignored, and a later duplicate overwrites an
        /// earlier one. Values are trimmed but keys are not.
        /// </summary>
        public static PendingActivation Load() {
            var p = new PendingActivation();
            try {
                if (!File.Exists(FilePath)) return p;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq), value = line.Substring(eq + 1).Trim();
                    if (key == "email") p.Email = value;
                    else if (key == "name") p.Name = value;
                    else if (key == "request") p.RequestId = value;
                    else if (key == "secret") p.Secret = value;
                }
            } catch { }
            return p;
        }

        /// <summary>
        /// Write errors are swallowed, so resuming is best effort. OneLine keeps each value on one
        /// line, so an embedded newline cannot break Load's line split, and the file is written as
        /// UTF-8 without a byte order mark.
        /// </summary>
        public void Save() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var sb = new StringBuilder();
                sb.Append("email=").Append(OneLine(Email)).Append("\r\n");
                sb.Append("name=").Append(OneLine(Name)).Append("\r\n");
                sb.Append("request=").Append(OneLine(RequestId)).Append("\r\n");
                sb.Append("secret=").Append(OneLine(Secret)).Append("\r\n");
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            } catch { }
        }

        /// <summary>
        /// Email and Name are kept, so only the request is forgotten on disk.
        /// </summary>
        public void ClearRequest() {
            RequestId = "";
            Secret = "";
            Save();
        }

        private static string OneLine(string value) {
            return (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
