/*
 * Turns the cloud's admin JSON into records for the admin panel. AdminUser and AuditEntry are each
 * built from one JsonElement through the JsonGet helpers. InviteRow holds a pending invite.
 * AdminSummary totals a list of users for the panel header.
 */
using System.Text.Json;

namespace VelroTec.Core.Nuvem;

/// <summary>Conta da nuvem, como o console a lista.</summary>
public sealed record AdminUser(string Id, string Email, string? Name, string Role,
    string Plan, string? PlanUntil, string? Created, string? LastLogin,
    bool Disabled, bool SecondFactor, long Sessions, long Records,
    string? LastSync, long Files, long Bytes, long LimitBytes)
{
    public bool IsAdmin => Role == "admin";
    /// <summary>
    /// Any plan other than exactly "pro" shows as "Grátis", including unknown values.
    /// </summary>
    public string PlanLabel => Plan == "pro" ? "Pro" : "Grátis";

    /// <summary>
    /// Arguments are positional and must stay in the record's parameter order. A null role becomes
    /// "usuario", a null plan becomes "gratis", and a null id or email becomes "".
    /// </summary>
    internal static AdminUser From(JsonElement e) => new(
        JsonGet.JStr(e, "usuario") ?? "", JsonGet.JStr(e, "email") ?? "",
        JsonGet.JStr(e, "nome"), JsonGet.JStr(e, "papel") ?? "usuario",
        JsonGet.JStr(e, "plano") ?? "gratis", JsonGet.JStr(e, "plano_ate"),
        JsonGet.JStr(e, "criado"), JsonGet.JStr(e, "ultimo_login"),
        JsonGet.JBool(e, "desativado"), JsonGet.JBool(e, "segunda_etapa"),
        JsonGet.JLong(e, "sessoes"), JsonGet.JLong(e, "registros"),
        JsonGet.JStr(e, "ultimo_sync"), JsonGet.JLong(e, "arquivos"),
        JsonGet.JLong(e, "bytes"), JsonGet.JLong(e, "limite_bytes"));

    /// <summary>Filtro do painel, no mesmo critério do console: texto e plano.</summary>
    public bool Matches(string text, string plan)
    {
        // An empty plan turns the plan filter off; otherwise the match is exact and
        // case-sensitive.
        if (plan.Length > 0 && Plan != plan) return false;
        // Blank or whitespace-only text matches every user the plan filter kept.
        if (text.Trim().Length == 0) return true;
        // The trimmed text is searched case-insensitively in the email or the name, with a null
        // name treated as "". For example, " ANA " matches the name "Mariana".
        return Email.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)
            || (Name ?? "").Contains(text.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Uma linha do registro de auditoria, como o console a escreve.</summary>
public sealed record AuditEntry(long Id, string When, string? AdminEmail, string Action,
    string? Account, string? AccountEmail, string Detail)
{
    /// <summary>
    /// Detail keeps "detalhe" as raw JSON text, or "{}" when the property is absent. Label falls
    /// back to the raw action string for any action it does not list.
    /// </summary>
    internal static AuditEntry From(JsonElement e) => new(
        JsonGet.JLong(e, "id"), JsonGet.JStr(e, "em") ?? "",
        JsonGet.JStr(e, "admin_email"), JsonGet.JStr(e, "acao") ?? "",
        JsonGet.JStr(e, "conta"), JsonGet.JStr(e, "conta_email"),
        e.TryGetProperty("detalhe", out var d) ? d.GetRawText() : "{}");

    /// <summary>A ação escrita para ser lida.</summary>
    public string Label => Action switch
    {
        "listar_usuarios" => "Viu a lista de contas",
        "ver_usuario" => "Abriu uma conta",
        "ler_registros" => "Leu os registros",
        "listar_arquivos" => "Viu os arquivos",
        "baixar_arquivo" => "Baixou um arquivo",
        "definir_papel" => "Mudou o papel",
        "definir_plano" => "Mudou o plano",
        "config_salvar" => "Mudou a configuração",
        "convidar" => "Convidou",
        "convite_cancelar" => "Cancelou um convite",
        "desativar" => "Desativou a conta",
        "reativar" => "Reativou a conta",
        _ => Action,
    };
}

/// <summary>Convite pendente, pelo e-mail que foi chamado.</summary>
public sealed record InviteRow(string Email, string Created, string? Used);

/// <summary>O que o topo do painel mostra.</summary>
public sealed record AdminSummary(int Accounts, int Pro, int Disabled, long Bytes)
{
    /// <summary>
    /// Each count and the sum walks the collection separately, and an empty list gives all zeros.
    /// </summary>
    public static AdminSummary Of(IReadOnlyCollection<AdminUser> u)
        => new(u.Count, u.Count(x => x.Plan == "pro"), u.Count(x => x.Disabled), u.Sum(x => x.Bytes));
}
