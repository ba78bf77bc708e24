/*
 * Modal dialog for picking the machine role from three fixed values, preselecting the current
 * role; the caller reads SelectedRole after an OK result.
 */
namespace EvdeVex.Tray;

public class ChangeRoleForm : Form
{
    /// <summary>
    /// Falls back to POS when no item is selected.
    /// </summary>
    public string SelectedRole => _roleBox.SelectedItem?.ToString() ?? "POS";

    private readonly ComboBox _roleBox = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 200,
    };

    public ChangeRoleForm(string? currentRole)
    {
        Text = "Change Role — EvdeVex";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(320, 140);

        var label = new Label { Text = "Machine role", Left = 16, Top = 16, AutoSize = true };
        _roleBox.Left = 16;
        _roleBox.Top = 40;
        _roleBox.Items.AddRange(new object[] { "POS", "Backoffice", "Server" });
        // Item lookup uses string equality, so a null, unknown or differently cased role such as
        // pos leaves SelectedIndex at -1, and the next line selects POS.
        _roleBox.SelectedItem = currentRole;
        if (_roleBox.SelectedIndex < 0) _roleBox.SelectedIndex = 0;

        var hint = new Label
        {
            Text = "Takes effect immediately — no reinstall needed.",
            Left = 16,
            Top = 72,
            Width = 288,
            Height = 32,
            ForeColor = SystemColors.GrayText,
        };

        // Save and Cancel close the dialog with OK or Cancel, and Enter and Esc trigger them
        // through AcceptButton and CancelButton.
        var save = new Button { Text = "Save", Left = 132, Top = 108, Width = 80, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 220, Top = 108, Width = 80, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[] { label, _roleBox, hint, save, cancel });
        AcceptButton = save;
        CancelButton = cancel;
    }
}
