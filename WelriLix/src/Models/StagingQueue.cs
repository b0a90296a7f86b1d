using System.Collections.ObjectModel;

namespace WelriLix.Models;

/// <summary>
/// Slot 0 is the top of the queue.
/// </summary>
public class StagingQueue
{
    public ObservableCollection<StagingEntry> Slots { get; } = new();

    /// <summary>Drop the first (top) staging slot.</summary>
    public void ShiftUp()
    {
        // An empty queue is left alone, since RemoveAt(0) would throw.
        if (Slots.Count == 0) return;
        Slots.RemoveAt(0);
    }

    /// <summary>Push a blank slot onto the top of the staging queue.</summary>
    public void ShiftDown() => Slots.Insert(0, new StagingEntry());

    public void Clear() => Slots.Clear();
}
