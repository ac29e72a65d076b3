// Firebase の代わりのスタブ (stand-in): Firebase Authentication と Realtime Database の REST API のうち、
// V-Shift の FirebaseAuthService と FirebaseDatabaseService が使う呼び出しだけに答える。すべてメモリ上で、127.0.0.1 だけで待ち受ける。
//   POST /identitytoolkit.googleapis.com/v1/accounts:signUp | :signInWithPassword | :update
//   POST /securetoken.googleapis.com/v1/token   （grant_type=refresh_token）
//   GET / PUT /<path>.json?auth=<idToken>        （GET に Accept: text/event-stream があれば変更をストリーミング）
// エラーは Firebase と同じ形 {"error":{"code":400,"message":"<コード>"}}（データベースは {"error":"Permission denied"}）。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

namespace FirebaseStandIn
{
    public sealed class FirebaseServer : IDisposable
    {
        private class Account
        {
            public string Uid, Email, Password, DisplayName = "";
        }

        private class StreamListener
        {
            public string Path;
            public HttpListenerResponse Response;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();      // e-mail → アカウント
        /// <summary>
        /// Tokens issued here are random strings kept in memory for the server's lifetime, not
        /// signed JWTs as Firebase issues. They never expire, although the replies report expiresIn
        /// 3600.
        /// </summary>
        private readonly Dictionary<string, Account> _idTokens = new Dictionary<string, Account>();
        private readonly Dictionary<string, Account> _refreshTokens = new Dictionary<string, Account>();
        private readonly JsonObject _root = new JsonObject();
        private readonly List<StreamListener> _streams = new List<StreamListener>();

        /// <summary>host:port（FIREBASE_AUTH_EMULATOR_HOST / FIREBASE_DATABASE_EMULATOR_HOST に入れる値）</summary>
        public string Host { get; }

        /// <summary>port が 0 なら空いているポートを選ぶ</summary>
        public static FirebaseServer Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new FirebaseServer(port);
        }

        private FirebaseServer(int port)
        {
            Host = $"127.0.0.1:{port}";
            _listener.Prefixes.Add($"http://{Host}/");
            _listener.Start();
            _ = Task.Run(AcceptLoopAsync);
        }

        public void Dispose()
        {
            _listener.Close();
            lock (_lock)
            {
                foreach (var stream in _streams)
                    stream.Response.Abort();
                _streams.Clear();
            }
        }

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                string path = request.Url.AbsolutePath;
                string body = new StreamReader(request.InputStream).ReadToEnd();
                lock (_lock)
                {
                    if (path.StartsWith("/identitytoolkit.googleapis.com/v1/accounts:") && request.HttpMethod == "POST")
                        Reply(context, Accounts(path.Substring(path.IndexOf(':') + 1), JsonNode.Parse(body).AsObject()));
                    else if (path == "/securetoken.googleapis.com/v1/token" && request.HttpMethod == "POST")
                        Reply(context, RefreshToken(HttpUtility.ParseQueryString(body)));
                    else if (path.EndsWith(".json"))
                        Database(context, path.Substring(1, path.Length - 6).Trim('/'), body);
                    else
                        Reply(context, (404, new JsonObject { ["error"] = "Not found" }));
                }
            }
            catch (Exception ex)
            {
                try { Reply(context, (500, new JsonObject { ["error"] = ex.Message })); } catch (Exception) { }
            }
        }

        // ---- Authentication ----

        private (int, JsonNode) Accounts(string action, JsonObject request)
        {
            string email = (string)request["email"];
            string password = (string)request["password"];
            switch (action)
            {
                case "signUp":
                    // Only the password length is checked and the email is not validated, unlike
                    // Firebase, which answers INVALID_EMAIL or MISSING_EMAIL.
                    if (_accounts.ContainsKey(email))
                        return AuthError("EMAIL_EXISTS");
                    if (string.IsNullOrEmpty(password) || password.Length < 6)
                        return AuthError("WEAK_PASSWORD : Password should be at least 6 characters");
                    var created = new Account { Uid = Guid.NewGuid().ToString("N").Substring(0, 28), Email = email, Password = password };
                    _accounts[email] = created;
                    return (200, TokenReply(created));

                case "signInWithPassword":
                    if (!_accounts.TryGetValue(email, out var account))
                        return AuthError("EMAIL_NOT_FOUND");
                    if (account.Password != password)
                        return AuthError("INVALID_PASSWORD");
                    var signedIn = TokenReply(account);
                    signedIn["registered"] = true;
                    return (200, signedIn);

                case "update":
                    if (!_idTokens.TryGetValue((string)request["idToken"] ?? "", out var user))
                        return AuthError("INVALID_ID_TOKEN");
                    // The update action only changes displayName; other fields that Firebase
                    // accepts here, such as password or email, are ignored.
                    if (request["displayName"] != null)
                        user.DisplayName = (string)request["displayName"];
                    return (200, TokenReply(user));

                default:
                    return (404, new JsonObject { ["error"] = "Not found" });
            }
        }

        private (int, JsonNode) RefreshToken(System.Collections.Specialized.NameValueCollection form)
        {
            if (form["grant_type"] != "refresh_token")
                return AuthError("INVALID_GRANT_TYPE");
            if (!_refreshTokens.TryGetValue(form["refresh_token"] ?? "", out var account))
                return AuthError("INVALID_REFRESH_TOKEN");
            string idToken = IssueIdToken(account);
            return (200, new JsonObject
            {
                ["access_token"] = idToken,
                ["expires_in"] = "3600",
                ["token_type"] = "Bearer",
                ["refresh_token"] = form["refresh_token"],
                ["id_token"] = idToken,
                ["user_id"] = account.Uid,
                ["project_id"] = "stand-in"
            });
        }

        private JsonObject TokenReply(Account account)
        {
            string refreshToken = "stand-in-refresh-" + Guid.NewGuid().ToString("N");
            _refreshTokens[refreshToken] = account;
            return new JsonObject
            {
                ["localId"] = account.Uid,
                ["email"] = account.Email,
                ["displayName"] = account.DisplayName,
                ["idToken"] = IssueIdToken(account),
                ["refreshToken"] = refreshToken,
                ["expiresIn"] = "3600"
            };
        }

        private string IssueIdToken(Account account)
        {
            string idToken = "stand-in-id-" + Guid.NewGuid().ToString("N");
            _idTokens[idToken] = account;
            return idToken;
        }

        private static (int, JsonNode) AuthError(string code)
        {
            return (400, new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = code } });
        }

        // ---- Realtime Database ----

        private void Database(HttpListenerContext context, string path, string body)
        {
            // 規則: 発行した idToken を持つユーザーが users/<自分の uid> の下だけを読み書きできる
            string auth = context.Request.QueryString["auth"] ?? "";
            // These access rules are fixed in code, unlike Firebase, where the project's
            // configured security rules decide.
            if (!_idTokens.TryGetValue(auth, out var account) ||
                !(path == "users/" + account.Uid || path.StartsWith("users/" + account.Uid + "/")))
            {
                Reply(context, (401, new JsonObject { ["error"] = "Permission denied" }));
                return;
            }

            // Only PUT and GET are served; PATCH, POST and DELETE, which the Firebase REST API
            // accepts, get 405 here.
            if (context.Request.HttpMethod == "PUT")
            {
                var value = JsonNode.Parse(body);
                Set(path, value);
                Reply(context, (200, value));
                Notify(path);
            }
            else if (context.Request.HttpMethod == "GET" && (context.Request.Headers["Accept"] ?? "").Contains("text/event-stream"))
            {
                context.Response.ContentType = "text/event-stream";
                context.Response.SendChunked = true;
                var stream = new StreamListener { Path = path, Response = context.Response };
                _streams.Add(stream);
                // After the initial put, the stream carries only put events from later writes; it
                // sends no keep-alive events as Firebase does.
                Send(stream, "/", Get(path));
            }
            else if (context.Request.HttpMethod == "GET")
            {
                Reply(context, (200, Get(path)));
            }
            else
            {
                Reply(context, (405, new JsonObject { ["error"] = "Method not allowed" }));
            }
        }

        private JsonNode Get(string path)
        {
            JsonNode node = _root;
            foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                node = (node as JsonObject)?[segment];
            return node?.DeepClone();
        }

        private void Set(string path, JsonNode value)
        {
            var segments = path.Split('/');
            var parent = _root;
            foreach (var segment in segments.Take(segments.Length - 1))
            {
                if (parent[segment] is not JsonObject child)
                    parent[segment] = child = new JsonObject();
                parent = child;
            }
            if (value == null)
                parent.Remove(segments[^1]);
            else
                parent[segments[^1]] = value.DeepClone();
        }

        // 書き込みを、その場所を含む（またはその下を見ている）ストリームに put で知らせる
        private void Notify(string written)
        {
            foreach (var stream in _streams.ToList())
            {
                if (written == stream.Path || written.StartsWith(stream.Path + "/"))
                    Send(stream, "/" + written.Substring(stream.Path.Length).TrimStart('/'), Get(written));
                else if (stream.Path.StartsWith(written + "/"))
                    Send(stream, "/", Get(stream.Path));
            }
        }

        private void Send(StreamListener stream, string path, JsonNode data)
        {
            var message = new JsonObject { ["path"] = path, ["data"] = data };
            var bytes = Encoding.UTF8.GetBytes($"event: put\ndata: {message.ToJsonString()}\n\n");
            try
            {
                stream.Response.OutputStream.Write(bytes, 0, bytes.Length);
                stream.Response.OutputStream.Flush();
            }
            catch (Exception)
            {
                _streams.Remove(stream);
            }
        }

        private static void Reply(HttpListenerContext context, (int Status, JsonNode Body) reply)
        {
            var bytes = Encoding.UTF8.GetBytes(reply.Body?.ToJsonString() ?? "null");
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
