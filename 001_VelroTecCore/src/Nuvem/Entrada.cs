namespace VelroTec.Core.Nuvem;

using VelroTec.Core.Nucleo;

/// <summary>Which cloud failure an exception stands for, if any.</summary>
public static class CloudErrors
{
    /// <summary>
    /// Only a NucleoException from domain 7 counts as a cloud failure; its Code is cast straight to
    /// CloudError, and every other exception gives null.
    /// </summary>
    public static CloudError? Kind(Exception e) => e is NucleoException { Domain: NucleoException.Conta } n ? (CloudError)n.Code : null;
}

/// <summary>Where the app should start, and as whom, the first decision of the app.</summary>
public abstract record CloudEntry
{
    public sealed record SignIn() : CloudEntry;

    public sealed record App(string Root, bool IsNew, string UserId, string? Email) : CloudEntry;

    /// <summary>
    /// The core answers with a leading byte: 1 means the fields for App follow in order (root,
    /// is-new, user id, optional email), and any other value means sign in.
    /// </summary>
    public static CloudEntry Decide(string baseRoot, string? session) =>
        Nucleo.Call(Op.ContaEntrada,
            w => { w.Str(baseRoot); w.OptStr(session); },
            r => r.U8() == 1 ? new App(r.Str(), r.Bool(), r.Str(), r.OptStr()) : (CloudEntry)new SignIn());
}

/// <summary>The app's picture of the cloud; never the source of truth.</summary>
public abstract record CloudState
{
    public sealed record Off() : CloudState;
    public sealed record SignedOut() : CloudState;
    public sealed record Syncing() : CloudState;
    public sealed record Idle() : CloudState;
    public sealed record Offline(string Message) : CloudState;
    public sealed record Failed(string Message) : CloudState;

    /// <summary>
    /// The wildcard arm gives an empty label for any state outside the six listed here.
    /// </summary>
    public string Label => this switch
    {
        Off => "desligada",
        SignedOut => "sem login",
        Syncing => "sincronizando…",
        Idle => "em dia",
        Offline => "sem conexão",
        Failed => "erro",
        _ => "",
    };

    /// <summary>What is worth showing beside the word, and only when there is something to say.</summary>
    public string? Detail => (this as Offline)?.Message ?? (this as Failed)?.Message;
}
