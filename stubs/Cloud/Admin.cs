// STAND-IN (part of the local cloud replacement, see Server.cs): the admin RPCs and function.
// Admin only (role "admin" and a session that passed the second factor); every admin action is
// written to the audit log.
using System.Text.Json.Nodes;

namespace VelroTec.CloudStandIn;

public sealed partial class CloudServer
{
    Reply AdminRpc(string name, JsonObject j, Conta who, Token tok)
    {
        if (!name.StartsWith("admin_")) return RestError(404, "PGRST202", "Função não existe: " + name);
        if (who.Papel != "admin" || !tok.Aal2) return RestError(403, "42501", "Só administradores, depois da segunda etapa.");
        var target = _db.Contas.FirstOrDefault(c => c.Id == j["conta"]?.GetValue<string>());
        var email = (j["email"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
        switch (name)
        {
            case "admin_usuarios":
                Audit(who, "listar_usuarios", null, new JsonObject());
                return Ok(new JsonArray(_db.Contas.Select(c => (JsonNode)UserRow(c)).ToArray()));
            case "admin_usuario" when target is not null:
                Audit(who, "ver_usuario", target, new JsonObject());
                return Ok(UserRow(target));
            case "admin_definir_plano" when target is not null:
                target.Plano = j["plano"]?.GetValue<string>() == "pro" ? "pro" : "gratis";
                target.PlanoAte = j["ate"]?.GetValue<string>();
                Audit(who, "definir_plano", target, new JsonObject { ["plano"] = target.Plano, ["ate"] = target.PlanoAte });
                return Ok(null);
            case "admin_definir_papel" when target is not null:
                var role = j["papel"]?.GetValue<string>() == "admin" ? "admin" : "usuario";
                if (role != "admin" && target.Papel == "admin" && _db.Contas.Count(c => c.Papel == "admin") == 1)
                    return RestError(400, "P0001", "Não dá para tirar o último admin.");
                target.Papel = role;
                Audit(who, "definir_papel", target, new JsonObject { ["papel"] = role });
                return Ok(null);
            case "admin_config_salvar":
                var key = j["chave"]?.GetValue<string>() ?? "";
                if (key.Length == 0) return RestError(400, "P0001", "Falta a chave.");
                _db.Config[key] = j["valor"]?.GetValue<string>() ?? "";
                Audit(who, "config_salvar", null, new JsonObject { ["chave"] = key, ["valor"] = _db.Config[key] });
                return Ok(new JsonObject(_db.Config.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))));
            case "admin_auditoria_ler":
                var limit = j["limite"]?.GetValue<int>() ?? 200;
                return Ok(new JsonArray(_db.Auditoria.Where(a => target is null || a.Conta == target.Id)
                    .OrderByDescending(a => a.Id).Take(Math.Max(limit, 0)).Select(a => (JsonNode)new JsonObject
                    {
                        ["id"] = a.Id, ["em"] = a.Em, ["admin_email"] = a.AdminEmail, ["acao"] = a.Acao,
                        ["conta"] = a.Conta, ["conta_email"] = a.ContaEmail, ["detalhe"] = JsonNode.Parse(a.Detalhe),
                    }).ToArray()));
            case "admin_convites":
                return Ok(new JsonArray(_db.Convites.Select(c => (JsonNode)new JsonObject
                    { ["email"] = c.Email, ["criado"] = c.Criado, ["usado"] = c.Usado }).ToArray()));
            case "admin_convidar" when email.Contains('@'):
                _db.Convites.RemoveAll(c => c.Email == email);
                _db.Convites.Add(new Convite { Email = email, Criado = Stamp });
                Audit(who, "convidar", null, new JsonObject { ["email"] = email });
                return Ok(null);
            case "admin_convite_cancelar":
                _db.Convites.RemoveAll(c => c.Email == email && c.Usado is null);
                Audit(who, "convite_cancelar", null, new JsonObject { ["email"] = email });
                return Ok(null);
            // The account's rows, and its files as links that work for ten minutes.
            case "admin_espelho" when target is not null:
                Audit(who, "ler_registros", target, new JsonObject());
                Audit(who, "listar_arquivos", target, new JsonObject());
                return Ok(new JsonObject
                {
                    ["linhas"] = new JsonArray(_db.Linhas.Where(l => l.Conta == target.Id && l.Json is not null).Select(RowJson).ToArray()),
                    ["arquivos"] = new JsonArray(_db.Arquivos.Where(a => a.Conta == target.Id).Select(a => (JsonNode)new JsonObject
                        { ["nome"] = a.Nome, ["tamanho"] = a.Tamanho, ["sha256"] = a.Sha, ["url"] = SignedLink(target.Id, a.Nome) }).ToArray()),
                });
        }
        return RestError(400, "P0001", "Pedido de admin inválido: " + name);
    }

    Reply AdminFunction(string name, JsonObject j, Conta who, Token tok)
    {
        if (name != "admin-conta") return RestError(404, "not_found", "Função não existe: " + name);
        if (who.Papel != "admin" || !tok.Aal2) return RestError(403, "42501", "Só administradores, depois da segunda etapa.");
        var target = _db.Contas.FirstOrDefault(c => c.Id == j["conta"]?.GetValue<string>());
        var action = j["acao"]?.GetValue<string>();
        if (target is null || target == who || action is not ("desativar" or "reativar"))
            return RestError(400, "P0001", "Pedido inválido.");
        target.Desativada = action == "desativar";
        // A disabled account loses its sessions at once.
        if (target.Desativada) _db.Tokens.RemoveAll(t => t.Conta == target.Id);
        Audit(who, action, target, new JsonObject());
        return Ok(new JsonObject { ["desativado"] = target.Desativada });
    }

    JsonObject UserRow(Conta c)
    {
        var files = _db.Arquivos.Where(a => a.Conta == c.Id).ToList();
        var p = Profile(c, false);
        return new JsonObject
        {
            ["usuario"] = c.Id, ["email"] = c.Email, ["nome"] = c.Nome, ["papel"] = c.Papel, ["plano"] = Plan(c),
            ["plano_ate"] = c.PlanoAte, ["criado"] = c.Criado, ["ultimo_login"] = c.UltimoLogin, ["desativado"] = c.Desativada,
            ["segunda_etapa"] = c.Fatores.Any(f => f.Status == "verified"), ["sessoes"] = _db.Tokens.Count(t => t.Conta == c.Id && t.Vence > Now && t.Usado == 0),
            ["registros"] = p["registros"]!.DeepClone(), ["ultimo_sync"] = c.UltimoSync, ["arquivos"] = files.Count,
            ["bytes"] = files.Sum(a => a.Tamanho), ["limite_bytes"] = p["limite_bytes"]!.DeepClone(),
        };
    }

    void Audit(Conta admin, string action, Conta? target, JsonObject detail) => _db.Auditoria.Add(new Auditoria
    {
        Id = _db.Auditoria.Count + 1, Em = Stamp, AdminEmail = admin.Email, Acao = action,
        Conta = target?.Id, ContaEmail = target?.Email, Detalhe = detail.ToJsonString(),
    });
}
