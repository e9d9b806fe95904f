/*
 * Keeps the app's local license session. It stores an activation token, a key used to request
 * one-time codes, a last-seen timestamp and a persisted block message, and turns them into an
 * Account describing the license state. Sign-in, refresh and sign-out each ask the server for a
 * code, save any rotated key, then activate, refresh or deactivate with that code.
 * BuildSessionResult is the read path, and ApplyToken writes a server token after checking it. A
 * stored status message or an in-memory block reason overrides any token until ApplyToken or
 * ResetSession clears it.
 */
using System;
using System.Threading.Tasks;
using App.Strings;

namespace App.Dialogs;

internal sealed class TokenManager
{
    private static readonly TokenManager instance = new TokenManager();
    private readonly SecureFileStore tokenFile;
    private readonly ProtectedValueStore keyStore;
    private readonly TimestampStore timestampStore;
    private readonly ProtectedTextStore statusStore;
    private readonly Licensing.LicenseTokenParser tokenParser;
    private readonly AuthApi api;
    /// <summary>
    /// Guards only blockReason. The async methods continue with ConfigureAwait(false), so that
    /// field can be read and written from different threads.
    /// </summary>
    private readonly object sync;
    /// <summary>
    /// In-memory block message, where null means not blocked. It is set by BlockSession, by
    /// ApplyToken failures and by ResetSession.
    /// </summary>
    private string blockReason;

    public static TokenManager Current
    {
        get
        {
            return instance;
        }
    }

    private string BlockReason
    {
        get
        {
            lock (sync)
            {
                return blockReason;
            }
        }
    }

    private void SetBlockReason(string message)
    {
        lock (sync)
        {
            // A blank message is replaced by a fixed text. Otherwise a block could be stored as
            // blank, and BuildSessionResult would read that as unblocked.
            blockReason = string.IsNullOrWhiteSpace(message) ? StringTable.LookupString624() : message;
        }
    }

    private void ClearBlockReason()
    {
        lock (sync)
        {
            blockReason = null;
        }
    }

    private static bool IsAccessRevoked(ServiceException exception)
    {
        // These status codes count as the server withdrawing access. Other failures, such as a 500
        // or a network error, leave local state untouched.
        return exception != null && (exception.StatusCode == 402 || exception.StatusCode == 403 || exception.StatusCode == 404 || exception.StatusCode == 409);
    }

    /// <summary>
    /// Persists a block, deletes the token file and logs the status code. RefreshAsync discards the
    /// returned Account and rethrows.
    /// </summary>
    private Account HandleRevocation(ServiceException exception)
    {
        string message = StringTable.LookupString658();
        BlockSession(message);
        ErrorLogger.Log(StringTable.LookupString659() + exception.StatusCode + StringTable.LookupString262(), exception);
        return BuildSessionResult();
    }

    /// <summary>
    /// Checks run in a fixed priority: stored status message, in-memory block reason, integrity
    /// check, missing token, unparseable token, then the rollback check and the validator. The
    /// first hit wins, so a persisted block outranks even a valid token. HasKey is set on every
    /// branch, so callers can tell whether a refresh is possible.
    /// </summary>
    public Account BuildSessionResult()
    {
        bool hasKey = !string.IsNullOrWhiteSpace(keyStore.Read());
        string stored = statusStore.Read();
        if (!string.IsNullOrWhiteSpace(stored))
        {
            Account storedResult = new Account();
            storedResult.Profile = new Licensing.LicenseCheckResult(Licensing.StateKind.Invalid, stored);
            storedResult.Detail = null;
            storedResult.HasKey = hasKey;
            return storedResult;
        }
        string reason = BlockReason;
        if (!string.IsNullOrWhiteSpace(reason))
        {
            Account blockedResult = new Account();
            blockedResult.Profile = new Licensing.LicenseCheckResult(Licensing.StateKind.Invalid, reason);
            blockedResult.Detail = null;
            blockedResult.HasKey = hasKey;
            return blockedResult;
        }
        if (!IntegrityGuard.IsSignatureValid())
        {
            Account tamperedResult = new Account();
            tamperedResult.Profile = new Licensing.LicenseCheckResult(Licensing.StateKind.Invalid, StringTable.LookupString660());
            tamperedResult.Detail = null;
            tamperedResult.HasKey = hasKey;
            return tamperedResult;
        }
        string token = tokenFile.Read();
        string machineId = MachineIdentity.GetMachineId();
        if (string.IsNullOrWhiteSpace(token))
        {
            Account emptyResult = new Account();
            emptyResult.Profile = new Licensing.LicenseCheckResult(Licensing.StateKind.Missing, StringTable.LookupString661());
            emptyResult.Detail = null;
            emptyResult.HasKey = hasKey;
            return emptyResult;
        }
        Licensing.LicenseData detail;
        Licensing.LicenseCheckResult profile;
        // A token that fails validation does not return early. The result below still carries
        // whatever the parser put into detail.
        if (!tokenParser.TryValidate(token, out detail))
        {
            profile = new Licensing.LicenseCheckResult(Licensing.StateKind.Invalid, StringTable.LookupString662());
        }
        else
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            try
            {
                // IssuedAt is compared with the saved timestamp first, and an outdated token is
                // marked Invalid without running the validator. An exception from either call is
                // logged and also becomes an Invalid result instead of propagating.
                profile = timestampStore.IsOutdated(now, detail.IssuedAt, true) ? new Licensing.LicenseCheckResult(Licensing.StateKind.Invalid, StringTable.LookupString663()) : Licensing.LicenseValidator.Evaluate(detail, true, machineId, now, false);
            }
            catch (Exception exception)
            {
                ErrorLogger.Log(StringTable.LookupString664(), exception);
                profile = new Licensing.LicenseCheckResult(Licensing.StateKind.Invalid, StringTable.LookupString665());
            }
        }
        Account result = new Account();
        result.Profile = profile;
        result.Detail = detail;
        result.HasKey = hasKey;
        return result;
    }

    /// <summary>
    /// Only the username is trimmed. Credentials are exchanged for a one-time code, which then
    /// activates this machine. Exceptions from the API or from ApplyToken reach the caller. On
    /// success the session is rebuilt from storage rather than from the response.
    /// </summary>
    public async Task<Account> SignInAsync(string username, string password)
    {
        if (!IntegrityGuard.IsSignatureValid())
        {
            throw new InvalidOperationException(StringTable.LookupString660());
        }
        if (string.IsNullOrWhiteSpace(username))
        {
            throw new ArgumentException(StringTable.LookupString1060(), StringTable.LookupString1061());
        }
        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException(StringTable.LookupString1062(), StringTable.LookupString1063());
        }
        // A rotated key is saved before activation, so it stays stored even if activation or
        // ApplyToken later fails.
        AuthCodeResponse codeResponse = await api.RequestCodeAsync(username.Trim(), password).ConfigureAwait(false);
        if (codeResponse == null || string.IsNullOrWhiteSpace(codeResponse.Code))
        {
            throw new InvalidOperationException(StringTable.LookupString1064());
        }
        if (!string.IsNullOrWhiteSpace(codeResponse.Key))
        {
            keyStore.Write(codeResponse.Key);
        }
        string machineId = MachineIdentity.GetMachineId();
        TokenResponse tokenResponse = await api.ActivateAsync(codeResponse.Code, machineId, Environment.MachineName).ConfigureAwait(false);
        ApplyToken(tokenResponse, machineId);
        return BuildSessionResult();
    }

    /// <summary>
    /// Uses the stored key instead of credentials to get the code. Revocation statuses from the
    /// refresh call block the session first and are then rethrown. Other errors propagate
    /// unchanged.
    /// </summary>
    public async Task<Account> RefreshAsync()
    {
        if (!IntegrityGuard.IsSignatureValid())
        {
            throw new InvalidOperationException(StringTable.LookupString660());
        }
        string key = keyStore.Read();
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException(StringTable.LookupString1058());
        }
        AuthCodeResponse codeResponse = await api.RequestCodeAsync(key).ConfigureAwait(false);
        if (codeResponse == null || string.IsNullOrWhiteSpace(codeResponse.Code))
        {
            throw new InvalidOperationException(StringTable.LookupString1054());
        }
        if (!string.IsNullOrWhiteSpace(codeResponse.Key))
        {
            keyStore.Write(codeResponse.Key);
        }
        string machineId = MachineIdentity.GetMachineId();
        TokenResponse tokenResponse;
        try
        {
            tokenResponse = await api.RefreshAsync(codeResponse.Code, machineId).ConfigureAwait(false);
        }
        catch (ServiceException exception) when (IsAccessRevoked(exception))
        {
            HandleRevocation(exception);
            throw;
        }
        ApplyToken(tokenResponse, machineId);
        return BuildSessionResult();
    }

    /// <summary>
    /// Takes a fifth of the IssuedAt-to-grace window, clamped to between 5 minutes and 6 hours. A
    /// 10-day window gives 2 days, which is clamped to 6 h. A 1-hour window gives 12 minutes. A
    /// window of zero or less gives 1 minute.
    /// </summary>
    private static TimeSpan GetValidityMargin(Licensing.LicenseData detail)
    {
        TimeSpan lifetime = detail.OfflineGraceUntil - detail.IssuedAt;
        if (lifetime <= TimeSpan.Zero)
        {
            return TimeSpan.FromMinutes(1.0);
        }
        TimeSpan margin = TimeSpan.FromTicks(lifetime.Ticks / 5);
        if (margin < TimeSpan.FromMinutes(5.0))
        {
            margin = TimeSpan.FromMinutes(5.0);
        }
        if (margin > TimeSpan.FromHours(6.0))
        {
            margin = TimeSpan.FromHours(6.0);
        }
        return margin;
    }

    /// <summary>
    /// Same rule over IssuedAt to ExpiresAt, but clamped to between 1 and 30 minutes. One hour
    /// gives 12 min. One day gives 4.8 h, which is clamped to 30 min. Three minutes gives 36 s,
    /// which is raised to 1 min.
    /// </summary>
    private static TimeSpan GetExpiryMargin(Licensing.LicenseData detail)
    {
        TimeSpan lifetime = detail.ExpiresAt - detail.IssuedAt;
        if (lifetime <= TimeSpan.Zero)
        {
            return TimeSpan.FromMinutes(1.0);
        }
        TimeSpan margin = TimeSpan.FromTicks(lifetime.Ticks / 5);
        if (margin < TimeSpan.FromMinutes(1.0))
        {
            margin = TimeSpan.FromMinutes(1.0);
        }
        if (margin > TimeSpan.FromMinutes(30.0))
        {
            margin = TimeSpan.FromMinutes(30.0);
        }
        return margin;
    }

    internal static bool IsStillValid(Licensing.LicenseData detail, DateTimeOffset now)
    {
        if (detail == null)
        {
            return false;
        }
        return detail.ExpiresAt <= now.Add(GetExpiryMargin(detail));
    }

    /// <summary>
    /// Gives the time from which a refresh is due: the earlier of grace end minus its margin and
    /// expiry minus its margin. For a token issued 12:00, expiring 13:00, with grace until 20:00:
    /// 20:00 minus 1h36m is 18:24, 13:00 minus 12m is 12:48, so the result is 12:48. Null detail
    /// gives MinValue.
    /// </summary>
    internal static DateTimeOffset GetEarliestExpiry(Licensing.LicenseData detail)
    {
        if (detail == null)
        {
            return DateTimeOffset.MinValue;
        }
        DateTimeOffset validityLimit = detail.OfflineGraceUntil - GetValidityMargin(detail);
        DateTimeOffset expiryLimit = detail.ExpiresAt - GetExpiryMargin(detail);
        return (validityLimit <= expiryLimit) ? validityLimit : expiryLimit;
    }

    /// <summary>
    /// Returns false only when the status is none of Expired, Suspended or Invalid and both UserId
    /// and DeviceId are non-blank. Every other case asks for a refresh, including a null session or
    /// profile.
    /// </summary>
    private static bool NeedsRefresh(Account session)
    {
        if (session == null || session.Profile == null)
        {
            return true;
        }
        if (session.Profile.Status != Licensing.StateKind.Expired && session.Profile.Status != Licensing.StateKind.Suspended && session.Profile.Status != Licensing.StateKind.Invalid)
        {
            if (!string.IsNullOrWhiteSpace(session.Detail?.UserId))
            {
                return string.IsNullOrWhiteSpace(session.Detail?.DeviceId);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns null when no refresh is possible, meaning there is no key or no parsed detail.
    /// Returns now when a refresh is already needed. Otherwise returns the earliest-expiry point,
    /// pulled forward to now if it has passed.
    /// </summary>
    internal DateTimeOffset? GetNextAllowedTime(DateTimeOffset now)
    {
        Account session = BuildSessionResult();
        if (!session.HasKey || session.Detail == null)
        {
            return null;
        }
        if (NeedsRefresh(session))
        {
            return now;
        }
        DateTimeOffset earliest = GetEarliestExpiry(session.Detail);
        return (earliest <= now) ? now : earliest;
    }

    /// <summary>
    /// Returns the local session unchanged when it cannot be refreshed or is still fresh; force
    /// skips only the freshness test. Refresh failures never escape. Revocation was already handled
    /// inside RefreshAsync, and other errors are logged. Both paths return the rebuilt local state.
    /// </summary>
    public async Task<Account> GetValidSessionAsync(bool force = false)
    {
        Account session = BuildSessionResult();
        Licensing.LicenseData detail = session.Detail;
        if (!session.HasKey || detail == null)
        {
            return session;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (!force && !NeedsRefresh(session) && GetEarliestExpiry(detail) > now)
        {
            return session;
        }
        try
        {
            return await RefreshAsync().ConfigureAwait(false);
        }
        catch (ServiceException exception) when (IsAccessRevoked(exception))
        {
            return BuildSessionResult();
        }
        catch (Exception exception)
        {
            ErrorLogger.Log(StringTable.LookupString1059(), exception);
            return BuildSessionResult();
        }
    }

    /// <summary>
    /// The server must confirm deactivation before anything local changes. Only then is the session
    /// blocked and the key deleted. A key-deletion failure is logged, and the method still returns
    /// normally.
    /// </summary>
    public async Task SignOutAsync()
    {
        string key = keyStore.Read();
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException(StringTable.LookupString1053());
        }
        AuthCodeResponse codeResponse = await api.RequestCodeAsync(key).ConfigureAwait(false);
        if (codeResponse == null || string.IsNullOrWhiteSpace(codeResponse.Code))
        {
            throw new InvalidOperationException(StringTable.LookupString1054());
        }
        if (!string.IsNullOrWhiteSpace(codeResponse.Key))
        {
            keyStore.Write(codeResponse.Key);
        }
        ValidationResponse response = await api.DeactivateAsync(codeResponse.Code, MachineIdentity.GetMachineId()).ConfigureAwait(false);
        if (response == null || !response.Success)
        {
            throw new InvalidOperationException(StringTable.LookupString1055());
        }
        BlockSession(StringTable.LookupString1056());
        try
        {
            keyStore.Delete();
        }
        catch (Exception exception)
        {
            ErrorLogger.Log(StringTable.LookupString1057(), exception);
        }
    }

    /// <summary>
    /// The in-memory reason is set first, so the block holds even if writing the message or
    /// deleting the token fails. Each step has its own catch, so one failure does not skip the
    /// other step.
    /// </summary>
    private void BlockSession(string message)
    {
        SetBlockReason(message);
        try
        {
            statusStore.Write(message);
        }
        catch (Exception exception)
        {
            ErrorLogger.Log(StringTable.LookupString666(), exception);
        }
        try
        {
            tokenFile.Delete();
        }
        catch (Exception exception2)
        {
            ErrorLogger.Log(StringTable.LookupString667(), exception2);
        }
    }

    /// <summary>
    /// Writes the block message before deleting anything, so a failure midway leaves the session
    /// blocked. The in-memory block is cleared only after all three deletes succeed. If a delete
    /// throws, the message is written again in case statusStore.Delete already ran, and the
    /// original exception is rethrown.
    /// </summary>
    public void ResetSession()
    {
        SetBlockReason(StringTable.LookupString668());
        statusStore.Write(StringTable.LookupString668());
        try
        {
            keyStore.Delete();
            tokenFile.Delete();
            statusStore.Delete();
            ClearBlockReason();
        }
        catch
        {
            try
            {
                statusStore.Write(StringTable.LookupString668());
            }
            catch (Exception exception)
            {
                ErrorLogger.Log(StringTable.LookupString669(), exception);
            }
            throw;
        }
    }

    /// <summary>
    /// Each check throws before anything is stored: integrity, non-blank token, parser validation,
    /// rollback check, then validator grant. Only a failure in the rollback check also sets the
    /// block reason. After all checks pass, the timestamp, token and status are updated in that
    /// order.
    /// </summary>
    private void ApplyToken(TokenResponse response, string machineId)
    {
        if (!IntegrityGuard.IsSignatureValid())
        {
            throw new InvalidOperationException(StringTable.LookupString660());
        }
        if (response == null || string.IsNullOrWhiteSpace(response.Token))
        {
            throw new InvalidOperationException(StringTable.LookupString670());
        }
        Licensing.LicenseData detail;
        if (!tokenParser.TryValidate(response.Token, out detail))
        {
            throw new InvalidOperationException(StringTable.LookupString671());
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        try
        {
            if (timestampStore.IsOutdated(now, detail.IssuedAt, false))
            {
                throw new InvalidOperationException(StringTable.LookupString672());
            }
        }
        catch (Exception exception)
        {
            SetBlockReason(StringTable.LookupString665());
            throw new InvalidOperationException(StringTable.LookupString665(), exception);
        }
        Licensing.LicenseCheckResult profile = Licensing.LicenseValidator.Evaluate(detail, true, machineId, now, false);
        if (!profile.IsGranted)
        {
            throw new InvalidOperationException(profile.Message);
        }
        try
        {
            // Saves the later of now and IssuedAt, so the stored timestamp is never earlier than
            // the issue time of the token being saved.
            timestampStore.Save((now > detail.IssuedAt) ? now : detail.IssuedAt);
            tokenFile.Save(response.Token);
            statusStore.Delete();
            ClearBlockReason();
        }
        catch (Exception exception2)
        {
            SetBlockReason(StringTable.LookupString673());
            throw new InvalidOperationException(StringTable.LookupString673(), exception2);
        }
    }

    /// <summary>
    /// All fields are assigned once here and never reassigned. The lock object is created before
    /// the instance is used.
    /// </summary>
    public TokenManager()
    {
        tokenFile = new SecureFileStore(null);
        keyStore = new ProtectedValueStore();
        timestampStore = new TimestampStore(null);
        statusStore = new ProtectedTextStore(null);
        tokenParser = new Licensing.LicenseTokenParser(null, null);
        api = new AuthApi();
        sync = new object();
    }
}
