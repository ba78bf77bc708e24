/*
 * Dialog that hosts the database picker and merges its values into an existing MSHelp16.cnf at the
 * given path. Each click re-reads the file into sections, then overwrites or adds the connection
 * keys in Common and Till, plus Company and Branch in Till. It writes all sections back, leaving
 * other sections as read. Values come from the picker fields as they stand, whether or not Connect
 * succeeded.
 */
using EvdeVex.Core;

namespace EvdeVex.Tray;

public class ClassicRegistrationForm : Form
{
    private readonly string _filePath;
    private readonly ClassicDbPickerControl _picker = new() { Left = 16, Top = 16 };
    private List<ConfigSection> _sections = new();

    public ClassicRegistrationForm(string filePath)
    {
        _filePath = filePath;
        Text = "EvdeVex — Classic Registration (interim, deprecatable)";
        Width = 540;
        Height = 560;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        Controls.Add(_picker);

        var saveButton = new Button
        {
            Text = "Write MSHelp16.cnf",
            Left = 176,
            Top = _picker.Top + _picker.Height + 12,
            Width = 160,
            Height = 30,
        };
        saveButton.Click += (_, _) => WriteConfig();
        Controls.Add(saveButton);
    }

    private void WriteConfig()
    {
        // The file must already exist, because this form never creates one.
        if (!File.Exists(_filePath))
        {
            MessageBox.Show(this,
                "No MSHelp16.cnf found at:\n" + _filePath + "\n\nRun Setup or Repair first — Classic Registration only fills in Common/Till, it doesn't set up the local DB.",
                "EvdeVex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Re-read on every click, so edits start from the file's current contents.
        _sections = GenesisConfigFile.Read(_filePath);
        SetEntry("Common", "Connector", _picker.Connector);
        SetEntry("Common", "Host", _picker.CommonHost);
        SetEntry("Common", "User", _picker.CommonUser);
        SetEntry("Common", "Pswd", _picker.CommonPswd);
        SetEntry("Common", "DBName", _picker.CommonDbName);

        // The same driver connector goes into both sections.
        SetEntry("Till", "Connector", _picker.Connector);
        SetEntry("Till", "Host", _picker.TillHost);
        SetEntry("Till", "User", _picker.TillUser);
        SetEntry("Till", "Pswd", _picker.TillPswd);
        SetEntry("Till", "DBName", _picker.TillDbName);
        SetEntry("Till", "Company", _picker.Company);
        SetEntry("Till", "Branch", _picker.Branch);

        try
        {
            GenesisConfigFile.Write(_filePath, _sections);
            MessageBox.Show(this, "MSHelp16.cnf updated (Common/Till only — Local left untouched).", "EvdeVex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Failed to save: " + ex.Message, "EvdeVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Only sections that already exist are updated; a missing Common or Till section is skipped
    /// without error. Keys match ignoring case, and an existing entry changes in place; otherwise a
    /// new entry is appended.
    /// </summary>
    private void SetEntry(string sectionName, string key, string value)
    {
        var section = _sections.FirstOrDefault(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase));
        if (section == null) return;
        var entry = section.Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        if (entry != null)
        {
            entry.Value = value;
        }
        else
        {
            section.Entries.Add(new ConfigEntry { Key = key, Value = value });
        }
    }
}
