/*
 * Names the five settings sections, and every one except Files matches a name in Icon.
 */
namespace VelroTec.App.Paginas;

public enum ConfigSection { Appearance, Account, Download, Files, About }
