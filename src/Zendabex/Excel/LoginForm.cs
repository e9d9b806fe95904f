/*
 * Collects a user name and password and passes them to TokenManager.Current.SignInAsync, closing
 * with DialogResult.OK once that call returns. While the call is pending, the inputs and button
 * are disabled. Any failure keeps the form open with a red status message chosen by exception
 * type, and a ServiceException's message is first mapped through LocalizeError. Callers such as
 * AccountStatusForm redraw only on an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;

namespace ZendaBex.Excel;

internal sealed class LoginForm : Form
{
    private readonly TextBox username = new TextBox();
    private readonly TextBox password = new TextBox();
    private readonly Label status = new Label();
    private readonly Button signIn = new Button();

    public LoginForm()
    {
        Text = StringTable.SignInTitle();
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(430, 310);
        MinimumSize = new Size(430, 310);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = new Font(StringTable.DefaultFontName(), 9F);
        Label title = new Label { Text = StringTable.Title(), Font = new Font(Font, FontStyle.Bold), AutoSize = true, Location = new Point(24, 22) };
        Controls.Add(title);
        Label subtitle = new Label { Text = StringTable.LoginPrompt(), AutoSize = false, Size = new Size(360, 36), Location = new Point(24, 48), ForeColor = Color.DimGray };
        Controls.Add(subtitle);
        Controls.Add(new Label { Text = StringTable.IdentityNumber(), AutoSize = true, Location = new Point(24, 94) });
        username.Location = new Point(24, 114);
        username.Size = new Size(360, 24);
        // Suggestions come from the system's recently used list and are appended as the user
        // types.
        username.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        username.AutoCompleteSource = AutoCompleteSource.RecentlyUsedList;
        Controls.Add(username);
        Controls.Add(new Label { Text = StringTable.Password(), AutoSize = true, Location = new Point(24, 148) });
        password.Location = new Point(24, 168);
        password.Size = new Size(360, 24);
        password.UseSystemPasswordChar = true;
        Controls.Add(password);
        signIn.Text = StringTable.SignIn();
        signIn.Size = new Size(360, 38);
        signIn.Location = new Point(24, 250);
        signIn.BackColor = Color.FromArgb(16, 124, 65);
        signIn.ForeColor = Color.White;
        signIn.FlatStyle = FlatStyle.Flat;
        signIn.FlatAppearance.BorderSize = 0;
        signIn.Click += async (_, _) => await SignInAsync();
        Controls.Add(signIn);
        status.AutoSize = false;
        status.Location = new Point(24, 205);
        status.Size = new Size(360, 36);
        status.ForeColor = Color.DimGray;
        Controls.Add(status);
        // Pressing Enter clicks the sign-in button, so it takes the same SignInAsync path. While
        // the button is disabled, Enter does nothing.
        AcceptButton = signIn;
    }

    private async System.Threading.Tasks.Task SignInAsync()
    {
        // Inputs are disabled before the await, so a second click or edit cannot start another
        // sign-in while this one is pending.
        signIn.Enabled = false;
        username.Enabled = false;
        password.Enabled = false;
        status.ForeColor = Color.DimGray;
        status.Text = StringTable.LookupString931();
        try
        {
            Account account = await TokenManager.Current.SignInAsync(username.Text, password.Text);
            status.ForeColor = Color.FromArgb(16, 124, 65);
            // A Trial plan gets its own StringTable.LookupString932() text, and any other result
            // shows the profile's message. Because of the null-conditional, a missing Detail
            // counts as not Trial.
            status.Text = account.Detail?.Plan == Licensing.PlanTier.Trial ? StringTable.LookupString932() : account.Profile.Message;
            // The 400 ms pause leaves the success text on screen before the form closes.
            await System.Threading.Tasks.Task.Delay(400);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (ServiceException exception)
        {
            // Service errors are translated but not logged. The three catches below log before
            // showing fixed text.
            status.ForeColor = Color.Firebrick;
            status.Text = LocalizeError(exception.Message);
        }
        catch (System.Net.Http.HttpRequestException exception)
        {
            ErrorLogger.Log(StringTable.LookupString933(), exception);
            status.ForeColor = Color.Firebrick;
            status.Text = StringTable.LookupString934();
        }
        catch (System.Threading.Tasks.TaskCanceledException exception)
        {
            // A cancelled task gets its own text, separate from other failures. The general
            // Exception catch has to stay last, or it would take these cases.
            ErrorLogger.Log(StringTable.LookupString935(), exception);
            status.ForeColor = Color.Firebrick;
            status.Text = StringTable.LookupString936();
        }
        catch (Exception exception)
        {
            ErrorLogger.Log(StringTable.LookupString937(), exception);
            status.ForeColor = Color.Firebrick;
            status.Text = StringTable.LookupString938();
        }
        finally
        {
            // Also runs after success, so the controls are enabled again even as the form closes.
            signIn.Enabled = true;
            username.Enabled = true;
            password.Enabled = true;
        }
    }

    /// <summary>
    /// Trims the message and compares it with twelve error codes in order, returning the text for
    /// the first match. A null message is replaced with StringTable.EmptyText() before trimming.
    /// </summary>
    private static string LocalizeError(string? message)
    {
        string key = (message ?? StringTable.EmptyText()).Trim();
        if (key == StringTable.ErrorCode01()) { return StringTable.ErrorMessage01(); }
        if (key == StringTable.ErrorCode02()) { return StringTable.ErrorMessage02(); }
        if (key == StringTable.ErrorCode03()) { return StringTable.ErrorMessage03(); }
        if (key == StringTable.ErrorCode04()) { return StringTable.ErrorMessage04(); }
        if (key == StringTable.ErrorCode05()) { return StringTable.ErrorMessage05(); }
        if (key == StringTable.ErrorCode06()) { return StringTable.ErrorMessage06(); }
        if (key == StringTable.ErrorCode07()) { return StringTable.ErrorMessage07(); }
        if (key == StringTable.ErrorCode08()) { return StringTable.ErrorMessage08(); }
        if (key == StringTable.ErrorCode09()) { return StringTable.ErrorMessage09(); }
        if (key == StringTable.ErrorCode10()) { return StringTable.ErrorMessage10(); }
        if (key == StringTable.ErrorCode11()) { return StringTable.ErrorMessage11(); }
        if (key == StringTable.ErrorCode12()) { return StringTable.ErrorMessage12(); }

        // An unmatched message is returned as received, untrimmed. Only a null or blank message
        // falls through to StringTable.ErrorMessageDefault().
        if (!string.IsNullOrWhiteSpace(message))
        {
            return message!;
        }

        return StringTable.ErrorMessageDefault();
    }
}
