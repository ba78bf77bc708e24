using System.Windows.Forms;
using EvdeVex.Core;

namespace EvdeVex.Tray
{
}
