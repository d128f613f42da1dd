namespace VelroTec.Core.Analise;
/// <summary>Values on the playhead. Brake and throttle are estimates from longitudinal g;
/// the data has no pedal channels, and the cards say so.</summary>
public readonly record struct OnboardValues(
    double? Speed, double? Rpm, double? Lon, double? Lat, double LapTime, double? Delta, int Index)
{
    /// <summary>Brake estimate: fades in at 0.2 g of deceleration, saturates at the scale's
    /// maximum g. The 0.1 floor on the range keeps a maximum near 0.2 g from dividing by zero.</summary>
    public static double Brake(double lon, double max) => Math.Min(1, Math.Max(0, (-lon - 0.2) / Math.Max(0.1, max - 0.2)));

    /// <summary>Throttle estimate: on while accelerating at all (small tolerance above zero).</summary>
    public static bool Throttle(double lon) => lon > 0.05;
}

/// <summary>Bar scales of the driver. Rpm: redline on top. Brake and G: the value of
/// a full bar.</summary>
public readonly record struct OnboardScale(double Rpm = 8000, double Brake = 0.8, double G = 3)
{
    /// <summary>
    /// Without this constructor, new OnboardScale() would zero every field instead of using these
    /// defaults.
    /// </summary>
    public OnboardScale() : this(8000, 0.8, 3) { }
}
