/*
 * Tests the admin side of the cloud. Each test starts its own Cloud with one admin address and
 * disposes it through await using. The tests cover five things: a non-admin is refused, a plan
 * change and disabling leave an audit trail, invite-only sign-up, a minimum app version that stops
 * sync, and a read-only mirror of a user's synced sessions. Totp computes the authenticator code
 * from the enrolled secret. Admin uses it to complete second-factor verification before it builds
 * the AdminApi that the other tests call.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Nuvem;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

public class AdminTests
{
    const string Chefe = "chefe@example.com";

    /// <summary>The RFC 6238 code of now for a base32 secret, as an authenticator app shows it.</summary>
    static string Totp(string secret)
    {
        var key = new List<byte>();
        // Base32 decoding: each character appends 5 bits to acc. Once 8 or more bits are pending,
        // the oldest 8 are emitted and bits drops by 8. For example, 8 characters give 40 bits,
        // which is 5 bytes. The byte cast keeps only the 8 bits being read, so what shifts out of
        // acc on the left never matters.
        for (int acc = 0, bits = 0, i = 0; i < secret.Length; i++)
        {
            acc = (acc << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(secret[i]);
            if ((bits += 5) >= 8) key.Add((byte)(acc >> (bits -= 8)));
        }
        var step = new byte[8];
        // The moving factor is the number of 30-second steps since the Unix epoch, written as 8
        // big-endian bytes.
        BinaryPrimitives.WriteInt64BigEndian(step, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var h = HMACSHA1.HashData(key.ToArray(), step);
        // Dynamic truncation: the low 4 bits of the last HMAC byte pick an offset from 0 to 15.
        // Four bytes are read big-endian from there and the sign bit is masked off. The value
        // modulo 1,000,000 is zero-padded to six digits, so 42 becomes "000042".
        return ((BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(h[^1] & 15)) & 0x7fffffff) % 1_000_000).ToString("D6");
    }

    /// <summary>The admin signed in, with an authenticator enrolled and verified.</summary>
    static async Task<(CloudSync Sync, AdminApi Api)> Admin(Cloud cloud)
    {
        var (_, sync) = cloud.Folder(await cloud.Account(Chefe));
        var totp = await sync.EnrollTotp();
        // The profile and factor checks below confirm that verification took effect before any
        // admin call depends on the second factor.
        await sync.VerifyTotp(totp.FactorId, Totp(totp.Secret));
        Assert.True(sync.Profile!.SecondFactor);
        Assert.True(Assert.Single(await sync.Factors()).Verified);
        return (sync, new AdminApi(sync));
    }

    [Fact]
    public async Task NonAdminIsRefusedTheUserList()
    {
        await using var cloud = await Cloud.Start(admins: Chefe);
        var (_, sync) = cloud.Folder(await cloud.Account("gil@example.com"));
        // Users must fail with a NucleoException that CloudErrors classifies as Refused, not with
        // some other error kind.
        var e = await Assert.ThrowsAsync<NucleoException>(() => new AdminApi(sync).Users());
        Assert.Equal(CloudError.Refused, CloudErrors.Kind(e));
    }

    [Fact]
    public async Task AdminWithSecondFactorSetsPlanDisablesAndReenablesAndSeesTheAudit()
    {
        await using var cloud = await Cloud.Start(admins: Chefe);
        await cloud.Account("gil@example.com");
        var (_, api) = await Admin(cloud);
        var gil = (await api.Users()).Single(u => u.Email == "gil@example.com");
        await api.SetPlan(gil.Id, "pro", "2099-12-31");
        // User is called twice here, once per field. That is why the audit below holds two view
        // entries.
        Assert.Equal(("Pro", "2099-12-31"), ((await api.User(gil.Id)).PlanLabel, (await api.User(gil.Id)).PlanUntil));

        await api.SetDisabled(gil.Id, true);
        // A fresh login with an empty secret store, so sign-in really goes to the cloud rather
        // than reusing a stored session.
        var login = new CloudLogin(cloud.Config, new MemorySecretStore());
        var e = await Assert.ThrowsAsync<NucleoException>(() => login.SignIn("gil@example.com", "senha123"));
        Assert.Equal(CloudError.Refused, CloudErrors.Kind(e));
        await api.SetDisabled(gil.Id, false);
        await login.SignIn("gil@example.com", "senha123");

        var audit = await api.Audit(gil.Id);
        // The audit lists newest first. The two view entries come from the two User calls above,
        // so the earlier Users call is evidently not recorded against this account.
        Assert.Equal(["reativar", "desativar", "ver_usuario", "ver_usuario", "definir_plano"], audit.Select(a => a.Action));
        Assert.All(audit, a => Assert.Equal((Chefe, "gil@example.com"), (a.AdminEmail, a.AccountEmail)));
    }

    [Fact]
    public async Task InviteOnlySignUpLetsOnlyTheInvitedIn()
    {
        await using var cloud = await Cloud.Start(admins: Chefe);
        var (_, api) = await Admin(cloud);
        await api.SaveConfig("cadastro", "convite");
        // The spaces and capitals are there to show the invite is normalised: the lowercase
        // address below is allowed to sign up.
        await api.Invite(" Nova@Example.com ");
        await cloud.Account("nova@example.com");
        var e = await Assert.ThrowsAsync<NucleoException>(() => new CloudLogin(cloud.Config, new MemorySecretStore()).CreateAccount("outro@example.com", "senha123"));
        Assert.Equal(CloudError.Refused, CloudErrors.Kind(e));
        // The single invite now has its Used value set, because it was consumed by the account
        // created above.
        Assert.NotNull(Assert.Single(await api.Invites()).Used);
        Assert.Equal(["convidar", "config_salvar"], (await api.Audit()).Select(a => a.Action).Take(2));
    }

    [Fact]
    public async Task MinimumVersionAboveTheAppStopsTheNextSync()
    {
        await using var cloud = await Cloud.Start(admins: Chefe);
        var (_, user) = cloud.Folder(await cloud.Account("gil@example.com"));
        user.AppVersion = "1.4.0";
        var (_, api) = await Admin(cloud);
        // SaveConfig returns the saved settings, so the new minimum can be read back from the
        // reply.
        Assert.Equal("9.0", (await api.SaveConfig("versao_minima", "9.0"))["versao_minima"]);
        // The profile is reloaded first so the client sees the raised minimum. The sync then ends
        // in Failed with the update message.
        await user.LoadProfile();
        await user.SyncNow();
        Assert.Equal(new CloudState.Failed(AppConfig.UpdateMessage), user.State);
    }

    [Fact]
    public async Task MirrorOfAUserWithTwoSyncedSessionsOpensAsAStore()
    {
        await using var cloud = await Cloud.Start(admins: Chefe);
        var (db, user) = cloud.Folder(await cloud.Account("gil@example.com"));
        // Import returns the ids of the sessions it put in the local database. The sync below
        // uploads them to the cloud.
        var ids = cloud.Import(db);
        await user.SyncNow();
        var (_, api) = await Admin(cloud);
        var steps = new List<string>();
        var gil = (await api.Users()).Single(u => u.Email == "gil@example.com");
        // The mirror is opened in its own folder under the cloud directory. The returned root is
        // read as an ordinary SessionDatabase, and its entries are compared by driver order with
        // the imported ids.
        var root = await AdminMirror.Open(api, Path.Combine(cloud.Dir, "admin"), gil.Id, new SyncProgress(steps));
        var mirror = new SessionDatabase(root);
        var entries = mirror.Entries();
        Assert.Equal(ids, entries.OrderBy(e => e.Value(DatabaseField.Driver)).Select(e => e.Id));
        Assert.Equal("Baixando arquivo 2 de 2…", steps[^1]);
        var model = new AnalysisModel { Database = mirror };
        // The mirrored session must be readable by the analysis model just like a local one, with
        // all three of its laps.
        model.Show(AnalysisModel.Read(entries[0], null, mirror.MathChannels), entries[0]);
        Assert.Equal(3, model.Data!.Laps.Count);
    }

    /// <summary>Progress that records each message as it is reported.</summary>
    sealed class SyncProgress(List<string> into) : IProgress<string>
    {
        /// <summary>
        /// Keeps the messages in report order, so steps[^1] is the last progress step.
        /// </summary>
        public void Report(string value) => into.Add(value);
    }
}
