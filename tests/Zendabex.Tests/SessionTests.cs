/*
 * Tests the licence session: sign-in, the auth API against a local Python server, the timestamp
 * store, the protected stores, and how TokenManager builds and resets a session. Each test
 * instance gets a fresh folder under the temp path. The constructor points XDG_DATA_HOME at that
 * folder, so under Mono local application data resolves inside it and stores built without a path
 * write there. Dispose puts back both environment variables it may have changed and then deletes
 * the folder. These variables belong to the whole process, so the tests cannot run in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using App.Dialogs;
using App.Strings;
using Licensing;
using Xunit;
using ZendaBex.Excel;

namespace Zendabex.Tests
{
    /// <summary>
    /// The licence session. The stores live under the local application data, which points at a
    /// temporary folder for each test (XDG_DATA_HOME under Mono).
    /// </summary>
    public sealed class SessionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder; the "N"
        /// format gives 32 hex digits with no hyphens.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "zdx-session-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor changes it, so Dispose can restore it; a null value
        /// removes the variable again when set back.
        /// </summary>
        private readonly string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// AuthApi reads its server address from this variable; only one test changes it, but
        /// Dispose restores it after every test.
        /// </summary>
        private readonly string previousServer = Environment.GetEnvironmentVariable(AuthApi.ServerSetting);

        public SessionTests()
        {
            Directory.CreateDirectory(temp);
            // From here on, stores created with no explicit path resolve under temp, so nothing
            // written by one test is seen by the next.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            Environment.SetEnvironmentVariable(AuthApi.ServerSetting, previousServer);
            // An IOException during cleanup, for example from a file still open, is swallowed so
            // it cannot fail a test that already passed.
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }

        /// <summary>
        /// Rebuilds the on-disk path a default store uses (two StringTable segments, then the file
        /// name), so a test can check that a file is really gone.
        /// </summary>
        private string SessionFile(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.cis(), StringTable.dfi(), name);

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port; the listener is stopped at once so
            // the server process can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Repository()
        {
            // Walks up from the test output folder until it finds the folder holding
            // Zendabex.csproj, so the server script path below is resolved from there.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Zendabex.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// LocalizeError is private and static on LoginForm, so it is reached by reflection and
        /// invoked with a null instance.
        /// </summary>
        private static string Localize(string code) => (string)typeof(LoginForm).GetMethod("LocalizeError", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { code });

        [Fact]
        public async Task SignIn_IsRefusedByTheIntegrityGate_AndStoresNothing()
        {
            var manager = new TokenManager();

            // The integrity gate refuses before any network call, and the refusal carries
            // LookupString660 as its message.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.SignInAsync("4711", "secret"));

            Assert.Equal(StringTable.LookupString660(), error.Message);
            // After the refusal nothing was stored: no key, not valid, and the profile status is
            // Invalid.
            var session = manager.BuildSessionResult();
            Assert.False(session.IsValid);
            Assert.False(session.HasKey);
            Assert.Equal(StateKind.Invalid, session.Profile.Status);
        }

        [Fact]
        public async Task AuthApi_RefusedByTheServerStandIn_GivesTheMappedMessage_AndNetworkErrorWhenStopped()
        {
            int port = FreePort();
            // Set before any AuthApi is created, so every instance below sends its requests to the
            // local port.
            Environment.SetEnvironmentVariable(AuthApi.ServerSetting, "http://127.0.0.1:" + port + "/");
            var server = Process.Start(new ProcessStartInfo("python3", "stubs/licence-server/server.py " + port)
            { WorkingDirectory = Repository(), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            try
            {
                // Blocks until the server writes its first line, which marks it as ready before
                // the first request is sent.
                server.StandardOutput.ReadLine();
                var refused = await Assert.ThrowsAsync<ServiceException>(() => new AuthApi().RequestCodeAsync("4711", "secret"));
                // A refused sign-in surfaces as status 403, with the error code itself as the
                // message; Localize then maps that code to the user text.
                Assert.Equal((403, StringTable.ErrorCode01()), (refused.StatusCode, refused.Message));
                Assert.Equal(StringTable.ErrorMessage01(), Localize(refused.Message));

                // The single-argument overload signs in with a stored key, and its refusal maps to
                // ErrorMessage08.
                var keyRefused = await Assert.ThrowsAsync<ServiceException>(() => new AuthApi().RequestCodeAsync("stored-key"));
                Assert.Equal(StringTable.ErrorMessage08(), Localize(keyRefused.Message));
                // An unknown code comes back unchanged, surrounding spaces included; null falls
                // back to the default message.
                Assert.Equal(" unlisted ", Localize(" unlisted "));
                Assert.Equal(StringTable.ErrorMessageDefault(), Localize(null));
            }
            finally
            {
                // Killed in finally so a failed assertion cannot leave the process running;
                // WaitForExit makes sure the port is closed before the last request.
                server.Kill();
                server.WaitForExit();
            }

            // With no server listening, the connection failure surfaces as HttpRequestException
            // rather than ServiceException.
            await Assert.ThrowsAsync<HttpRequestException>(() => new AuthApi().RequestCodeAsync("4711", "secret"));
        }

        [Fact]
        public void TimestampStore_RefusesAClockSetBack_AndOnlyMovesForward()
        {
            var store = new TimestampStore(Path.Combine(temp, "clock.dat"));
            var noon = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

            // With requireStoredValue set and no file yet, an empty store counts as outdated.
            Assert.True(store.IsOutdated(noon, noon, requireStoredValue: true));
            store.Save(noon.AddMinutes(30));
            // The latest is 12:30, so anything before 12:20 is outdated.
            Assert.True(store.IsOutdated(noon.AddMinutes(15), noon));
            Assert.False(store.IsOutdated(noon.AddMinutes(25), noon));
            // Saving an earlier time keeps 12:30 as the latest, so 12:19 below is still outdated.
            store.Save(noon);
            Assert.True(store.IsOutdated(noon.AddMinutes(19), noon, requireStoredValue: true));

            // Three arbitrary bytes are not a valid stored value, so reading them throws
            // InvalidDataException instead of passing silently.
            File.WriteAllBytes(Path.Combine(temp, "clock.dat"), new byte[] { 1, 2, 3 });
            Assert.Throws<InvalidDataException>(() => store.IsOutdated(noon, noon));
        }

        [Fact]
        public void ProtectedStores_KeepTheBlockStatus_AndABlankKeyDeletes()
        {
            var status = new ProtectedTextStore(Path.Combine(temp, "status.dat"));
            Assert.Null(status.Read());
            // Write trims the text, so the spaces do not come back on Read.
            status.Write("  blocked  ");
            Assert.Equal("blocked", status.Read());
            // A file that cannot be decrypted still reads as blocked.
            File.WriteAllBytes(Path.Combine(temp, "status.dat"), new byte[] { 9, 9, 9 });
            Assert.Equal(StringTable.dfs(), status.Read());
            status.Delete();
            Assert.Null(status.Read());

            // A blank Write deletes the key: Read gives null and the dgp file no longer exists on
            // disk.
            var key = new ProtectedValueStore();
            key.Write("key-1");
            Assert.Equal("key-1", key.Read());
            key.Write("   ");
            Assert.Null(key.Read());
            Assert.False(File.Exists(SessionFile(StringTable.dgp())));
        }

        [Fact]
        public void BuildSessionResult_ReportsAStoredBlockFirst_ThenTheGate()
        {
            var manager = new TokenManager();
            // The key is stored first, so the blocked result still reports HasKey as true.
            new ProtectedValueStore().Write("key-1");

            new ProtectedTextStore().Write("Blocked by the server.");
            var blocked = manager.BuildSessionResult();
            // A stored block is reported verbatim with Invalid status, and it wins over every
            // other check, which leaves Detail null.
            Assert.Equal((StateKind.Invalid, "Blocked by the server.", true), (blocked.Profile.Status, blocked.Profile.Message, blocked.HasKey));
            Assert.Null(blocked.Detail);

            // Without a block, the integrity gate refuses before any token is read.
            new ProtectedTextStore().Delete();
            // A malformed token is saved on purpose; the result must still be the gate's message,
            // proving that the gate runs before the token is parsed.
            new SecureFileStore().Save("not.a.token");
            var gated = manager.BuildSessionResult();
            Assert.Equal((StateKind.Invalid, StringTable.LookupString660()), (gated.Profile.Status, gated.Profile.Message));
            Assert.False(gated.IsValid);
        }

        [Fact]
        public void ResetSession_ClearsKeyTokenAndStatus()
        {
            var manager = new TokenManager();
            new ProtectedValueStore().Write("key-1");
            new SecureFileStore().Save("token");
            new ProtectedTextStore().Write("Blocked.");

            // One call must clear all three stores: the key, the token and the block status.
            manager.ResetSession();

            Assert.Null(new ProtectedValueStore().Read());
            Assert.Null(new SecureFileStore().Read());
            Assert.Null(new ProtectedTextStore().Read());
            // With the block cleared, the profile no longer carries LookupString668.
            Assert.NotEqual(StringTable.LookupString668(), manager.BuildSessionResult().Profile.Message);
        }
    }
}
