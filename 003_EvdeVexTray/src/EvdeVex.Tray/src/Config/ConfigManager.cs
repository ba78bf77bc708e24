using System.Windows.Forms;
using EvdeVex.Core;

namespace EvdeVex.Tray
{
    public enum ExistingConfigChoice
    {
        BackupAndReplace,
        ReuseExisting,
        ReplaceNoBackup,
        Cancel
    }
}
