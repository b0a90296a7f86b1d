namespace WelriLix.ViewModels;

/// <summary>
/// One timeslip output choice. Separate and Copies travel with its Display label.
/// </summary>
public record TimeslipOutputOption(string Display, bool Separate, int Copies)
{
    public override string ToString() => Display; // Shown as the display name in lists.
}
