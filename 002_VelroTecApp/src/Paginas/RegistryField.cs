/*
 * Describes one text field of a registry record, pairing an id and title with delegates that read
 * and write its string value.
 */
using VelroTec.App.Dialogos;
using VelroTec.App.Infra;
using VelroTec.Core.Database;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace VelroTec.App.Paginas;

/// <summary>
/// Get and Set receive the record to act on; unless given, Placeholder is empty, ListWidth null and
/// Multiline false.
/// </summary>
public sealed record RegistryField(string Id, string Title,
    Func<IRegistryRecord, string> Get, Action<IRegistryRecord, string> Set,
    string Placeholder = "", double? ListWidth = null, bool Multiline = false);
