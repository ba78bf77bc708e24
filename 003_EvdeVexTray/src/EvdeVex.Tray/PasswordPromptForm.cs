/*
 * Dialog with a prompt label, a masked text box and OK and Cancel buttons. Password returns the
 * box's text exactly as typed, without trimming, unlike ReportIssueForm's Description.
 */
namespace EvdeVex.Tray;

/// <summary>
/// Small dialog asking for a database password again (masked input).
/// </summary>
public class PasswordPromptForm : Form
{
    public string Password => _passwordBox.Text;

    readonly TextBox _passwordBox = new() { Dock = DockStyle.Top, UseSystemPasswordChar = true };

    public PasswordPromptForm(string prompt)
    {
        Text = "Password";
        Width = 380;
        Height = 170;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        _passwordBox.Margin = new Padding(8);

        var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 90 };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 90 };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
            Padding = new Padding(8)
        };
        // With RightToLeft flow the first control added sits at the right edge, so Cancel is
        // rightmost and OK is to its left.
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(okButton);

        var topPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        topPanel.Controls.Add(_passwordBox);
        // Docking starts from the last-added control, so this label, added after the box, takes
        // the top edge and the password box sits just below it.
        topPanel.Controls.Add(new Label { Text = prompt, Dock = DockStyle.Top, AutoSize = true });

        // The Fill panel must go in before the Bottom-docked buttons, so the buttons claim the
        // bottom strip first and the panel fills the rest.
        Controls.Add(topPanel);
        Controls.Add(buttons);
        // Enter presses OK and Escape presses Cancel.
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }
}
