/*
 * Pure helpers for a pulsing highlight: a periodic 0–1 intensity and an RGB colour mix.
 */
using System.Drawing;

namespace EvdeVex.Core.WhatsNew;

public static class AttentionPulse
{
    public static double Phase(double elapsedMs, double durationMs, double periodMs)
    {
        if (periodMs <= 0 || elapsedMs < 0 || elapsedMs >= durationMs) return 0;
        // Raised cosine: 0 at each period start and 1 at half a period; the value is 0 outside the
        // duration.
        return Math.Clamp((1 - Math.Cos(2 * Math.PI * elapsedMs / periodMs)) / 2, 0, 1);
    }

    public static Color Blend(Color a, Color b, double t)
    {
        int Mix(int x, int y) => (int)Math.Round(x + ((y - x) * t));
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb(Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B));
    }
}
