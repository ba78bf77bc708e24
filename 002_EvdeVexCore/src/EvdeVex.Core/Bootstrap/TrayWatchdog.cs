using Microsoft.Win32;

namespace EvdeVex.Core.Bootstrap;

/// <summary>The Tray's restart decision, kept as plain state-in / decision-out so it's testable without timers or a real clock.</summary>
public sealed class TrayRestartPolicy
{
	/// <summary>How long the Tray must stay missing before a restart.</summary>
	public static readonly TimeSpan Grace = TimeSpan.FromSeconds(20);
	/// <summary>Minimum space between restart attempts.</summary>
	public static readonly TimeSpan Spacing = TimeSpan.FromMinutes(2);
	/// <summary>Rolling window for the attempt cap.</summary>
	public static readonly TimeSpan CapWindow = TimeSpan.FromHours(1);
	/// <summary>Max restart attempts per rolling hour; once hit, restarts stop until the Launcher restarts.</summary>
	public const int MaxAttemptsPerWindow = 5;

	private readonly Func<DateTime> _utcNow;
	private readonly List<DateTime> _attempts = new();
	private DateTime? _missingSince;
	private string? _lastReason;

	public TrayRestartPolicy(Func<DateTime> utcNow)
	{
		_utcNow = utcNow;
	}

	public TrayRestartDecision Evaluate(bool trayRunning, bool stoppedByUser)
	{
		var now = _utcNow();
		if (trayRunning)
		{
			_missingSince = null;
			// Cleared so the first skip after the Tray goes missing again is logged.
			_lastReason = null;
			return new TrayRestartDecision(TrayRestartAction.TrayRunning, "Tray is running", ShouldLog: false);
		}
		// Set only on the first missing tick, so the grace counts from when the Tray was first
		// noticed gone. It is also set while stopped by user, so if the flag is cleared more than
		// 20 s later the grace is already spent.
		_missingSince ??= now;
		// Pruned before the checks so the cap counts only attempts inside the last hour; e.g.
		// attempts at t=0, 2, 4, 6, 8 min free a slot again at t=60 min.
		_attempts.RemoveAll(a => now - a >= CapWindow);
		if (stoppedByUser) return Skip(TrayRestartAction.SkipStoppedByUser, "stopped by user (tray-stopped-by-user.flag present)");
		if (now - _missingSince.Value < Grace) return Skip(TrayRestartAction.SkipGrace, "waiting 20s grace after noticing the Tray missing");
		if (_attempts.Count >= MaxAttemptsPerWindow) return Skip(TrayRestartAction.SkipHourlyCap, "5 restart attempts in the last hour - giving up until the Launcher restarts");
		if (_attempts.Count > 0 && now - _attempts[^1] < Spacing) return Skip(TrayRestartAction.SkipSpacing, "last restart attempt was under 2 minutes ago");
		_attempts.Add(now);
		// Any later skip reason differs from this, so the first skip after a restart always logs.
		_lastReason = "restart";
		return new TrayRestartDecision(TrayRestartAction.Restart, "Tray missing - restarting it", ShouldLog: true);
	}

	/// <summary>Records a Tray restart attempt.</summary>
	public void NoteAttempt()
	{
		var now = _utcNow();
		// Counts toward the cap and spacing just like a restart chosen by Evaluate.
		_missingSince ??= now;
		_attempts.Add(now);
	}

	private TrayRestartDecision Skip(TrayRestartAction action, string reason)
	{
		// Repeated skips with the same reason log once, not on every evaluation.
		var log = _lastReason != reason;
		_lastReason = reason;
		return new TrayRestartDecision(action, reason, log);
	}
}

public readonly record struct TrayRestartDecision(TrayRestartAction Action, string Reason, bool ShouldLog);

public static class TrayWatchdog
{
	/// <summary>Marker that tells the Launcher to leave the Tray alone.</summary>
	public static string StoppedFlagPath => Path.Combine(GenesisPaths.UserBaseDir, "tray-stopped-by-user.flag");

	public static void MarkStoppedByUser(string? path = null)
	{
		try
		{
			path ??= StoppedFlagPath;
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.WriteAllText(path, DateTime.UtcNow.ToString("o"));
		}
		catch { /* best effort */ }
	}

	/// <summary>Clears the explicit-stop marker.</summary>
	public static void ClearStoppedFlag(string? path = null)
	{
		try { File.Delete(path ?? StoppedFlagPath); }
		catch { /* best effort, same as MarkStoppedByUser */ }
	}

	/// <summary>
	/// Only the file's presence matters; its timestamp content is never read here.
	/// </summary>
	public static bool IsStoppedByUser(string? path = null) => File.Exists(path ?? StoppedFlagPath);

	/// <summary>What the empty state should say, if anything — pure so it's testable without a real process table.</summary>
	public static string? EmptyStateMessage(bool trayRunning, bool enrolled)
	{
		// Enrollment is checked first, so an unenrolled PC gets the set-up message whether or not
		// the Tray runs.
		if (!enrolled) return "EvdeVex isn't set up yet.";
		if (!trayRunning) return "EvdeVex isn't running on this PC.";
		return null;
	}
}

/// <summary>
/// Reads Microsoft's WebView2 "I'm installed" marker — pure and static, so callers can ask whether the runtime is present without adding a WebView control.
/// </summary>
public static class WebView2RuntimeDetector
{
	/// <summary>Fixed client GUID Microsoft publishes for the WebView2 runtime; its 'pv' version value lives under the EdgeUpdate clients key.</summary>
	public const string ClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

	private static string ClientSubKey(bool wowNode) =>
		$"SOFTWARE\\{(wowNode ? "WOW6432Node\\" : "")}Microsoft\\EdgeUpdate\\Clients\\{ClientGuid}";

	/// <summary>A 'pv' line is only meaningful when there is a real version string — an absent or all-zero value means the runtime is NOT present.</summary>
	public static bool IsValidVersion(string? pv) =>
		!string.IsNullOrWhiteSpace(pv) && pv.Trim() != "0.0.0.0";

	/// <summary>
	/// True when the WebView2 runtime is present. Checks the machine-wide WOW6432Node key, then the plain machine-wide key, then a per-user install. Takes a reader so tests can supply fake registry values; <see cref="IsInstalled()"/> is the real caller.
	/// </summary>
	public static bool IsInstalled(Func<string, string, string?> readPv) =>
		IsValidVersion(readPv("HKLM", ClientSubKey(true)))
		|| IsValidVersion(readPv("HKLM", ClientSubKey(false)))
		|| IsValidVersion(readPv("HKCU", $"Software\\Microsoft\\EdgeUpdate\\Clients\\{ClientGuid}"));

	public static bool IsInstalled() => IsInstalled(ReadRegistryPv);

	private static string? ReadRegistryPv(string hive, string subKey)
	{
		try
		{
			// The 64-bit view is forced so both the plain and WOW6432Node paths are read as
			// written, without redirection.
			using var baseKey = RegistryKey.OpenBaseKey(hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);
			using var sub = baseKey.OpenSubKey(subKey);
			// A missing key or a non-string pv value both return null.
			return sub?.GetValue("pv") as string;
		}
		catch
		{
			// An unreadable key reads as absent.
			return null;
		}
	}
}
