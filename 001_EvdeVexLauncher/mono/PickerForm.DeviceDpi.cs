namespace EvdeVex.Launcher;

/// <summary>
/// net48 only: Mono's Windows Forms has no Control.DeviceDpi (MissingMethodException),
/// so the picker reads its DPI from its own Graphics.
/// </summary>
public partial class PickerForm
{
    private new int DeviceDpi
    {
        get
        {
            using var graphics = CreateGraphics();
            return (int)graphics.DpiX;
        }
    }
}
