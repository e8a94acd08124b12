using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Crosscurrent.Launcher;

// Frame-driven tweens — the launcher has no storyboard/compositor-animation
// layer, so each effect is a pure function of normalized time published via
// TopLevel.RequestAnimationFrame. Values go through an attached TranslateTransform.
// All static by design: effect orchestration touches several foreign controls.
public static class Motion
{
    // ── Easings (t in 0..1) ─────────────────────────────────────────────
    public static double OutCubic(double t) => 1 - Math.Pow(1 - t, 3);
    public static double OutQuint(double t) => 1 - Math.Pow(1 - t, 5);
    public static double InCubic(double t)  => t * t * t;
    public static double InOutSine(double t) => -(Math.Cos(Math.PI * t) - 1) / 2;
    // "Back" with a small amplitude — lands, then settles a couple of px.
    public static double OutBack(double t) => 1 + 2.4 * Math.Pow(t - 1, 3) + 1.4 * Math.Pow(t - 1, 2);
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;

    // Drive apply(p) from 0→1 over ms (after delayMs), frame-locked to `host`.
    // Completes on its own at p=1; honors cancellation between frames. A cancelled
    // animation simply stays where it stopped.
    public static Task Tween(Visual host, double ms, Func<double, double> ease,
                             Action<double> apply, CancellationToken ct = default,
                             double delayMs = 0)
    {
        var top = TopLevel.GetTopLevel(host);
        // Without a top level there are no frames, so the final pose is applied at once.
        if (top == null) { apply(1); return Task.CompletedTask; }   // headless/off-screen
        var tcs = new TaskCompletionSource();
        TimeSpan? start = null;
        if (delayMs <= 0) apply(ease(0)); // pin the START frame — without it the
                                          // first RAF after a re-show would flash
                                          // the home pose before the rise begins
        void OnFrame(TimeSpan now)
        {
            // Cancellation completes the task normally rather than as cancelled, leaving the last
            // applied pose.
            if (ct.IsCancellationRequested) { tcs.TrySetResult(); return; }
            start ??= now;
            // Time counts from the first frame, not from the call. With ms=420 and delayMs=100,
            // 310 ms in gives (310-100)/420=0.5. During the delay the value is negative and clamps
            // to 0.
            var p = Math.Clamp(((now - start.Value).TotalMilliseconds - delayMs) / ms, 0, 1);
            apply(ease(p));
            if (p < 1) top.RequestAnimationFrame(OnFrame);
            else tcs.TrySetResult();
        }
        top.RequestAnimationFrame(OnFrame);
        return tcs.Task;
    }

    /// <summary>
    /// An existing TranslateTransform is reused. Any other kind of transform is replaced.
    /// </summary>
    public static TranslateTransform EnsureTranslateTransform(Visual v)
        => v.RenderTransform as TranslateTransform ?? new TranslateTransform().Also(t => v.RenderTransform = t);

    // Fade+rise presets
    public static Task Rise(Visual v, double ms = 420, double delayMs = 0, double dy = 16, CancellationToken ct = default)
    {
        // The hidden start pose is set before the tween, so the element stays invisible through
        // any delay. Tween only pins the start pose itself when there is no delay.
        var tr = EnsureTranslateTransform(v); v.Opacity = 0; tr.Y = dy;
        return Tween(v, ms, OutQuint, p => { v.Opacity = p; tr.Y = dy * (1 - p); }, ct, delayMs);
    }
}

/// <summary>
/// Runs f on t, then returns the same t so the call can be chained.
/// </summary>
static class MotionExt { public static T Also<T>(this T t, Action<T> f) { f(t); return t; } }
