/*
 * Defines the license state values and the contract for turning a token into license data.
 */
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Licensing;

namespace Licensing
{
    public enum StateKind
    {
        Pending,
        Active,
        Suspended,
        Closed,
        Archived,
        Deleted,
        Missing,
        Invalid,
        ClockAnomaly,
        Expired,
        OfflineGrace
    }
    public interface ITokenVerifier
    {
        /// <summary>
        /// Follows the try pattern: the return value says whether the token was accepted, and the
        /// parsed data comes back through the out parameter.
        /// </summary>
        bool TryValidate(string token, out LicenseData data);
    }
}
