/*
 * Names the five database sections, matching the database submenu names in Icon.
 */
namespace VelroTec.App.Paginas;

public enum DbSection { Sessions, Drivers, Tracks, Championships, Math }
