/*
 * Holds the icon glyphs that the interface draws, each as a one-character string constant. They
 * are grouped by where they appear: the main rail, the database and settings submenus, then
 * general actions. Because these are const fields, each value is copied into the calling code at
 * compile time, so code in other assemblies sees a change only after it is rebuilt.
 */
namespace VelroTec.App.Infra;

/// <summary>Glifos Segoe MDL2 usados na interface.</summary>
public static class Icon
{
    // Itens do rail principal
    public const string Download = "\uE896";
    public const string Database = "\uE8F1";
    public const string Analysis = "\uE9D2";
    public const string Settings = "\uE713";

    // Submenu do banco
    public const string Sessions = "\uE8FD";
    /// <summary>
    /// Drivers holds the same code point as People, so both names draw the same glyph.
    /// </summary>
    public const string Drivers = "\uE716";
    public const string Tracks = "\uE7C1";
    public const string Championships = "\uE734";
    public const string Math = "\uE8EF";

    // Submenu de ajustes
    public const string Appearance = "\uE790";
    public const string Folder = "\uE8B7";
    /// <summary>
    /// Info repeats this code point, so editing About leaves Info unchanged.
    /// </summary>
    public const string About = "\uE946";

    // Outros
    public const string Cloud = "\uE753";
    public const string Sidebar = "\uE700";
    public const string Search = "\uE721";
    public const string Import = "\uE8B5";
    public const string Export = "\uEDE1";
    public const string Trash = "\uE74D";
    public const string Close = "\uE711";
    public const string Warning = "\uE7BA";
    public const string Check = "\uE73E";
    public const string Box = "\uE739";
    public const string BoxOn = "\uE73A";
    public const string BoxSome = "\uE73C";
    /// <summary>
    /// ChevronDown holds the same code point, so either name gives this glyph.
    /// </summary>
    public const string Chevron = "\uE70D";
    public const string UpDown = "\uE8CB";
    public const string Swap = "\uE8AB";
    public const string Add = "\uE710";
    /// <summary>
    /// ZoomIn is this same code point, while ZoomOut has a different one.
    /// </summary>
    public const string Zoom = "\uE8A3";
    public const string Full = "\uE9A6";
    public const string Info = "\uE946";

    public const string Account = "\uE77B";
    public const string Mail = "\uE715";
    public const string Key = "\uE8D7";
    public const string Sync = "\uE895";

    public const string Play = "\uE768";
    public const string Eye = "\uE7B3";
    public const string RotateLeft = "\uE7A7";
    public const string RotateRight = "\uE7A6";
    public const string FitAll = "\uE740";
    public const string ChevronDown = "\uE70D";
    public const string ZoomIn = "\uE8A3";
    public const string ZoomOut = "\uE71F";
    public const string ArrowUp = "\uE74A";
    public const string ArrowDown = "\uE74B";
    public const string ArrowLeft = "\uE72B";
    public const string ArrowRight = "\uE72A";
    public const string Reset = "\uE777";
    public const string More = "\uE712";
    public const string Circle = "\uEA3A";
    public const string CircleOn = "\uECCC";
    public const string Calendar = "\uE787";
    public const string Shield = "\uEA18";
    public const string People = "\uE716";
    public const string History = "\uE81C";
    public const string Note = "\uE90A";
    public const string Edit = "\uE70F";
    public const string Map = "\uE707";
    /// <summary>
    /// Chart shares its code point with Analysis, so the two must be edited separately.
    /// </summary>
    public const string Chart = "\uE9D2";
    public const string Refresh = "\uE72C";
}
