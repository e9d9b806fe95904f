/*
 * Turns a parsed licence and facts about the current device and clock into a status with a
 * message, and answers whether a granted licence carries a named feature. Evaluate runs its checks
 * in a fixed order and returns at the first failure, so a missing licence outranks a device
 * mismatch, which outranks a clock anomaly and then date problems. HasFeature takes the result of
 * Evaluate together with the same licence, and refuses every feature unless that result is
 * granted.
 */
using System;
using App.Strings;

namespace Licensing
{
    public sealed class LicenseCheckResult
    {
        private readonly StateKind status;
        private readonly string message;

        public LicenseCheckResult(StateKind status, string message)
        {
            this.status = status;
            this.message = message;
        }

        public StateKind Status
        {
            get { return status; }
        }

        public string Message
        {
            get { return message; }
        }

        /// <summary>
        /// Only Active and OfflineGrace grant use; Missing, Invalid, ClockAnomaly and Expired do
        /// not.
        /// </summary>
        public bool IsGranted
        {
            get { return Status == StateKind.Active || Status == StateKind.OfflineGrace; }
        }
    }

    public static class LicenseValidator
    {
        public static LicenseCheckResult Evaluate(LicenseData license, bool licensedDevice, string deviceId, DateTimeOffset now, bool clockAnomalyDetected)
        {
            if (license == null)
            {
                return new LicenseCheckResult(StateKind.Missing, StringTable.GetString168());
            }

            if (!licensedDevice)
            {
                return new LicenseCheckResult(StateKind.Invalid, StringTable.GetString169());
            }

            // The caller's device id must equal the licence's fingerprint hash exactly, case
            // included; a blank value on either side is Invalid rather than a match.
            if (string.IsNullOrWhiteSpace(deviceId) ||
                string.IsNullOrWhiteSpace(license.DeviceFingerprintHash) ||
                !string.Equals(license.DeviceFingerprintHash, deviceId, StringComparison.Ordinal))
            {
                return new LicenseCheckResult(StateKind.Invalid, StringTable.GetString170());
            }

            if (clockAnomalyDetected)
            {
                return new LicenseCheckResult(StateKind.ClockAnomaly, StringTable.GetString171());
            }

            // Allows up to ten minutes of skew between the issuer's clock and this one before a
            // future IssuedAt is rejected.
            if (license.IssuedAt > now.AddMinutes(10))
            {
                return new LicenseCheckResult(StateKind.Invalid, StringTable.GetString172());
            }

            if (license.ExpiresAt < license.IssuedAt || license.OfflineGraceUntil < license.IssuedAt)
            {
                return new LicenseCheckResult(StateKind.Invalid, StringTable.GetString173());
            }

            // The grace end is tested before ExpiresAt, so it caps the licence even when it is set
            // earlier than expiry. Example: ExpiresAt one hour ago and grace ending in two hours
            // gives OfflineGrace; grace that ended a minute ago gives Expired.
            if (now >= license.OfflineGraceUntil)
            {
                return new LicenseCheckResult(StateKind.Expired, StringTable.GetString174());
            }

            if (now <= license.ExpiresAt)
            {
                return new LicenseCheckResult(StateKind.Active, StringTable.GetString175());
            }

            return new LicenseCheckResult(StateKind.OfflineGrace, StringTable.GetString176());
        }

        public static bool HasFeature(LicenseCheckResult status, LicenseData license, string featureKey)
        {
            if (status == null || !status.IsGranted || license == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(featureKey))
            {
                return false;
            }

            var features = license.Features ?? new string[0];
            for (var i = 0; i < features.Length; i++)
            {
                // An entry equal to the fixed string-table value grants any key and must match
                // exactly; other entries match the requested key ignoring case.
                if (string.Equals(features[i], StringTable.GetString177(), StringComparison.Ordinal) ||
                    string.Equals(features[i], featureKey, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
