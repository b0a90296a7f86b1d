using System.Collections.Generic;
using System.Collections.ObjectModel;
using WelriLix.Models;

namespace WelriLix.ViewModels;

/// <summary>
/// Holds in-memory scratch state for a single pack class's bracket panels.
/// </summary>
public class ClassBracketState
{
    /// <summary>
    /// The actual race class name this state belongs to.
    /// </summary>
    public string ClassName { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty, not null, so it can be enumerated before any bracket exists.
    /// </summary>
    public List<BracketData> Brackets { get; set; } = new();

    /// <summary>
    /// The row index that was selected when this state was last cached.
    /// Defaults to 0.
    /// </summary>
    public int SelectedBracketIndex { get; set; }
}

/// <summary>
/// A single bracket with its occupant slots.
/// </summary>
public class BracketData
{
    /// <summary>
    /// Observable so bound panels see slots added or removed; assigning a new collection raises no
    /// change notice, since this class has none.
    /// </summary>
    public ObservableCollection<BracketSlot> Slots { get; set; } = new();

    /// <summary>Set when this bracket has been saved to the database.</summary>
    public int? SavedBracketId { get; set; }

    /// <summary>
    /// User-supplied display name for this bracket (e.g. "K2").
    /// </summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Separate from Slots.Count, and nothing here keeps the two in step.
    /// </summary>
    public int Size { get; set; }
}
