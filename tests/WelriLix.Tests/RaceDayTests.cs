/*
 * Plain unit tests of race-day rules with no database or network: bracket scoring, Chicago
 * Shootout seeding, pairing and ranking, standings sorting, the staging queue, bye runs and
 * timing-reading helpers, and round trips of the no-ladder and bracket models.
 */
using WelriLix.Models;
using WelriLix.Services;
using WelriLix.ViewModels;
using Xunit;
using static WelriLix.Services.ChicagoShootout;

namespace WelriLix.Tests;

public class RaceDayTests
{
    [Fact]
    public void BracketScoring_RedLightThenBreakoutThenAdjustedEt()
    {
        // Clean runs: the better reaction plus margin over the dial-in wins.
        Assert.True(BracketScoring.LeftWins(0.02m, 0.05m, 9.52m, 10.51m, 9.50m, 10.50m, false, false));
        // Left totals 0.09 reaction plus 0.02 over, 0.11, against right's 0.01 plus 0.01, 0.02, so
        // right wins; in the line before, left's 0.04 beats right's 0.06.
        Assert.False(BracketScoring.LeftWins(0.09m, 0.01m, 9.52m, 10.51m, 9.50m, 10.50m, false, false));
        // A breakout loses to a clean run, and a red light loses even to a breakout.
        Assert.False(BracketScoring.LeftWins(0.01m, 0.30m, 9.49m, 10.60m, 9.50m, 10.50m, false, false));
        // Same times with the last flag set for right, so right's red light loses to left's
        // breakout.
        Assert.True(BracketScoring.LeftWins(0.01m, 0.30m, 9.49m, 10.60m, 9.50m, 10.50m, false, true));
        // Both out under: the smaller miss wins; both red: the later light wins.
        Assert.True(BracketScoring.LeftWins(0.01m, 0.01m, 9.49m, 10.40m, 9.50m, 10.50m, false, false));
        // Left's -0.01 is later than right's -0.05, so left wins.
        Assert.True(BracketScoring.LeftWins(-0.01m, -0.05m, 9.6m, 10.6m, 9.5m, 10.5m, true, true));
        // A zero dial-in never yields a breakout, even for a low ET.
        Assert.False(BracketScoring.IsBreakout(9.4m, 0m));
    }

    [Fact]
    public void Chicago_SeedPairRankAndFinalists()
    {
        CsDriver D(int id, decimal? rt, bool breakout = false) => new(id, "D" + id, id.ToString(), rt, breakout, false, id);
        var field = Seed(new[] { D(1, 0.09m), D(2, 0.01m, breakout: true), D(3, 0.02m), D(4, 0.05m), D(5, null) });
        // Clean reactions come first in ascending order, 0.02, 0.05, 0.09, then the driver with no
        // reaction, and the breakout last despite its 0.01.
        Assert.Equal(new[] { 3, 4, 1, 5, 2 }, field.Select(d => d.Id));

        var round1 = PairRound(1, field, []);
        // Five drivers give two pairs and a third entry with no right driver, the bye.
        Assert.Equal(3, round1.Count);
        Assert.Null(round1[2].Right);

        var results = new List<CsRunResult>
        {
            new(3, 1, false, false, false, 10.02m, 10m, false), new(4, 1, true, false, false, 10.05m, 10m, false),
            new(1, 1, true, false, false, 10.01m, 10m, false), new(5, 1, false, true, false, 9.9m, 10m, false),
            new(2, 1, false, false, false, null, null, true),
        };
        // Round 2 pairs by wins (a bye counts as one), then seed.
        var round2 = PairRound(2, field, results);
        Assert.Equal(new[] { (4, 1), (2, 3) }, round2.Take(2).Select(p => (p.Left.Id, p.Right!.Id)));
        Assert.Equal(5, round2[2].Left.Id);

        var ranked = Rank(field, results, rounds: 1);
        // Same wins: the smaller dial gap ranks higher (driver 1 ran 0.01 over, driver 4 0.05).
        Assert.Equal(new[] { 1, 4, 2 }, ranked.Take(3).Select(s => s.DriverId));
        Assert.Equal(new[] { 1, 4 }, Finalists(field, results, rounds: 1).Select(s => s.DriverId));
        // Driver 1 ran 10.01 on a 10 dial, a gap of 0.01.
        Assert.Equal(0.01m, ranked[0].BestDialGap);
    }

    [Fact]
    public void Standings_RunWithoutAnEtRanksLast()
    {
        var rows = new[] { "", "9.100", "8.900" }.Select(et => new StandingsRow { ET = et }).ToList();
        // The empty ET sorts after both times; the rows carry no dial-in, and the dial-in sort
        // gives the same order.
        Assert.Equal(new[] { "8.900", "9.100", "" }, StandingsRanking.ApplySort(rows, "ET").Select(r => r.ET));
        Assert.Equal(new[] { "8.900", "9.100", "" }, StandingsRanking.ApplySort(rows, "Closest to Dial-In").Select(r => r.ET));
    }

    [Fact]
    public void StagingQueue_ShiftsFromTheTop()
    {
        var queue = new StagingQueue();
        queue.ShiftUp();
        queue.Slots.Add(new StagingEntry { ClassName = "Pro", LeftDriver = "Ann" });
        queue.Slots.Add(new StagingEntry { ClassName = "Pro", LeftDriver = "Bo" });
        // ShiftDown puts an empty slot on top; the two ShiftUp calls then drop that slot and the
        // first driver's entry, leaving the second driver's.
        queue.ShiftDown();
        Assert.True(queue.Slots[0].IsEmpty);
        queue.ShiftUp();
        queue.ShiftUp();
        Assert.Equal("Bo", Assert.Single(queue.Slots).LeftDriver);
        queue.Clear();
        Assert.Empty(queue.Slots);
    }

    [Fact]
    public void ByeRun_AndTimingReadings()
    {
        // A bye opponent, written here with spaces and in lower case, takes the running driver's
        // dial-in; without a bye both stay as given.
        Assert.Equal(("9.500", "9.500"), ByeRun.EqualizeDialIns(" bye ", "Ann", "0.000", "9.500"));
        Assert.Equal(("9.500", "10.000"), ByeRun.EqualizeDialIns("Bo", "Ann", "9.500", "10.000"));
        Assert.True(ByeRun.RunningLaneCrossedFinish("Ann", "BYE", true, false));
        Assert.False(ByeRun.RunningLaneCrossedFinish("Ann", "Bo", true, false));
        Assert.True(ByeRun.RunningLaneFinished("BYE", "Bo", false, false, "", "132.5", "", ""));
        // Zero readings such as 0.0 and 0.000 do not count as a finish, whereas the speed 132.5
        // above does.
        Assert.False(ByeRun.RunningLaneFinished("BYE", "Bo", false, false, "0.0", "", "", "0.000"));

        // 0.000 is treated as no reading, so the real ET is kept; otherwise the lower ET stays.
        Assert.Equal("9.512", TimingReadings.KeepBestEt("0.000", "9.512"));
        Assert.Equal("9.400", TimingReadings.KeepBestEt("9.400", "9.512"));
        Assert.Equal("", TimingReadings.KeepBestSpeed("", ""));
        Assert.True(TimingReadings.LaneRan("", "0", "6.1"));
        Assert.True(TimingReadings.PreferHalfTrackTrapSpeed(660, 1320));
        Assert.False(TimingReadings.BeamIsMidTrack(1320, 1320));
    }

    [Fact]
    public void NoLadderAndBracketModels_RoundTrip()
    {
        var entry = new NoLadderEntry { DriverName = "Ann Lee", IsActive = false, Round = 3, Losses = 2, Wins = 1, Buybacks = 1 };
        var back = NoLadderEntry.FromDataLine(entry.ToDataLine());
        Assert.Equal((entry.DriverName, false, 3, 2, 1, 1), (back.DriverName, back.IsActive, back.Round, back.Losses, back.Wins, back.Buybacks));

        var history = new NoLadderHistory { Matches = { new NoLadderMatch { Round = 2, Left = "Ann", Right = "Bo", Winner = "Bo", LeftEt = 9.5m } } };
        var h = NoLadderHistory.FromJson(history.ToJson());
        Assert.Equal(("Bo", 9.5m), (h.Matches[0].Winner, h.Matches[0].LeftEt));
        Assert.Equal(new[] { 2 }, h.RoundNumbers);
        Assert.Empty(NoLadderHistory.FromJson("{broken").Matches);

        var snapshot = new BracketSnapshot
        {
            Label = "K2", Size = 2,
            Slots =
            {
                new BracketSlotSnapshot { SlotIndex = 0, Round = 0, PositionInRound = 0, DriverName = "Ann" },
                new BracketSlotSnapshot { SlotIndex = 1, Round = 0, PositionInRound = 1, DriverName = "Bo", IsEliminated = true },
                new BracketSlotSnapshot { SlotIndex = 2, Round = 1, PositionInRound = 0, DriverName = "Ann", IsWinner = true },
            },
        };
        // ToBracket rebuilds the links: the final's feeders are the two round-0 slots, slot 0
        // points on to the final, and converting back gives the same JSON.
        BracketData bracket = BracketSnapshot.FromJson(snapshot.ToJson())!.ToBracket();
        var final = bracket.Slots.Single(s => s.Round == 1);
        Assert.Equal(("K2", "Ann", "Bo"), (bracket.Label, final.FeederTop!.DriverName, final.FeederBottom!.DriverName));
        Assert.Same(final, bracket.Slots[0].NextSlot);
        Assert.Equal(snapshot.ToJson(), BracketSnapshot.FromBracket(bracket).ToJson());
        Assert.Null(BracketSnapshot.FromJson(""));
    }
}
