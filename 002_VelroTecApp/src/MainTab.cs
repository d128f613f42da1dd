namespace VelroTec.App;

/// <summary>Um dos ícones do rail principal: cada um decide a página principal.</summary>
public enum MainTab
{
    /// <summary>
    /// The numeric values follow declaration order, so reordering the members changes them.
    /// </summary>
    Download,
    Database,
    Analise,
    Config,
    Admin,
}
