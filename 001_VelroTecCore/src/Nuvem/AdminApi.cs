using System.Text.Json;

namespace VelroTec.Core.Nuvem;

/// <summary>
/// Administration of the cloud: users, roles and plans, configuration keys, email invitations
/// and the audit log. Every operation is one call to the cloud. Nothing is computed or enforced here.
/// </summary>
public sealed class AdminApi
{
    public AdminApi(CloudSync cloud) => Cloud = cloud;

    public CloudSync Cloud { get; }

    /// <summary>
    /// Serializes the pairs as one JSON object; a null value is written as JSON null, and a
    /// repeated key throws because ToDictionary rejects duplicates.
    /// </summary>
    private static string Obj(params (string K, object? V)[] kv) =>
        JsonSerializer.Serialize(kv.ToDictionary(x => x.K, x => x.V));

    /// <summary>Every account as the cloud lists it.</summary>
    public async Task<List<AdminUser>> Users()
    {
        string json = await Cloud.Rpc("admin_usuarios", "{}");
        // The document is not disposed here, so its pooled buffers are only reclaimed by the
        // garbage collector.
        JsonDocument doc = JsonDocument.Parse(json);
        // The cloud must answer with an array; any other root kind makes EnumerateArray throw
        // InvalidOperationException.
        return doc.RootElement.EnumerateArray().Select(AdminUser.From).ToList();
    }

    /// <summary>One account's record.</summary>
    public async Task<AdminUser> User(string id)
    {
        string json = await Cloud.Rpc("admin_usuario", Obj(("conta", id)));
        JsonDocument doc = JsonDocument.Parse(json);
        return AdminUser.From(doc.RootElement);
    }

    /// <summary>
    /// A null until is sent as JSON null rather than left out, so the cloud receives the key either
    /// way.
    /// </summary>
    public Task SetPlan(string id, string plan, string? until = null) =>
        Cloud.Rpc("admin_definir_plano", Obj(("conta", id), ("plano", plan), ("ate", until)));

    public Task SetRole(string id, string role) =>
        Cloud.Rpc("admin_definir_papel", Obj(("conta", id), ("papel", role)));

    /// <summary>
    /// Disables or reenables an account through the cloud function.
    /// </summary>
    public Task SetDisabled(string id, bool disabled) =>
        Cloud.CloudFunction("admin-conta", Obj(("conta", id), ("acao", disabled ? "desativar" : "reativar")));

    /// <summary>
    /// Saves a configuration key and returns every string key's value the cloud answers with.
    /// </summary>
    public async Task<Dictionary<string, string>> SaveConfig(string key, string value)
    {
        string json = await Cloud.Rpc("admin_config_salvar", Obj(("chave", key), ("valor", value)));
        JsonDocument doc = JsonDocument.Parse(json);
        var result = new Dictionary<string, string>();
        // Only string values are kept; numbers, booleans, objects and nulls in the answer are
        // silently dropped.
        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
        {
            if (p.Value.ValueKind == JsonValueKind.String)
                result[p.Name] = p.Value.GetString() ?? "";
        }
        // Refreshes the loaded profile so the saved configuration takes effect at once.
        await Cloud.LoadProfile();
        // The profile is reloaded after the answer is parsed, so a malformed answer throws before
        // the reload happens.
        return result;
    }

    /// <summary>
    /// Recent audit entries, optionally one account's only.
    /// </summary>
    public async Task<List<AuditEntry>> Audit(string? account = null, int limit = 200)
    {
        // A null account is sent as JSON null and the limit is passed through unchecked, so zero
        // or negative values reach the cloud as given.
        string json = await Cloud.Rpc("admin_auditoria_ler", Obj(("conta", account), ("limite", limit)));
        JsonDocument doc = JsonDocument.Parse(json);
        return doc.RootElement.EnumerateArray().Select(AuditEntry.From).ToList();
    }

    /// <summary>The invitations the cloud lists.</summary>
    public async Task<List<InviteRow>> Invites()
    {
        string json = await Cloud.Rpc("admin_convites", "{}");
        JsonDocument doc = JsonDocument.Parse(json);
        // A row without a string email gets an empty email; the created and used stamps stay null
        // when absent.
        return doc.RootElement.EnumerateArray()
            .Select(e => new InviteRow(e.JStr("email") ?? "", e.JStr("criado"), e.JStr("usado"))).ToList();
    }

    /// <summary>
    /// Invites an email to sign in, trimmed and lower-cased.
    /// </summary>
    public Task Invite(string email) =>
        Cloud.Rpc("admin_convidar", Obj(("email", email.Trim().ToLowerInvariant())));

    /// <summary>
    /// Unlike Invite, the email is sent as given, so it must already be trimmed and lower-cased to
    /// match the stored invitation.
    /// </summary>
    public Task CancelInvite(string email) =>
        Cloud.Rpc("admin_convite_cancelar", Obj(("email", email)));
}
