/*
 * Runs the sign-in, saved-login, settings and sync code against a local server that the static
 * constructor starts once and names in the two emulator host environment variables, so code that
 * reads them talks to that server. Every auth test registers its own user under a random address,
 * so tests never collide on a taken email. Sync results come back through callbacks and log
 * events; each is captured in a TaskCompletionSource and awaited through WaitAsync, which fails
 * after ten seconds instead of hanging. AuthStateManager and AutoSyncManager are used through
 * their Instance, and files go into TestEnvironment.AppDataFolder, so both are shared by every
 * test in the class.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using FirebaseStandIn;
using Newtonsoft.Json;
using V_Shift;
using Xunit;

namespace VShift.Tests
{
    // サインインと同期を、Firebase の代わりのスタブ (stubs/firebase) に向けて確かめる
    public class FirebaseTests
    {
        private static readonly FirebaseServer Server;
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Runs once, before the first test, so the environment variables are set process-wide
        /// before any service is created.
        /// </summary>
        static FirebaseTests()
        {
            Server = FirebaseServer.Start();
            Environment.SetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST", Server.Host);
            Environment.SetEnvironmentVariable("FIREBASE_DATABASE_EMULATOR_HOST", Server.Host);
        }

        /// <summary>
        /// The N format gives 32 hex digits without hyphens, so each call yields a new address; the
        /// default password is the one the login test signs in with.
        /// </summary>
        private static Task<FirebaseUser> NewUserAsync(string password = "secret1")
        {
            return new FirebaseAuthService().RegisterAsync($"{Guid.NewGuid():N}@example.com", password, "山田 花子");
        }

        /// <summary>
        /// WhenAny returns whichever task ends first; if the delay wins, Assert.Same fails the
        /// test. The second await then gives the result or rethrows the task's exception.
        /// </summary>
        private static async Task<T> WaitAsync<T>(TaskCompletionSource<T> source)
        {
            Assert.Same(source.Task, await Task.WhenAny(source.Task, Task.Delay(Timeout)));
            return await source.Task;
        }

        [Fact]
        public async Task LoginReturnsTheRegisteredUser()
        {
            var registered = await NewUserAsync();

            var user = await new FirebaseAuthService().LoginAsync(registered.Email, "secret1");

            Assert.Equal(registered.Uid, user.Uid);
            Assert.Equal("山田 花子", user.DisplayName);
            Assert.False(string.IsNullOrEmpty(user.IdToken));
            Assert.False(string.IsNullOrEmpty(user.RefreshToken));
        }

        [Fact]
        public async Task RegisterSetsTheDisplayNameAndRefusesATakenEmail()
        {
            var user = await NewUserAsync();

            Assert.Equal("山田 花子", user.DisplayName);
            // ThrowsAnyAsync also accepts derived exception types, so only the error code in the
            // message is pinned down.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => new FirebaseAuthService().RegisterAsync(user.Email, "other12", "別人"));
            Assert.Contains("EMAIL_EXISTS", ex.Message);
        }

        [Fact]
        public async Task AWrongPasswordFailsWithItsCode()
        {
            var user = await NewUserAsync();

            var ex = await Assert.ThrowsAnyAsync<Exception>(() => new FirebaseAuthService().LoginAsync(user.Email, "wrong-password"));
            Assert.Contains("INVALID_PASSWORD", ex.Message);
        }

        [Fact]
        public async Task RefreshGivesANewIdTokenForTheSameUser()
        {
            var user = await NewUserAsync();

            var refreshed = await new FirebaseAuthService().RefreshIdTokenAsync(user.RefreshToken);

            Assert.Equal(user.Uid, refreshed.Uid);
            Assert.False(string.IsNullOrEmpty(refreshed.IdToken));
            // A refresh must issue a different ID token, not hand back the old one.
            Assert.NotEqual(user.IdToken, refreshed.IdToken);
            Assert.False(string.IsNullOrEmpty(refreshed.RefreshToken));
        }

        [Fact]
        public async Task LogoutForgetsTheUserAndItsFile()
        {
            await AuthStateManager.Instance.SetCurrentUserAsync(await NewUserAsync());
            string authFile = Path.Combine(TestEnvironment.AppDataFolder, "user_auth.json");
            // Setting the current user is expected to have written user_auth.json.
            Assert.True(File.Exists(authFile));

            await AuthStateManager.Instance.LogoutAsync();

            Assert.Null(AuthStateManager.Instance.CurrentUser);
            Assert.False(File.Exists(authFile));
            Assert.Null(await AuthStateManager.Instance.GetCurrentUserAsync());
        }

        [Fact]
        public async Task ASavedUserWithoutATokenStaysLoggedOut()
        {
            // Clears any user another test left on the shared instance, so only the file written
            // next can supply one.
            await AuthStateManager.Instance.SetCurrentUserAsync(null);
            // The saved record has an empty idToken, which must count as logged out.
            File.WriteAllText(Path.Combine(TestEnvironment.AppDataFolder, "user_auth.json"), "{\"uid\":\"u1\",\"email\":\"a@example.com\",\"idToken\":\"\"}");

            Assert.Null(await AuthStateManager.Instance.GetCurrentUserAsync());
            // Asking twice checks that the first read does not leave a user behind.
            Assert.Null(await AuthStateManager.Instance.GetCurrentUserAsync());
            Assert.False(AuthStateManager.Instance.IsLoggedIn);
        }

        [Fact]
        public void LoginSettingsKeepTheLockoutTimeInUtc()
        {
            // UtcNow has Kind Utc. DateTime equality compares ticks and ignores Kind, so Kind is
            // asserted on its own.
            var lockout = DateTime.UtcNow;
            var settings = LoginSettings.Load();
            settings.LockoutStartTime = lockout;
            settings.Save();

            var loaded = LoginSettings.Load();

            Assert.Equal(DateTimeKind.Utc, loaded.LockoutStartTime.Value.Kind);
            Assert.Equal(lockout, loaded.LockoutStartTime.Value);
        }

        [Fact]
        public async Task SyncUploadsAListAndBringsBackAnotherClientsChange()
        {
            var user = await NewUserAsync();
            File.WriteAllText(Path.Combine(TestEnvironment.AppDataFolder, "UserList.json"), "[{\"Name\":\"佐藤\"}]");
            var changes = new ConcurrentDictionary<string, TaskCompletionSource<string>>();
            // One source per file type, made by whichever side asks first, the callback or the
            // test, so a change that arrives before the test starts waiting is not lost.
            TaskCompletionSource<string> Change(string fileType) => changes.GetOrAdd(fileType, _ => new TaskCompletionSource<string>());
            var service = new FirebaseDatabaseService();
            service.SetCurrentUser(user.Uid);
            service.SetAuthToken(user.IdToken);
            // TrySetResult ignores later calls, so repeated notifications for one file type keep
            // the first JSON.
            await service.StartRealtimeSyncAsync((fileType, json) => Change(fileType).TrySetResult(json));

            await service.SyncAllDataAsync();
            await WaitAsync(Change("UserList_uploaded"));

            // 別の端末がサーバー上のリストを書き換える
            string otherJson = "[{\"Name\":\"鈴木\"}]";
            using (var http = new HttpClient())
            {
                // Serializing a string wraps the list text in a JSON string, so the server stores
                // [{"Name":"鈴木"}] as one string value, the same shape the auto-sync test decodes.
                var content = new StringContent(JsonConvert.SerializeObject(otherJson), Encoding.UTF8, "application/json");
                var response = await http.PutAsync($"http://{Server.Host}/users/{user.Uid}/UserList.json?auth={user.IdToken}", content);
                response.EnsureSuccessStatusCode();
            }

            // The other client's write must come back through the realtime callback as the
            // unwrapped list text.
            Assert.Equal(otherJson, await WaitAsync(Change("UserList")));
            await service.StopRealtimeSyncAsync();
        }

        [Fact]
        public async Task AutoSyncUploadsAChangedList()
        {
            var user = await NewUserAsync();
            var uploaded = new TaskCompletionSource<string>();
            var manager = AutoSyncManager.Instance;
            manager.Initialize();
            // The upload is detected only by this log text, so rewording that message breaks the
            // test.
            manager.OnSyncLog += message => { if (message.Contains("StaffList をアップロードしました")) uploaded.TrySetResult(message); };
            manager.SetCurrentUser(user.Uid);
            manager.SetAuthToken(user.IdToken);
            // Enabled last, after the user and token are set.
            manager.IsAutoSyncEnabled = true;
            try
            {
                string staffJson = "[{\"Name\":\"高橋\"}]";
                // Writing the file is the only trigger; the manager has to notice the change on
                // its own.
                File.WriteAllText(Path.Combine(TestEnvironment.AppDataFolder, "StaffList.json"), staffJson);

                await WaitAsync(uploaded);

                using var http = new HttpClient();
                string stored = await http.GetStringAsync($"http://{Server.Host}/users/{user.Uid}/StaffList.json?auth={user.IdToken}");
                // The stored value is a JSON string; deserializing it to string gives back the
                // written text.
                Assert.Equal(staffJson, JsonConvert.DeserializeObject<string>(stored));
            }
            finally
            {
                // Runs even when an assertion fails, so the shared manager stops syncing before
                // later tests.
                manager.IsAutoSyncEnabled = false;
            }
        }
    }
}
