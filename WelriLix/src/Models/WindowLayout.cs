namespace WelriLix.Models;

/// <summary>Saved window positions by window name: left, top, width, height.</summary>
public class WindowLayout
{
    public Dictionary<string, int[]> Positions { get; } = new();

    public void SetPosition(string name, int left, int top, int width, int height)
        => Positions[name] = [left, top, width, height];
}
