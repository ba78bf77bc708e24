namespace EvdeVex.Core.Settings;

/// <summary>The part this machine plays at its site; a Server also runs the site relay.</summary>
public enum MachineRole
{
    Pos,
    Backoffice,
    Server,
}
