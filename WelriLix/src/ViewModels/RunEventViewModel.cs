using System.Windows.Input;
using WelriLix.Helpers;
using WelriLix.Services;

namespace WelriLix.ViewModels
{
    public class RunEventViewModel : ViewModelBase
    {
        private readonly FileService _fileService;
        private readonly MainViewModel _mainViewModel;
        private int _classCount;
        private int _driverCount;

        public RunEventViewModel(FileService fileService, MainViewModel mainViewModel)
        {
            _fileService = fileService;
            _mainViewModel = mainViewModel;

            ReloadRegisteredCommand = new RelayCommand(OnReloadRegistered);
            NavigateCommand = new RelayCommand(OnNavigate);
            FlashRedsCommand = new RelayCommand(OnFlashReds);

            // Forward race control's changes so the button caption and the
            // brightness slider stay in step with it.
            _mainViewModel.RaceControl.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(RaceControlViewModel.FlashRedsButtonLabel))
                {
                    OnPropertyChanged(nameof(FlashRedsButtonLabel));
                }
                else if (e.PropertyName == nameof(RaceControlViewModel.TreeBrightness))
                {
                    // TreeBrightness holds no state here. This forward is how its binding learns
                    // of changes, including those made through this tab's setter.
                    OnPropertyChanged(nameof(TreeBrightness));
                }
                else if (e.PropertyName == nameof(RaceControlViewModel.IsConnected)
                    || e.PropertyName == nameof(RaceControlViewModel.ChipRevision))
                {
                    OnPropertyChanged(nameof(HardwareRevision));
                }
            };
        }

        public int ClassCount
        {
            get => _classCount;
            set => SetProperty(ref _classCount, value);
        }

        public int DriverCount
        {
            get => _driverCount;
            set => SetProperty(ref _driverCount, value);
        }

        /// <summary>
        /// The start lamp's brightness. Delegates to the Race Control view model.
        /// </summary>
        public int TreeBrightness
        {
            get => _mainViewModel.RaceControl.TreeBrightness;
            // The setter raises nothing itself; Race Control's PropertyChanged comes back through
            // the handler in the constructor.
            set => _mainViewModel.RaceControl.TreeBrightness = value;
        }

        /// <summary>
        /// The "XL Hardware rev - …" line, using the chip revision race control
        /// reports; shows a "not connected" message when there's no connection.
        /// </summary>
        public string HardwareRevision
        {
            get
            {
                // IsConnected is checked first, so ChipRevision is never shown without a
                // connection.
                if (!_mainViewModel.RaceControl.IsConnected)
                {
                    return "XL Hardware — not connected";
                }
                return $"XL Hardware rev - {_mainViewModel.RaceControl.ChipRevision}";
            }
        }

        public ICommand ReloadRegisteredCommand { get; }
        public ICommand NavigateCommand { get; }

        /// <summary>
        /// Toggles the start lamp's flashing reds through race control.
        /// </summary>
        public ICommand FlashRedsCommand { get; }

        /// <summary>Caption for the Flash Reds button, as race control reports it.</summary>
        public string FlashRedsButtonLabel => _mainViewModel.RaceControl.FlashRedsButtonLabel;

        public void LoadCounts()
        {
            // Counts are copied, not bound, so they stay as they are until LoadCounts runs again.
            ClassCount = _mainViewModel.ClassDriver.Classes.Count;
            DriverCount = _mainViewModel.ClassDriver.Drivers.Count;
        }

        private void OnReloadRegistered()
        {
            // Repopulate the classes and drivers, then refresh the counts.
            _mainViewModel.ClassDriver.LoadData();
            // LoadData must finish first, because the counts read the collections it fills.
            LoadCounts();
        }

        private void OnNavigate(object parameter)
        {
            // A null or non-string parameter becomes empty and, like any unmatched name, does
            // nothing. Names match case-sensitively and must equal the buttons' command
            // parameters.
            string target = parameter as string ?? string.Empty;
            switch (target)
            {
                // Mode buttons set the operating mode on the Race Control view
                // model before navigating to it.
                case "Practice":
                    // OperatingMode is set before navigating, so Race Control opens already in
                    // that mode.
                    _mainViewModel.RaceControl.OperatingMode = "Practice";
                    _mainViewModel.NavigateCommand.Execute("RaceControl");
                    break;
                case "CreateQualify":
                    _mainViewModel.RaceControl.OperatingMode = "Qualifying";
                    _mainViewModel.NavigateCommand.Execute("RaceControl");
                    break;
                // Unlike CreateQualify, this opens the Qualify screen and leaves the operating
                // mode unchanged.
                case "QualifyRound":
                    _mainViewModel.NavigateCommand.Execute("Qualify");
                    break;
                case "RebuildEliminations":
                    _mainViewModel.RaceControl.OperatingMode = "Eliminations";
                    _mainViewModel.NavigateCommand.Execute("RaceControl");
                    break;
                case "ChicagoShootout":
                    _mainViewModel.NavigateCommand.Execute("ChicagoShootout");
                    break;
                case "NoLadderPairings":
                    _mainViewModel.NavigateCommand.Execute("NoLadder");
                    break;
                case "NoLadderUtilities":
                    _mainViewModel.NavigateCommand.Execute("NoLadder");
                    break;
                case "RaceLadders":
                    _mainViewModel.NavigateCommand.Execute("Ladder");
                    break;
                // The navigation name differs from the button's parameter, and the two are mapped
                // only here.
                case "AlignSensors":
                    _mainViewModel.NavigateCommand.Execute("AlignSensor");
                    break;
                case "ScoreboardControl":
                    _mainViewModel.NavigateCommand.Execute("ScoreboardControl");
                    break;
                case "ManualControl":
                    _mainViewModel.RaceControl.OperatingMode = "Manual";
                    _mainViewModel.NavigateCommand.Execute("RaceControl");
                    break;
                case "Utilities":
                    _mainViewModel.NavigateCommand.Execute("Utilities");
                    break;
                case "SystemSettings":
                    _mainViewModel.NavigateCommand.Execute("Settings");
                    break;
            }
        }

        /// <summary>
        /// Forwards the tab's Flash Reds button to the Race Control view model's
        /// command, so the tab doesn't hold a second copy of the command logic.
        /// </summary>
        private void OnFlashReds()
        {
            _mainViewModel.RaceControl.FlashRedsCommand.Execute(null);
        }
    }
}
