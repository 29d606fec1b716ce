/*
 * Tests for the raid state machine, its file store and snapshot ordering. Each test builds its own
 * state and drives time by passing explicit second counts, so no real clock is needed except in
 * the store test. Parallel test runs are turned off for the assembly.
 */
using System;
using System.IO;
using Roguenarok.Foundation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RaidTests
{
    /// <summary>
    /// Two connected members, "a" and "b", passed in as the online list for most commands.
    /// </summary>
    private static readonly Member[] Online = { new Member("a", "A"), new Member("b", "B") };

    /// <summary>
    /// Starts a raid as an administrator at time 0 with both members, which leaves Revision at 1.
    /// </summary>
    private static RaidState Started(int seconds = 60)
    {
        RaidState state = new RaidState();
        state.Execute("start", seconds, true, 0, Online);
        return state;
    }

    [Fact]
    public void TickMovesOnThroughEveryPhaseThatRanOut()
    {
        RaidState state = Started();
        Assert.False(state.Tick(RaidState.PreparationSeconds - 1));
        Assert.Equal(1, state.Remaining(RaidState.PreparationSeconds - 1));
        // One large tick runs through Preparation and Active to Finished, yet Revision only goes
        // from 1 to 2, so a tick that changes phase counts once.
        Assert.True(state.Tick(1000));
        Assert.Equal(RaidPhase.Finished, state.Phase);
        Assert.Equal(2, state.Revision);
        Assert.Equal(0, state.Remaining(1000));

        state = Started();
        state.Tick(RaidState.PreparationSeconds + 5);
        Assert.Equal(RaidPhase.Active, state.Phase);
        // The active phase lasts 60 seconds and began at PreparationSeconds, so 5 seconds later 55
        // remain.
        Assert.Equal(55, state.Remaining(RaidState.PreparationSeconds + 5));
        state.Execute("extract", 0, true, 100, Online);
        Assert.Equal(RaidState.EvacuationSeconds, state.Remaining(100));
        Assert.True(state.Tick(100 + RaidState.EvacuationSeconds));
        Assert.Equal("Эвакуация завершена.", state.Result);
    }

    [Fact]
    public void CommandsCheckRightsRangeAndPhaseAndRefusalsChangeNothing()
    {
        RaidState state = new RaidState();
        Assert.Contains("администратор", state.Execute("start", 60, false, 0, Online));
        Assert.Contains("от 10 до 2700", state.Execute("start", 9, true, 0, Online));
        Assert.Contains("только во время рейда", state.Execute("extract", 0, true, 0, Online));
        Assert.Contains("не идёт", state.Execute("finish", 0, true, 0, Online));
        Assert.StartsWith("Неизвестная команда", state.Execute("jump", 0, true, 0, Online));
        // Refused commands leave Revision at 0, so a refusal changes nothing.
        Assert.Equal(0, state.Revision);
        Assert.StartsWith("Подготовка", state.Execute("start", 10, true, 0, Online));
        Assert.Contains("уже идёт", state.Execute("start", 60, true, 0, Online));
        Assert.Equal(2, state.Members.Count);
        state.Execute("finish", 0, true, 1, Online);
        Assert.Equal(RaidPhase.Finished, state.Phase);
        state.Execute("reset", 0, true, 2, Online);
        // Start, finish and reset each add one revision: 1, 2, 3.
        Assert.Equal((RaidPhase.Waiting, "", 0, 3L), (state.Phase, state.Id, state.Members.Count, state.Revision));
    }

    [Fact]
    public void MembersFollowWhoIsOnlineAndACopyStaysApart()
    {
        RaidState state = Started();
        RaidState copy = state.Copy();
        // Only "a" is online now, so "a" is renamed and "b" stays in the list but disconnected.
        Assert.True(state.RefreshMembers(new[] { new Member("a", "A2") }));
        Assert.Equal("A2", state.Members[0].Name);
        Assert.False(state.Members[1].Connected);
        // The same list again changes nothing, returns false and keeps Revision at 2.
        Assert.False(state.RefreshMembers(new[] { new Member("a", "A2") }));
        Assert.Equal(2, state.Revision);
        Assert.True(copy.Members[1].Connected);
        Assert.Equal(1, copy.Revision);
    }

    [Fact]
    public void StoreRoundTripTakesTheDowntimeOffAndAnUnreadableFileThrows()
    {
        // The path's directories do not exist yet, and the first Load reports "new" when the file
        // is missing.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "42", "raid-state.xml");
        RaidStore store = new RaidStore(path);
        DateTime saved = DateTime.UtcNow;
        Assert.Equal(RaidPhase.Waiting, store.Load(0, saved, out string source).Phase);
        Assert.Equal("new", source);
        RaidState state = Started();
        state.Tick(RaidState.PreparationSeconds + 5);
        store.Save(state, RaidState.PreparationSeconds + 5, saved);
        Assert.False(File.Exists(path + ".tmp"));
        // 15 seconds passed on the wall clock since saving, so the 55 remaining seconds become 40
        // whatever the new tick count.
        RaidState loaded = store.Load(1000, saved.AddSeconds(15), out source);
        Assert.Equal("file", source);
        Assert.Equal(40, loaded.Remaining(1000), 3);
        Assert.Equal((state.Phase, state.Id, state.Result, state.Revision), (loaded.Phase, loaded.Id, loaded.Result, loaded.Revision));
        Assert.Equal("B", loaded.Members[1].Name);
        // A save time 50 seconds in the future still gives 55, so negative downtime is not added
        // back.
        Assert.Equal(55, store.Load(0, saved.AddSeconds(-50), out _).Remaining(0), 3);
        File.WriteAllText(path, "<raid>");
        // A truncated file makes Load throw and leaves the file as it was.
        Assert.ThrowsAny<Exception>(() => store.Load(0, saved, out _));
        Assert.Equal("<raid>", File.ReadAllText(path));
    }

    [Fact]
    public void SnapshotOrderTakesOnlyNewerSnapshotsAndNeverAReplacedEpoch()
    {
        SnapshotOrder order = new SnapshotOrder();
        Assert.True(order.Accept("a", 5));
        Assert.False(order.Accept("a", 5));
        Assert.True(order.Accept("a", 6));
        Assert.True(order.Accept("b", 1));
        // After "b" takes over, the replaced epoch "a" is refused even with a higher number, until
        // Reset clears it.
        Assert.False(order.Accept("a", 9));
        order.Reset();
        Assert.True(order.Accept("a", 1));
    }
}
