namespace VelroTec.Core.Dash;

/// <summary>Transferência que reporta a vazão real (bytes por segundo)</summary>
public interface ISlowTransfer
{
    /// <summary>
    /// As a worked example, 1,000,000 bytes at 250,000 bytes per second take 4 s. Guard zero before
    /// dividing by it.
    /// </summary>
    double BytesPerSecond { get; }
}
