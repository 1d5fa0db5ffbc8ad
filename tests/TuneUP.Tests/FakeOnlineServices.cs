/*
 * Answers the program's online calls from a loopback HTTP listener, with fixed JSON replies for
 * sign-in, account lookup, token refresh and two Firestore documents. Start runs once, on the
 * first EnsureStarted. A background loop hands each request to Answer, which picks a status and
 * reply from the request path and body.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TuneUP.Tests
{
    /// <summary>
    /// The tests' own listener on 127.0.0.1 for the sign-in, token and Firestore calls. The
    /// program's address settings point at it through environment variables, set before the
    /// program first reads them.
    /// </summary>
    internal static class FakeOnlineServices
    {
        internal const string Email = "ada@example.com";
        internal const string Password = "right-password";

        /// <summary>
        /// Lazy's default thread-safe mode runs Start once per process, even when several test
        /// classes call EnsureStarted.
        /// </summary>
        private static readonly Lazy<string> BaseUrl = new(Start);

        internal static void EnsureStarted() => _ = BaseUrl.Value;

        internal static string Jwt(object claims)
        {
            // Base64url without padding: each '+' becomes '-', each '/' becomes '_', and trailing
            // '=' is cut. The result is a header, claims and a literal third part joined by dots.
            static string Part(object value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return $"{Part(new { alg = "none" })}.{Part(claims)}.sig";
        }

        private static string Start()
        {
            // Port 0 makes the system pick a free port, which is read and released so that
            // HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string url = $"http://127.0.0.1:{port}";
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            // The task is discarded and never ends, so requests are served one at a time for the
            // life of the test process.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    Answer(context);
                }
            });

            // All three base URLs point to one listener, so Answer tells the services apart by
            // path alone.
            foreach (var key in new[] { "IDENTITY_TOOLKIT_URL", "SECURE_TOKEN_URL", "FIRESTORE_URL" })
            {
                Environment.SetEnvironmentVariable(key, url);
            }

            // This project id matches the project segment of both Firestore paths that Answer
            // serves.
            Environment.SetEnvironmentVariable("FIREBASE_PROJECT_ID", "test-project");
            return url;
        }

        private static void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url!.AbsolutePath;
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            // A new token, expiring an hour from now, is made for every request. Sign-in succeeds
            // only when the body contains Password, and refresh only with refresh-1, which yields
            // refresh-2. Any other path gets 404.
            string idToken = Jwt(new { user_id = "uid-1", email = Email, exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() });
            (int status, object reply) = path switch
            {
                "/v1/accounts:signInWithPassword" when body.Contains(Password) =>
                    (200, (object)new { idToken, refreshToken = "refresh-1", email = Email, localId = "uid-1", expiresIn = "3600" }),
                "/v1/accounts:signInWithPassword" => (400, new { error = new { code = 400, message = "INVALID_PASSWORD" } }),
                "/v1/accounts:lookup" => (200, new { users = new[] { new { email = Email, displayName = "Ada Lovelace", photoUrl = "https://example.com/ada.png" } } }),
                "/v1/token" when body.Contains("refresh_token=refresh-1") =>
                    (200, new { id_token = idToken, refresh_token = "refresh-2", user_id = "uid-1", expires_in = "3600" }),
                "/v1/projects/test-project/databases/(default)/documents/TuneUpDB/app" =>
                    (200, new { fields = new { version = new { stringValue = "9.9" }, notifications = new { arrayValue = new { values = new object[] { new { stringValue = "Maintenance tonight" }, new { stringValue = "" }, new { integerValue = "4" } } } } } }),
                "/v1/projects/test-project/databases/(default)/documents/TuneUpDB/blacklist" =>
                    (200, new { fields = new { apps = new { arrayValue = new { values = new[] { new { stringValue = "Served.App" }, new { stringValue = "Other.App" } } } } } }),
                _ => (404, new { error = new { code = 404, message = "NOT_FOUND" } })
            };

            // Error replies are JSON too, and closing the response sends it.
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
