/*
 * Checks that the running assembly and the assembly holding Licensing.LicenseValidator carry a
 * signature that Windows trusts and whose certificate thumbprint matches a configured value. It
 * also keeps small values in per-user DPAPI-encrypted files. IsSignatureValid refuses whenever a
 * debugger is seen. Otherwise it loads the thumbprint and a fallback value from an embedded
 * resource under one lock, and caches its verdict for 30 seconds. TimestampStore,
 * ProtectedTextStore and ProtectedValueStore each own one file under local application data,
 * writing a temporary file that then replaces or becomes the target. MachineIdentity hashes a
 * local-machine registry value, or a per-user random seed, into a base64url identifier.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using App.Strings;

namespace App.Dialogs
{
    internal static class IntegrityGuard
    {
        /// <summary>
        /// Guards the cached verdict and the lazily loaded configuration; both public entry points
        /// take it before reading or changing the fields below.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// MinValue marks that no signature check has run yet, so the first check after a usable
        /// configuration always verifies the files instead of returning the cache.
        /// </summary>
        private static DateTime lastCheckUtc = DateTime.MinValue;
        private static bool lastResult = true;
        /// <summary>
        /// Becomes true on the first load attempt whether or not it succeeded. A failed load
        /// therefore leaves an empty thumbprint, and IsSignatureValid keeps returning false for the
        /// life of the process.
        /// </summary>
        private static bool configurationLoaded;
        private static string fallbackValue = StringTable.dfh();
        /// <summary>
        /// Stays empty until LoadConfiguration runs; an empty value makes IsSignatureValid return
        /// false.
        /// </summary>
        private static string expectedThumbprint = string.Empty;

        [DllImport("kernel32.dll", EntryPoint = "IsDebuggerPresent")]
        private static extern bool IsDebuggerPresent();

        [DllImport("kernel32.dll", EntryPoint = "CheckRemoteDebuggerPresent", SetLastError = true)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr processHandle, out bool isDebuggerPresent);

        /// <summary>
        /// Returns true only when no debugger is detected, a non-blank thumbprint is configured and
        /// both assemblies pass IsFileSignedByExpectedCertificate. The debugger test runs outside
        /// the lock on every call, so its result is never cached.
        /// </summary>
        public static bool IsSignatureValid()
        {
            if (Debugger.IsAttached || IsDebuggerDetected()) return false;

            lock (SyncRoot)
            {
                if (!configurationLoaded) LoadConfiguration();
                if (string.IsNullOrWhiteSpace(expectedThumbprint)) return false;

                DateTime now = DateTime.UtcNow;
                // Within 30 seconds of the last real check the stored verdict is returned. For
                // example, a check at t answers calls up to t+29.9s without touching the files,
                // and a false verdict is cached the same way.
                if (lastCheckUtc != DateTime.MinValue && now - lastCheckUtc < TimeSpan.FromSeconds(30)) return lastResult;

                // The && short-circuits, so the second assembly is only checked when the first
                // passes.
                lastResult = IsFileSignedByExpectedCertificate(Assembly.GetExecutingAssembly().Location) &&
                              IsFileSignedByExpectedCertificate(typeof(Licensing.LicenseValidator).Assembly.Location);
                lastCheckUtc = now;
                return lastResult;
            }
        }

        /// <summary>
        /// Shares the lock and the lazy load with IsSignatureValid, and substitutes
        /// StringTable.dff() when the loaded value is blank.
        /// </summary>
        public static string GetFallbackValue()
        {
            lock (SyncRoot)
            {
                if (!configurationLoaded) LoadConfiguration();
                return string.IsNullOrWhiteSpace(fallbackValue) ? StringTable.dff() : fallbackValue;
            }
        }

        /// <summary>
        /// Must run with SyncRoot held. It reads the embedded resource as text of the form
        /// thumbprint|value and uses only the first two segments.
        /// </summary>
        private static void LoadConfiguration()
        {
            configurationLoaded = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.dfg()))
                using (StreamReader reader = stream == null ? null : new StreamReader(stream))
                {
                    // A missing resource gives a null stream and reader, which becomes empty
                    // content rather than an exception.
                    string content = reader == null ? null : reader.ReadToEnd();
                    if (content == null) content = string.Empty;
                    // Split always returns at least one element. Empty content gives one empty
                    // segment, so the thumbprint is empty and the fallback is dff().
                    string[] parts = content.Trim().Split('|');
                    expectedThumbprint = parts.Length == 0 ? string.Empty : NormalizeThumbprint(parts[0]);
                    fallbackValue = parts.Length > 1 ? parts[1].Trim() : StringTable.dff();
                }
            }
            catch
            {
                expectedThumbprint = string.Empty;
                fallbackValue = StringTable.dff();
            }
        }

        /// <summary>
        /// Requires both that WinVerifyTrust accepts the file and that the signing certificate's
        /// normalized thumbprint equals the configured one; any exception gives false.
        /// </summary>
        private static bool IsFileSignedByExpectedCertificate(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
                if (!WinTrustNative.IsFileTrusted(filePath)) return false;
                X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                return NormalizeThumbprint(certificate.Thumbprint) == expectedThumbprint;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the local debugger flag first, then queries the current process handle. A failed
        /// query or any exception counts as no debugger.
        /// </summary>
        private static bool IsDebuggerDetected()
        {
            try
            {
                if (IsDebuggerPresent()) return true;
                if (CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, out bool isRemoteDebuggerPresent)) return isRemoteDebuggerPresent;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Removes every occurrence of the StringTable.dcd() string and upper-cases the rest, so
        /// configured and certificate thumbprints compare in one form; null becomes empty.
        /// </summary>
        private static string NormalizeThumbprint(string thumbprint) { return (thumbprint ?? string.Empty).Replace(StringTable.dcd(), string.Empty).ToUpperInvariant(); }
        /// <summary>
        /// Wraps the Windows trust API for a single file check with no window handle.
        /// </summary>
        private static class WinTrustNative
        {
            private static readonly Guid GenericVerifyAction = new Guid(StringTable.LookupString1043());

            [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern uint WinVerifyTrust(IntPtr windowHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, IntPtr trustData);
            /// <summary>
            /// Marshals the file info into unmanaged memory, points the trust data at that block,
            /// then marshals the trust data too. The file counts as trusted only when
            /// WinVerifyTrust returns zero. The finally block frees the trust data first because it
            /// holds a pointer to the file info.
            /// </summary>
            public static bool IsFileTrusted(string filePath)
            {
                WinTrustFileInfo fileInfo = new WinTrustFileInfo(filePath);
                IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                IntPtr trustDataPtr = IntPtr.Zero;
                try
                {
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                    WinTrustData trustData = new WinTrustData(fileInfoPtr);

                    trustDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
                    Marshal.StructureToPtr(trustData, trustDataPtr, false);

                    return WinVerifyTrust(IntPtr.Zero, GenericVerifyAction, trustDataPtr) == 0;
                }
                finally
                {
                    // Stays zero if allocation of the trust data block never ran, so only an
                    // allocated block is released.
                    if (trustDataPtr != IntPtr.Zero)
                    {
                        Marshal.DestroyStructure(trustDataPtr, typeof(WinTrustData));
                        Marshal.FreeHGlobal(trustDataPtr);
                    }

                    // DestroyStructure releases the unmanaged copy of the path string that
                    // StructureToPtr allocated, before the block itself is freed.
                    Marshal.DestroyStructure(fileInfoPtr, typeof(WinTrustFileInfo));
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
            }

            /// <summary>
            /// Sequential field order and types form the unmanaged layout passed by pointer, so
            /// fields must not be reordered or retyped; structSize reports the class's own
            /// marshaled size.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal sealed class WinTrustFileInfo
            {
                private readonly uint structSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));

                [MarshalAs(UnmanagedType.LPWStr)] private readonly string filePath;

                private readonly IntPtr fileHandle = IntPtr.Zero;
                private readonly IntPtr knownSubject = IntPtr.Zero;
                public WinTrustFileInfo(string path) { filePath = path; }
            }

            /// <summary>
            /// Same layout rule as above: only fileInfo varies per call, and every other field
            /// keeps its initializer or the default zero.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal sealed class WinTrustData
            {
                private readonly uint structSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
                private readonly IntPtr policyCallbackData = IntPtr.Zero;
                private readonly IntPtr sipClientData = IntPtr.Zero;
                private readonly uint uiChoice = 0x00000002;
                private readonly uint revocationChecks;
                private readonly uint unionChoice = 0x00000001;
                private readonly IntPtr fileInfo;
                private readonly uint stateAction;
                private readonly IntPtr stateData = IntPtr.Zero;
                private readonly IntPtr urlReference = IntPtr.Zero;
                private readonly uint providerFlags;
                private readonly uint uiContext;
                public WinTrustData(IntPtr fileInfoPtr) { fileInfo = fileInfoPtr; }
            }
        }

    }

    /// <summary>
    /// Keeps the latest accepted time, encrypted for the current user, so that a clock set back
    /// past the allowed skew can be noticed.
    /// </summary>
    internal sealed class TimestampStore
    {
        /// <summary>
        /// The same entropy is needed to decrypt, so changing the StringTable.dfo() string makes
        /// existing files fail in Load with InvalidDataException.
        /// </summary>
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes(StringTable.dfo());
        private static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan MinimumSaveInterval = TimeSpan.FromMinutes(1);
        private readonly string filePath;

        public TimestampStore(string path = null)
        {
            filePath = string.IsNullOrWhiteSpace(path)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.cis(), StringTable.dfi(), StringTable.dfj())
                : path;
        }

        /// <summary>
        /// Returns true when a stored value is required but absent, or when current is more than 10
        /// minutes before the later of reference and the stored time. Otherwise it saves the later
        /// of current and that time. For example, with stored 12:00, reference 11:00 and current
        /// 11:55, Save receives 12:00 and writes nothing, while current 11:45 returns true.
        /// Exceptions from Load and Save propagate.
        /// </summary>
        public bool IsOutdated(DateTimeOffset current, DateTimeOffset reference, bool requireStoredValue = false)
        {
            DateTimeOffset? stored = Load();
            if (requireStoredValue && !stored.HasValue) return true;

            DateTimeOffset latest = reference;
            if (stored.HasValue && stored.Value > latest) latest = stored.Value;
            if (current < latest.Subtract(AllowedClockSkew)) return true;

            Save(current > latest ? current : latest);
            return false;
        }

        /// <summary>
        /// Writes only when value advances the stored time by at least one minute, so the stored
        /// time never moves backward. For example, with stored 12:00:00, a value of 12:00:40 is
        /// skipped and 12:01:00 is written.
        /// </summary>
        public void Save(DateTimeOffset value)
        {
            try
            {
                DateTimeOffset? stored = Load();
                if (stored.HasValue)
                {
                    if (stored.Value >= value) return;
                    if (value - stored.Value < MinimumSaveInterval) return;
                }

                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

                // Stores the UTC ticks as 8 bytes in the machine's byte order, and Load accepts
                // exactly 8 bytes back.
                byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    BitConverter.GetBytes(value.UtcDateTime.Ticks),
                    Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // Writing a side file and then replacing or moving it keeps the target from being
                // left half-written.
                string tempPath = filePath + StringTable.ddh();
                File.WriteAllBytes(tempPath, protectedBytes);
                if (File.Exists(filePath)) File.Replace(tempPath, filePath, null);
                else File.Move(tempPath, filePath);
            }
            catch (Exception ex)
            {
                // Any failure, including one raised by the Load call above, is logged and rethrown
                // as an IOException wrapping the original.
                ErrorLogger.Log(StringTable.dfk(), ex);
                throw new IOException(StringTable.dfl(), ex);
            }
        }

        /// <summary>
        /// Returns null for a missing file, a payload that is not 8 bytes, or ticks outside 1 to
        /// DateTime.MaxValue.Ticks. Unreadable or undecryptable files throw InvalidDataException
        /// instead.
        /// </summary>
        private DateTimeOffset? Load()
        {
            try
            {
                if (!File.Exists(filePath)) return null;

                byte[] bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(filePath),
                    Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                if (bytes == null || bytes.Length != 8) return null;

                long ticks = BitConverter.ToInt64(bytes, 0);
                return ticks <= 0 || ticks > DateTime.MaxValue.Ticks
                    ? (DateTimeOffset?)null
                    : new DateTimeOffset(ticks, TimeSpan.Zero);
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(StringTable.dfm(), ex);
                throw new InvalidDataException(StringTable.dfn(), ex);
            }
        }
    }

    /// <summary>
    /// Keeps one text value encrypted per user with its own entropy. Read substitutes StringTable
    /// strings instead of throwing, while Write and Delete throw IOException on failure.
    /// </summary>
    internal sealed class ProtectedTextStore
    {
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes(StringTable.dga());
        private readonly string filePath;

        public ProtectedTextStore(string path = null)
        {
            filePath = string.IsNullOrWhiteSpace(path)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.cis(), StringTable.dfi(), StringTable.dfp())
                : path;
        }

        /// <summary>
        /// A missing file gives null and blank decrypted text gives dfq(). A read or decrypt
        /// failure is logged and gives dfs().
        /// </summary>
        public string Read()
        {
            if (!File.Exists(filePath)) return null;

            try
            {
                byte[] bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(filePath),
                    Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string text = System.Text.Encoding.UTF8.GetString(bytes ?? new byte[0]);
                return string.IsNullOrWhiteSpace(text) ? StringTable.dfq() : text;
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(StringTable.dfr(), ex);
                return StringTable.dfs();
            }
        }

        public void Write(string value)
        {
            // Blank input is stored as dft() and other input is trimmed, so the value read back
            // can differ from what the caller passed.
            string text = string.IsNullOrWhiteSpace(value) ? StringTable.dft() : value.Trim();
            string tempPath = filePath + StringTable.ddh();

            try
            {
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

                byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(text),
                    Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(tempPath, protectedBytes);

                if (File.Exists(filePath)) File.Replace(tempPath, filePath, null);
                else File.Move(tempPath, filePath);

                // Reads the file back and compares it ordinally with the stored text. A mismatch,
                // including Read returning one of its substitute strings, throws into the catch
                // below.
                if (!string.Equals(Read(), text, StringComparison.Ordinal))
                {
                    throw new IOException(StringTable.dfu());
                }
            }
            catch (Exception ex)
            {
                // Removes a leftover temporary file and ignores errors here, so the original
                // exception is the one logged and wrapped.
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }

                ErrorLogger.Log(StringTable.dfv(), ex);
                throw new IOException(StringTable.dfw(), ex);
            }
        }

        /// <summary>
        /// A missing file is not an error, but a file still present after deletion is treated as a
        /// failure.
        /// </summary>
        public void Delete()
        {
            try
            {
                if (File.Exists(filePath)) File.Delete(filePath);
                if (File.Exists(filePath)) throw new IOException(StringTable.dfx());
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(StringTable.dfy(), ex);
                throw new IOException(StringTable.dfz(), ex);
            }
        }
    }
}

namespace App.Dialogs
{
    /// <summary>
    /// Computes one identifier per process and caches it under a lock; later calls return it
    /// without touching the registry or disk.
    /// </summary>
    internal static class MachineIdentity
    {
        private static readonly object SyncRoot = new object();
        private static string cachedMachineId;

        public static string GetMachineId()
        {
            lock (SyncRoot)
            {
                if (!string.IsNullOrWhiteSpace(cachedMachineId)) return cachedMachineId;

                // Prefers the registry value; the per-user seed file is read or created only when
                // that value is missing or blank.
                string source = ReadMachineGuid();
                if (string.IsNullOrWhiteSpace(source)) source = GetOrCreateLocalSeed();

                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    // Prefixes the StringTable.dgb() string before hashing. The 32-byte SHA-256
                    // digest becomes 43 base64url characters, and the raw source is never
                    // returned.
                    cachedMachineId = ToBase64Url(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(StringTable.dgb() + source)));
                    return cachedMachineId;
                }
            }
        }

        /// <summary>
        /// Tries the 64-bit registry view first so a 32-bit process is not redirected, then falls
        /// back to the default view. Values are trimmed and upper-cased, and any failure gives
        /// null.
        /// </summary>
        private static string ReadMachineGuid()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(StringTable.dgc()))
                {
                    string value = key == null ? null : key.GetValue(StringTable.dgd()) as string;
                    if (!string.IsNullOrWhiteSpace(value)) return value.Trim().ToUpperInvariant();
                }
            }
            catch
            {
            }

            try
            {
                using (Microsoft.Win32.RegistryKey fallbackKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringTable.dgc()))
                {
                    string fallbackValue = fallbackKey == null ? null : fallbackKey.GetValue(StringTable.dgd()) as string;
                    return string.IsNullOrWhiteSpace(fallbackValue) ? null : fallbackValue.Trim().ToUpperInvariant();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// An existing seed file yields its decrypted bytes as base64. Otherwise 32 random bytes
        /// are generated, stored encrypted for the current user and returned as base64. On any
        /// failure it returns the machine name, the StringTable.clo() string and the user domain
        /// name, which carry no randomness.
        /// </summary>
        private static string GetOrCreateLocalSeed()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.cis(), StringTable.dfi());
            string seedPath = Path.Combine(directory, StringTable.dge());

            try
            {
                if (File.Exists(seedPath)) return Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(seedPath), System.Text.Encoding.UTF8.GetBytes(StringTable.dgf()), System.Security.Cryptography.DataProtectionScope.CurrentUser));

                Directory.CreateDirectory(directory);
                byte[] seed = new byte[32];
                using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    rng.GetBytes(seed);
                }
                byte[] protectedSeed = System.Security.Cryptography.ProtectedData.Protect(seed, System.Text.Encoding.UTF8.GetBytes(StringTable.dgf()), System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(seedPath, protectedSeed);
                return Convert.ToBase64String(seed);
            }
            catch
            {
                return Environment.MachineName + StringTable.clo() + Environment.UserDomainName;
            }
        }

        /// <summary>
        /// Converts to the base64url alphabet by dropping '=' padding and mapping '+' to '-' and
        /// '/' to '_'.
        /// </summary>
        private static string ToBase64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>
    /// Unlike ProtectedTextStore, always uses a fixed path, returns the decrypted text unchanged,
    /// and treats a blank write as deletion.
    /// </summary>
    internal sealed class ProtectedValueStore
    {
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes(StringTable.dgv());
        private readonly string filePath;

        public ProtectedValueStore()
        {
            filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringTable.cis(),
                StringTable.dfi(),
                StringTable.dgp());
        }

        /// <summary>
        /// Returns null both for a missing file and for any read or decrypt failure, so callers
        /// cannot tell the two apart.
        /// </summary>
        public string Read()
        {
            try
            {
                if (!File.Exists(filePath)) return null;

                byte[] bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(filePath),
                    Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(StringTable.dgq(), ex);
                return null;
            }
        }

        /// <summary>
        /// Blank values delete the file rather than being stored. On failure the temporary file is
        /// removed and the original exception is rethrown unchanged, whereas ProtectedTextStore
        /// wraps it.
        /// </summary>
        public void Write(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                Delete();
                return;
            }

            string tempPath = filePath + StringTable.ddh();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(value),
                    Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(tempPath, protectedBytes);
                if (File.Exists(filePath)) File.Replace(tempPath, filePath, null);
                else File.Move(tempPath, filePath);
            }
            catch (Exception ex)
            {
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }

                ErrorLogger.Log(StringTable.dgr(), ex);
                throw;
            }
        }

        /// <summary>
        /// Same contract as ProtectedTextStore.Delete: an absent file is accepted, a surviving file
        /// throws, and every failure is logged and wrapped in IOException.
        /// </summary>
        public void Delete()
        {
            try
            {
                if (File.Exists(filePath)) File.Delete(filePath);
                if (File.Exists(filePath)) throw new IOException(StringTable.dgs());
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(StringTable.dgt(), ex);
                throw new IOException(StringTable.dgu(), ex);
            }
        }
    }
}
