/*
 * Tray restart outcomes: already running, restart, none, or one of four skip reasons.
 */
namespace EvdeVex.Core.Bootstrap;

/// <summary>What <see cref="TrayRestartPolicy.Evaluate"/> decided.</summary>
public enum TrayRestartAction
{
    None,
    TrayRunning,
    Restart,
    SkipStoppedByUser,
    SkipGrace,
    SkipHourlyCap,
    SkipSpacing,
}
