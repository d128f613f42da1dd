/*
 * Turns Alfano failures into one exception type that carries a kind, a user-facing Portuguese
 * message and a flag saying whether the device is gone. From runs a core call and maps core errors
 * of the Alfano domain to a kind by their code. Other exceptions pass through unchanged.
 */
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

public sealed partial class AlfanoException : Exception, IDeviceGoneError
{
    public AlfanoErrorKind Kind { get; }

    public AlfanoException(AlfanoErrorKind kind) : base(Text(kind)) => Kind = kind;

    /// <summary>
    /// Only Timeout and NotConnected count as the device being gone, while a short reply or bad
    /// checksum does not.
    /// </summary>
    public bool DeviceIsGone => Kind is AlfanoErrorKind.Timeout or AlfanoErrorKind.NotConnected;

    /// <summary>
    /// Any kind not listed, including a value outside the enum, falls through to the PIN message.
    /// </summary>
    public static string Text(AlfanoErrorKind k) => k switch
    {
        AlfanoErrorKind.ShortReply => "O Alfano respondeu incompleto.",
        AlfanoErrorKind.BadChecksum => "Dados do Alfano corrompidos na transmissão.",
        AlfanoErrorKind.Timeout => "O Alfano parou de responder. Aperte o botão do Bluetooth e tente de novo.",
        AlfanoErrorKind.NotConnected => "Alfano desconectado. Aperte o botão do Bluetooth no Alfano.",
        AlfanoErrorKind.BluetoothOff => "O Bluetooth do computador está desligado.",
        AlfanoErrorKind.BluetoothDenied =>
            "O VelroTec não tem permissão de Bluetooth (Configurações > Privacidade e segurança > Bluetooth).",
        AlfanoErrorKind.InvalidFile => "Arquivo do Alfano inválido.",
        AlfanoErrorKind.UnknownSession => "Sessão não encontrada no Alfano. Atualize a lista.",
        AlfanoErrorKind.NoBluetooth => "Este computador não tem Bluetooth.",
        _ => "PIN do Alfano não informado ou incorreto.",
    };

    /// <summary>Traduz o erro do núcleo no domínio do Alfano para a exceção nativa: SHORT_REPLY→ShortReply,
    /// BAD_CHECKSUM→BadChecksum, e todo o resto vira InvalidFile.</summary>
    internal static T From<T>(Func<T> body)
    {
        try
        {
            return body();
        }
        catch (NucleoException e) when (e.Domain == NucleoException.Alfano)
        {
            // Code 1 gives ShortReply and 2 gives BadChecksum, while any other code, for example
            // 7, becomes InvalidFile.
            var kind = e.Code switch
            {
                1 => AlfanoErrorKind.ShortReply,
                2 => AlfanoErrorKind.BadChecksum,
                _ => AlfanoErrorKind.InvalidFile,
            };
            // The core exception is not kept as the inner exception, so only the kind reaches the
            // caller.
            throw new AlfanoException(kind);
        }
    }
}
