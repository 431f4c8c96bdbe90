/*
 * Drives SyncEngine against two in-memory endpoints and a JSON state file to pin the sync rules.
 * These cover creation with a back-link, one-sided updates, conflict policies, direction limits,
 * dry runs, and recovery from writes whose outcome is unknown. Each run builds a fresh engine
 * through Engine(), but the endpoints and the state file persist within a test, so a later
 * RunAsync sees what an earlier one wrote. Engine events are collected in order for assertions on
 * their codes. Pending operations left by failed writes are cleared by a later run, by
 * ResolvePendingAsync or by DiscardPendingAsync.
 */
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Core;
using ZALDATO.EasyOutlookSync.State;

namespace ZALDATO.EasyOutlookSync.Tests;

/// <summary>Dictionary-backed endpoint; Fail makes the next writes land (or not) and then throw.</summary>
internal sealed class RuleTestEndpoint(string prefix) : ISyncEndpoint
{
    /// <summary>
    /// Ordinal keys keep ids case-sensitive.
    /// </summary>
    public readonly Dictionary<string, SyncItem> Items = new(StringComparer.Ordinal);
    /// <summary>
    /// While set, every write throws Error. Lands decides whether the item is stored first,
    /// modelling a write that took effect but whose reply was lost.
    /// </summary>
    public (bool Lands, Exception Error)? Fail;
    /// <summary>
    /// Counts every attempted write, including failed ones, and supplies the next revision number.
    /// </summary>
    public int Writes;
    private int next;
    public string Identity => prefix;

    /// <summary>
    /// Overwrites any existing item with the same id at revision r0; tests use this to simulate an
    /// edit made outside the engine.
    /// </summary>
    public SyncItem Add(string id, string lastName, SourceLink? link = null)
        => Items[id] = new SyncItem { Kind = EntityKind.Contact, Id = id, Link = link, Revision = "r0", Data = new(StringComparer.Ordinal) { ["LastName"] = lastName } };

    public string Name(string id) => Items[id].Value("LastName");

    public Task<IReadOnlyList<SyncItem>> ReadAsync(EntityKind kind, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<SyncItem>>(Items.Values.Where(x => x.Kind == kind).ToList());

    /// <summary>
    /// New ids are the prefix plus a counter, so the first create on the target yields T1.
    /// </summary>
    public Task<SyncItem> CreateAsync(SyncItem item, SourceLink link, CancellationToken cancellationToken)
        => Store(item with { Id = prefix + ++next, Link = link });

    public Task<SyncItem> UpdateAsync(SyncItem item, string expectedRevision, SourceLink link, CancellationToken cancellationToken)
        => Store(item with { Link = link });

    /// <summary>
    /// Revision becomes r plus the write count, so the third write stores r3. The item is stored
    /// unless a failure with Lands false is set, and any set failure throws after that.
    /// </summary>
    private Task<SyncItem> Store(SyncItem item)
    {
        Writes++;
        item = item with { Revision = "r" + Writes };
        if (Fail is not { } fail || fail.Lands) Items[item.Id] = item;
        if (Fail is { } failure) throw failure.Error;
        return Task.FromResult(item);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public sealed class RuleTestsEngine : IDisposable
{
    /// <summary>
    /// Binding handed to both the engine and the store; every link written to the target carries
    /// it.
    /// </summary>
    private const string Binding = "B";
    private readonly string dir = Directory.CreateTempSubdirectory("eos-engine").FullName;
    private readonly RuleTestEndpoint source = new("S"), target = new("T");
    private readonly List<SyncEvent> events = [];
    private string StatePath => Path.Combine(dir, "state.json");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The initial policy governs items without a stored pair, and the later policy governs pairs
    /// already synced, as the conflict test shows by swapping them.
    /// </summary>
    private SyncEngine Engine(SyncDirection direction = SyncDirection.Bidirectional, ConflictPolicy initial = ConflictPolicy.Report, ConflictPolicy later = ConflictPolicy.Report)
        => new(source, target, new JsonStateStore(StatePath), new SyncProfile
        {
            Id = "p", Product = DomusProduct.DomusErp, SourceInstanceId = "src", InitialConflictPolicy = initial, ConflictPolicy = later,
            Contacts = new() { Direction = direction }
        }, Binding, events.Add);

    private Task<SyncState> State() => new JsonStateStore(StatePath).LoadAsync(Binding, default);

    /// <summary>
    /// Syncs one source contact so both sides share a stored pair, and returns the target id (T1 on
    /// a fresh target).
    /// </summary>
    private async Task<string> SyncedPair()
    {
        source.Add("S1", "Meyer");
        Assert.Equal(1, (await Engine().RunAsync(false)).Created);
        return Assert.Single(target.Items).Key;
    }

    [Fact]
    public async Task NewSourceItemIsCreatedLinkedAndThenUnchanged()
    {
        var id = await SyncedPair();
        Assert.Equal(("Meyer", new SourceLink(Binding, "S1")), (target.Name(id), target.Items[id].Link));
        Assert.Equal(("S1", id), (Assert.Single((await State()).Entries).SourceId, (await State()).Entries[0].TargetId));
        var again = await Engine().RunAsync(false);
        // The second run only counts the pair as unchanged; target.Writes stays at 1 from the
        // original create.
        Assert.Equal((1, 0, 0, 1), (again.Unchanged, again.Created, again.Updated, target.Writes));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OneSidedChangeIsCopiedToTheOtherSide(bool sourceChanged)
    {
        var id = await SyncedPair();
        // Re-adding at revision r0 with a new name is an edit on one side only. A target edit must
        // be copied back, costing the source exactly one write.
        if (sourceChanged) source.Add("S1", "Schulz"); else target.Add(id, "Schulz", new SourceLink(Binding, "S1"));
        var summary = await Engine().RunAsync(false);
        Assert.Equal((1, true), (summary.Updated, summary.Succeeded));
        Assert.Equal(("Schulz", "Schulz"), (source.Name("S1"), target.Name(id)));
        Assert.Equal(sourceChanged ? 0 : 1, source.Writes);
    }

    [Theory]
    [InlineData(false, ConflictPolicy.Report, "A", "B", 1)]
    [InlineData(false, ConflictPolicy.SourceWins, "A", "A", 0)]
    [InlineData(false, ConflictPolicy.TargetWins, "B", "B", 0)]
    [InlineData(true, ConflictPolicy.Report, "A", "B", 1)]
    [InlineData(true, ConflictPolicy.SourceWins, "A", "A", 0)]
    [InlineData(true, ConflictPolicy.TargetWins, "B", "B", 0)]
    public async Task ConflictsFollowTheirPolicy(bool baseline, ConflictPolicy policy, string sourceName, string targetName, int conflicts)
    {
        // Without a baseline, T9 already links to S1 but has no stored pair, so the differing
        // names form an initial conflict. With a baseline, both sides changed since the last sync.
        var id = "T9";
        if (baseline) id = await SyncedPair();
        source.Add("S1", "A");
        target.Add(id, "B", new SourceLink(Binding, "S1"));
        // The policy not under test points the other way, so a run that reads the wrong one fails.
        var other = policy == ConflictPolicy.SourceWins ? ConflictPolicy.TargetWins : ConflictPolicy.SourceWins;
        // Report keeps both names and counts one conflict; SourceWins and TargetWins copy one name
        // across and end with an updated event.
        var summary = await Engine(initial: baseline ? other : policy, later: baseline ? policy : other).RunAsync(false);
        Assert.Equal((conflicts, sourceName, targetName), (summary.Conflicts, source.Name("S1"), target.Name(id)));
        Assert.Equal(conflicts == 1 ? (baseline ? "simultaneous-change" : "initial-conflict") : "updated", events[^1].Code);
    }

    [Fact]
    public async Task OneWayRewritesTargetDrift()
    {
        var id = await SyncedPair();
        target.Add(id, "Edited", new SourceLink(Binding, "S1"));
        // One-way sync overwrites the target edit with the source name and never writes the
        // source.
        var summary = await Engine(SyncDirection.FromHvToOutlook).RunAsync(false);
        Assert.Equal((1, "Meyer", "Meyer", 0), (summary.Updated, source.Name("S1"), target.Name(id), source.Writes));
    }

    [Theory]
    [InlineData(SyncDirection.Bidirectional, 1)]
    [InlineData(SyncDirection.ExistingHvOnly, 0)]
    [InlineData(SyncDirection.FromHvToOutlook, 0)]
    public async Task UnlinkedTargetCreatesSourceOnlyBidirectional(SyncDirection direction, int created)
    {
        target.Add("T9", "Outlook only");
        var summary = await Engine(direction).RunAsync(false);
        // A target-only item without a link creates a source item only when bidirectional;
        // otherwise it is skipped, so created plus skipped is always 1.
        Assert.Equal((created, 1 - created, created), (summary.Created, summary.Skipped, source.Items.Count));
    }

    [Fact]
    public async Task DryRunWritesAndSavesNothing()
    {
        source.Add("S1", "Meyer");
        target.Add("T9", "Other");
        // The dry run counts both planned creates but writes nothing and does not even create the
        // state file.
        var summary = await Engine().RunAsync(true);
        Assert.Equal((2, true), (summary.Created, summary.DryRun));
        Assert.Equal((0, 0, false), (source.Writes, target.Writes, File.Exists(StatePath)));
        Assert.Contains(events, x => x.Code == "would-create");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UnknownWriteOutcomeIsRecoveredOrBlocked(bool landed)
    {
        source.Add("S1", "Meyer");
        target.Fail = (landed, new IOException("lost"));
        // The create throws IOException, so its outcome is unknown and a pending entry is stored.
        Assert.Equal(1, (await Engine().RunAsync(false)).Failed);
        Assert.Single((await State()).Pending);
        target.Fail = null;
        // If the lost write had landed, the next run finds the linked item and records it as
        // recovered. If not, the pending entry keeps blocking the item, which fails again with
        // nothing created.
        var summary = await Engine().RunAsync(false);
        var state = await State();
        Assert.Equal(landed ? 0 : 1, summary.Failed);
        Assert.Equal(landed ? 0 : 1, state.Pending.Count);
        Assert.Equal(landed ? 1 : 0, state.Entries.Count);
        Assert.Equal(landed ? 1 : 0, target.Items.Count);
        Assert.Contains(events, x => x.Code == (landed ? "recovered" : "pending-reconciliation"));
    }

    [Fact]
    public async Task WriteRejectionDropsTheIntent()
    {
        source.Add("S1", "Meyer");
        // WriteRejectedException is a definite refusal: no pending entry is kept, so the next run
        // simply creates the item.
        target.Fail = (false, new WriteRejectedException("nein"));
        Assert.Equal(1, (await Engine().RunAsync(false)).Failed);
        Assert.Empty((await State()).Pending);
        target.Fail = null;
        Assert.Equal(1, (await Engine().RunAsync(false)).Created);
    }

    /// <summary>
    /// Leaves one pending create for S1 with nothing written to the target, and returns its
    /// operation id.
    /// </summary>
    private async Task<string> LostCreate()
    {
        source.Add("S1", "Meyer");
        target.Fail = (false, new IOException("lost"));
        await Engine().RunAsync(false);
        target.Fail = null;
        return Assert.Single((await State()).Pending).Id;
    }

    [Fact]
    public async Task ResolvePendingMapsAndLinksTheNamedRecord()
    {
        var operation = await LostCreate();
        target.Add("T9", "Meyer");
        // An unknown operation id and a target id absent from the target are both refused. Then T9
        // is mapped to S1 and written with the source link, and the next run sees the pair as
        // unchanged.
        await Assert.ThrowsAsync<ProfileException>(() => Engine().ResolvePendingAsync("nope", "T9", default));
        await Assert.ThrowsAsync<ProfileException>(() => Engine().ResolvePendingAsync(operation, "T404", default));
        await Engine().ResolvePendingAsync(operation, "T9", default);
        var state = await State();
        Assert.Empty(state.Pending);
        Assert.Equal(("S1", "T9"), (state.Entries[0].SourceId, state.Entries[0].TargetId));
        Assert.Equal(new SourceLink(Binding, "S1"), target.Items["T9"].Link);
        Assert.Equal(1, (await Engine().RunAsync(false)).Unchanged);
    }

    [Fact]
    public async Task DiscardPendingUnblocksTheItem()
    {
        var operation = await LostCreate();
        // Discarding an unknown id is refused; discarding the real one unblocks S1, so the next
        // run creates it anew.
        await Assert.ThrowsAsync<ProfileException>(() => Engine().DiscardPendingAsync("nope", default));
        await Engine().DiscardPendingAsync(operation, default);
        Assert.Empty((await State()).Pending);
        Assert.Equal(1, (await Engine().RunAsync(false)).Created);
    }
}
