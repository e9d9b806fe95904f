using System;
using System.IO;
using Licensing;
using App.Strings;

namespace App.Dialogs
{
    /// <summary>
    /// A snapshot of the licence session: the evaluated status, the token's claims and whether a
    /// sign-in key is stored.
    /// </summary>
    internal sealed class Account
    {
        public LicenseCheckResult Profile { get; set; }
        public LicenseData Detail { get; set; }
        public bool HasKey { get; set; }

        /// <summary>True when the evaluated status grants access (active or offline grace).</summary>
        public bool IsValid
        {
            get { return Profile != null && Profile.IsGranted; }
        }
    }

    /// <summary>
    /// Keeps the licence token in a file protected for the current user. Read never throws: a
    /// missing or unreadable file gives null.
    /// </summary>
    internal sealed class SecureFileStore
    {
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("Zendabex licence token");
        private readonly string filePath;

        public SecureFileStore(string path = null)
        {
            filePath = string.IsNullOrWhiteSpace(path)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.cis(), StringTable.dfi(), "session.token")
                : path;
        }

        public string Read()
        {
            try
            {
                if (!File.Exists(filePath)) return null;
                return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(filePath), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                ErrorLogger.Log("The stored licence token could not be read.", ex);
                return null;
            }
        }

        public void Save(string token)
        {
            string tempPath = filePath + StringTable.ddh();
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllBytes(tempPath, System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(token), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            if (File.Exists(filePath)) File.Replace(tempPath, filePath, null);
            else File.Move(tempPath, filePath);
        }

        public void Delete()
        {
            if (File.Exists(filePath)) File.Delete(filePath);
        }
    }
}
