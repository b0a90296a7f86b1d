namespace WelriLix.ViewModels
{
    /// <summary>Traffic-light state of one quick-start health check.</summary>
    public enum QuickStartHealthState
    {
        Green,
        Yellow,
        Red,
    }
}
