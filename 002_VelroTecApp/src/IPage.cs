using Microsoft.UI.Xaml;

namespace VelroTec.App;

/// <summary>Uma página da sidebar de ícones: sidebar (filtros + submenu) e detalhe.</summary>
public interface IPage
{
    /// <summary>
    /// Either part may be null, so hosts must cope with a page that lacks a sidebar or a detail.
    /// </summary>
    FrameworkElement? Sidebar { get; }
    FrameworkElement? Detail { get; }
    void Refresh();
}
