/*
 * Holds the parts of one RSA public key as string constants: its key id, the signature algorithm
 * name and the modulus and exponent, with no logic of their own.
 */
using Zendabex.Core.Models;

namespace Licensing
{
    public static class LicenseKeys
    {
        public const string KeyId = "zendabex-license-rsa-2026-09";
        /// <summary>
        /// RS256 names RSASSA-PKCS1-v1_5 signatures over a SHA-256 hash, so the key below can only
        /// check signatures, never create them.
        /// </summary>
        public const string Algorithm = "RS256";
        /// <summary>
        /// The modulus and exponent are base64url text, the form a JSON Web Key gives an RSA key,
        /// and must be decoded to bytes before use.
        /// </summary>
        public const string Modulus = "wZIjugyVEc9P09E5N_tJz-GxCQwUBILlCeHJxGoScFADijarYDdchLFqO06xF4V51mTpg2O-lXz8-gfu2bXbvfkkD5WGCg7yP3DfTazvuDe7H5YMjBFJoBUX83Uku_9gMvUVZPEPpCEnQnfFN-u8XSycxiJm6P9NqMLLRv6xK2QOWgQbeLfyROJt_kQW2m4-s3ACFhIZWnCJQbIWpsdYimX9PVJfoYv-ng2IswjTfmhE-w1KdlU9Ncvhg2WYUpsIhZbMk7ieGiq5OAGDHlCi91ysAQwtlNUM8uvUo6pjh4sRd8icyhmzvB9fkqdXGJ0Y6fxEsYuypL7BAo3Jkjqj8TlmARj19Yv_PvU8W5YQ3OlUIbhlrKB9dD3vSH96xTjud4zjb73dfD8KhN4ORC0Q1yvTnuHBiZZsvqRVDyPuLxhepJkTrXScpAGLhzv0br5EK1tA_9cgK2w14smZSyQqQJdVVoG5CsU8MFjpLm9XGWP65JbGIO19-JLavb0CZJdV";
        public const string Exponent = "AQAB";
    }
}
