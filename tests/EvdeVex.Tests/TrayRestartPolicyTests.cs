/*
 * Drives the tray restart policy with an injected clock and checks which action Evaluate reports
 * at each step. The first test walks a stopped tray through the grace period, the spacing between
 * restarts, the attempt cap and its window. The second test checks that a user stop blocks
 * restarts and that a running tray starts the grace period over.
 */
using EvdeVex.Core.Bootstrap;
using Xunit;

namespace EvdeVex.Tests;

public class TrayRestartPolicyTests
{
    [Fact]
    public void Restarts_after_grace_then_spaces_and_caps_attempts()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The lambda captures the local, so each `now +=` below moves the policy's clock without
        // any waiting.
        var policy = new TrayRestartPolicy(() => now);

        Assert.Equal(TrayRestartAction.SkipGrace, policy.Evaluate(trayRunning: false, stoppedByUser: false).Action);
        now += TrayRestartPolicy.Grace;
        Assert.Equal(TrayRestartAction.Restart, policy.Evaluate(false, false).Action);
        // Thirty seconds after a restart falls inside Spacing, so no second attempt yet.
        now += TimeSpan.FromSeconds(30);
        Assert.Equal(TrayRestartAction.SkipSpacing, policy.Evaluate(false, false).Action);

        // Counting the restart above, this loop brings the attempts up to MaxAttemptsPerWindow.
        // With a maximum of 3, it runs twice.
        for (var i = 0; i < TrayRestartPolicy.MaxAttemptsPerWindow - 1; i++)
        {
            now += TrayRestartPolicy.Spacing;
            Assert.Equal(TrayRestartAction.Restart, policy.Evaluate(false, false).Action);
        }
        now += TrayRestartPolicy.Spacing;
        Assert.Equal(TrayRestartAction.SkipHourlyCap, policy.Evaluate(false, false).Action);
        // Once CapWindow has passed, the cap no longer holds and restarts resume.
        now += TrayRestartPolicy.CapWindow;
        Assert.Equal(TrayRestartAction.Restart, policy.Evaluate(false, false).Action);
    }

    [Fact]
    public void Stopped_by_user_is_never_restarted_and_a_running_tray_resets_the_grace()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var policy = new TrayRestartPolicy(() => now);
        // This first stopped sighting only starts the grace period.
        policy.Evaluate(false, false);
        now += TrayRestartPolicy.Grace;
        // The user's stop wins even though the grace has fully elapsed.
        Assert.Equal(TrayRestartAction.SkipStoppedByUser, policy.Evaluate(false, stoppedByUser: true).Action);
        Assert.Equal(TrayRestartAction.TrayRunning, policy.Evaluate(true, false).Action);
        Assert.Equal(TrayRestartAction.SkipGrace, policy.Evaluate(false, false).Action);
    }
}
