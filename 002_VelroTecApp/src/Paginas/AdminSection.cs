namespace VelroTec.App.Paginas;

/// <summary>
/// The numeric values follow declaration order, so append new sections at the end.
/// </summary>
public enum AdminSection { Users, Config, Audit, Invites }
