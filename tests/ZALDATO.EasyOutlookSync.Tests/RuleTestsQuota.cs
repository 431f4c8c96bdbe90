/*
 * Checks LocalContactQuota, built here with UserLicenseStatus(false, null), which caps contacts at
 * 50, and checks how it cooperates with SyncEngine. Every quota uses the same temporary directory,
 * so a second instance sees reservations the first one confirmed and is refused while the first is
 * still open. CheckAsync either refuses an oversized free run or, for a trial profile, selects
 * which source contacts may sync. ReserveAsync, ConfirmAsync and ReleaseAsync then track each
 * contact around its write.
 */
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Hosting;

namespace ZALDATO.EasyOutlookSync.Tests;

public sealed class RuleTestsQuota : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("eos-quota").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    private LocalContactQuota Quota() => new("src", "scope", new UserLicenseStatus(false, null), dir);

    private static SyncItem[] Contacts(int count, string prefix = "S") => Enumerable.Range(1, count)
        .Select(i => new SyncItem { Kind = EntityKind.Contact, Id = prefix + i }).ToArray();

    private static SyncProfile Profile(bool trial = false) => new() { Id = "p", SourceInstanceId = "src", UseTrialEdition = trial };

    [Theory]
    [InlineData(50, false)]
    [InlineData(51, true)]
    public async Task FreeEditionRefusesMoreThan50Contacts(int count, bool refused)
    {
        using var quota = Quota();
        // A free profile passes with 50 contacts and is refused with 51, with a message naming 50;
        // no trial selection is made either way.
        Task check() => quota.CheckAsync(Contacts(count), [], new SyncState(), Profile(), false, default);
        if (refused) Assert.Contains("50", (await Assert.ThrowsAsync<ProfileException>(check)).Message);
        else await check();
        Assert.Null(quota.TrialSelection);
    }

    [Fact]
    public async Task TrialSelectsAtMost50AndReservesOnlyThose()
    {
        using var quota = Quota();
        await quota.CheckAsync(Contacts(60), [], new SyncState(), Profile(trial: true), false, default);
        var selection = Assert.IsType<TrialContactSelection>(quota.TrialSelection);
        // From 60 candidates the trial picks 50 ids. Reserving a selected id works, while an
        // unselected one is refused.
        Assert.Equal((60, 50, 50, 50), (selection.Candidates, selection.Limit, selection.SelectedContacts, selection.SourceIds.Count));
        var inside = selection.SourceIds.First();
        var outside = Contacts(60).Select(x => x.Id).First(x => !selection.SourceIds.Contains(x));
        await quota.ReserveAsync(inside, null!, default);
        await Assert.ThrowsAsync<ProfileException>(() => quota.ReserveAsync(outside, null!, default));
    }

    [Fact]
    public async Task ReservationsPastTheLimitRefusedAcrossRuns()
    {
        using (var quota = Quota())
        {
            foreach (var item in Contacts(50))
                await quota.ConfirmAsync(await quota.ReserveAsync(item.Id, null!, default), item.Id, default);
            Assert.Equal(50, quota.UsedContacts);
            // A contact already counted may be reserved again; a new one may not.
            Assert.False((await quota.ReserveAsync("S1", "T1", default)).NewlyReserved);
            await Assert.ThrowsAsync<ProfileException>(() => quota.ReserveAsync("S51", null!, default));
        }
        using var next = Quota();
        // The new instance reads the 50 confirmed contacts from disk and refuses one more new
        // contact.
        Assert.Equal(50, next.UsedContacts);
        await Assert.ThrowsAsync<ProfileException>(() => next.CheckAsync(Contacts(1, "N"), [], new SyncState(), Profile(), false, default));
    }

    [Fact]
    public async Task ReleaseReturnsOnlyNewReservations()
    {
        using var quota = Quota();
        var first = await quota.ReserveAsync("S1", null!, default);
        var again = await quota.ReserveAsync("S1", null!, default);
        // Releasing the repeat reservation leaves the count at 1; only releasing the first one
        // frees it.
        await quota.ReleaseAsync(again, default);
        Assert.Equal(1, quota.UsedContacts);
        await quota.ReleaseAsync(first, default);
        Assert.Equal(0, quota.UsedContacts);
    }

    [Theory]
    [InlineData(true, 50)]
    [InlineData(false, 0)]
    public async Task EngineRunHonoursTheQuota(bool trial, int created)
    {
        var source = new RuleTestEndpoint("S");
        var target = new RuleTestEndpoint("T");
        for (var i = 0; i < 60; i++) source.Add("S" + i, "N" + i);
        using var quota = Quota();
        var engine = new Core.SyncEngine(source, target, new State.JsonStateStore(Path.Combine(dir, "state.json")), Profile(trial), "scope", null, quota);
        // Free edition: the 60 contacts make the run throw before any write. Trial: 50 are
        // created, 10 are skipped, and the ledger counts the 50.
        if (!trial) await Assert.ThrowsAsync<ProfileException>(() => engine.RunAsync(false));
        else Assert.Equal((50, 10), await engine.RunAsync(false) is var s ? (s.Created, s.Skipped) : default);
        Assert.Equal(created, target.Items.Count);
        Assert.Equal(created, quota.UsedContacts);
    }

    [Fact]
    public void LedgerIsLockedWhileInUse()
    {
        using var quota = Quota();
        // Opening a second quota on the same directory while the first is still open raises
        // AlreadyRunningException.
        Assert.Throws<AlreadyRunningException>(Quota);
    }
}
