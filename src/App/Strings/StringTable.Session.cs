/*
 * Returns the fixed texts of the licence session as constant strings. They are grouped into shared
 * values, the integrity check, the session files, store and session messages, and the sign-in and
 * account forms. Every member is a parameterless static method that returns a literal or
 * string.Empty. Nothing here holds state, so the methods can be called in any order and from any
 * thread. Several members return the same text, such as dfq, dft and LookupString624. They stay
 * separate members, so one use can be reworded without changing the others.
 */
namespace App.Strings
{
    /// <summary>Texts and names of the licence session, its stores and its forms.</summary>
    internal static partial class StringTable
    {
        // Shared.
        public static string EmptyText() => string.Empty;
        /// <summary>
        /// Returns the closing parenthesis that matches the open "(status " at the end of
        /// LookupString659.
        /// </summary>
        public static string LookupString262() => ")";
        /// <summary>
        /// A bare vertical bar with no spaces, the same character that ends dgb, unlike Separator,
        /// which pads the bar with a space on each side.
        /// </summary>
        public static string clo() => "|";
        /// <summary>
        /// Includes the leading dot, so it can be appended to a file name as it is. GetString99
        /// returns the same text.
        /// </summary>
        public static string ddh() => ".tmp";
        public static string DefaultFontName() => "Segoe UI";
        /// <summary>
        /// The same text as MessageCaption and PaneTitle. Each is a separate member, so they can
        /// diverge.
        /// </summary>
        public static string Title() => "Zendabex";

        // Integrity check: the manifest resource that names the signing certificate, the
        // separator removed from thumbprints, and WinVerifyTrust's generic verify action.
        public static string dfg() => "Zendabex.Integrity.txt";
        public static string dfh() => string.Empty;
        public static string dff() => string.Empty;
        /// <summary>
        /// A single space, the thumbprint separator. Removing it lets a thumbprint written with
        /// spaces between its hex pairs compare equal to one written without them.
        /// </summary>
        public static string dcd() => " ";
        /// <summary>
        /// The GUID is written without braces, in the hyphenated form that Guid's parser accepts as
        /// well as the braced one.
        /// </summary>
        public static string LookupString1043() => "00AAC56B-CD44-11d0-8CC2-00C04FC295EE";

        // The session folder under the add-in's folder, its files and their entropy.
        public static string dfi() => "Session";
        /// <summary>
        /// Each store file name is followed by its own entropy text: clock.dat by dfo, status.dat
        /// by dga, key.dat by dgv and machine.seed by dgf. No two of these entropy texts are equal.
        /// </summary>
        public static string dfj() => "clock.dat";
        /// <summary>
        /// Entropy has to be the same when a file is read as when it was written. Rewording any of
        /// these texts therefore leaves files written with the old text unreadable.
        /// </summary>
        public static string dfo() => "Zendabex licence clock";
        public static string dfp() => "status.dat";
        public static string dga() => "Zendabex session status";
        public static string dgp() => "key.dat";
        public static string dgv() => "Zendabex sign-in key";
        public static string dge() => "machine.seed";
        public static string dgf() => "Zendabex machine seed";
        /// <summary>
        /// Ends with the same "|" that clo returns, so whatever is appended stays separated from
        /// the fixed part.
        /// </summary>
        public static string dgb() => "Zendabex machine|";
        /// <summary>
        /// Windows keeps the MachineGuid value (dgd) under this key in HKEY_LOCAL_MACHINE. The
        /// verbatim string keeps the backslashes literal.
        /// </summary>
        public static string dgc() => @"SOFTWARE\Microsoft\Cryptography";
        public static string dgd() => "MachineGuid";

        // Store messages.
        public static string dfk() => "Saving the licence clock failed.";
        public static string dfl() => "The licence clock could not be saved.";
        public static string dfm() => "Reading the licence clock failed.";
        public static string dfn() => "The licence clock cannot be read.";
        /// <summary>
        /// Same text as dft and LookupString624.
        /// </summary>
        public static string dfq() => "The session is blocked.";
        public static string dfr() => "Reading the session status failed.";
        public static string dfs() => "The session status cannot be read; the session stays blocked.";
        public static string dft() => "The session is blocked.";
        public static string dfu() => "The session status did not read back as written.";
        public static string dfv() => "Writing the session status failed.";
        public static string dfw() => "The session status could not be written.";
        /// <summary>
        /// Worded for a delete that returns but leaves the file in place. It is separate from dfy
        /// and dfz, which cover a delete that fails.
        /// </summary>
        public static string dfx() => "The session status file is still there after deleting it.";
        public static string dfy() => "Deleting the session status failed.";
        public static string dfz() => "The session status could not be deleted.";
        public static string dgq() => "Reading the sign-in key failed.";
        public static string dgr() => "Writing the sign-in key failed.";
        public static string dgs() => "The sign-in key file is still there after deleting it.";
        /// <summary>
        /// Same text as LookupString1057.
        /// </summary>
        public static string dgt() => "Deleting the sign-in key failed.";
        public static string dgu() => "The sign-in key could not be deleted.";

        // Session messages.
        public static string LookupString624() => "The session is blocked.";
        public static string LookupString658() => "The licence server withdrew access for this computer.";
        /// <summary>
        /// Ends with a space and an open parenthesis. Appending a status such as 503 and then
        /// LookupString262 gives "(status 503)".
        /// </summary>
        public static string LookupString659() => "The licence server refused the refresh (status ";
        public static string LookupString660() => "The add-in's integrity check failed; the licence session cannot be used.";
        public static string LookupString661() => "Not signed in.";
        public static string LookupString662() => "The stored licence token is invalid.";
        /// <summary>
        /// Same condition as GetString171 in the general licence messages, worded for the session.
        /// </summary>
        public static string LookupString663() => "The system clock is behind the last licence check.";
        public static string LookupString664() => "Evaluating the licence session failed.";
        public static string LookupString665() => "The licence clock could not be checked.";
        public static string LookupString666() => "Saving the blocked session status failed.";
        public static string LookupString667() => "Deleting the licence token failed.";
        /// <summary>
        /// Reports the action of the ClearStationSession button, whose label is "Clear session".
        /// </summary>
        public static string LookupString668() => "The station session was cleared.";
        public static string LookupString669() => "Rewriting the session status failed.";
        public static string LookupString670() => "The licence server returned no token.";
        public static string LookupString671() => "The licence server returned a token that is not valid.";
        /// <summary>
        /// Worded for a token whose issue time lies before the last recorded licence check, a
        /// different case from LookupString663, which compares the system clock.
        /// </summary>
        public static string LookupString672() => "The licence token is older than the last licence check.";
        public static string LookupString673() => "The licence token could not be saved.";
        /// <summary>
        /// LookupString1053 and LookupString1058 extend LookupString661 with the action that could
        /// not run, sign-out and refresh.
        /// </summary>
        public static string LookupString1053() => "Not signed in: there is no sign-in key to sign out with.";
        /// <summary>
        /// Same text as LookupString1064.
        /// </summary>
        public static string LookupString1054() => "The licence server returned no sign-in code.";
        public static string LookupString1055() => "The licence server did not confirm the sign-out.";
        public static string LookupString1056() => "Signed out.";
        public static string LookupString1057() => "Deleting the sign-in key failed.";
        public static string LookupString1058() => "Not signed in: there is no sign-in key to refresh with.";
        public static string LookupString1059() => "Refreshing the licence session failed.";
        public static string LookupString1060() => "Enter your identity number.";
        /// <summary>
        /// LookupString1061 and LookupString1063 are lowercase single words, unlike the sentences
        /// around them. Each follows the prompt for the same field.
        /// </summary>
        public static string LookupString1061() => "username";
        public static string LookupString1062() => "Enter your password.";
        public static string LookupString1063() => "password";
        public static string LookupString1064() => "The licence server returned no sign-in code.";

        // Sign-in form.
        public static string SignInTitle() => "Sign in";
        public static string LoginPrompt() => "Sign in with your identity number and password to use Zendabex on this computer.";
        public static string IdentityNumber() => "Identity number";
        public static string Password() => "Password";
        public static string SignIn() => "Sign in";
        /// <summary>
        /// Uses the single ellipsis character U+2026, not three dots, as do SignInAction,
        /// LookupString939 and LookupString943.
        /// </summary>
        public static string LookupString931() => "Signing in…";
        public static string LookupString932() => "Signed in. Your trial licence is active.";
        /// <summary>
        /// These messages come in pairs, a short one and then a fuller one: 933 with 934, 935 with
        /// 936, and 937 with 938.
        /// </summary>
        public static string LookupString933() => "The sign-in request failed.";
        public static string LookupString934() => "The licence server cannot be reached. Check the network connection.";
        public static string LookupString935() => "The sign-in request timed out.";
        public static string LookupString936() => "The licence server did not answer in time.";
        public static string LookupString937() => "Signing in failed.";
        public static string LookupString938() => "Signing in failed. The log holds the details.";
        /// <summary>
        /// ErrorCodeNN and ErrorMessageNN share a number and match in meaning. For example,
        /// ErrorCode06, device_limit_reached, pairs with ErrorMessage06 about no further computer.
        /// The codes are lowercase with underscores and must match exactly where they are compared.
        /// </summary>
        public static string ErrorCode01() => "invalid_credentials";
        public static string ErrorCode02() => "account_locked";
        public static string ErrorCode03() => "account_disabled";
        public static string ErrorCode04() => "license_expired";
        public static string ErrorCode05() => "license_suspended";
        public static string ErrorCode06() => "device_limit_reached";
        public static string ErrorCode07() => "device_blocked";
        public static string ErrorCode08() => "invalid_key";
        public static string ErrorCode09() => "invalid_code";
        public static string ErrorCode10() => "too_many_attempts";
        public static string ErrorCode11() => "service_unavailable";
        public static string ErrorCode12() => "client_outdated";
        public static string ErrorMessage01() => "The identity number or the password is wrong.";
        public static string ErrorMessage02() => "This account is locked.";
        public static string ErrorMessage03() => "This account is disabled.";
        public static string ErrorMessage04() => "The licence of this account has expired.";
        public static string ErrorMessage05() => "The licence of this account is suspended.";
        public static string ErrorMessage06() => "No further computer can be activated for this account.";
        public static string ErrorMessage07() => "This computer is blocked for this account.";
        public static string ErrorMessage08() => "The stored sign-in is no longer valid. Please sign in again.";
        public static string ErrorMessage09() => "The sign-in code has expired. Please try again.";
        public static string ErrorMessage10() => "Too many attempts. Please wait a moment and try again.";
        public static string ErrorMessage11() => "The licence service is not available at the moment.";
        public static string ErrorMessage12() => "This version of the add-in is no longer supported.";
        /// <summary>
        /// Has no matching code. It is the text for a refusal whose code is none of the twelve
        /// above.
        /// </summary>
        public static string ErrorMessageDefault() => "The licence server refused the sign-in.";

        // Account form.
        public static string AccountDetails() => "Account";
        public static string AccountTitle() => "Account";
        public static string CurrentSessionTitle() => "Current session";
        public static string NoSignInAvailable() => "You are not signed in on this computer.";
        public static string NoAccountDetails() => "No account details are available.";
        public static string SignInAction() => "Sign in…";
        public static string DefaultUserName() => "Zendabex user";
        /// <summary>
        /// The prefix ends with a space, and the labels below end with ": ". Values are joined to
        /// them with no added space.
        /// </summary>
        public static string IdentityPrefix() => "ID ";
        public static string DefaultOrganizationName() => "No organisation";
        /// <summary>
        /// The bar padded with a space on each side, unlike clo.
        /// </summary>
        public static string Separator() => " | ";
        public static string StationLabel() => "Station: ";
        public static string UnknownValue() => "unknown";
        public static string ComputerLabel() => "Computer: ";
        public static string LastRefreshLabel() => "Last refresh: ";
        public static string AccessLabel() => "Access until: ";
        /// <summary>
        /// A .NET custom format: four-digit year, two-digit month and day, then hour on the 24-hour
        /// clock (HH) and minutes, with no seconds.
        /// </summary>
        public static string DateTimeFormat() => "yyyy-MM-dd HH:mm";
        public static string LocalContentLabel() => "Projects and documents stay on this computer.";
        public static string Refresh() => "Refresh";
        public static string SignOut() => "Sign out";
        public static string ClearStationSession() => "Clear session";
        public static string LookupString939() => "Refreshing…";
        public static string LookupString940() => "Refreshing the session failed.";
        public static string LookupString941() => "The session could not be refreshed.";
        /// <summary>
        /// Worded as a yes-or-no question.
        /// </summary>
        public static string LookupString942() => "Sign out of Zendabex on this computer?";
        public static string LookupString943() => "Signing out…";
        public static string LookupString944() => "Signing out failed.";
        public static string LookupString945() => "Signing out failed. The log holds the details.";
        /// <summary>
        /// Five tier names from Trial to Enterprise. TierUnknown gives "No licence" rather than a
        /// tier name.
        /// </summary>
        public static string TierTrial() => "Trial";
        public static string TierBasic() => "Basic";
        public static string TierStandard() => "Standard";
        public static string TierProfessional() => "Professional";
        public static string TierEnterprise() => "Enterprise";
        public static string TierUnknown() => "No licence";
    }
}
