/*
 * Holds the claims read from one verified licence token as plain mutable properties, with no
 * validation of its own; the token parser fills it and the validator reads its device hash, dates
 * and features. Plan derives a tier from PlanCode on every read rather than storing one, so
 * changing PlanCode changes Plan.
 */
using System;

namespace Licensing
{
    public sealed class LicenseData
    {
        /// <summary>
        /// Starts as an empty array, but the setter accepts null, so readers such as HasFeature
        /// still guard against a null list.
        /// </summary>
        private string[] features = new string[0];
        private string tokenId;
        private string userId;
        private string userEmail;
        private string organizationId;
        private string organizationName;
        private string organizationRole;
        private string deviceId;
        /// <summary>
        /// Compared ordinally against the caller's device id in Evaluate, so its exact text and
        /// case matter.
        /// </summary>
        private string deviceFingerprintHash;
        private string planCode;
        /// <summary>
        /// Evaluate checks the three dates only for order: neither expiry nor grace end may precede
        /// IssuedAt.
        /// </summary>
        private DateTimeOffset issuedAt;
        private DateTimeOffset expiresAt;
        private DateTimeOffset offlineGraceUntil;

        public string TokenId
        {
            get { return tokenId; }
            set { tokenId = value; }
        }

        public string UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        public string UserEmail
        {
            get { return userEmail; }
            set { userEmail = value; }
        }

        public string OrganizationId
        {
            get { return organizationId; }
            set { organizationId = value; }
        }

        public string OrganizationName
        {
            get { return organizationName; }
            set { organizationName = value; }
        }

        public string OrganizationRole
        {
            get { return organizationRole; }
            set { organizationRole = value; }
        }

        public string DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }

        public string DeviceFingerprintHash
        {
            get { return deviceFingerprintHash; }
            set { deviceFingerprintHash = value; }
        }

        public string PlanCode
        {
            get { return planCode; }
            set { planCode = value; }
        }

        public DateTimeOffset IssuedAt
        {
            get { return issuedAt; }
            set { issuedAt = value; }
        }

        public DateTimeOffset ExpiresAt
        {
            get { return expiresAt; }
            set { expiresAt = value; }
        }

        public DateTimeOffset OfflineGraceUntil
        {
            get { return offlineGraceUntil; }
            set { offlineGraceUntil = value; }
        }

        public string[] Features
        {
            get { return features; }
            set { features = value; }
        }

        /// <summary>The plan named by PlanCode, compared ignoring case; an unknown or blank code is None.</summary>
        public PlanTier Plan
        {
            // TryParse also accepts numeric text, so "3" yields Standard, while IsDefined turns a
            // number with no named tier, such as "42", into None; null or empty codes fail the
            // parse.
            get { return Enum.TryParse(planCode, true, out PlanTier plan) && Enum.IsDefined(typeof(PlanTier), plan) ? plan : PlanTier.None; }
        }
    }

    /// <summary>The plans a licence token can name in its PlanCode.</summary>
    public enum PlanTier
    {
        None,
        Trial,
        Basic,
        Standard,
        Professional,
        Enterprise
    }
}
