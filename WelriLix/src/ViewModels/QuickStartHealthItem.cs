namespace WelriLix.ViewModels
{
    public sealed class QuickStartHealthItem
    {
        public QuickStartHealthItem(string title, QuickStartHealthState state, string message, string fix = "")
        {
            Title = title;
            State = state;
            Message = message;
            Fix = fix;
        }

        public string Title { get; }
        public QuickStartHealthState State { get; }
        public string Message { get; }
        public string Fix { get; }
        /// <summary>
        /// An empty or whitespace-only Fix, including the constructor's default empty string,
        /// counts as having no fix.
        /// </summary>
        public bool HasFix => !string.IsNullOrWhiteSpace(Fix);

        /// <summary>
        /// Green and Yellow map to their own names; any other state, including undefined enum
        /// values, falls back to Red.
        /// </summary>
        public string StateColor => State switch
        {
            QuickStartHealthState.Green => "Green",
            QuickStartHealthState.Yellow => "Yellow",
            _ => "Red"
        };
    }
}
