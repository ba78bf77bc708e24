/*
 * Fixed dialog, centred on screen, where the user types a free-text problem description into a
 * multiline box. Send and Cancel set the dialog result, and Description gives the trimmed text.
 */
namespace EvdeVex.Tray;

/// <summary>
/// Small dialog for the Report an Issue command: the user describes the problem, sent
/// as the portal's support message.
/// </summary>
public class ReportIssueForm : Form
{
    /// <summary>
    /// Trimmed, so a description of only spaces or line breaks comes back as an empty string.
    /// </summary>
    public string Description => _descriptionBox.Text.Trim();

    readonly TextBox _descriptionBox = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };

    public ReportIssueForm()
    {
        Text = "Report an Issue";
        Width = 420;
        Height = 260;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        var sendButton = new Button { Text = "Send", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 90 };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 90 };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
            Padding = new Padding(8)
        };
        // With RightToLeft flow, Cancel (added first) sits rightmost and Send sits to its left.
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(sendButton);

        var topPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        topPanel.Controls.Add(_descriptionBox);
        // Added after the box, so this label docks first at the top. Its fixed Height of 22 stops
        // it from overlapping the text.
        topPanel.Controls.Add(new Label { Text = "What went wrong?", Dock = DockStyle.Top, Height = 22 });

        Controls.Add(topPanel);
        Controls.Add(buttons);
        // No AcceptButton is set, so Enter never triggers Send.
        CancelButton = cancelButton;
    }
}
