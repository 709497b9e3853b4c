namespace WindowsRepairAssistant.Diagnostics;

/// <summary>
/// One snapshot of the laptop battery: its design capacity, how much
/// charge it can hold after years of use (wear), and how full it is now.
/// </summary>
internal sealed record BatteryInfo(long DesignCapacity, long FullChargeCapacity,
    int? ChargePercent)
{
    /// <summary>0 (new) to 1 (worn out), as a fraction.</summary>
    public double WearFraction => DesignCapacity <= 0
        ? 0 : Math.Clamp(1.0 - FullChargeCapacity / (double)DesignCapacity, 0, 1);
}
