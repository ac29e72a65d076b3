/*
 * Talks to Firebase Authentication over its REST endpoints using one shared HttpClient. Every call
 * is a POST through SendAsync, which builds the Google or emulator URL, appends the API key,
 * parses the JSON reply and turns a non-success status into an Exception whose message is
 * Firebase's error code or "HTTP <status>". Sign-in and sign-up replies are mapped to FirebaseUser
 * through FirebaseAuthResponse, while the refresh reply is read field by field because its names
 * are snake_case. LogoutAsync sends no request.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace V_Shift
{
    /// <summary>
    /// Firebase Authentication（REST API）でログイン・アカウント作成・トークン更新を行う
    /// </summary>
    public class FirebaseAuthService
    {
        // Firebase プロジェクトの Web API キー（本物のキーはここに書かない）
        private const string ApiKey = "YOUR_FIREBASE_API_KEY";

        /// <summary>
        /// Static, so all instances reuse one client and its connections.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public async Task<FirebaseUser> LoginAsync(string email, string password)
        {
            var response = await PostJsonAsync("identitytoolkit.googleapis.com", "/v1/accounts:signInWithPassword",
                new { email, password, returnSecureToken = true });
            return ToUser(response.ToObject<FirebaseAuthResponse>());
        }

        /// <summary>
        /// Makes two calls: signUp creates the account and returns an ID token, which
        /// accounts:update needs to set the display name. Tokens from the update reply are
        /// preferred, falling back to those from signUp, and the requested name is used if the
        /// reply has none. If the second call throws, the account already exists but no user is
        /// returned.
        /// </summary>
        public async Task<FirebaseUser> RegisterAsync(string email, string password, string displayName)
        {
            var signUp = (await PostJsonAsync("identitytoolkit.googleapis.com", "/v1/accounts:signUp",
                new { email, password, returnSecureToken = true })).ToObject<FirebaseAuthResponse>();

            // 表示名を設定
            var update = (await PostJsonAsync("identitytoolkit.googleapis.com", "/v1/accounts:update",
                new { idToken = signUp.IdToken, displayName, returnSecureToken = true })).ToObject<FirebaseAuthResponse>();

            var user = ToUser(signUp);
            user.DisplayName = update.DisplayName ?? displayName;
            user.IdToken = update.IdToken ?? user.IdToken;
            user.RefreshToken = update.RefreshToken ?? user.RefreshToken;
            return user;
        }

        public async Task<FirebaseUser> RefreshIdTokenAsync(string refreshToken)
        {
            // 応答はスネークケース（id_token, refresh_token, user_id）
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            });
            // Sent form-encoded rather than as JSON; the returned user has no email or display
            // name, so callers must fill them in.
            var response = await SendAsync("securetoken.googleapis.com", "/v1/token", content);
            return new FirebaseUser
            {
                Uid = (string)response["user_id"],
                IdToken = (string)response["id_token"],
                RefreshToken = (string)response["refresh_token"]
            };
        }

        /// <summary>
        /// Firebase の REST API にはサインアウトが無いので、ここでは何もしない（ローカルの情報は AuthStateManager が消す）
        /// </summary>
        public Task LogoutAsync()
        {
            return Task.CompletedTask;
        }

        private static FirebaseUser ToUser(FirebaseAuthResponse response)
        {
            return new FirebaseUser
            {
                Uid = response.LocalId,
                Email = response.Email,
                DisplayName = response.DisplayName,
                IdToken = response.IdToken,
                RefreshToken = response.RefreshToken
            };
        }

        private static Task<JObject> PostJsonAsync(string googleHost, string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return SendAsync(googleHost, path, content);
        }

        private static async Task<JObject> SendAsync(string googleHost, string path, HttpContent content)
        {
            // FIREBASE_AUTH_EMULATOR_HOST（host:port）があればエミュレーターへ: http://<host>/<Google のホスト>/...
            string emulatorHost = Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST");
            // An empty variable counts as unset, giving the normal HTTPS Google host.
            string baseUrl = string.IsNullOrEmpty(emulatorHost) ? $"https://{googleHost}" : $"http://{emulatorHost}/{googleHost}";

            // Transport failures from PostAsync are not caught here and reach the caller as
            // HttpRequestException or TaskCanceledException.
            var response = await _httpClient.PostAsync($"{baseUrl}{path}?key={ApiKey}", content);
            string json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // エラーは {"error":{"message":"<コード>"}} で返る。呼び出し側が Message でコードを見る
                string code = null;
                // A body that is not JSON is ignored here and the status fallback is used, so an
                // HTML 503 page produces "HTTP 503".
                try { code = (string)JObject.Parse(json)["error"]?["message"]; } catch (JsonException) { }
                System.Diagnostics.Debug.WriteLine($"Firebase認証エラー: {(int)response.StatusCode} {json}");
                throw new Exception(code ?? $"HTTP {(int)response.StatusCode}");
            }
            return JObject.Parse(json);
        }
    }

    /// <summary>
    /// Session record passed to AuthStateManager and the database service; the JsonProperty
    /// attributes set its camelCase JSON names.
    /// </summary>
    public class FirebaseUser
    {
        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("idToken")]
        public string IdToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// Shape of the signUp, signInWithPassword and update replies; ToUser copies LocalId into
    /// FirebaseUser.Uid.
    /// </summary>
    public class FirebaseAuthResponse
    {
        [JsonProperty("idToken")]
        public string IdToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("localId")]
        public string LocalId { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
    }
}
