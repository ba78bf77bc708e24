/*
 * A modal rename dialog whose caller reads the results after it closes. Save or Enter stores the
 * trimmed text in NewName, "Reset to default" sets ResetRequested and leaves NewName null, and
 * Cancel or Escape leaves both unset.
 */
namespace EvdeVex.Launcher;

// Small dialog to rename an entry or reset it to its default name.
public class RenameForm : Form
{
    public string? NewName { get; private set; }
    public bool ResetRequested { get; private set; }

    readonly TextBox _nameBox = new() { Dock = DockStyle.Top };

    public RenameForm(string currentName)
    {
        Text = "Rename";
        Width = 380;
        Height = 150;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        _nameBox.Text = currentName;
        _nameBox.Margin = new Padding(8);

        var saveButton = new Button { Text = "Save", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 90 };
        var resetButton = new Button { Text = "Reset to default", Dock = DockStyle.Left, Width = 130 };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 90 };

        // Reset also closes with OK, so callers must check ResetRequested before NewName.
        resetButton.Click += (_, _) => { ResetRequested = true; DialogResult = DialogResult.OK; Close(); };
        // Whitespace-only text is stored as an empty string, not null, and the dialog closes after
        // this handler runs.
        saveButton.Click += (_, _) => { NewName = _nameBox.Text.Trim(); };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 44,
            Padding = new Padding(8)
        };
        // Right-to-left flow puts the first control added at the right edge, so the row reads
        // Reset, Save, Cancel from left to right.
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(saveButton);
        buttons.Controls.Add(resetButton);

        var topPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        topPanel.Controls.Add(_nameBox);

        // The Fill panel is added before the bottom row so the row is docked first and the panel
        // takes only the space that is left.
        Controls.Add(topPanel);
        Controls.Add(buttons);
        AcceptButton = saveButton;
        CancelButton = cancelButton;
    }
}
