/*
 * Describes a connected data logger and converts its model between the enum and the text stored in
 * JSON. Id, DisplayName, Title and FolderName fall back from name to serial to host, each in its
 * own order. FromJson reads the model text back through FromRaw, so the strings written by Raw
 * must stay in step with it.
 */
using System.Text.Json;
using VelroTec.Core.Formato;

namespace VelroTec.Core.Database;

public static class DeviceModelText
{
    public static string Raw(this DeviceModel m) => m switch
    {
        DeviceModel.MyChron6 => "MyChron 6",
        DeviceModel.MyChron5 => "MyChron 5",
        DeviceModel.Alfano6 => "Alfano 6",
        _ => "MyChron",
    };

    /// <summary>
    /// Any text that is not one of the three names, including the "MyChron" that Raw produces for
    /// Unknown, maps back to Unknown.
    /// </summary>
    public static DeviceModel FromRaw(string s) => s switch
    {
        "MyChron 6" => DeviceModel.MyChron6,
        "MyChron 5" => DeviceModel.MyChron5,
        "Alfano 6" => DeviceModel.Alfano6,
        _ => DeviceModel.Unknown,
    };

    public static string Brand(this DeviceModel m) => m == DeviceModel.Alfano6 ? "Alfano" : "MyChron";

    public static DeviceModel FromIdentifier(string identifier)
    {
        // Sends the identifier and reads back one byte. Only 5 and 6 are mapped, so this path
        // never yields Alfano6.
        byte n = Nucleo.Nucleo.Value<byte>(Nucleo.Op.DeviceModel,
            w => w.Str(identifier),
            r => r.U8());
        return n switch
        {
            5 => DeviceModel.MyChron5,
            6 => DeviceModel.MyChron6,
            _ => DeviceModel.Unknown,
        };
    }
}

public sealed record DeviceInfo(
    string Name, uint Serial, string Firmware = "",
    DeviceModel Model = DeviceModel.Unknown,
    string Host = "", string WifiConfigName = "",
    int? StcpVersion = null, string? DeviceInfoLayout = null)
{
    /// <summary>
    /// A zero serial counts as absent, so the host string becomes the identity.
    /// </summary>
    public string Id => Serial != 0U ? Inv.S(Serial) : Host;

    /// Nome com fallback para o Id se vazio.
    public string DisplayName => Name.Length > 0 ? Name : Id;

    /// <summary>
    /// With an empty name, serial 1234 and model MyChron5, this gives "MyChron 5 · 1234".
    /// </summary>
    public string Title => Name.Length > 0 ? Name : Serial != 0U ? $"{DeviceModelText.Raw(Model)} · {Serial}" : Host;

    /// Pasta nomeada: "MyChron - mychron.local" (ou "Alfano - ...").
    public string FolderName => DeviceModelText.Brand(Model) + " - " + DisplayName;

    public string ToJson() => new JObj()
        .Str("name", Name).Int("serial", Serial).Str("firmware", Firmware)
        .Str("model", DeviceModelText.Raw(Model)).Str("host", Host)
        .Str("wifiConfigName", WifiConfigName)
        .OptInt("stcpVersion", StcpVersion)
        .OptStr("deviceInfoLayout", DeviceInfoLayout)
        .ToString();

    public static DeviceInfo FromJson(JsonElement e) => new(
        JRead.ReqS(e, "name"),
        (uint)JRead.L(e, "serial"),
        JRead.S(e, "firmware"),
        DeviceModelText.FromRaw(JRead.OptS(e, "model")),
        JRead.S(e, "host"),
        JRead.S(e, "wifiConfigName"),
        JRead.OptI(e, "stcpVersion"),
        JRead.OptS(e, "deviceInfoLayout"));
}
