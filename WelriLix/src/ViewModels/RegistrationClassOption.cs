using System.Net.Http;
using System.Windows;
using VelbeTia.Contracts;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Services;

namespace WelriLix.ViewModels
{
    /// <summary>
    /// A class that can be ticked in the registration fields dialog, shown by
    /// its name and cloud class code.
    /// </summary>
    public sealed class RegistrationClassOption : ViewModelBase
    {
        private bool _isSelected;

        /// <summary>
        /// Name and Code read through to the wrapped class each time; only IsSelected is held here
        /// and raises change notification.
        /// </summary>
        public RegistrationClassOption(ClassEntity cls) => Class = cls;

        public ClassEntity Class { get; }
        public string Name => Class.Name;
        public string Code => Class.CloudClassCode;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }
}
