/*
 * Runs cloud scenarios end to end against a CloudServer on loopback that the Cloud helper starts
 * for each test. Cloud gives the server its own temporary folder and captures every line the
 * server prints, so confirmation codes can be read back. It then builds accounts, signed-in data
 * folders and imported sessions on top of that server. The tests cover sign-up, sign-in, token
 * renewal, account changes and deletion, sync between two folders, and the offline state once the
 * server is gone.
 */
using System.Text.RegularExpressions;
using VelroTec.CloudStandIn;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Nuvem;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

/// <summary>A cloud stand-in on loopback for one test, with what it printed (the codes).</summary>
public sealed class Cloud : IAsyncDisposable
{
    /// <summary>
    /// Each Cloud gets its own temporary folder; the server keeps its data in the "servidor"
    /// subfolder and test folders go beside it.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("velro-nuvem-").FullName;
    /// <summary>
    /// Server output arrives through a callback, so every read and write of this list locks on it.
    /// </summary>
    public readonly List<string> Printed = [];
    public CloudServer Server = null!;
    /// <summary>
    /// The key must equal the one passed to CloudServer.Start. The URL is read from the running
    /// server rather than built from the 0 given as port.
    /// </summary>
    public CloudConfig Config => CloudConfig.Make(Server.Url, "chave-teste")!;

    public static async Task<Cloud> Start(int tokenSeconds = 3600, params string[] admins)
    {
        var c = new Cloud();
        c.Server = await CloudServer.Start(Path.Combine(c.Dir, "servidor"), 0, "chave-teste", tokenSeconds, admins,
            line => { lock (c.Printed) c.Printed.Add(line); });
        return c;
    }

    public string Code(string email)
    {
        lock (Printed) return Regex.Match(Printed.Last(l => l.Contains(email)), @"(\d{6})$").Value;
    }

    /// <summary>An account created and confirmed with the code the server printed; the login keeps its session.</summary>
    public async Task<CloudLogin> Account(string email, string password = "senha123", ISecretStore? store = null)
    {
        var login = new CloudLogin(Config, store ?? new MemorySecretStore());
        // CreateAccount must return false for a new address; the printed code then confirms it as
        // a sign-up.
        Assert.False(await login.CreateAccount(email, password));
        await login.Confirm(email, Code(email), CodeKind.SignUp);
        return login;
    }

    /// <summary>A data folder signed in to the account: its store and its sync.</summary>
    public (SessionDatabase Db, CloudSync Sync) Folder(CloudLogin login)
    {
        // A fresh GUID folder under Dir gives every call its own data root. With a session, Decide
        // must choose the app, not the sign-in screen.
        var entry = Assert.IsType<CloudEntry.App>(CloudEntry.Decide(Path.Combine(Dir, Guid.NewGuid().ToString("N")), login.Session!.Text));
        var db = new SessionDatabase(entry.Root);
        var store = new MemorySecretStore();
        // The sync gets its own secret store, seeded with the login's session under the server
        // base. It signs in with that session without sharing the login's store.
        store.Set(login.Session!.Text, Config.Base);
        return (db, new CloudSync(db.Bank, db.Root, Config, store));
    }

    /// <summary>Two sessions (drivers Ana and Bruno) imported into the folder; their ids in that order.</summary>
    public string[] Import(SessionDatabase db)
    {
        var src = Directory.CreateTempSubdirectory("velro-origem-").FullName;
        Library.ImportFiles(db, new[] { "Ana", "Bruno" }.Select(d =>
        {
            var s = XrkTests.Session();
            s.Driver = d;
            return XrkFile.Write(Path.Combine(src, d + ".xrk"), s);
        }).ToList());
        // Import copies the files into the folder, so the source folder can be removed at once.
        Directory.Delete(src, true);
        // The import leaves the driver empty; it is tagged as the tags panel does.
        foreach (var e in db.Entries()) db.Update([e.Id], t => t.Driver = Path.GetFileNameWithoutExtension(e.Session.FileName));
        // Ids come back in driver order, not import order.
        return db.Entries().OrderBy(e => e.Value(DatabaseField.Driver)).Select(e => e.Id).ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        // The server writes into Dir, so it stops before the folder is deleted.
        await Server.DisposeAsync();
        Directory.Delete(Dir, true);
    }
}

public class CloudTests
{
    static CloudError? Kind(Exception e) => CloudErrors.Kind(e);

    [Fact]
    public async Task NewAccountConfirmedWithPrintedCodeOpensItsFolder()
    {
        await using var cloud = await Cloud.Start();
        var store = new MemorySecretStore();
        var login = await cloud.Account("ana@example.com", store: store);
        // Confirming stores the session text in the secret store, keyed by the server base.
        Assert.Equal(login.Session!.Text, store.Get(cloud.Config.Base));
        var root = Path.Combine(cloud.Dir, "base");
        var entry = Assert.IsType<CloudEntry.App>(CloudEntry.Decide(root, store.Get(cloud.Config.Base)));
        // The app folder is the user id under the given root. The first Decide reports it as new
        // and a second Decide reports the same folder as existing. With no session, Decide sends
        // the user to sign-in.
        Assert.Equal(Path.Combine(root, login.Session.UserId), entry.Root);
        Assert.True(entry.IsNew);
        Assert.False(((CloudEntry.App)CloudEntry.Decide(root, login.Session.Text)).IsNew);
        Assert.IsType<CloudEntry.SignIn>(CloudEntry.Decide(root, null));
    }

    [Fact]
    public void AProfileReplyThatIsNotAnObjectReadsAsNoProfile() => Assert.Null(CloudProfile.FromJson("null"));

    [Fact]
    public async Task SignInChecksThePassword()
    {
        await using var cloud = await Cloud.Start();
        await cloud.Account("bia@example.com");
        var store = new MemorySecretStore();
        var login = new CloudLogin(cloud.Config, store);
        var e = await Assert.ThrowsAsync<NucleoException>(() => login.SignIn("bia@example.com", "errada99"));
        Assert.Equal(CloudError.BadLogin, Kind(e));
        Assert.Null(store.Get(cloud.Config.Base));
        // Surrounding spaces in the email are accepted, and the stored session keeps the trimmed
        // address.
        await login.SignIn(" bia@example.com ", "senha123");
        Assert.Equal("bia@example.com", CloudSession.From(store.Get(cloud.Config.Base)!)!.Email);
    }

    [Fact]
    public async Task ExpiredTokenIsRenewedOnceAndTheCallGoesThrough()
    {
        await using var cloud = await Cloud.Start(tokenSeconds: 2);
        var login = await cloud.Account("caio@example.com");
        var (_, sync) = cloud.Folder(login);
        // 2.3 s outlasts the 2 s token, so the next call must renew it and still go through.
        await Task.Delay(2300);
        await sync.SaveName("Caio");
        Assert.Equal("Caio", sync.Profile!.Name);
        Assert.True(sync.SignedIn);
    }

    [Fact]
    public async Task AccountPageChangesNameAndPasswordSignsOutAndDeletes()
    {
        await using var cloud = await Cloud.Start();
        var (_, sync) = cloud.Folder(await cloud.Account("duda@example.com"));
        await sync.SaveName("Duda");
        await sync.LoadProfile();
        Assert.Equal("Duda", sync.Profile!.Name);

        await sync.SetPassword("nova4567");
        var other = new CloudLogin(cloud.Config, new MemorySecretStore());
        // After SetPassword, a separate login is refused with the old password and accepted with
        // the new one.
        Assert.Equal(CloudError.BadLogin, Kind(await Assert.ThrowsAsync<NucleoException>(() => other.SignIn("duda@example.com", "senha123"))));
        await other.SignIn("duda@example.com", "nova4567");

        await sync.SignOut();
        Assert.False(sync.SignedIn);
        Assert.IsType<CloudState.SignedOut>(sync.State);

        var (_, again) = cloud.Folder(other);
        // Deletion requires the account's own email; a different address throws. After deletion
        // the account can no longer sign in.
        await Assert.ThrowsAsync<NucleoException>(() => again.DeleteAccount("outra@example.com"));
        await again.DeleteAccount("duda@example.com");
        Assert.False(again.SignedIn);
        Assert.Equal(CloudError.BadLogin, Kind(await Assert.ThrowsAsync<NucleoException>(() => other.SignIn("duda@example.com", "nova4567"))));
    }

    [Fact]
    public async Task SyncCarriesSessionsFilesTagsAndDeletionsBetweenFolders()
    {
        await using var cloud = await Cloud.Start();
        var (a, syncA) = cloud.Folder(await cloud.Account("eva@example.com"));
        var ids = cloud.Import(a);
        a.Update([ids[0]], t => t.Championship = "Copa SP");
        await syncA.SyncNow();
        Assert.IsType<CloudState.Idle>(syncA.State);
        // After a sync nothing is pending and the profile counts both imported files.
        Assert.Equal((0, 2L), (syncA.Pending, syncA.Profile!.Files));

        var login = new CloudLogin(cloud.Config, new MemorySecretStore());
        await login.SignIn("eva@example.com", "senha123");
        // A second folder for the same account, reached through a new sign-in, must receive both
        // sessions, their files and the championship tag.
        var (b, syncB) = cloud.Folder(login);
        await syncB.SyncNow();
        b.Reload();
        Assert.Equal(0, syncB.MissingFiles);
        var there = b.Entries();
        Assert.Equal(ids, there.OrderBy(e => e.Value(DatabaseField.Driver)).Select(e => e.Id));
        Assert.All(there, e => Assert.True(e.FileExists));
        Assert.Equal("Copa SP", b.Tags[ids[0]].Championship);

        var gone = a.Entries().Single(e => e.Id == ids[1]).FilePath;
        // B removes a session together with its file and syncs before A. The deletion carries
        // across: A loses the entry and its copied file, and the profile drops to one file.
        Library.Remove(b, [ids[1]], deleteFiles: true);
        await syncB.SyncNow();
        await syncA.SyncNow();
        a.Reload();
        Assert.Equal([ids[0]], a.Entries().Select(e => e.Id));
        Assert.False(File.Exists(gone));
        Assert.Equal(1L, syncA.Profile!.Files);
    }

    [Fact]
    public async Task SyncWithTheServerStoppedEndsOffline()
    {
        await using var cloud = await Cloud.Start();
        var (_, sync) = cloud.Folder(await cloud.Account("fabi@example.com"));
        // The server is stopped after the account exists, so the sync cannot reach it.
        await cloud.Server.DisposeAsync();
        await sync.SyncNow();
        Assert.IsType<CloudState.Offline>(sync.State);
        // Offline schedules the next attempt 30 s later.
        Assert.Equal(TimeSpan.FromSeconds(30), sync.NextWait());
    }
}
