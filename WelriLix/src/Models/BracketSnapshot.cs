/*
 * Converts a bracket to and from a flat, JSON-friendly list of per-slot records. FromBracket
 * copies each slot's identity, driver and status flags, and ToJson and FromJson handle the text
 * form. ToBracket rebuilds live BracketSlot objects and relinks each one to its feeders and next
 * slot using only Round and PositionInRound, so those two values must be right for the links to
 * come back. Layout values (X, Y, Width, Height) are not stored, so rebuilt slots start at the
 * BracketSlot defaults.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using WelriLix.ViewModels;

namespace WelriLix.Models;

/// <summary>
/// Minimal JSON-serializable snapshot of a bracket. The topology (NextSlot/FeederTop/FeederBottom)
/// is reconstructed on deserialize. Any change to BracketSlot shape requires updating this.
/// </summary>
public class BracketSnapshot
{
    public string Label { get; set; } = string.Empty;
    public int Size { get; set; }
    public List<BracketSlotSnapshot> Slots { get; set; } = [];

    public static BracketSnapshot FromBracket(BracketData bracket)
    {
        return new BracketSnapshot
        {
            Label = bracket.Label,
            Size = bracket.Size,
            Slots = bracket.Slots.Select(s => new BracketSlotSnapshot
            {
                SlotIndex = s.SlotIndex,
                Round = s.Round,
                PositionInRound = s.PositionInRound,
                DriverName = s.DriverName,
                DriverId = s.DriverId,
                IsBye = s.IsBye,
                IsWinner = s.IsWinner,
                IsEliminated = s.IsEliminated,
            }).ToList(),
        };
    }

    /// <summary>
    /// Rebuilds a BracketData from this snapshot, reconstructing the NextSlot/FeederTop/FeederBottom
    /// topology in a standard power-of-2 single-elimination layout.
    /// </summary>
    public BracketData ToBracket()
    {
        var slots = new ObservableCollection<BracketSlot>();
        var byRoundPos = new Dictionary<(int Round, int Pos), BracketSlot>();

        // Sorting by round, then position, makes the rebuilt collection round-major whatever order
        // the stored list had. If two records share a round and position, both are added to the
        // collection, but only the later one stays in the lookup and gets linked.
        foreach (var ss in Slots.OrderBy(x => x.Round).ThenBy(x => x.PositionInRound))
        {
            var slot = new BracketSlot
            {
                SlotIndex = ss.SlotIndex,
                Round = ss.Round,
                PositionInRound = ss.PositionInRound,
                DriverName = ss.DriverName,
                DriverId = ss.DriverId,
                IsBye = ss.IsBye,
                IsWinner = ss.IsWinner,
                IsEliminated = ss.IsEliminated,
            };
            slots.Add(slot);
            byRoundPos[(ss.Round, ss.PositionInRound)] = slot;
        }

        // Wire topology — each slot at round N>0 has up to two feeders at round N-1.
        int rounds = (int)Math.Log2(Size) + 1;
        // Size 8 gives rounds = 4 (rounds 0 to 3), and round r holds Size / 2^r slots, so rounds
        // 1, 2 and 3 hold 4, 2 and 1 slots.
        for (int r = 1; r < rounds; r++)
        {
            int parentsInRound = Size / (int)Math.Pow(2, r);
            for (int p = 0; p < parentsInRound; p++)
            {
                if (!byRoundPos.TryGetValue((r, p), out var parent)) continue;
                // A slot at position p takes its top feeder from position 2p and its bottom feeder
                // from 2p + 1 of the previous round. For example, round 2 position 1 is fed by
                // round 1 positions 2 and 3. A missing position is skipped and leaves that link
                // null.
                if (byRoundPos.TryGetValue((r - 1, p * 2), out var top))
                {
                    parent.FeederTop = top;
                    top.NextSlot = parent;
                }
                if (byRoundPos.TryGetValue((r - 1, p * 2 + 1), out var bottom))
                {
                    parent.FeederBottom = bottom;
                    bottom.NextSlot = parent;
                }
            }
        }

        return new BracketData { Label = Label, Size = Size, Slots = slots };
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this);

    public static BracketSnapshot? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Blank input, malformed JSON and a JSON null all yield null, so callers must handle a
        // missing snapshot.
        try { return System.Text.Json.JsonSerializer.Deserialize<BracketSnapshot>(json); }
        catch { return null; }
    }
}

public class BracketSlotSnapshot
{
    public int SlotIndex { get; set; }
    public int Round { get; set; }
    public int PositionInRound { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public int DriverId { get; set; }
    public bool IsBye { get; set; }
    public bool IsWinner { get; set; }
    public bool IsEliminated { get; set; }
}
