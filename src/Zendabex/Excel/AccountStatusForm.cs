/*
 * Shows the session that TokenManager.Current reports and offers refresh, sign-out and local reset
 * actions on it. UpdateState rebuilds every label and button from a fresh BuildSessionResult. Each
 * action calls it after succeeding, so the form redraws from the token manager's state rather than
 * from its own copy. When no valid session exists, the refresh button becomes a sign-in action
 * that opens LoginForm. The async handlers disable their buttons while awaiting and enable them
 * again on failure.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;

namespace ZendaBex.Excel;

internal sealed class AccountStatusForm : Form
{
    private readonly Label statusText = new Label();
    private readonly Label accountText = new Label();
    private readonly Label sessionText = new Label();
    private readonly Button refresh = new Button();
    private readonly Button signOut = new Button();
    private readonly Button resetSession = new Button();

    public AccountStatusForm()
    {
        Text = StringTable.AccountDetails();
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, 360);
        MinimumSize = new Size(480, 360);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = new Font(StringTable.DefaultFontName(), 9F);
        Controls.Add(new Label { Text = StringTable.CurrentSessionTitle(), Font = new Font(Font, FontStyle.Bold), AutoSize = true, Location = new Point(24, 20) });
        statusText.AutoSize = false;
        statusText.Location = new Point(24, 48);
        statusText.Size = new Size(430, 48);
        statusText.ForeColor = Color.DimGray;
        Controls.Add(statusText);
        accountText.Font = new Font(StringTable.DefaultFontName(), 15F, FontStyle.Bold);
        accountText.AutoSize = true;
        accountText.Location = new Point(24, 108);
        Controls.Add(accountText);
        sessionText.AutoSize = false;
        sessionText.Location = new Point(24, 146);
        sessionText.Size = new Size(430, 126);
        sessionText.ForeColor = Color.DimGray;
        Controls.Add(sessionText);
        resetSession.Size = new Size(105, 36);
        resetSession.Location = new Point(24, 302);
        resetSession.FlatStyle = FlatStyle.Flat;
        resetSession.Click += ResetStoredSession;
        Controls.Add(resetSession);
        signOut.Size = new Size(145, 36);
        signOut.Location = new Point(142, 302);
        signOut.FlatStyle = FlatStyle.Flat;
        signOut.Click += async (_, _) => await SignOutAsync();
        Controls.Add(signOut);
        refresh.Size = new Size(160, 36);
        refresh.Location = new Point(294, 302);
        refresh.BackColor = Color.FromArgb(16, 124, 65);
        refresh.ForeColor = Color.White;
        refresh.FlatStyle = FlatStyle.Flat;
        refresh.FlatAppearance.BorderSize = 0;
        refresh.Click += async (_, _) => await RefreshSessionAsync();
        Controls.Add(refresh);
        UpdateState();
    }

    /// <summary>
    /// Has two layouts. Without detail or a valid session, only the sign-in button is shown;
    /// otherwise identity, plan and session facts are filled in and all three actions appear.
    /// </summary>
    private void UpdateState()
    {
        Account account = TokenManager.Current.BuildSessionResult();
        Licensing.LicenseCheckResult profile = account.Profile;
        Licensing.LicenseData detail = account.Detail;
        if (detail == null || !account.IsValid)
        {
            statusText.Text = StringTable.NoSignInAvailable();
            // Detail may be null here, so the plan falls back to None and its text comes from the
            // default branch of TierText.
            accountText.Text = TierText(detail == null ? Licensing.PlanTier.None : detail.Plan);
            accountText.ForeColor = Color.Firebrick;
            // A null profile falls back to StringTable.NoAccountDetails(). Otherwise its Message
            // is shown in place of session facts.
            sessionText.Text = profile == null ? StringTable.NoAccountDetails() : profile.Message;
            refresh.Text = StringTable.SignInAction();
            refresh.Visible = true;
            // A sign-out disables every button first, so the sign-in action is enabled again here.
            refresh.Enabled = true;
            signOut.Visible = false;
            resetSession.Visible = false;
            return;
        }

        string name = string.IsNullOrWhiteSpace(detail.UserEmail) ? StringTable.DefaultUserName() : detail.UserEmail;
        // Without an email, identity is StringTable.IdentityPrefix() joined to at most eight
        // characters of the user id. A user id of abcdefghij shows as the prefix plus abcdefgh.
        string identity = string.IsNullOrWhiteSpace(detail.UserEmail) ? string.Concat(StringTable.IdentityPrefix(), ShortId(detail.UserId)) : detail.UserEmail;
        string organization = string.IsNullOrWhiteSpace(detail.OrganizationName) ? StringTable.DefaultOrganizationName() : detail.OrganizationName;
        statusText.Text = string.Concat(name, Environment.NewLine, identity, StringTable.Separator(), organization);
        accountText.Text = TierText(detail.Plan);
        // The plan text is green only when the profile grants access, so a valid session whose
        // plan is not granted still shows its tier, in red.
        accountText.ForeColor = profile.IsGranted ? Color.FromArgb(16, 124, 65) : Color.Firebrick;
        // Issue and expiry times are converted to the machine's local time before formatting with
        // StringTable.DateTimeFormat().
        sessionText.Text = string.Concat(StringTable.StationLabel(), string.IsNullOrWhiteSpace(detail.DeviceId) ? StringTable.UnknownValue() : detail.DeviceId, Environment.NewLine,
            StringTable.ComputerLabel(), Environment.MachineName, Environment.NewLine,
            StringTable.LastRefreshLabel(), detail.IssuedAt.LocalDateTime.ToString(StringTable.DateTimeFormat()), Environment.NewLine,
            StringTable.AccessLabel(), detail.ExpiresAt.LocalDateTime.ToString(StringTable.DateTimeFormat()), Environment.NewLine,
            StringTable.LocalContentLabel());
        refresh.Text = StringTable.Refresh();
        refresh.Visible = true;
        refresh.Enabled = account.IsValid;
        signOut.Text = StringTable.SignOut();
        signOut.Visible = true;
        signOut.Enabled = account.IsValid;
        resetSession.Text = StringTable.ClearStationSession();
        resetSession.Visible = true;
    }

    /// <summary>
    /// With no valid session, this opens LoginForm modally instead of refreshing, and redraws only
    /// if sign-in ended with OK.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshSessionAsync()
    {
        Account account = TokenManager.Current.BuildSessionResult();
        if (account.Detail == null || !account.IsValid)
        {
            using LoginForm form = new LoginForm();
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                UpdateState();
            }
            return;
        }

        // Only refresh is disabled during the call. The finally block enables it again after
        // UpdateState has run, whether the refresh succeeded or failed.
        refresh.Enabled = false;
        sessionText.Text = StringTable.LookupString939();
        try
        {
            await TokenManager.Current.RefreshAsync();
            UpdateState();
        }
        catch (Exception exception)
        {
            ErrorLogger.Log(StringTable.LookupString940(), exception);
            // Both kinds of failure are logged first. A ServiceException's own message is then
            // shown as is, while any other exception type shows StringTable.LookupString941().
            sessionText.Text = exception is ServiceException ? exception.Message : StringTable.LookupString941();
        }
        finally
        {
            refresh.Enabled = true;
        }
    }

    private async System.Threading.Tasks.Task SignOutAsync()
    {
        // Nothing changes unless the user answers Yes.
        if (MessageBox.Show(this, StringTable.LookupString942(), StringTable.AccountTitle(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // All three actions stay disabled while the sign-out call runs. There is no finally block,
        // so on success UpdateState sets them again, and on failure the catch enables them.
        SetActionsEnabled(false);
        sessionText.Text = StringTable.LookupString943();
        try
        {
            await TokenManager.Current.SignOutAsync();
            UpdateState();
        }
        catch (Exception exception)
        {
            ErrorLogger.Log(StringTable.LookupString944(), exception);
            sessionText.Text = exception is ServiceException ? exception.Message : StringTable.LookupString945();
            SetActionsEnabled(true);
        }
    }

    private void ResetStoredSession(object? sender, EventArgs e)
    {
        // Runs synchronously without confirmation and redraws straight after, so the form reflects
        // whatever session state the reset leaves.
        TokenManager.Current.ResetSession();
        UpdateState();
    }

    private void SetActionsEnabled(bool value)
    {
        refresh.Enabled = value;
        signOut.Enabled = value;
        resetSession.Enabled = value;
    }

    /// <summary>
    /// Returns StringTable.UnknownValue() for null or blank input and the first eight characters of
    /// a longer value. A value of eight or fewer characters comes back unchanged.
    /// </summary>
    private static string ShortId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return StringTable.UnknownValue();
        }

        if (value.Length > 8)
        {
            return value.Substring(0, 8);
        }

        return value;
    }

    /// <summary>
    /// Maps the five named tiers to their display text. Any other value gets
    /// StringTable.TierUnknown().
    /// </summary>
    private static string TierText(Licensing.PlanTier tier)
    {
        switch (tier)
        {
            case Licensing.PlanTier.Trial:
                return StringTable.TierTrial();
            case Licensing.PlanTier.Basic:
                return StringTable.TierBasic();
            case Licensing.PlanTier.Standard:
                return StringTable.TierStandard();
            case Licensing.PlanTier.Professional:
                return StringTable.TierProfessional();
            case Licensing.PlanTier.Enterprise:
                return StringTable.TierEnterprise();
            default:
                return StringTable.TierUnknown();
        }
    }
}
