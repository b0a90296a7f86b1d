/*
 * Drives the sensor-alignment panel by sending align commands to the connected device and turning
 * its reported sensor and RF state into colour and text properties for bindings. EnterAlignMode
 * sends a command that depends on the device protocol, then starts a 500 ms DispatcherTimer whose
 * ticks call PollAlignmentData. Each tick reads the last alignment and RF status frames held by
 * RaceControl and copies them into the indicator properties. ExitAlignMode stops the timer and
 * sends an exit or clear-tree command. The connection, protocol, received frames and the
 * intermediate-mode flag all live on MainViewModel.RaceControl, which this class reads on every
 * use rather than caching.
 */
using System;
using System.Threading;
using System.Windows.Input;
using WelriLix.Helpers;
using WelriLix.Services.Protocols;

namespace WelriLix.ViewModels
{
    public class AlignSensorViewModel : ViewModelBase
    {
        /// <summary>
        /// Every device call and every read of connection state, protocol and received frames goes
        /// through this object's RaceControl, so the panel always reflects whichever protocol
        /// instance is current.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// Null until EnterAlignMode creates it; ExitAlignMode stops it and sets it back to null. A
        /// DispatcherTimer raises Tick on its dispatcher's thread, so the indicator setters run
        /// there.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _pollTimer;

        // -------------------------------------------------------------------
        // 2900/2900RF-specific state
        // -------------------------------------------------------------------

        /// <summary>
        /// True when the connected device is a 2900 or 2900RF using a
        /// per-lane align command protocol (IProtocolWiredAlign).
        /// Controls visibility of the 2900 Align Command Selection buttons.
        /// </summary>
        public bool Is2900Wired => _mainViewModel.RaceControl.Protocol is IProtocolWiredAlign;

        /// <summary>
        /// True when the connected device is a 2750RF (IProtocol2750).
        /// Controls visibility of RF status indicators.
        /// </summary>
        public bool IsRf2750 => _mainViewModel.RaceControl.Protocol is IProtocol2750;

        /// <summary>
        /// Whether the 2900 is currently in Intermediate align mode.
        /// </summary>
        public bool IsAlignIntermediate
        {
            // The value is stored on RaceControl, not here, and this class raises no change
            // notification of its own when it is set.
            get => _mainViewModel.RaceControl.IsAlignIntermediate;
            set => _mainViewModel.RaceControl.IsAlignIntermediate = value;
        }

        // -------------------------------------------------------------------
        // Indicator properties
        // -------------------------------------------------------------------

        private string _finishLeftET        = "Gray";
        /// <summary>
        /// Each sensor indicator holds a colour name and starts as "Gray". UpdateFromAlignment
        /// replaces it with "Green" or "Red", and nothing in this class sets it back to "Gray", so
        /// the last polled colours stay after align mode ends.
        /// </summary>
        private string _finishLeftSpeed     = "Gray";
        private string _finishRightET       = "Gray";
        private string _finishRightSpeed    = "Gray";
        private string _finishLeftEmitter   = "Gray";
        private string _finishRightEmitter  = "Gray";

        private string _k1LeftET            = "Gray";
        private string _k1LeftSpeed         = "Gray";
        private string _k1RightET           = "Gray";
        private string _k1RightSpeed        = "Gray";
        private string _k1LeftEmitter       = "Gray";
        private string _k1RightEmitter      = "Gray";

        private string _midLeftET           = "Gray";
        private string _midLeftSpeed        = "Gray";
        private string _midRightET          = "Gray";
        private string _midRightSpeed       = "Gray";
        private string _midLeftEmitter      = "Gray";
        private string _midRightEmitter     = "Gray";

        private string _t330LeftET          = "Gray";
        private string _t330RightET         = "Gray";

        private string _sixtyLeftET         = "Gray";
        private string _sixtyRightET        = "Gray";

        private string _stageLeft           = "Gray";
        private string _stageRight          = "Gray";

        private string _prestageLeft        = "Gray";
        private string _prestageRight       = "Gray";

        // -------------------------------------------------------------------
        // 2750RF RF status indicator properties
        // -------------------------------------------------------------------

        private string _rfT = "0";
        /// <summary>
        /// Level text starts as "0" and is replaced by the decimal text of the byte level, 0 to
        /// 255, whenever a frame carries that id.
        /// </summary>
        private string _rfC = "0";
        private string _rfD = "0";
        private string _rfE = "0";
        private string _rfF = "0";
        private string _rfG = "0";
        private string _rfH = "0";
        private string _rfJ = "0";
        private string _rfL = "0";

        /// <summary>
        /// Stays "Gray" until a frame carries the matching id; after that it holds the result of
        /// RfColor for the last level received.
        /// </summary>
        private string _rfTColor = "Gray";
        private string _rfCColor = "Gray";
        private string _rfDColor = "Gray";
        private string _rfEColor = "Gray";
        private string _rfFColor = "Gray";
        private string _rfGColor = "Gray";
        private string _rfHColor = "Gray";
        private string _rfJColor = "Gray";
        private string _rfLColor = "Gray";

        // --- Indicator properties: raw setters for XAML bindings ---

        public string FinishLeftET        { get => _finishLeftET;        set => SetProperty(ref _finishLeftET,        value); }
        public string FinishLeftSpeed     { get => _finishLeftSpeed;     set => SetProperty(ref _finishLeftSpeed,     value); }
        public string FinishRightET       { get => _finishRightET;       set => SetProperty(ref _finishRightET,       value); }
        public string FinishRightSpeed    { get => _finishRightSpeed;    set => SetProperty(ref _finishRightSpeed,    value); }
        public string FinishLeftEmitter   { get => _finishLeftEmitter;   set => SetProperty(ref _finishLeftEmitter,   value); }
        public string FinishRightEmitter  { get => _finishRightEmitter;  set => SetProperty(ref _finishRightEmitter,  value); }

        public string K1LeftET            { get => _k1LeftET;            set => SetProperty(ref _k1LeftET,            value); }
        public string K1LeftSpeed         { get => _k1LeftSpeed;         set => SetProperty(ref _k1LeftSpeed,         value); }
        public string K1RightET           { get => _k1RightET;           set => SetProperty(ref _k1RightET,           value); }
        public string K1RightSpeed        { get => _k1RightSpeed;        set => SetProperty(ref _k1RightSpeed,        value); }
        public string K1LeftEmitter       { get => _k1LeftEmitter;       set => SetProperty(ref _k1LeftEmitter,       value); }
        public string K1RightEmitter      { get => _k1RightEmitter;      set => SetProperty(ref _k1RightEmitter,      value); }

        public string MidLeftET           { get => _midLeftET;           set => SetProperty(ref _midLeftET,           value); }
        public string MidLeftSpeed        { get => _midLeftSpeed;        set => SetProperty(ref _midLeftSpeed,        value); }
        public string MidRightET          { get => _midRightET;          set => SetProperty(ref _midRightET,          value); }
        public string MidRightSpeed       { get => _midRightSpeed;       set => SetProperty(ref _midRightSpeed,       value); }
        public string MidLeftEmitter      { get => _midLeftEmitter;      set => SetProperty(ref _midLeftEmitter,      value); }
        public string MidRightEmitter     { get => _midRightEmitter;     set => SetProperty(ref _midRightEmitter,     value); }

        public string T330LeftET          { get => _t330LeftET;          set => SetProperty(ref _t330LeftET,          value); }
        public string T330RightET         { get => _t330RightET;         set => SetProperty(ref _t330RightET,         value); }

        public string SixtyLeftET         { get => _sixtyLeftET;         set => SetProperty(ref _sixtyLeftET,         value); }
        public string SixtyRightET        { get => _sixtyRightET;        set => SetProperty(ref _sixtyRightET,        value); }

        public string StageLeft           { get => _stageLeft;           set => SetProperty(ref _stageLeft,           value); }
        public string StageRight          { get => _stageRight;          set => SetProperty(ref _stageRight,          value); }

        public string PrestageLeft        { get => _prestageLeft;        set => SetProperty(ref _prestageLeft,        value); }
        public string PrestageRight       { get => _prestageRight;       set => SetProperty(ref _prestageRight,       value); }

        // --- 2750RF RF status indicator property setters ---

        public string RfT     { get => _rfT;     set => SetProperty(ref _rfT,     value); }
        public string RfC     { get => _rfC;     set => SetProperty(ref _rfC,     value); }
        public string RfD     { get => _rfD;     set => SetProperty(ref _rfD,     value); }
        public string RfE     { get => _rfE;     set => SetProperty(ref _rfE,     value); }
        public string RfF     { get => _rfF;     set => SetProperty(ref _rfF,     value); }
        public string RfG     { get => _rfG;     set => SetProperty(ref _rfG,     value); }
        public string RfH     { get => _rfH;     set => SetProperty(ref _rfH,     value); }
        public string RfJ     { get => _rfJ;     set => SetProperty(ref _rfJ,     value); }
        public string RfL     { get => _rfL;     set => SetProperty(ref _rfL,     value); }

        public string RfTColor { get => _rfTColor; set => SetProperty(ref _rfTColor, value); }
        public string RfCColor { get => _rfCColor; set => SetProperty(ref _rfCColor, value); }
        public string RfDColor { get => _rfDColor; set => SetProperty(ref _rfDColor, value); }
        public string RfEColor { get => _rfEColor; set => SetProperty(ref _rfEColor, value); }
        public string RfFColor { get => _rfFColor; set => SetProperty(ref _rfFColor, value); }
        public string RfGColor { get => _rfGColor; set => SetProperty(ref _rfGColor, value); }
        public string RfHColor { get => _rfHColor; set => SetProperty(ref _rfHColor, value); }
        public string RfJColor { get => _rfJColor; set => SetProperty(ref _rfJColor, value); }
        public string RfLColor { get => _rfLColor; set => SetProperty(ref _rfLColor, value); }

        private bool _isAligning;
        /// <summary>
        /// Read by the CanExecute predicates of AlignModeCommand and both 2900 switch commands, so
        /// those commands are only enabled between EnterAlignMode and ExitAlignMode.
        /// </summary>
        public bool IsAligning
        {
            get => _isAligning;
            set => SetProperty(ref _isAligning, value);
        }

        /// <summary>
        /// Enter and Exit are built with a null CanExecute predicate, so their connection checks
        /// are made inside EnterAlignMode and ExitAlignMode instead.
        /// </summary>
        public ICommand EnterAlignCommand { get; }
        public ICommand ExitAlignCommand { get; }
        public ICommand AlignModeCommand { get; }
        public ICommand SwitchTo2900MainCommand { get; }
        public ICommand SwitchTo2900IntermediateCommand { get; }

        public AlignSensorViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            EnterAlignCommand = new RelayCommand(_ => EnterAlignMode(), null);
            ExitAlignCommand = new RelayCommand(_ => ExitAlignMode(), null);
            // The raw command parameter is passed through to OnAlignMode, which converts it to an
            // int.
            AlignModeCommand = new RelayCommand(OnAlignMode,
                _ => _mainViewModel.RaceControl.IsConnected && IsAligning);

            SwitchTo2900MainCommand = new RelayCommand(_ => Switch2900Mode(false),
                _ => IsAligning && _mainViewModel.RaceControl.Protocol is IProtocolWiredAlign);

            SwitchTo2900IntermediateCommand = new RelayCommand(_ => Switch2900Mode(true),
                _ => IsAligning && _mainViewModel.RaceControl.Protocol is IProtocolWiredAlign);

            // Notify Align panel visibility when protocol instance changes.
            _mainViewModel.RaceControl.PropertyChanged += (s, e) =>
            {
                // Is2900Wired and IsRf2750 have no backing field and are computed from Protocol,
                // so they are re-announced whenever RaceControl reports a Protocol change; changes
                // to its other properties are ignored here.
                if (e.PropertyName == nameof(_mainViewModel.RaceControl.Protocol))
                {
                    OnPropertyChanged(nameof(Is2900Wired));
                    OnPropertyChanged(nameof(IsRf2750));
                }
            };
        }

        private void EnterAlignMode()
        {
            // While disconnected this does nothing: IsAligning stays false and no timer starts.
            if (!_mainViewModel.RaceControl.IsConnected) return;
            IsAligning = true;

            // Wired-align protocols get the Main align command and the intermediate flag is
            // cleared; otherwise a 2750 gets alignment mode 0 through the same command OnAlignMode
            // uses; any other protocol gets no command but is still polled.
            if (_mainViewModel.RaceControl.Protocol is IProtocolWiredAlign align)
            {
                // 2900RF: always start in Main align mode.
                IsAlignIntermediate = false;
                _mainViewModel.RaceControl.WriteRaw(align.BuildAlignMainCommand());
            }
            else if (_mainViewModel.RaceControl.Is2750)
            {
                _mainViewModel.RaceControl.AlignmentModeCommand.Execute(0);
            }
            // Keep polling to get updated completion flags from the tree
            _pollTimer?.Stop();
            // Any earlier timer is stopped before it is replaced, so calling Enter twice leaves
            // only one timer running. At 500 ms the indicators can trail the latest frame by up to
            // half a second.
            _pollTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _pollTimer.Tick += (_, _) => PollAlignmentData();
            _pollTimer.Start();
        }

        private void ExitAlignMode()
        {
            // Polling stops before the connection check, so leaving align mode always stops the
            // timer, even after the device has dropped.
            IsAligning = false;
            _pollTimer?.Stop();
            _pollTimer = null;
            if (!_mainViewModel.RaceControl.IsConnected) return;

            // Wired-align protocols get their exit command and the intermediate flag is cleared.
            // Every other protocol, including the 2750, gets ClearTreeCommand with a null
            // parameter.
            if (_mainViewModel.RaceControl.Protocol is IProtocolWiredAlign align2900)
            {
                _mainViewModel.RaceControl.WriteRaw(align2900.BuildExitAlignCommand());
                IsAlignIntermediate = false;
            }
            else
            {
                _mainViewModel.RaceControl.ClearTreeCommand.Execute(null);
            }
        }

        /// <summary>
        /// Switches the 2900 between Main and Intermediate align command
        /// without exiting align mode or clearing indicators.
        /// </summary>
        private void Switch2900Mode(bool intermediate)
        {
            // Returns silently for any other protocol; the CanExecute predicates of both switch
            // commands also require a wired-align protocol.
            if (_mainViewModel.RaceControl.Protocol is not IProtocolWiredAlign align) return;
            // The switch is an exit followed by a new align command. Thread.Sleep blocks the
            // calling thread for 100 ms so the two writes do not go out back to back.
            _mainViewModel.RaceControl.WriteRaw(align.BuildExitAlignCommand());
            Thread.Sleep(100);
            // The flag is updated before the new command is written, so RaceControl already holds
            // the new mode when that command is sent.
            IsAlignIntermediate = intermediate;
            var cmd = intermediate
                ? align.BuildAlignIntermediateCommand()
                : align.BuildAlignMainCommand();
            _mainViewModel.RaceControl.WriteRaw(cmd);
        }

        private void OnAlignMode(object? param)
        {
            // An int parameter is used as is, a string is parsed, and anything else falls back to
            // 0. For example, "3" gives 3, while null, "abc" or a boxed long each give 0.
            int mode = param is int i ? i : int.TryParse(param as string, out var p) ? p : 0;
            _mainViewModel.RaceControl.AlignmentModeCommand.Execute(mode);
        }

        private void PollAlignmentData()
        {
            // The timer keeps ticking while disconnected, but ticks skip all reads, so updates
            // resume by themselves once the connection returns.
            if (!_mainViewModel.RaceControl.IsConnected) return;

            // Read the last-received alignment and RF status frames.
            var alignment = _mainViewModel.RaceControl.LastAlignment;
            // A null frame means none has been received, and the indicators keep their current
            // values. A non-null frame is applied again on every tick even if it has not changed.
            if (alignment != null) UpdateFromAlignment(alignment);

            var rfStatus = _mainViewModel.RaceControl.LastRfStatus;
            if (rfStatus != null) UpdateFromRfStatus(rfStatus);
        }

        private void UpdateFromAlignment(AlignmentResult a)
        {
            // Each flag becomes "Green" when true and "Red" when false. The finish-line ET and
            // speed properties take their values from LeftFinish and LeftSpeed.
            PrestageLeft  = a.LeftPrestage  ? "Green" : "Red";
            StageLeft     = a.LeftStage     ? "Green" : "Red";
            SixtyLeftET   = a.Left60        ? "Green" : "Red";
            T330LeftET    = a.Left330       ? "Green" : "Red";
            MidLeftET     = a.Left660       ? "Green" : "Red";
            MidLeftSpeed  = a.Left660Speed  ? "Green" : "Red";
            K1LeftET      = a.Left1000      ? "Green" : "Red";
            K1LeftSpeed   = a.Left1000Speed ? "Green" : "Red";
            FinishLeftSpeed = a.LeftSpeed   ? "Green" : "Red";
            FinishLeftET  = a.LeftFinish    ? "Green" : "Red";

            // The right lane uses the same mapping, flag for flag, as the left lane above.
            PrestageRight  = a.RightPrestage  ? "Green" : "Red";
            StageRight     = a.RightStage     ? "Green" : "Red";
            SixtyRightET   = a.Right60        ? "Green" : "Red";
            T330RightET    = a.Right330       ? "Green" : "Red";
            MidRightET     = a.Right660       ? "Green" : "Red";
            MidRightSpeed  = a.Right660Speed  ? "Green" : "Red";
            K1RightET      = a.Right1000      ? "Green" : "Red";
            K1RightSpeed   = a.Right1000Speed ? "Green" : "Red";
            FinishRightSpeed = a.RightSpeed   ? "Green" : "Red";
            FinishRightET  = a.RightFinish    ? "Green" : "Red";
        }

        private void UpdateFromRfStatus(RfStatusResult rf)
        {
            // Update each registered RF id's value and colour
            UpdateRfId("T", rf, v => { RfT = v.ToString(); RfTColor = RfColor(v); });
            // The nine ids are applied one after another, each on its own; an id missing from the
            // frame leaves both its text and its colour showing the last value received.
            UpdateRfId("C", rf, v => { RfC = v.ToString(); RfCColor = RfColor(v); });
            UpdateRfId("D", rf, v => { RfD = v.ToString(); RfDColor = RfColor(v); });
            UpdateRfId("E", rf, v => { RfE = v.ToString(); RfEColor = RfColor(v); });
            UpdateRfId("F", rf, v => { RfF = v.ToString(); RfFColor = RfColor(v); });
            UpdateRfId("G", rf, v => { RfG = v.ToString(); RfGColor = RfColor(v); });
            UpdateRfId("H", rf, v => { RfH = v.ToString(); RfHColor = RfColor(v); });
            UpdateRfId("J", rf, v => { RfJ = v.ToString(); RfJColor = RfColor(v); });
            UpdateRfId("L", rf, v => { RfL = v.ToString(); RfLColor = RfColor(v); });
        }

        /// <summary>
        /// Updates a single RF indicator if the frame contains data for that id.
        /// Absent ids leave the indicator as-is.
        /// </summary>
        private static void UpdateRfId(string id, RfStatusResult rf, Action<byte> apply)
        {
            // Looks up the id as a string key in Levels, and calls apply only when the key is
            // present, passing the stored byte.
            if (rf.Levels.TryGetValue(id, out byte v))
                apply(v);
        }

        /// <summary>
        /// 0 maps to "Yellow", 1 to 49 to "Orange", and 50 to 255 to "Green". For example, a level
        /// of 37 shows "Orange" and 50 shows "Green".
        /// </summary>
        private static string RfColor(byte level) =>
            level < 50 ? (level == 0 ? "Yellow" : "Orange") : "Green";
    }
}
