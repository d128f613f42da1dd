namespace VelroTec.Core.Database;

/// <summary>Falha do banco local, com o código de erro.</summary>
public sealed class BancoException : Exception
{
    public uint Code { get; }
    /// <summary>
    /// The code is embedded in the message: code 5 gives "banco local (5): …".
    /// </summary>
    public BancoException(uint code, string message) : base($"banco local ({code}): {message}") => Code = code;
}
