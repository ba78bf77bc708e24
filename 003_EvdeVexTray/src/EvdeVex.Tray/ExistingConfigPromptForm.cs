/*
 * Modal prompt asking what Setup should do with an existing configuration: back up and replace,
 * reuse it, or replace without backup. Each button sets Result, sets DialogResult to OK and
 * closes. Any other way of closing resets Result to Cancel, so callers can read Result alone.
 */
namespace EvdeVex.Tray;

/// <summary>
/// Cancel is listed first, making it the enum's default value as well.
/// </summary>
public enum ExistingConfigChoice { Cancel, BackupAndReplace, ReuseExisting, ReplaceNoBackup }

public class ExistingConfigPromptForm : Form
{
    /// <summary>
    /// Stays Cancel until a choice button is clicked.
    /// </summary>
    public ExistingConfigChoice Result { get; private set; } = ExistingConfigChoice.Cancel;

    public ExistingConfigPromptForm(string commonSummary, string tillSummary)
    {
        Text = "Existing Genesis Configuration Found";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(460, 240);

        // Runs on every close. Only the button handlers set DialogResult to OK, so the title-bar
        // close or Alt+F4 ends as Cancel.
        FormClosing += (_, _) =>
        {
            if (DialogResult != DialogResult.OK) Result = ExistingConfigChoice.Cancel;
        };

        var header = new Label { Text = "An existing configuration was found on this machine:", Left = 16, Top = 16, Width = 428 };
        var summary = new Label
        {
            Text = $"Common: {commonSummary}\nTill:      {tillSummary}",
            Left = 16,
            Top = 44,
            Width = 428,
            Height = 50,
        };
        var prompt = new Label { Text = "What should Setup do?", Left = 16, Top = 100, Width = 428 };

        // The doubled ampersand displays as one, because a single ampersand marks a keyboard
        // mnemonic.
        var backupButton = new Button { Text = "Backup && Replace (recommended)", Left = 16, Top = 128, Width = 428, Height = 32 };
        backupButton.Click += (_, _) => { Result = ExistingConfigChoice.BackupAndReplace; DialogResult = DialogResult.OK; Close(); };

        var reuseButton = new Button { Text = "Reuse Existing (leave it untouched)", Left = 16, Top = 166, Width = 428, Height = 32 };
        reuseButton.Click += (_, _) => { Result = ExistingConfigChoice.ReuseExisting; DialogResult = DialogResult.OK; Close(); };

        var replaceNoBackupButton = new Button { Text = "Replace (no backup)", Left = 16, Top = 204, Width = 428, Height = 28 };
        replaceNoBackupButton.Click += (_, _) => { Result = ExistingConfigChoice.ReplaceNoBackup; DialogResult = DialogResult.OK; Close(); };

        // Replaces the earlier size; the last button's bottom edge is at 232.
        ClientSize = new Size(460, 244);
        Controls.AddRange(new Control[] { header, summary, prompt, backupButton, reuseButton, replaceNoBackupButton });
    }
}
