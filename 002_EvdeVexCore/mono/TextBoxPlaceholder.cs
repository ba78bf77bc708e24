using System.Runtime.CompilerServices;

namespace EvdeVex;

/// <summary>
/// net48 only: TextBox.PlaceholderText, which .NET has and net48 lacks. The text is kept
/// in a grey label over the box, shown while the box is empty and not focused.
/// </summary>
public static class TextBoxPlaceholder
{
    /// <summary>
    /// Weak keys: a cue label doesn't keep a discarded box alive.
    /// </summary>
    static readonly ConditionalWeakTable<TextBox, Label> Cues = new();

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            // Reading never creates a cue; a box without one reports "".
            get => Cues.TryGetValue(box, out var cue) ? cue.Text : "";
            // The first set creates and attaches the cue; later sets only change its text.
            set => Cues.GetValue(box, CreateCue).Text = value;
        }
    }

    static Label CreateCue(TextBox box)
    {
        // The box's back colour is copied once, and later changes to it aren't followed.
        var cue = new Label { AutoSize = true, Left = 1, Top = 1, ForeColor = SystemColors.GrayText, BackColor = box.BackColor, Cursor = Cursors.IBeam };
        void Sync() => cue.Visible = box.TextLength == 0 && !box.Focused;
        // Forwards a click on the label to the box.
        cue.Click += (_, _) => box.Focus();
        box.TextChanged += (_, _) => Sync();
        box.GotFocus += (_, _) => Sync();
        box.LostFocus += (_, _) => Sync();
        box.Controls.Add(cue);
        Sync();
        return cue;
    }
}
