/*
 * Checks an RSA-signed, three-part token and, if its signature and required claims hold, copies
 * its JSON payload into a LicenseData. TryValidate splits the token on dots, verifies a SHA-256
 * PKCS#1 v1.5 signature over the first two parts with the configured public key, and only then
 * decodes the second part as JSON. DecodeBase64Url serves the key, the signature and the payload
 * alike. Every failure, thrown or detected, ends as false with a null licence.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using App.Strings;

namespace Licensing
{
    public sealed class LicenseTokenParser : ITokenVerifier
    {
        private readonly string modulus;
        private readonly string exponent;

        /// <summary>
        /// A null modulus or exponent falls back to the built-in key from the string table; both
        /// are base64url text and are decoded on each TryValidate call.
        /// </summary>
        public LicenseTokenParser(string modulus = null, string exponent = null)
        {
            this.modulus = modulus ?? StringTable.GetString189();
            this.exponent = exponent ?? StringTable.GetString190();
        }

        public bool TryValidate(string token, out LicenseData license)
        {
            license = null;
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return false;
                }

                var parts = token.Split('.');
                if (parts.Length != 3)
                {
                    return false;
                }

                // The signed bytes are the first two parts rejoined with a string-table separator,
                // taken exactly as they appear in the token and not decoded, so any change to
                // their text breaks the signature.
                var unsignedData = Encoding.ASCII.GetBytes(parts[0] + StringTable.GetString51() + parts[1]);
                var signature = DecodeBase64Url(parts[2]);

                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = DecodeBase64Url(modulus),
                        Exponent = DecodeBase64Url(exponent),
                    });

                    if (!rsa.VerifyData(unsignedData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return false;
                    }
                }

                LicensePayload payload;
                // The payload is parsed only after the signature has passed, so JSON from an
                // unsigned token is never read.
                using (var stream = new MemoryStream(DecodeBase64Url(parts[1])))
                {
                    payload = new DataContractJsonSerializer(typeof(LicensePayload)).ReadObject(stream) as LicensePayload;
                }

                // Email, organization name and role, plan code and features may be absent; the
                // five id fields may not.
                if (payload == null ||
                    string.IsNullOrWhiteSpace(payload.TokenId) ||
                    string.IsNullOrWhiteSpace(payload.UserId) ||
                    string.IsNullOrWhiteSpace(payload.OrganizationId) ||
                    string.IsNullOrWhiteSpace(payload.DeviceId) ||
                    string.IsNullOrWhiteSpace(payload.DeviceFingerprintHash))
                {
                    return false;
                }

                // Timestamps missing from the JSON deserialize as zero and so become the Unix
                // epoch; a null feature list becomes an empty array.
                license = new LicenseData
                {
                    TokenId = payload.TokenId,
                    UserId = payload.UserId,
                    UserEmail = payload.UserEmail,
                    OrganizationId = payload.OrganizationId,
                    OrganizationName = payload.OrganizationName,
                    OrganizationRole = payload.OrganizationRole,
                    DeviceId = payload.DeviceId,
                    DeviceFingerprintHash = payload.DeviceFingerprintHash,
                    PlanCode = payload.PlanCode,
                    IssuedAt = FromUnixSeconds(payload.IssuedAtUnixSeconds),
                    ExpiresAt = FromUnixSeconds(payload.ExpiresAtUnixSeconds),
                    OfflineGraceUntil = FromUnixSeconds(payload.OfflineGraceUntilUnixSeconds),
                    Features = payload.Features ?? new string[0],
                };

                return true;
            }
            catch
            {
                // Keeps the out value null for every thrown error, such as malformed base64 or
                // JSON or a key that fails to import.
                license = null;
                return false;
            }
        }

        private static DateTimeOffset FromUnixSeconds(long value)
        {
            // Seconds count from the Unix epoch at offset zero; 86400 gives exactly one day after
            // it.
            return new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(value);
        }

        private static byte[] DecodeBase64Url(string value)
        {
            // Blank input yields an empty array instead of reaching Convert.
            if (string.IsNullOrWhiteSpace(value))
            {
                return new byte[0];
            }

            var normalized = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops: a length of 6 (6 % 4 = 2) and one of 7
            // (remainder 3) each get a string-table suffix, while a remainder of 1 can never be
            // valid and throws.
            switch (normalized.Length % 4)
            {
                case 2:
                    normalized += StringTable.GetString191();
                    break;
                case 3:
                    normalized += StringTable.GetString152();
                    break;
                case 1:
                    throw new FormatException(StringTable.GetString192());
            }

            return Convert.FromBase64String(normalized);
        }

        /// <summary>
        /// Mirrors the payload's JSON member names; it is private, so LicenseData is the only shape
        /// callers receive.
        /// </summary>
        [DataContract]
        private sealed class LicensePayload
        {
            [DataMember(Name = "TokenId")]
            public string TokenId { get; set; }
            [DataMember(Name = "UserId")]
            public string UserId { get; set; }
            [DataMember(Name = "UserEmail")]
            public string UserEmail { get; set; }
            [DataMember(Name = "OrganizationId")]
            public string OrganizationId { get; set; }
            [DataMember(Name = "OrganizationName")]
            public string OrganizationName { get; set; }
            [DataMember(Name = "OrganizationRole")]
            public string OrganizationRole { get; set; }
            [DataMember(Name = "DeviceId")]
            public string DeviceId { get; set; }
            [DataMember(Name = "DeviceFingerprintHash")]
            public string DeviceFingerprintHash { get; set; }
            [DataMember(Name = "PlanCode")]
            public string PlanCode { get; set; }
            [DataMember(Name = "IssuedAtUnixSeconds")]
            public long IssuedAtUnixSeconds { get; set; }
            [DataMember(Name = "ExpiresAtUnixSeconds")]
            public long ExpiresAtUnixSeconds { get; set; }
            [DataMember(Name = "OfflineGraceUntilUnixSeconds")]
            public long OfflineGraceUntilUnixSeconds { get; set; }
            [DataMember(Name = "Features")]
            public string[] Features { get; set; }
        }
    }
}
