/*
 * Mirrors the data published to the scoreboard so the UI can show a preview. The constructor
 * subscribes to ScoreboardOutput.Published, and Detach removes that subscription. On each publish
 * the call moves onto the WPF dispatcher thread and re-reads the display toggles and brightness
 * from config. It then copies the two lane snapshots into the Left and Right LanePreview objects
 * and the general snapshot into this object's properties. Null strings from the snapshots become
 * empty strings; WinnerSide is the exception.
 */
using System.Windows;
using VelbeTia.Scoreboard;

namespace WelriLix.ViewModels
{
    // Reflects what the scoreboard would be showing.
    public sealed class ScoreboardPreviewViewModel : ViewModelBase
    {
        private readonly MainViewModel _main;

        /// <summary>
        /// Created once and updated in place on each publish rather than replaced, so bindings to
        /// Left and Right stay attached to the same objects.
        /// </summary>
        public LanePreview Left  { get; } = new LanePreview("LEFT");
        public LanePreview Right { get; } = new LanePreview("RIGHT");

        private string? _winnerSide;
        /// <summary>
        /// These defaults match the fallbacks ApplyConfig uses when no config is available.
        /// </summary>
        private bool   _showRt = true;
        private bool   _showDialIn = true;
        private bool   _showSpeed = true;
        private bool   _showEt = true;
        private double _brightness = 1.0;
        private string _className = string.Empty;
        private string _mode      = string.Empty;
        private string _raceState = string.Empty;
        private string _margin    = string.Empty;

        public ScoreboardPreviewViewModel(MainViewModel main)
        {
            _main = main;
            // The event keeps this object reachable from ScoreboardOutput until Detach is called.
            _main.ScoreboardOutput.Published += OnPublished;
            // Initial read so the toggles and brightness reflect config before the first publish
            // arrives.
            ApplyConfig();
        }

        public void Detach() => _main.ScoreboardOutput.Published -= OnPublished;

        /// <summary>
        /// SystemSettings may be null here; in that case every ApplyConfig value falls back to its
        /// default.
        /// </summary>
        private WelriLix.Models.AppConfiguration? Config => _main.SystemSettings?.Config;

        private void OnPublished(LaneSnapshot left, LaneSnapshot right, GeneralSnapshot general)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // When called off the UI thread, the whole call is queued on the dispatcher and this
            // invocation returns. When there is no current Application, it runs on the caller's
            // thread.
            if (dispatcher != null && !dispatcher.CheckAccess()) { dispatcher.BeginInvoke(() => OnPublished(left, right, general)); return; }
            // Config is re-read on every publish, so toggle changes made elsewhere appear at the
            // next publish rather than at once.
            ApplyConfig();
            Left.Apply(left);
            Right.Apply(right);
            ClassName = general.ClassName ?? string.Empty;
            Mode      = general.Mode      ?? string.Empty;
            RaceState = general.RaceState ?? string.Empty;
            Margin    = general.Margin    ?? string.Empty;
            // WinnerSide is the only general field copied as-is, so it can stay null.
            WinnerSide = general.WinnerSide;
        }

        private void ApplyConfig()
        {
            var c = Config;
            ShowRt      = c?.ScoreboardShowRT     ?? true;
            ShowDialIn  = c?.ScoreboardShowDialIns ?? true;
            ShowSpeed   = c?.ScoreboardShowSpeed  ?? true;
            ShowEt      = c?.ScoreboardShowET     ?? true;
            // Maps the stored brightness level to a factor. Level 2 gives 0.63 and level 4 gives
            // 0.2. Level 0, a missing config, or any level outside 1 to 4 gives the full 1.0.
            Brightness  = (c?.ScoreboardBrightness ?? 0) switch { 1 => 0.75, 2 => 0.63, 3 => 0.4, 4 => 0.2, _ => 1.0 };
        }

        /// <summary>
        /// The setters are private because these values are only set from config through
        /// ApplyConfig.
        /// </summary>
        public bool ShowRt     { get => _showRt;     private set => SetProperty(ref _showRt, value); }
        public bool ShowDialIn { get => _showDialIn; private set => SetProperty(ref _showDialIn, value); }
        public bool ShowSpeed  { get => _showSpeed;  private set => SetProperty(ref _showSpeed, value); }
        public bool ShowEt     { get => _showEt;     private set => SetProperty(ref _showEt, value); }
        public double Brightness { get => _brightness; private set => SetProperty(ref _brightness, value); }
        public string ClassName { get => _className; set => SetProperty(ref _className, value); }
        public string Mode      { get => _mode;      set => SetProperty(ref _mode, value); }
        public string RaceState { get => _raceState; set => SetProperty(ref _raceState, value); }
        public string Margin    { get => _margin;    set => SetProperty(ref _margin, value); }

        public string? WinnerSide { get => _winnerSide; set => SetProperty(ref _winnerSide, value); }
    }

    public sealed class LanePreview : ViewModelBase
    {
        public LanePreview(string name)
        {
            Name = name;
            // The chained assignment starts every text field as empty rather than null.
            _driver = _dialIn = _reactionTime = _sixty = _threeThirty = _sixSixty = _elapsedTime = _speed = string.Empty;
        }

        public string Name { get; }

        private string _driver, _dialIn, _reactionTime, _sixty, _threeThirty, _sixSixty, _elapsedTime, _speed;
        private bool _isRedLight, _isWinner, _isBreakout;

        public string Driver       { get => _driver;       set => SetProperty(ref _driver, value); }
        public string DialIn       { get => _dialIn;       set => SetProperty(ref _dialIn, value); }
        public string ReactionTime { get => _reactionTime; set => SetProperty(ref _reactionTime, value); }
        public string Sixty        { get => _sixty;        set => SetProperty(ref _sixty, value); }
        public string ThreeThirty  { get => _threeThirty;  set => SetProperty(ref _threeThirty, value); }
        public string SixSixty     { get => _sixSixty;     set => SetProperty(ref _sixSixty, value); }
        public string ElapsedTime  { get => _elapsedTime;  set => SetProperty(ref _elapsedTime, value); }
        public string Speed        { get => _speed;        set => SetProperty(ref _speed, value); }

        public bool IsRedLight { get => _isRedLight; set => SetProperty(ref _isRedLight, value); }
        public bool IsWinner   { get => _isWinner;   set => SetProperty(ref _isWinner, value); }
        public bool IsBreakout { get => _isBreakout; set => SetProperty(ref _isBreakout, value); }

        /// <summary>
        /// Copies every field on each call, so a null field in the snapshot clears the previous
        /// value to empty text rather than keeping it.
        /// </summary>
        public void Apply(LaneSnapshot s)
        {
            Driver       = s.DriverName    ?? string.Empty;
            DialIn       = s.DialIn        ?? string.Empty;
            ReactionTime = s.ReactionTime  ?? string.Empty;
            Sixty        = s.Sixty         ?? string.Empty;
            ThreeThirty  = s.ThreeThirty   ?? string.Empty;
            SixSixty     = s.SixSixty      ?? string.Empty;
            ElapsedTime  = s.ElapsedTime   ?? string.Empty;
            Speed        = s.Speed         ?? string.Empty;
            IsRedLight   = s.IsRedLight;
            IsWinner     = s.IsWinner;
            IsBreakout   = s.IsBreakout;
        }
    }
}
