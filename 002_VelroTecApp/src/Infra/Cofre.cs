using VelroTec.Core.Nuvem;
using Windows.Security.Credentials;

namespace VelroTec.App.Infra;

/// <summary>Cofre de senhas do Windows (Gerenciador de Credenciais). Os segredos vivem no perfil do
/// usuário, nunca em disco legível nem na nuvem.</summary>
public sealed class Cofre : ISecretStore
{
    /// <summary>
    /// Each of these names is a separate vault resource, so one kind of secret can be replaced or
    /// deleted without touching the others.
    /// </summary>
    public const string Nuvem = "VelroTec · nuvem";
    public const string WiFi = "VelroTec · Wi-Fi do MyChron";
    public const string Alfano = "VelroTec · PIN do Alfano";

    // Um recurso por tipo de segredo: mexer num não toca o outro.
    private readonly PasswordVault _vault = new();

    public Cofre(string resource = Nuvem) => Resource = resource;

    private string Resource { get; }

    public string? Get(string account)
    {
        try
        {
            // Retrieve throws when this resource has no credential for the account. The catch
            // turns that into null, so callers never see an exception for a missing secret.
            var credential = _vault.Retrieve(Resource, account);
            // Retrieve hands back the credential without its password. It must be filled in here
            // before Password is read.
            credential.RetrievePassword();
            return credential.Password;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Set(string value, string account)
    {
        // Removing first makes Set replace the stored value. Otherwise it would try to add a
        // second entry for the same resource and account.
        Delete(account);
        _vault.Add(new PasswordCredential(Resource, account, value));
    }

    public void Delete(string account)
    {
        try { _vault.Remove(_vault.Retrieve(Resource, account)); }
        catch (Exception) { /* nunca havia guardado */ }
    }
}
