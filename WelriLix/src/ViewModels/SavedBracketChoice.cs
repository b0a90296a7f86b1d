namespace WelriLix.ViewModels
{
    /// <summary>
    /// Lightweight chooser entry for a saved bracket.
    /// </summary>
    public record SavedBracketChoice(int Id, string Name, int Size, System.DateTime UpdatedAt)
    {
        /// <summary>
        /// The date shows only month, day and time, so the year is not visible.
        /// </summary>
        public override string ToString() => $"{this.Name}  ({this.Size}-car, {this.UpdatedAt:MM/dd HH:mm})";
    }
}
