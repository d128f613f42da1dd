namespace VelroTec.Core.Analise;

/// <summary>
/// Values follow order, from Speed = 0 to Delta = 7.
/// </summary>
public enum OnboardStat { Speed, Rpm, Brake, Throttle, G, Map, Lap, Delta }
