/*
 * Lists the code purposes and declares a secret store that gets, sets and deletes one string value
 * for each account.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using VelroTec.Core.Formato;
using VelroTec.Core.Nuvem;

namespace VelroTec.Core.Nuvem;

public enum CodeKind { SignIn, SignUp, Recovery }

public interface ISecretStore
{
    string? Get(string account);

    void Set(string value, string account);

    void Delete(string account);
}
