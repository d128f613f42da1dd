namespace VelroTec.Core.Nucleo;

/// Deslocamento (dx,dy) do desenho.
public readonly record struct Shift(double Dx, double Dy)
{
    /// <summary>
    /// Identity offset: no displacement.
    /// </summary>
    public static readonly Shift Zero = new(0, 0);
}
