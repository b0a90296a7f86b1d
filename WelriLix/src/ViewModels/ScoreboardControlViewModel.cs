/*
 * Exposes scoreboard display settings and commands to the view. The settings properties read and
 * write the AppConfiguration held by MainViewModel's SystemSettings. The commands hand their work
 * to RaceControl, ScoreboardOutput, DataService and the main navigation command. The timer, clock
 * and configuration commands can run only while RaceControl reports a connection. Countdown and
 * serial-test inputs are held here as text until a command uses them.
 */
using System.Windows.Input;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;

namespace WelriLix.ViewModels
{
    public class ScoreboardControlViewModel : ViewModelBase
    {
        private readonly MainViewModel _mainViewModel;
        public MainViewModel Main => _mainViewModel;
        /// <summary>
        /// Re-read on every access, so the properties follow whichever Config object SystemSettings
        /// holds at that moment.
        /// </summary>
        private AppConfiguration Config => _mainViewModel.SystemSettings.Config;

        /// <summary>
        /// Kept as raw text so the view can bind free-form input; the text is only parsed when the
        /// timer command runs.
        /// </summary>
        private string _countdownMinutes = "0";
        private string _countdownSeconds = "00";

        /// <summary>
        /// Default payload and carriage-return flag for the two serial test commands; both are
        /// passed unchanged to SendTest.
        /// </summary>
        private string _testSerialValue = "le206945";
        private bool   _testAppendCr    = true;

        public ScoreboardControlViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            // These three commands are disabled whenever RaceControl.IsConnected is false;
            // MainMenuCommand below has no such check.
            DisplayTimerCommand      = new RelayCommand(_ => OnDisplayTimer(),      _ => _mainViewModel.RaceControl.IsConnected);
            DisplayClockCommand      = new RelayCommand(_ => OnDisplayClock(),      _ => _mainViewModel.RaceControl.IsConnected);
            ConfigScoreboardCommand  = new RelayCommand(_ => OnConfigScoreboard(),  _ => _mainViewModel.RaceControl.IsConnected);
            MainMenuCommand          = new RelayCommand(_ => OnMainMenu());


            // The left and right tests differ only in the port; both use the single
            // ScoreboardOutSerialBaud, and all values are read from Config when the command
            // executes, not when it is built.
            TestSendLeftCommand = new RelayCommand(_ =>
                _mainViewModel.ScoreboardOutput.SendTest(
                    _mainViewModel.SystemSettings.Config.ScoreboardOutSerialPort,
                    _mainViewModel.SystemSettings.Config.ScoreboardOutSerialBaud,
                    TestSerialValue, TestAppendCr));

            TestSendRightCommand = new RelayCommand(_ =>
                _mainViewModel.ScoreboardOutput.SendTest(
                    _mainViewModel.SystemSettings.Config.ScoreboardOutSerialRightPort,
                    _mainViewModel.SystemSettings.Config.ScoreboardOutSerialBaud,
                    TestSerialValue, TestAppendCr));
        }

        public bool DisplayRT
        {
            get => Config.ScoreboardShowRT;
            // Each settings setter writes into the shared config and raises change notification
            // only when the value differs; nothing is saved here, since saving happens in
            // OnConfigScoreboard.
            set { if (Config.ScoreboardShowRT != value) { Config.ScoreboardShowRT = value; OnPropertyChanged(nameof(DisplayRT)); } }
        }

        public bool DisplayDialIns
        {
            get => Config.ScoreboardShowDialIns;
            set { if (Config.ScoreboardShowDialIns != value) { Config.ScoreboardShowDialIns = value; OnPropertyChanged(nameof(DisplayDialIns)); } }
        }

        public bool DisplaySpeed
        {
            get => Config.ScoreboardShowSpeed;
            set { if (Config.ScoreboardShowSpeed != value) { Config.ScoreboardShowSpeed = value; OnPropertyChanged(nameof(DisplaySpeed)); } }
        }

        public bool DisplayET
        {
            get => Config.ScoreboardShowET;
            set { if (Config.ScoreboardShowET != value) { Config.ScoreboardShowET = value; OnPropertyChanged(nameof(DisplayET)); } }
        }

        public int Brightness
        {
            get => Config.ScoreboardBrightness;
            set { if (Config.ScoreboardBrightness != value) { Config.ScoreboardBrightness = value; OnPropertyChanged(nameof(Brightness)); } }
        }

        public bool BlankAfter30Sec
        {
            get => Config.ScoreboardBlankAfter30Sec;
            set { if (Config.ScoreboardBlankAfter30Sec != value) { Config.ScoreboardBlankAfter30Sec = value; OnPropertyChanged(nameof(BlankAfter30Sec)); } }
        }

        public bool BlankOnNewResults
        {
            get => Config.ScoreboardBlankOnNewResults;
            set { if (Config.ScoreboardBlankOnNewResults != value) { Config.ScoreboardBlankOnNewResults = value; OnPropertyChanged(nameof(BlankOnNewResults)); } }
        }

        public string CountdownMinutes
        {
            get => _countdownMinutes;
            set => SetProperty(ref _countdownMinutes, value);
        }

        public string CountdownSeconds
        {
            get => _countdownSeconds;
            set => SetProperty(ref _countdownSeconds, value);
        }

        public string TestSerialValue
        {
            get => _testSerialValue;
            set => SetProperty(ref _testSerialValue, value);
        }

        public bool TestAppendCr
        {
            get => _testAppendCr;
            set => SetProperty(ref _testAppendCr, value);
        }

        public ICommand DisplayTimerCommand     { get; }
        public ICommand DisplayClockCommand     { get; }
        public ICommand ConfigScoreboardCommand { get; }
        public ICommand MainMenuCommand         { get; }
        public ICommand TestSendLeftCommand     { get; }
        public ICommand TestSendRightCommand    { get; }

        private void OnDisplayTimer()
        {
            // TryParse leaves 0 on failure, so empty or non-numeric text becomes 0. For example,
            // minutes "5" and seconds "7" send "5:07", and seconds "abc" sends "5:00". Neither
            // value is range-checked, so seconds "75" is sent as "5:75".
            int.TryParse(CountdownMinutes, out int m);
            int.TryParse(CountdownSeconds, out int s);
            _mainViewModel.RaceControl.SetCountdownCommand.Execute($"{m}:{s:D2}");
        }

        private void OnDisplayClock()
        {
            _mainViewModel.RaceControl.SetTimeOfDayCommand.Execute(null);
        }

        private void OnConfigScoreboard()
        {
            // Saving before sending means the configuration is persisted even if the send that
            // follows throws; SendConfiguration receives an empty array as its argument.
            _mainViewModel.DataService.SaveConfiguration(Config);
            _mainViewModel.RaceControl.SendConfiguration(Array.Empty<string>());
        }

        private void OnMainMenu()
        {
            // Navigates by the key "RunEvent" through MainViewModel's NavigateCommand.
            _mainViewModel.NavigateCommand.Execute("RunEvent");
        }
    }
}
