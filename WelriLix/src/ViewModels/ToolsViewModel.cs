/*
 * Drives a diagnostic console for a timing link. It hooks the RaceControl transport's sent,
 * raw-received and packet events, logs each as timestamped hex, and decodes recognised packets
 * into bindable lane times, sensor flags, alignment colours and RF levels. Incoming packets flow
 * from OnPacketReceived to ClassifyAndProcess and then to one of the Decode methods, all run on
 * the UI thread through Dispatch. Outgoing bytes go through SendCommand, which records a label
 * that the next DataSent event consumes for its TX log line. Connection state, protocol,
 * transport, tree brightness and flash-reds all live on the main view model's RaceControl and are
 * read from there each time rather than copied.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using WelriLix.Helpers;
using WelriLix.Services;
using WelriLix.Services.Protocols;

namespace WelriLix.ViewModels
{
    /// <summary>
    /// Raw 2700 protocol serial monitor and test tool.
    /// Not part of normal race operation -- for diagnostics and debugging only.
    /// </summary>
    public class ToolsViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of all shared state: RaceControl supplies the transport, protocol, connection
        /// flag, tree brightness and flash-reds command, and this view model keeps no copy of any
        /// of them.
        /// </summary>
        private readonly MainViewModel _mainViewModel;

        /// <summary>
        /// Builds the commands, subscribes to the current transport, then listens to RaceControl so
        /// later changes are mirrored here. In each command the second lambda is the enable
        /// predicate; the three clear commands pass none.
        /// </summary>
        public ToolsViewModel(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;

            // -- Commands --
            // All gated on IsOpen (the console must be connected to send). The
            // 2750-only ones are further gated on Is2750Connected so a 2700
            // console simply greys them out -- no bogus bytes hit the wire.
            PortCheckCommand = new RelayCommand(_ => SendCommand(Protocol.BuildPortCheckCommand(), "Port Check"), _ => IsOpen);
            // Protocol is read when the command runs, not when it is built, so the bytes come from
            // whichever protocol RaceControl holds at that moment.
            VersionCommand   = new RelayCommand(_ => SendCommand(Protocol.BuildVersionCommand(), "Version"), _ => IsOpen);
            RecallCommand    = new RelayCommand(_ => SendCommand(Protocol.BuildRecallCommand(), "Recall"), _ => IsOpen);
            ViolationCommand = new RelayCommand(_ => SendCommand(Protocol.BuildViolationCommand(), "Violation"), _ => IsOpen);
            ClearTreeCommand = new RelayCommand(_ => SendCommand(Protocol.BuildClearCommand(), "Clear Tree"), _ => IsOpen);
            // Send2750 takes a builder lambda instead of bytes so the IProtocol2750 cast happens
            // at execution time; the builder is never called on a protocol that lacks it.
            PcMonitorCommand = new RelayCommand(_ => Send2750(p => p.BuildPcMonitorCommand(), "PC Monitor"), _ => Is2750Connected);
            RecallHalfTrackCommand = new RelayCommand(_ => Send2750(p => p.BuildRecallHalfTrackCommand(), "Recall Half-Track"), _ => Is2750Connected);
            AbortCommand     = new RelayCommand(_ => Send2750(p => p.BuildAbortRunCommand(), "Abort Run"), _ => Is2750Connected);
            // Flash reds sends no bytes of its own; it executes RaceControl's command, so the
            // toggle state and its label stay owned there.
            FlashRedsCommand = new RelayCommand(_ => _mainViewModel.RaceControl.FlashRedsCommand.Execute(null), _ => Is2750Connected);
            RfStatusCommand  = new RelayCommand(_ => Send2750(p => p.BuildRfQueryCommand(), "RF Status"), _ => Is2750Connected);
            AlignEnterCommand = new RelayCommand(_ => EnterAlignMode(), _ => Is2750Connected);
            AlignExitCommand = new RelayCommand(_ => ExitAlignMode(), _ => Is2750Connected);
            // The only command that uses its argument: the command parameter, an int or a numeric
            // string, is forwarded to SendAlignMode.
            AlignModeCommand = new RelayCommand(p => SendAlignMode(p), _ => Is2750Connected);
            // Gated on IsOpen only, so raw test bytes can be sent to either console model.
            TestCmdCommand   = new RelayCommand(_ => SendTestCmd(), _ => IsOpen);
            // The clear commands have no predicate and stay enabled while disconnected, since they
            // touch only local display text.
            ClearLogCommand  = new RelayCommand(_ => LogText = string.Empty);
            ClearRawCommand  = new RelayCommand(_ => RawBytesText = string.Empty);
            ClearTimesCommand = new RelayCommand(_ => ClearTimes());

            // -- Subscribe to transport events (read-only -- don't fight the main VM) --
            AttachTransport();

            // -- Relay RaceControl changes --
            _mainViewModel.RaceControl.PropertyChanged += (_, e) =>
            {
                // FlashRedsLabel and TreeBrightness hold no local state, so bound controls learn
                // of a change only through this relay, which re-raises RaceControl's notifications
                // under this view model's property names.
                if (e.PropertyName == nameof(RaceControlViewModel.FlashRedsButtonLabel))
                    OnPropertyChanged(nameof(FlashRedsLabel));
                // Setting TreeBrightness here writes into RaceControl; the change that RaceControl
                // raises comes back through this branch and is re-raised, which refreshes the
                // binding.
                if (e.PropertyName == nameof(RaceControlViewModel.TreeBrightness))
                    OnPropertyChanged(nameof(TreeBrightness));
                // Connecting can install a new transport (serial to TCP); the handlers move to it.
                if (e.PropertyName == nameof(RaceControlViewModel.Transport))
                    AttachTransport();
            };
        }

        /// <summary>
        /// Transport currently holding this view model's three handlers, remembered so they can be
        /// removed before moving to a new one.
        /// </summary>
        private ITimingTransport? _transport;

        /// <summary>
        /// Moves the DataReceived, RawDataReceived and DataSent handlers onto RaceControl's current
        /// transport. It is called once from the constructor and again whenever RaceControl reports
        /// a new Transport.
        /// </summary>
        private void AttachTransport()
        {
            // Detaching first matters: without it the old transport keeps feeding these handlers,
            // and re-attaching the same instance would add a second subscription so every event
            // logs twice.
            if (_transport != null)
            {
                _transport.DataReceived -= OnPacketReceived;
                _transport.RawDataReceived -= OnRawDataReceived;
                _transport.DataSent -= OnDataSent;
            }
            // SendCommand writes through RaceControl.Transport directly, so after this assignment
            // sends and receives both go through the same object.
            _transport = _mainViewModel.RaceControl.Transport;
            _transport.DataReceived += OnPacketReceived;
            _transport.RawDataReceived += OnRawDataReceived;
            _transport.DataSent += OnDataSent;
        }

        // -- Flash reds (delegates to main VM) --

        public string FlashRedsLabel => _mainViewModel.RaceControl.IsFlashingReds ? "Stop Flash" : "Flash Reds";

        /// <summary>
        /// Pass-through with no backing field; reads and writes go straight to RaceControl.
        /// </summary>
        public int TreeBrightness
        {
            get => _mainViewModel.RaceControl.TreeBrightness;
            set => _mainViewModel.RaceControl.TreeBrightness = value;
        }

        // -- Connection state --

        private bool IsOpen => _mainViewModel.RaceControl.IsConnected;
        /// <summary>
        /// Re-read on every access, so a protocol swap on RaceControl is seen by the next command,
        /// gating check or Send2750 call.
        /// </summary>
        private IProtocol Protocol => _mainViewModel.RaceControl.Protocol;

        /// <summary>True only when connected AND the active timer is 2750-capable.
        /// Gates the alignment / RF / 2750-monitor controls so a timer that is not
        /// 2750-capable doesn't receive unknown live bytes.</summary>
        private bool Is2750Connected => IsOpen && (Protocol is IProtocol2750);

        /// <summary>
        /// Repeats the 2750 check at send time. If the protocol no longer implements IProtocol2750,
        /// the builder is never invoked and only a log line is written. Otherwise SendCommand still
        /// applies its own IsOpen check before writing.
        /// </summary>
        private void Send2750(Func<IProtocol2750, byte[]> build, string label)
        {
            if (Protocol is IProtocol2750 p2750) SendCommand(build(p2750), label);
            else AppendLog(label + ": skipped (active timer is not 2750-capable)");
        }

        // =================================================================
        // Live Decode Display
        // =================================================================

        private string _leftEt = "-.---";
        /// <summary>
        /// Placeholder text shown until a decoded non-zero value arrives; ClearTimes restores these
        /// same strings.
        /// </summary>
        private string _rightEt = "-.---";
        private string _leftSpd = "-.--";
        private string _rightSpd = "-.--";
        private string _leftRt = "-.---";
        private string _rightRt = "-.---";
        private string _left60 = "-.---";
        private string _right60 = "-.---";
        private string _leftDialIn = "-.---";
        private string _rightDialIn = "-.---";

        /// <summary>Half-track marks. The 660 values may carry a speed, e.g. "5.651 @ 132.45".</summary>
        private string _left330 = "-.---";
        /// <summary>
        /// The 330 and 1000 fields hold a plain ET; the 660 fields are the ones DecodeHalfTrack may
        /// extend with a speed.
        /// </summary>
        private string _right330 = "-.---";
        private string _left660 = "-.---";
        private string _right660 = "-.---";
        private string _left1000 = "-.---";
        private string _right1000 = "-.---";

        /// <summary>
        /// Win and red-light flags come from one results digit per lane, the trip flags from two
        /// sensor digits; ClearTimes resets all of them to false.
        /// </summary>
        private bool _leftWin, _rightWin, _leftRedLight, _rightRedLight;
        private bool _leftStageTripped, _rightStageTripped, _left60Tripped, _right60Tripped;
        private bool _leftSpeedTripped, _rightSpeedTripped, _leftFinishTripped, _rightFinishTripped;

        public string LeftEt { get => _leftEt; set => SetProperty(ref _leftEt, value); }
        public string RightEt { get => _rightEt; set => SetProperty(ref _rightEt, value); }
        public string LeftSpd { get => _leftSpd; set => SetProperty(ref _leftSpd, value); }
        public string RightSpd { get => _rightSpd; set => SetProperty(ref _rightSpd, value); }
        public string LeftRt { get => _leftRt; set => SetProperty(ref _leftRt, value); }
        public string RightRt { get => _rightRt; set => SetProperty(ref _rightRt, value); }
        public string Left60 { get => _left60; set => SetProperty(ref _left60, value); }
        public string Right60 { get => _right60; set => SetProperty(ref _right60, value); }
        public string LeftDialIn { get => _leftDialIn; set => SetProperty(ref _leftDialIn, value); }
        public string RightDialIn { get => _rightDialIn; set => SetProperty(ref _rightDialIn, value); }
        public string Left330 { get => _left330; set => SetProperty(ref _left330, value); }
        public string Right330 { get => _right330; set => SetProperty(ref _right330, value); }
        public string Left660 { get => _left660; set => SetProperty(ref _left660, value); }
        public string Right660 { get => _right660; set => SetProperty(ref _right660, value); }
        public string Left1000 { get => _left1000; set => SetProperty(ref _left1000, value); }
        public string Right1000 { get => _right1000; set => SetProperty(ref _right1000, value); }
        public bool LeftWin { get => _leftWin; set => SetProperty(ref _leftWin, value); }
        public bool RightWin { get => _rightWin; set => SetProperty(ref _rightWin, value); }
        public bool LeftRedLight { get => _leftRedLight; set => SetProperty(ref _leftRedLight, value); }
        public bool RightRedLight { get => _rightRedLight; set => SetProperty(ref _rightRedLight, value); }
        public bool LeftStageTripped { get => _leftStageTripped; set => SetProperty(ref _leftStageTripped, value); }
        public bool RightStageTripped { get => _rightStageTripped; set => SetProperty(ref _rightStageTripped, value); }
        public bool Left60Tripped { get => _left60Tripped; set => SetProperty(ref _left60Tripped, value); }
        public bool Right60Tripped { get => _right60Tripped; set => SetProperty(ref _right60Tripped, value); }
        public bool LeftSpeedTripped { get => _leftSpeedTripped; set => SetProperty(ref _leftSpeedTripped, value); }
        public bool RightSpeedTripped { get => _rightSpeedTripped; set => SetProperty(ref _rightSpeedTripped, value); }
        public bool LeftFinishTripped { get => _leftFinishTripped; set => SetProperty(ref _leftFinishTripped, value); }
        public bool RightFinishTripped { get => _rightFinishTripped; set => SetProperty(ref _rightFinishTripped, value); }

        // =================================================================
        // Alignment Display (A command from the 2750)
        // Live per-sensor triggered state for both lanes and RF levels. Colors:
        // Green = idle, Yellow = tripped with RF signal, Red = no signal.
        // =================================================================

        private bool _isAligning;
        /// <summary>
        /// Set by EnterAlignMode and cleared by ExitAlignMode or an F4 'X' abort confirmation. It
        /// does not gate DecodeAlignment, which runs on every 'A' packet.
        /// </summary>
        public bool IsAligning { get => _isAligning; set => SetProperty(ref _isAligning, value); }

        /// <summary>
        /// Gray is the undecoded state. SensorColor yields only Red, Green or Yellow, so Gray means
        /// no alignment packet has arrived since start or since the last ResetAlignmentDisplay.
        /// </summary>
        private string _alignLPrestage = "Gray", _alignRPrestage = "Gray";
        public string AlignLPrestage { get => _alignLPrestage; set => SetProperty(ref _alignLPrestage, value); }
        public string AlignRPrestage { get => _alignRPrestage; set => SetProperty(ref _alignRPrestage, value); }

        private string _alignLStage = "Gray", _alignRStage = "Gray";
        public string AlignLStage { get => _alignLStage; set => SetProperty(ref _alignLStage, value); }
        public string AlignRStage { get => _alignRStage; set => SetProperty(ref _alignRStage, value); }

        private string _alignL60 = "Gray", _alignR60 = "Gray";
        public string AlignL60 { get => _alignL60; set => SetProperty(ref _alignL60, value); }
        public string AlignR60 { get => _alignR60; set => SetProperty(ref _alignR60, value); }

        private string _alignL330 = "Gray", _alignR330 = "Gray";
        public string AlignL330 { get => _alignL330; set => SetProperty(ref _alignL330, value); }
        public string AlignR330 { get => _alignR330; set => SetProperty(ref _alignR330, value); }

        private string _alignL660 = "Gray", _alignR660 = "Gray";
        public string AlignL660 { get => _alignL660; set => SetProperty(ref _alignL660, value); }
        public string AlignR660 { get => _alignR660; set => SetProperty(ref _alignR660, value); }
        /// <summary>
        /// The 660 and 1000 marks each have a second, speed flag (the Spd properties), coloured
        /// against the same RF channel as their ET sensor.
        /// </summary>
        private string _alignL660Spd = "Gray", _alignR660Spd = "Gray";
        public string AlignL660Spd { get => _alignL660Spd; set => SetProperty(ref _alignL660Spd, value); }
        public string AlignR660Spd { get => _alignR660Spd; set => SetProperty(ref _alignR660Spd, value); }

        private string _alignL1000 = "Gray", _alignR1000 = "Gray";
        public string AlignL1000 { get => _alignL1000; set => SetProperty(ref _alignL1000, value); }
        public string AlignR1000 { get => _alignR1000; set => SetProperty(ref _alignR1000, value); }
        private string _alignL1000Spd = "Gray", _alignR1000Spd = "Gray";
        public string AlignL1000Spd { get => _alignL1000Spd; set => SetProperty(ref _alignL1000Spd, value); }
        public string AlignR1000Spd { get => _alignR1000Spd; set => SetProperty(ref _alignR1000Spd, value); }

        private string _alignLSpeed = "Gray", _alignRSpeed = "Gray";
        public string AlignLSpeed { get => _alignLSpeed; set => SetProperty(ref _alignLSpeed, value); }
        public string AlignRSpeed { get => _alignRSpeed; set => SetProperty(ref _alignRSpeed, value); }

        private string _alignLFinish = "Gray", _alignRFinish = "Gray";
        public string AlignLFinish { get => _alignLFinish; set => SetProperty(ref _alignLFinish, value); }
        public string AlignRFinish { get => _alignRFinish; set => SetProperty(ref _alignRFinish, value); }

        /// <summary>
        /// RF levels for channels A to L, filled from W status packets. DecodeAlignment reads them
        /// to colour sensors, so they must be current before alignment packets are decoded.
        /// </summary>
        private int _rfA, _rfB, _rfC, _rfD, _rfE, _rfF, _rfG, _rfH, _rfJ, _rfL;
        /// <summary>
        /// RF colours come from RfColor, a different scale from the sensor colours: a zero level is
        /// Yellow here, not Red.
        /// </summary>
        private string _rfAColor = "Gray", _rfBColor = "Gray", _rfCColor = "Gray", _rfDColor = "Gray", _rfEColor = "Gray",
                       _rfFColor = "Gray", _rfGColor = "Gray", _rfHColor = "Gray", _rfJColor = "Gray", _rfLColor = "Gray";

        /// <summary>0=no signal, 1-49=weak, 50-255=strong.</summary>
        public int RfA { get => _rfA; set => SetProperty(ref _rfA, value); }
        public int RfB { get => _rfB; set => SetProperty(ref _rfB, value); }
        public int RfC { get => _rfC; set => SetProperty(ref _rfC, value); }
        public int RfD { get => _rfD; set => SetProperty(ref _rfD, value); }
        public int RfE { get => _rfE; set => SetProperty(ref _rfE, value); }
        public int RfF { get => _rfF; set => SetProperty(ref _rfF, value); }
        public int RfG { get => _rfG; set => SetProperty(ref _rfG, value); }
        public int RfH { get => _rfH; set => SetProperty(ref _rfH, value); }
        public int RfJ { get => _rfJ; set => SetProperty(ref _rfJ, value); }
        public int RfL { get => _rfL; set => SetProperty(ref _rfL, value); }
        public string RfAColor { get => _rfAColor; set => SetProperty(ref _rfAColor, value); }
        public string RfBColor { get => _rfBColor; set => SetProperty(ref _rfBColor, value); }
        public string RfCColor { get => _rfCColor; set => SetProperty(ref _rfCColor, value); }
        public string RfDColor { get => _rfDColor; set => SetProperty(ref _rfDColor, value); }
        public string RfEColor { get => _rfEColor; set => SetProperty(ref _rfEColor, value); }
        public string RfFColor { get => _rfFColor; set => SetProperty(ref _rfFColor, value); }
        public string RfGColor { get => _rfGColor; set => SetProperty(ref _rfGColor, value); }
        public string RfHColor { get => _rfHColor; set => SetProperty(ref _rfHColor, value); }
        public string RfJColor { get => _rfJColor; set => SetProperty(ref _rfJColor, value); }
        public string RfLColor { get => _rfLColor; set => SetProperty(ref _rfLColor, value); }

        // =================================================================
        // Communication Log
        // =================================================================

        private int _rxCount, _txCount, _crcFailCount, _rawByteCount;
        /// <summary>
        /// Appended to only by AppendLog, one timestamped line per message; ClearLogCommand empties
        /// it.
        /// </summary>
        private string _logText = string.Empty;
        /// <summary>
        /// Filled by OnRawDataReceived and kept apart from LogText; ClearRawCommand empties only
        /// this one.
        /// </summary>
        private string _rawBytesText = string.Empty;

        /// <summary>
        /// Label for the next DataSent event. SendCommand sets it just before writing, and
        /// OnDataSent consumes and clears it. Any DataSent event takes whatever label is pending,
        /// so a label pairs with the next reported send whichever code wrote it, and a send with
        /// nothing pending is logged unlabelled.
        /// </summary>
        private string? _pendingTxLabel;

        /// <summary>
        /// RxCount rises once per framed packet event, TxCount once per DataSent event, and
        /// RawByteCount by the byte length of each raw chunk.
        /// </summary>
        public int RxCount { get => _rxCount; set => SetProperty(ref _rxCount, value); }
        public int TxCount { get => _txCount; set => SetProperty(ref _txCount, value); }
        public int CrcFailCount { get => _crcFailCount; set => SetProperty(ref _crcFailCount, value); }
        public int RawByteCount { get => _rawByteCount; set => SetProperty(ref _rawByteCount, value); }
        public string LogText { get => _logText; set => SetProperty(ref _logText, value); }
        public string RawBytesText { get => _rawBytesText; set => SetProperty(ref _rawBytesText, value); }

        // =================================================================
        // Test Command
        // =================================================================

        private string _testCmdText = string.Empty;
        /// <summary>
        /// Parsed by SendTestCmd as space-separated hex, or sent as ASCII with a CRC when that
        /// parse fails.
        /// </summary>
        public string TestCmdText { get => _testCmdText; set => SetProperty(ref _testCmdText, value); }

        // =================================================================
        // Commands
        // =================================================================

        public ICommand PortCheckCommand { get; }
        public ICommand VersionCommand { get; }
        public ICommand PcMonitorCommand { get; }
        public ICommand RecallCommand { get; }
        public ICommand RecallHalfTrackCommand { get; }
        public ICommand ViolationCommand { get; }
        public ICommand ClearTreeCommand { get; }
        public ICommand AbortCommand { get; }
        public ICommand FlashRedsCommand { get; }
        public ICommand RfStatusCommand { get; }
        public ICommand AlignEnterCommand { get; }
        public ICommand AlignExitCommand { get; }
        public ICommand AlignModeCommand { get; }
        public ICommand TestCmdCommand { get; }
        public ICommand ClearLogCommand { get; }
        public ICommand ClearRawCommand { get; }
        public ICommand ClearTimesCommand { get; }

        /// <summary>
        /// Changes nothing on a direct call while disconnected or on a protocol that is not
        /// 2750-capable. Otherwise it marks alignment active, requests mode 0 and logs the change.
        /// </summary>
        private void EnterAlignMode()
        {
            if (!Is2750Connected) return;
            IsAligning = true;
            // Mode 0 is the entry mode; other modes are requested through SendAlignMode.
            Send2750(p => p.BuildAlignmentModeCommand(0), "Align Enter (mode 0)");
            AppendLog("Alignment mode ACTIVE — 2750 streams alignment + RF data");
        }

        /// <summary>
        /// Local state is cleared unconditionally: IsAligning drops and the display returns to Gray
        /// even when the link is down and no exit bytes can be sent.
        /// </summary>
        private void ExitAlignMode()
        {
            IsAligning = false;
            if (Is2750Connected)
                Send2750(p => p.BuildExitAlignmentCommand(), "Align Exit (Abort+Clear)");
            ResetAlignmentDisplay();
            AppendLog("Alignment mode EXITED");
        }

        /// <summary>
        /// Accepts the command parameter as a boxed int or a string. For example, "3" gives mode 3,
        /// while null, "abc" or any other type falls back to mode 0.
        /// </summary>
        private void SendAlignMode(object param)
        {
            int mode = param switch
            {
                int i => i,
                string s when int.TryParse(s, out int j) => j,
                _ => 0,
            };
            Send2750(p => p.BuildAlignmentModeCommand(mode), $"Align Mode {mode}");
        }

        /// <summary>
        /// Returns every alignment colour and RF colour to Gray and every RF level to 0. Because
        /// the levels are then zero, an alignment packet decoded before a fresh RF status shows
        /// every sensor Red.
        /// </summary>
        private void ResetAlignmentDisplay()
        {
            AlignLPrestage = AlignRPrestage = "Gray";
            AlignLStage = AlignRStage = "Gray";
            AlignL60 = AlignR60 = "Gray";
            AlignL330 = AlignR330 = "Gray";
            AlignL660 = AlignR660 = "Gray";
            AlignL660Spd = AlignR660Spd = "Gray";
            AlignL1000 = AlignR1000 = "Gray";
            AlignL1000Spd = AlignR1000Spd = "Gray";
            AlignLSpeed = AlignRSpeed = "Gray";
            AlignLFinish = AlignRFinish = "Gray";
            RfA = RfB = RfC = RfD = RfE = RfF = RfG = RfH = RfJ = RfL = 0;
            RfAColor = RfBColor = RfCColor = RfDColor = RfEColor = "Gray";
            RfFColor = RfGColor = RfHColor = RfJColor = RfLColor = "Gray";
        }

        // =================================================================
        // Transport event handlers
        // =================================================================

        private void OnDataSent(byte[] data)
        {
            // The label is taken and cleared on the calling thread before dispatching, so a
            // following SendCommand can set a new label without this callback picking it up.
            var label = _pendingTxLabel;
            _pendingTxLabel = null;
            Dispatch(() =>
            {
                TxCount++;
                // BitConverter produces "F4-36-0D"; replacing the dashes gives "F4 36 0D".
                string hex = BitConverter.ToString(data).Replace("-", " ");
                if (label != null)
                    AppendLog($"TX [{label}] ({data.Length}B): {hex}");
                else
                    AppendLog($"TX ({data.Length}B): {hex}");
            });
        }

        /// <summary>
        /// Appends each raw chunk as one line with a timestamp, byte count, hex dump and ASCII
        /// rendering, independent of packet framing.
        /// </summary>
        private void OnRawDataReceived(byte[] raw)
        {
            Dispatch(() =>
            {
                RawByteCount += raw.Length;
                string ts = DateTime.Now.ToString("HH:mm:ss.fff");
                string hex = BitConverter.ToString(raw).Replace("-", " ");
                // Encoding.ASCII maps bytes above 0x7F to '?'. CR and LF are spelled out so each
                // chunk stays on one line; for example, {0x41, 0x0D} renders as "41 0D  |  A<CR>".
                string ascii = System.Text.Encoding.ASCII.GetString(raw).Replace("\r", "<CR>").Replace("\n", "<LF>");
                RawBytesText += $"[{ts}] ({raw.Length}B) {hex}  |  {ascii}\n";
            });
        }

        /// <summary>
        /// Each framed packet is counted and logged as hex before decoding, so packets the
        /// classifier drops or does not recognise still appear in the log.
        /// </summary>
        private void OnPacketReceived(byte[] data)
        {
            Dispatch(() =>
            {
                RxCount++;
                string hex = BitConverter.ToString(data).Replace("-", " ");
                AppendLog($"RX ({data.Length}B): {hex}");

                ClassifyAndProcess(data);
            });
        }

        // =================================================================
        // Packet Classification
        // =================================================================

        private void ClassifyAndProcess(byte[] data)
        {
            // A packet without a command byte has already been logged above and is otherwise
            // ignored.
            if (data.Length < 2) return;

            byte prefix = data[0];
            byte cmdByte = data[1];

            // F4 packets are status and acknowledgement messages keyed by an ASCII command
            // character.
            if (prefix == 0xF4)
            {
                char cmd = (char)cmdByte;
                switch (cmd)
                {
                    case '1':
                        // The byte after the command character is shown as two hex digits.
                        AppendLog($"  -> ACK (code={data[2]:X2})");
                        break;
                    case '6':
                        AppendLog($"  -> Port ACK -- console is alive");
                        break;
                    case 'V':
                        // Version text is decoded only from packets of at least 9 bytes.
                        if (data.Length >= 9)
                        {
                            // The text runs from the byte after the command character up to, but
                            // not including, the final byte, so a 9-byte packet yields 6
                            // characters. The model reads "2750" only when that text begins with
                            // 'J'.
                            string verStr = System.Text.Encoding.ASCII.GetString(data, 2, data.Length - 3);
                            string model = (verStr.Length > 0 && verStr[0] == 'J') ? "2750" : "2700";
                            AppendLog($"  -> Version: {verStr.Trim()} (model: {model})");
                        }
                        break;
                    case 'B':
                        AppendLog("  -> START BUTTON pressed");
                        break;
                    case 'E':
                        AppendLog("  -> NO TREE available");
                        break;
                    case 'Z':
                        AppendLog("  -> PC Inquiry -- console asking if PC is there");
                        break;
                    case 'W':
                        // Longer W packets carry per-channel levels. Shorter ones are dumped as
                        // hex from the third byte, leaving out the first two and last two bytes;
                        // Math.Max keeps the count from going negative, so a length of 3 gives a
                        // count of 0.
                        if (data.Length > 6)
                        {
                            DecodeRfStatus(data);
                        }
                        else
                        {
                            AppendLog($"  -> RF Sensor: {BitConverter.ToString(data, 2, Math.Max(0, data.Length - 4))}");
                        }
                        break;
                    case 'A':
                        // Decoded whether or not IsAligning is set.
                        DecodeAlignment(data);
                        break;
                    case 'X':
                        AppendLog("  -> ABORT RUN confirmed");
                        // An abort confirmation ends alignment locally with the same reset as
                        // ExitAlignMode, but sends nothing.
                        if (IsAligning)
                        {
                            IsAligning = false;
                            ResetAlignmentDisplay();
                            AppendLog("Alignment mode EXITED (abort)");
                        }
                        break;
                    default:
                        // The byte is shown both as a character and as hex, because it may fall
                        // outside the printable range.
                        AppendLog($"  -> Unknown F4 cmd: {(char)cmdByte} (0x{cmdByte:X2})");
                        break;
                }
            }
            else if (prefix == 0xF5)
            {
                // F5 packets carry results, half-track marks and scoreboard messages.
                char cmd = (char)cmdByte;
                switch (cmd)
                {
                    case '/':
                    case '3':
                        // 0x33 is '3', so '3' is labelled "Final" and '/' "Final (PC only)".
                        // DecodeResults later uses the label to decide whether ET and speed are
                        // published.
                        DecodeResults(data, cmdByte == 0x33 ? "Final" : "Final (PC only)");
                        break;
                    case '4':
                        DecodeResults(data, "Dial-In");
                        break;
                    case '7':
                        DecodeResults(data, "Running");
                        break;
                    case 'X':
                        AppendLog("  -> Clear Scoreboard");
                        break;
                    case 'I':
                        DecodeHalfTrack(data);
                        break;
                    default:
                        // These command bytes lie above the ASCII range used by the case labels,
                        // so they are matched numerically in the default branch.
                        if (cmdByte == 0x84) AppendLog("  -> Countdown Timer");
                        else if (cmdByte == 0x92) AppendLog("  -> Time of Day");
                        else if (cmdByte == 0xA8) AppendLog("  -> Scoreboard Brightness");
                        else AppendLog($"  -> Unknown F5 cmd: 0x{cmdByte:X2}");
                        break;
                }
            }
            else
            {
                // Packets with any other prefix are logged and not decoded.
                AppendLog($"  -> Unknown prefix: 0x{prefix:X2}");
            }
        }

        // =================================================================
        // Decode: ET / Speed / RT / Sensors from 30-byte 8-bit BCD results
        // =================================================================

        /// <summary>
        /// Decodes the 8-bit BCD results payload. Each byte holds packed BCD;
        /// bytes 11 and 13 may carry a minus sign. Digit layout after the status
        /// char: L ET(5) + R ET(5) + L Spd(5) + R Spd(5) + L RT(4) + R RT(4) +
        /// L 60'(5) + R 60'(5) + L dial-in(5) + R dial-in(5) + win/red lights(2) + sensors(2).
        /// </summary>
        private void DecodeResults(byte[] rawData, string label)
        {
            // Packets under 30 bytes are ignored. With the prefix skipped, the loop reads up to
            // index 28, which the 30-byte minimum covers.
            if (rawData.Length < 30) return;

            // Skip the F4/F5 prefix; the command byte acts as the status char.
            int offset = (rawData[0] == 0xF4 || rawData[0] == 0xF5) ? 1 : 0;
            // The status character sits at position 0 of the digit string, so payload byte i fills
            // characters 2i-1 and 2i, and the digit fields start at 1.
            char status = (char)rawData[offset];
            // Decode 8-bit BCD: each byte → 2 ASCII digits. Bytes 11,13 use -/+ sign encoding.
            var bcdChars = new char[55];
            bcdChars[0] = status;
            // Each byte splits into high and low nibbles: 0x47 gives hi 4 and lo 7, so "47". Bytes
            // 1 to 27 fill characters 1 to 54.
            for (int i = 1; i <= 27; i++)
            {
                if (offset + i >= rawData.Length) break;
                int b = rawData[offset + i];
                // Bytes 11 and 13 start the left and right RT fields; a value above 0x99 encodes a
                // minus sign plus one digit. For example, 0xA3 gives "-3", and with byte 12 = 0x05
                // the left RT characters are "-305", which FormatRT turns into "-3.05".
                if ((i == 11 || i == 13) && b > 0x99)
                {
                    bcdChars[i * 2 - 1] = '-';
                    bcdChars[i * 2] = (char)('0' + (b - 0xA0));
                }
                else
                {
                    int lo = b % 16;
                    int hi = (b - lo) / 16;
                    bcdChars[i * 2 - 1] = (char)('0' + hi);
                    bcdChars[i * 2] = (char)('0' + lo);
                }
            }
            // The array has a fixed 55 characters; any slot the loop does not fill stays '\0'.
            string d = new string(bcdChars);

            if (d.Length < 49) return;

            // Offsets follow the layout in the summary: 1-5 left ET, 6-10 right ET, 11-20 speeds,
            // 21-28 RTs, 29-38 sixty-foot times, 39-48 dial-ins, 49-50 light digits, 51-52 sensor
            // digits.
            string lEt = FormatET(d.Substring(1, 5));
            string rEt = FormatET(d.Substring(6, 5));
            string lSpd = FormatSpeed(d.Substring(11, 5));
            string rSpd = FormatSpeed(d.Substring(16, 5));
            string lRt = FormatRT(d.Substring(21, 4));
            string rRt = FormatRT(d.Substring(25, 4));
            string l60 = FormatET(d.Substring(29, 5));
            string r60 = FormatET(d.Substring(34, 5));
            string lDialIn = FormatET(d.Substring(39, 5));
            string rDialIn = FormatET(d.Substring(44, 5));

            AppendLog($"  -> {label}: L[ET={lEt} RT={lRt} 60'={l60} {lSpd}mph] R[ET={rEt} RT={rRt} 60'={r60} {rSpd}mph]");

            // Only final and running results publish ET and speed; a Dial-In packet updates only
            // RT, sixty-foot and dial-in.
            bool isFinal = label == "Final" || label == "Final (PC only)" || label == "Running";
            if (isFinal)
            {
                // All-zero fields format as "0.000" or "0.00" and are skipped, so a blank field
                // never overwrites an earlier value.
                if (lEt != "0.000") LeftEt = lEt;
                if (rEt != "0.000") RightEt = rEt;
                if (lSpd != "0.00") LeftSpd = lSpd;
                if (rSpd != "0.00") RightSpd = rSpd;
            }

            if (lRt != "0.000") LeftRt = lRt;
            if (rRt != "0.000") RightRt = rRt;

            if (l60 != "0.000") Left60 = l60;
            if (r60 != "0.000") Right60 = r60;
            // Dial-ins are copied unconditionally, so a zero dial-in shows as "0.000" instead of
            // keeping the previous value.
            LeftDialIn = lDialIn;
            RightDialIn = rDialIn;

            if (d.Length >= 51)
            {
                // One decimal digit per lane comes from payload byte 25, where bit 1 is win and
                // bit 2 is red light. For example, byte 0x12 gives left 1 (win) and right 2 (red
                // light).
                int l1 = d[49] - '0';
                int l2 = d[50] - '0';
                LeftWin = (l1 & 0x01) == 1;
                LeftRedLight = (l1 & 0x02) == 0x02;
                RightWin = (l2 & 0x01) == 1;
                RightRedLight = (l2 & 0x02) == 0x02;
            }

            if (d.Length >= 53)
            {
                // The sensor digits come from payload byte 26. The first holds finish and speed
                // trips, the second holds sixty-foot and stage, with bits 8 and 2 for the right
                // lane and 4 and 1 for the left. For example, 0x59 gives left finish plus left
                // speed, then right sixty-foot plus left stage.
                int s1 = d[51] - '0';
                int s2 = d[52] - '0';
                RightFinishTripped = (s1 & 0x08) == 0x08;
                LeftFinishTripped = (s1 & 0x04) == 0x04;
                RightSpeedTripped = (s1 & 0x02) == 0x02;
                LeftSpeedTripped = (s1 & 0x01) == 0x01;

                Right60Tripped = (s2 & 0x08) == 0x08;
                Left60Tripped = (s2 & 0x04) == 0x04;
                RightStageTripped = (s2 & 0x02) == 0x02;
                LeftStageTripped = (s2 & 0x01) == 0x01;

                AppendLog($"  -> Sensors: L[Stg={LeftStageTripped} 60={Left60Tripped} Spd={LeftSpeedTripped} Fin={LeftFinishTripped}] R[Stg={RightStageTripped} 60={Right60Tripped} Spd={RightSpeedTripped} Fin={RightFinishTripped}]");
            }
        }

        // =================================================================
        // Decode: Half-Track (I command) 8-bit BCD, 330/660/1000 marks
        // =================================================================

        private void DecodeHalfTrack(byte[] rawData)
        {
            // Uses the same 30-byte minimum and nibble expansion as DecodeResults, but no byte is
            // treated as a sign.
            if (rawData.Length < 30) return;

            int offset = (rawData[0] == 0xF4 || rawData[0] == 0xF5) ? 1 : 0;
            var bcdChars = new char[55];
            bcdChars[0] = (char)rawData[offset];
            for (int i = 1; i <= 27; i++)
            {
                if (offset + i >= rawData.Length) break;
                int b = rawData[offset + i];
                int lo = b % 16;
                int hi = (b - lo) / 16;
                bcdChars[i * 2 - 1] = (char)('0' + hi);
                bcdChars[i * 2] = (char)('0' + lo);
            }
            string d = new string(bcdChars);

            if (d.Length < 49) return;

            // Characters 1-10 are the 660 ETs, 11-20 the 660 speeds, 21-30 the 330 ETs and 41-50
            // the 1000 ETs; characters 31-40 are not read.
            string l660et = FormatET(d.Substring(1, 5));
            string r660et = FormatET(d.Substring(6, 5));
            string l660spd = FormatSpeed(d.Substring(11, 5));
            string r660spd = FormatSpeed(d.Substring(16, 5));
            string l330et = FormatET(d.Substring(21, 5));
            string r330et = FormatET(d.Substring(26, 5));
            string l1000et = FormatET(d.Substring(41, 5));
            string r1000et = FormatET(d.Substring(46, 5));

            AppendLog($"  -> Half-Track: 330[L={l330et} R={r330et}] 660[L={l660et}@{l660spd} R={r660et}@{r660spd}] 1000[L={l1000et} R={r1000et}]");

            if (l330et != "0.000") Left330 = l330et;
            if (r330et != "0.000") Right330 = r330et;
            // The speed is appended only when non-zero, giving for example "5.651 @ 132.45". A
            // zero 660 ET keeps the previous value even if its speed is non-zero.
            if (l660et != "0.000") Left660 = l660spd != "0.00" ? $"{l660et} @ {l660spd}" : l660et;
            if (r660et != "0.000") Right660 = r660spd != "0.00" ? $"{r660et} @ {r660spd}" : r660et;
            if (l1000et != "0.000") Left1000 = l1000et;
            if (r1000et != "0.000") Right1000 = r1000et;
        }

        // =================================================================
        // Decode: RF Sensor Status (W command)
        // =================================================================

        private void DecodeRfStatus(byte[] data)
        {
            // Maps index 0 to 9 onto channels A to L in the same order as the labels array; any
            // other index is ignored.
            void SetRf(int idx, byte level)
            {
                string color = RfColor(level);
                switch (idx)
                {
                    case 0: RfA = level; RfAColor = color; break;
                    case 1: RfB = level; RfBColor = color; break;
                    case 2: RfC = level; RfCColor = color; break;
                    case 3: RfD = level; RfDColor = color; break;
                    case 4: RfE = level; RfEColor = color; break;
                    case 5: RfF = level; RfFColor = color; break;
                    case 6: RfG = level; RfGColor = color; break;
                    case 7: RfH = level; RfHColor = color; break;
                    case 8: RfJ = level; RfJColor = color; break;
                    case 9: RfL = level; RfLColor = color; break;
                }
            }

            string[] labels = { "A", "B", "C", "D", "E", "F", "G", "H", "J", "L" };
            var parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 10; i++)
            {
                // Level bytes sit at indices 3, 5, 7 and so on up to 21; the byte after each is
                // not read. The loop stops at any index among the last three bytes, so a 25-byte
                // packet gives all ten levels and a 24-byte one gives nine, with unread channels
                // keeping their previous level.
                int idx = 3 + i * 2;
                if (idx + 1 >= data.Length - 2) break;
                byte b1 = data[idx];
                parts.Add($"{labels[i]}={b1}");
            }

            AppendLog($"  -> RF Status: {string.Join("  ", parts)}");

            // The same bounds apply here, so the channels stored match the channels just logged.
            for (int i = 0; i < 10; i++)
            {
                int idx = 3 + i * 2;
                if (idx + 1 >= data.Length - 2) break;
                byte level = data[idx];
                SetRf(i, level);
            }
        }

        // =================================================================
        // Decode: Alignment (A command) -- per-sensor triggered state
        // =================================================================

        private void DecodeAlignment(byte[] data)
        {
            // Bytes 2 and 3 are the left lane's two registers and bytes 4 and 5 the right's.
            if (data.Length < 7) return;

            // In the first register, bits 0x80 to 0x08 are prestage, stage, 60, 330 and 660. In
            // the second, they are 660 speed, 1000, 1000 speed, speed and finish; the low three
            // bits are not used.
            byte l1 = data[2], l2 = data[3], r1 = data[4], r2 = data[5];

            // Each sensor is coloured against its lane's RF channel: left uses A, G, E, J and C,
            // right uses A, H, F, L and D. A zero level makes the sensor Red whatever its bit
            // says.
            AlignLPrestage = SensorColor(l1, 0x80, RfA);
            AlignLStage = SensorColor(l1, 0x40, RfA);
            AlignL60 = SensorColor(l1, 0x20, RfA);
            AlignL330 = SensorColor(l1, 0x10, RfG);
            AlignL660 = SensorColor(l1, 0x08, RfE);
            AlignL660Spd = SensorColor(l2, 0x80, RfE);
            AlignL1000 = SensorColor(l2, 0x40, RfJ);
            AlignL1000Spd = SensorColor(l2, 0x20, RfJ);
            AlignLSpeed = SensorColor(l2, 0x10, RfC);
            AlignLFinish = SensorColor(l2, 0x08, RfC);

            AlignRPrestage = SensorColor(r1, 0x80, RfA);
            AlignRStage = SensorColor(r1, 0x40, RfA);
            AlignR60 = SensorColor(r1, 0x20, RfA);
            AlignR330 = SensorColor(r1, 0x10, RfH);
            AlignR660 = SensorColor(r1, 0x08, RfF);
            AlignR660Spd = SensorColor(r2, 0x80, RfF);
            AlignR1000 = SensorColor(r2, 0x40, RfL);
            AlignR1000Spd = SensorColor(r2, 0x20, RfL);
            AlignRSpeed = SensorColor(r2, 0x10, RfD);
            AlignRFinish = SensorColor(r2, 0x08, RfD);

            // Cleared bits appear in parentheses; for example, l1 = 0xC0 renders as "Pre Stg (60)
            // (330) (660)".
            string lBits = $"L: {Bit(l1, 0x80, "Pre")} {Bit(l1, 0x40, "Stg")} {Bit(l1, 0x20, "60")} {Bit(l1, 0x10, "330")} {Bit(l1, 0x08, "660")} {Bit(l2, 0x80, "660S")} {Bit(l2, 0x40, "1K")} {Bit(l2, 0x20, "1KS")} {Bit(l2, 0x10, "Spd")} {Bit(l2, 0x08, "Fin")}";
            string rBits = $"R: {Bit(r1, 0x80, "Pre")} {Bit(r1, 0x40, "Stg")} {Bit(r1, 0x20, "60")} {Bit(r1, 0x10, "330")} {Bit(r1, 0x08, "660")} {Bit(r2, 0x80, "660S")} {Bit(r2, 0x40, "1K")} {Bit(r2, 0x20, "1KS")} {Bit(r2, 0x10, "Spd")} {Bit(r2, 0x08, "Fin")}";
            AppendLog($"  -> Alignment: {lBits} | {rBits}");

            static string Bit(byte i, int mask, string lbl) => (i & mask) == 0 ? "(" + lbl + ")" : lbl;
        }

        // =================================================================
        // Host TX helpers
        // =================================================================

        private void SendCommand(byte[] data, string label)
        {
            // When disconnected it neither writes nor sets a label, so no label is left waiting
            // for a later send.
            if (!IsOpen) return;
            // Set before Write so the label is already pending whenever the transport raises
            // DataSent for these bytes.
            _pendingTxLabel = label;
            _mainViewModel.RaceControl.Transport.Write(data);
        }

        private void SendTestCmd()
        {
            // Blank or whitespace-only text sends nothing.
            if (string.IsNullOrWhiteSpace(TestCmdText)) return;
            try
            {
                // Only spaces separate tokens: "F4 36" becomes {0xF4, 0x36}, sent with the label
                // "Test".
                var hexStrings = TestCmdText.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var bytes = new byte[hexStrings.Length];
                for (int i = 0; i < hexStrings.Length; i++)
                    bytes[i] = Convert.ToByte(hexStrings[i], 16);
                SendCommand(bytes, "Test");
            }
            catch
            {
                // If any token is not a hex byte, such as "HELLO" (FormatException) or "100"
                // (OverflowException), the whole untrimmed text is sent as ASCII through
                // EncodingHelper.CrcGen instead.
                var ascii = System.Text.Encoding.ASCII.GetBytes(TestCmdText);
                SendCommand(Helpers.EncodingHelper.CrcGen(ascii), "Test (ASCII+CRC)");
            }
        }

        /// <summary>Reset all decoded values to blank.</summary>
        private void ClearTimes()
        {
            // The placeholders match the field initialisers, so the live display looks as it did
            // before any packet arrived; alignment, RF, counters and logs are left untouched.
            LeftEt = RightEt = "-.---";
            LeftSpd = RightSpd = "-.--";
            LeftRt = RightRt = "-.---";
            Left60 = Right60 = "-.---";
            LeftDialIn = RightDialIn = "-.---";
            Left330 = Right330 = "-.---";
            Left660 = Right660 = "-.---";
            Left1000 = Right1000 = "-.---";
            LeftRedLight = LeftWin = RightRedLight = RightWin = false;
            LeftStageTripped = RightStageTripped = false;
            Left60Tripped = Right60Tripped = false;
            LeftSpeedTripped = RightSpeedTripped = false;
            LeftFinishTripped = RightFinishTripped = false;
        }

        // =================================================================
        // Helpers
        // =================================================================

        private static string SensorColor(byte reg, int mask, int rfLevel)
        {
            // The RF check comes before the bit test. With RfA at 80, a set bit gives Yellow and a
            // clear bit gives Green; with RfA at 0 the result is Red either way.
            if (rfLevel == 0) return "Red";
            return (reg & mask) == 0 ? "Green" : "Yellow";
        }

        /// <summary>
        /// Level 0 gives Yellow, 1 to 49 gives Orange, and 50 or more gives Green; for example, 49
        /// is Orange and 50 is Green.
        /// </summary>
        private static string RfColor(byte level) => level switch
        {
            0 => "Yellow",
            < 50 => "Orange",
            _ => "Green"
        };

        /// <summary>
        /// 5-char ASCII ET → "0.000" format.
        /// Input examples: "09999"→"9.999", "12018"→"12.018", "00083"→"0.083"
        /// </summary>
        private static string FormatET(string raw)
        {
            // Strings shorter than five characters are returned unchanged.
            if (raw.Length < 5) return raw;
            // The seconds have two digits when the first character is not zero; otherwise the
            // leading zero is dropped. "00000" gives "0.000", the value callers treat as empty.
            if (raw[0] != '0') return $"{raw.Substring(0, 2)}.{raw.Substring(2, 3)}";
            return $"{raw[1]}.{raw.Substring(2, 3)}";
        }

        /// <summary>
        /// 5-char ASCII speed → "153.72" format; the last two digits are hundredths.
        /// </summary>
        private static string FormatSpeed(string raw)
        {
            if (raw.Length < 5) return raw;

            // Strip leading zeros, but keep at least the last 3 digits.
            string numStr = raw.TrimStart('0');
            // "00045" trims to "45", which is too short, so the last three raw digits "045" are
            // used instead, giving "0.45". "00000" likewise becomes "000" and then "0.00", the
            // value callers skip.
            if (numStr.Length <= 2)
                numStr = raw.Substring(raw.Length - 3);

            // At least three digits reach this point, so the last two always become the
            // hundredths: "15372" gives "153.72".
            int decimalPlaces = numStr.Length - 2;
            if (decimalPlaces > 0)
                return $"{numStr.Substring(0, decimalPlaces)}.{numStr.Substring(decimalPlaces)}";

            return $"0.{numStr.PadLeft(2, '0')}";
        }

        /// <summary>
        /// 4-char ASCII RT → "0.000" or "-1.05" format.
        /// Negative parse when raw[0]=='-', positive otherwise.
        /// </summary>
        private static string FormatRT(string raw)
        {
            if (raw.Length < 4) return raw;

            // A positive RT keeps three decimals, so "0456" gives "0.456". The negative form has
            // room for only two, so "-305" gives "-3.05".
            if (raw[0] != '-')
                return $"{raw[0]}.{raw.Substring(1, 3)}";
            else
                return $"-{raw[1]}.{raw.Substring(2, 2)}";
        }

        /// <summary>
        /// Callable from transport threads or the UI thread, because the append always runs through
        /// Dispatch. Calls made inside the packet handlers are already on the UI thread, so they
        /// run inline and keep their log order.
        /// </summary>
        private void AppendLog(string message)
        {
            Dispatch(() =>
            {
                // The timestamp is taken when the append runs on the UI thread, not when the
                // caller built the message.
                string ts = DateTime.Now.ToString("HH:mm:ss.fff");
                LogText += $"[{ts}] {message}\n";
            });
        }

        /// <summary>
        /// Runs the action inline when there is no WPF Application or when the caller already has
        /// dispatcher access. Otherwise Invoke blocks the calling thread until the UI thread has
        /// run the action.
        /// </summary>
        private static void Dispatch(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.Invoke(action);
            else
                action();
        }
    }
}
