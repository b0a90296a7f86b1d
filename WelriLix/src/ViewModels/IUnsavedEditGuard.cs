namespace WelriLix.ViewModels
{
    /// <summary>A screen that asks before its unsaved edits are left behind by navigation.</summary>
    public interface IUnsavedEditGuard
    {
        /// <summary>True = safe to leave the screen; false = the user chose to stay.</summary>
        bool ConfirmProceedWithUnsaved();
    }
}
