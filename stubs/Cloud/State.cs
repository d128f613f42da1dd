// STAND-IN (part of the local cloud replacement, see Server.cs): what it keeps, saved whole to
// estado.json in its folder after every change; file bytes live beside it under arquivos/.
using System.Security.Cryptography;

namespace VelroTec.CloudStandIn;

public sealed class Estado
{
    public List<Conta> Contas { get; set; } = [];
    public List<Token> Tokens { get; set; } = [];
    public List<Codigo> Codigos { get; set; } = [];
    public List<Desafio> Desafios { get; set; } = [];
    public List<Linha> Linhas { get; set; } = [];
    public List<Arquivo> Arquivos { get; set; } = [];
    public Dictionary<string, string> Config { get; set; } = [];
    public List<Auditoria> Auditoria { get; set; } = [];
    public List<Convite> Convites { get; set; } = [];
    public long Seq { get; set; }
}

public sealed class Conta
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string Senha { get; set; } = "";
    public string? Nome { get; set; }
    public string Papel { get; set; } = "usuario";
    public string Plano { get; set; } = "gratis";
    public string? PlanoAte { get; set; }
    public string Criado { get; set; } = "";
    public string? UltimoLogin { get; set; }
    public string? UltimoSync { get; set; }
    public bool Confirmada { get; set; }
    public bool Desativada { get; set; }
    public List<Fator> Fatores { get; set; } = [];
}

public sealed record Fator(string Id, string Nome, string Segredo)
{
    public string Status { get; set; } = "unverified";
}

public sealed record Token(string Access, string Refresh, string Conta, long Vence, bool Aal2)
{
    /// <summary>The sign-in this token comes from, carried through its renewals; sign-out ends them all.</summary>
    public string Sessao { get; init; } = "";
    /// <summary>When its refresh token was used (0 = not yet); it is still taken for a short while after.</summary>
    public long Usado { get; set; }
}
public sealed record Codigo(string Email, string Tipo, string Valor, long Vence);
public sealed record Desafio(string Id, string Fator, long Vence);
/// <summary>One synced row; a null Json is a deletion. Seq orders the changes for download.</summary>
public sealed record Linha(string Conta, string Colecao, string Id, string? Json, double? Ordem, long Em, long Seq);
public sealed record Arquivo(string Conta, string Nome, long Tamanho, string Sha);

public sealed class Auditoria
{
    public long Id { get; set; }
    public string Em { get; set; } = "";
    public string? AdminEmail { get; set; }
    public string Acao { get; set; } = "";
    public string? Conta { get; set; }
    public string? ContaEmail { get; set; }
    public string Detalhe { get; set; } = "{}";
}

public sealed class Convite
{
    public string Email { get; set; } = "";
    public string Criado { get; set; } = "";
    public string? Usado { get; set; }
}

/// <summary>RFC 6238 codes: HMAC-SHA1 over 30-second steps, six digits, one step either side.</summary>
public static class Totp
{
    public static bool Valid(string secret, string code, long unixSeconds) =>
        code.Length == 6 && Enumerable.Range(-1, 3).Any(d => Code(secret, unixSeconds / 30 + d) == code);

    static string Code(string secret, long step)
    {
        var key = new List<byte>();
        for (int bits = 0, acc = 0, i = 0; i < secret.Length; i++)
        {
            acc = (acc << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(secret[i]);
            if ((bits += 5) >= 8) key.Add((byte)(acc >> (bits -= 8)));
        }
        var msg = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        var h = HMACSHA1.HashData(key.ToArray(), msg);
        var o = h[^1] & 15;
        var n = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (n % 1_000_000).ToString("D6");
    }
}
