/*
 * The owner calls To to move Value gradually toward a target, or Set to jump there at once. Every
 * change invalidates the owner, whose paint code reads Value; Blend mixes two colours by such an
 * amount.
 */
namespace WindowsRepairAssistant.Ui;

/// <summary>Eases a 0..1 value toward a target on a timer. The timer is disposed
/// together with its owner.</summary>
sealed class HoverAnimation
{
    private readonly Control owner;
    private float target;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 15 };

    public HoverAnimation(Control owner)
    {
        this.owner = owner;
        timer.Tick += delegate { Step(); };
        owner.Disposed += delegate { timer.Dispose(); };
    }

    public float Value { get; private set; }

    public void Set(float value)
    {
        timer.Stop();
        Value = target = value;
        owner.Invalidate();
    }

    public void To(float value)
    {
        target = value;
        // The timer starts only if Value is not already within 0.001 of the target, and a second
        // call never restarts a running timer.
        if (Math.Abs(Value - target) > 0.001f && !timer.Enabled) timer.Start();
    }

    private void Step()
    {
        // Value moves 0.16 per 15 ms tick and stops exactly at the target. Going from 0 to 1 takes
        // seven ticks, about 105 ms.
        Value = Value < target
            ? Math.Min(target, Value + 0.16f)
            : Math.Max(target, Value - 0.16f);
        owner.Invalidate();
        if (Math.Abs(Value - target) < 0.001f) timer.Stop();
    }

    /// <summary>Blend two colors; 0 = from, 1 = to.</summary>
    public static Color Blend(Color from, Color to, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        // Alpha is not carried over, so the result is always opaque. Blend(black, white, 0.25)
        // gives 63 in each channel, because the cast truncates 63.75.
        return Color.FromArgb(
            (int)(from.R + (to.R - from.R) * amount),
            (int)(from.G + (to.G - from.G) * amount),
            (int)(from.B + (to.B - from.B) * amount));
    }
}
