/*
 * Modal dialog for choosing which staged release autostarts, or keeping the default picker. It
 * lists each release by its Description, or by its ExeName when Description is null, after a
 * leading default option. The current choice is preselected by a case-insensitive ExeName match.
 * SelectedExeName maps the chosen label back to an ExeName, so it must receive the same staged
 * list the form was built from.
 */
using EvdeVex.Core.Manifest;

namespace EvdeVex.Tray;

/// <summary>
/// Small dialog for picking which staged sub-app autostarts in place of the
/// arbitration picker.
/// </summary>
public class AutostartPickerForm : Form
{
    private readonly ComboBox _combo = new()
    {
        Left = 16,
        Top = 16,
        Width = 360,
        DropDownStyle = ComboBoxStyle.DropDownList,
    };

    private const string ShowPickerOption = "Show picker (default)";

    public AutostartPickerForm(List<StagedRelease> staged, string? currentAutostartExeName)
    {
        Text = "EvdeVex — Autostart App";
        Width = 420;
        Height = 160;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        _combo.Items.Add(ShowPickerOption);
        foreach (var s in staged)
        {
            _combo.Items.Add(s.Description ?? s.ExeName);
        }

        // When currentAutostartExeName is null or matches no staged ExeName, the default option is
        // preselected.
        var current = staged.FirstOrDefault(s =>
            string.Equals(s.ExeName, currentAutostartExeName, StringComparison.OrdinalIgnoreCase));
        _combo.SelectedItem = current == null ? ShowPickerOption : (current.Description ?? current.ExeName);

        // Either button closes the modal dialog with its DialogResult, and AcceptButton and
        // CancelButton below bind Enter and Esc to them.
        var saveButton = new Button { Text = "Save", Left = 216, Top = 60, Width = 80, DialogResult = DialogResult.OK };
        var cancelButton = new Button { Text = "Cancel", Left = 296, Top = 60, Width = 80, DialogResult = DialogResult.Cancel };

        Controls.Add(_combo);
        Controls.Add(saveButton);
        Controls.Add(cancelButton);
        AcceptButton = saveButton;
        CancelButton = cancelButton;
    }

    /// <summary>
    /// ExeName of the selected app, or null for "show picker (default)".
    /// </summary>
    public string? SelectedExeName(List<StagedRelease> staged)
    {
        var label = _combo.SelectedItem?.ToString();
        if (label == null || label == ShowPickerOption) return null;
        // The label match is exact and case-sensitive. When two releases share a label the first
        // one wins, and no match returns null.
        return staged.FirstOrDefault(s => (s.Description ?? s.ExeName) == label)?.ExeName;
    }
}
