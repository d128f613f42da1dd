using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Analise.Input;

/// <summary>O que o catálogo diz de um canal de entrada, só pelo id.</summary>
public static class InputCatalog
{
    /// <summary>Um canal do motor (rotação, temperaturas da água e do escape…): sem motor ligado não diz nada.</summary>
    public static bool IsEngine(string channelId) => ChannelCatalog.Channel(channelId)?.Category == ChannelCategory.Engine;
}
