namespace WelriLix.ViewModels
{
    /// <summary>One screen's row in the role editor: tick to let the role open it.</summary>
    public class RolePermissionItem : ViewModelBase
    {
        private bool _isAllowed;

        public string ScreenKey { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;

        public bool IsAllowed
        {
            get => _isAllowed;
            set => SetProperty(ref _isAllowed, value);
        }
    }
}
