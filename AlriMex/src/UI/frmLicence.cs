namespace AlriMex.UI;

using System;

/// <summary>The licence dialog (email, organisation, key) and the gate that the start runs before the main window.</summary>
internal sealed class frmLicence : Form
{
    private const string Expired = "Your AlriMex licence has expired.\n\r\n\rSee www.alrimex.example for more information.";
    private static frmLicence? dialog;
    private readonly TextBox email = new() { Width = 260 }, organisation = new() { Width = 260 }, key = new() { Width = 260 };

    private frmLicence()
    {
        Text = "AlriMex Licence";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
        layout.Controls.Add(new Label { Text = "Leave the key empty for a 10-day trial.", AutoSize = true }, 0, 0);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0), 2);
        AddRow(layout, 1, "Email:", email);
        AddRow(layout, 2, "Organisation:", organisation);
        AddRow(layout, 3, "Licence key:", key);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([cancel, ok]);
        layout.Controls.Add(buttons, 1, 4);
        Controls.Add(layout);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private static void AddRow(TableLayoutPanel layout, int row, string label, TextBox box)
    {
        layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        layout.Controls.Add(box, 1, row);
    }

    /// <summary>Shows the dialog; null when the user cancels.</summary>
    internal static (string Email, string Organisation, string Key)? Ask()
    {
        dialog ??= new frmLicence();
        return dialog.ShowDialog() == DialogResult.OK ? (dialog.email.Text, dialog.organisation.Text, dialog.key.Text) : null;
    }

    /// <summary>
    /// True when the user's or the machine's licence holds, or when the answers to <paramref name="ask"/>
    /// give one (an email with no key starts the trial). An expired licence, a refusal or a cancel
    /// ends with false, after <paramref name="tell"/> has shown any message.
    /// </summary>
    internal static bool Pass(Func<(string Email, string Organisation, string Key)?> ask, Action<string> tell)
    {
        var user = License.GetUserInfo(false);
        var licensed = License.Check(user, out var expired);
        if (!licensed)
        {
            licensed = License.Check(License.GetUserInfo(true), out var machineExpired);
            expired |= machineExpired;
        }
        if (licensed) return true;
        if (expired)
        {
            tell(Expired);
            return false;
        }
        while (ask() is { } answer)
        {
            bool done;
            string error;
            try
            {
                done = License.SetResults(answer.Email, answer.Organisation, answer.Key, user, out error);
            }
            catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
            {
                // A key of more than five characters that is not in the form of a key fails to parse.
                (done, error) = (false, "That is not a valid licence key.");
            }
            if (!done)
            {
                tell(error);
                continue;
            }
            // True with a message is the refusal after the fourth wrong key.
            if (error != null)
            {
                tell(error);
                return false;
            }
            user = License.GetUserInfo(false);
            if (License.Check(user, out expired)) return true;
            if (expired)
            {
                tell(Expired);
                return false;
            }
        }
        return false;
    }
}
