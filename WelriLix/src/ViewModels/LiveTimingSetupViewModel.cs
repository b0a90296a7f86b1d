/*
 * Edits live-timing stream and page-refresh settings and controls the local web server through the
 * shared MainViewModel. LoadSettings copies values out of SystemSettings.Config into bindable
 * properties, and saving copies them back before running the settings view model's SaveCommand.
 * Call LoadSettings before the form is used; until then, the field defaults are shown. Start and
 * stop are handed to MainViewModel, and this class raises change notifications for the
 * server-derived properties itself. A stream test sends one timestamped packet through
 * LiveTimingService and reports the reply in StatusMessage.
 */
using System;
using System.Windows;
using System.Windows.Input;
using WelriLix.Helpers;
using WelriLix.Services;
using WelriLix.Models;

namespace WelriLix.ViewModels
{
    public class LiveTimingSetupViewModel : ViewModelBase
    {
        /// <summary>
        /// Owns the configuration and the web server state that this view model reads and writes,
        /// so nothing here is cached apart from the editable fields.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        private readonly FileService _fileService;

        private bool _streamEnabled;
        private string _streamIp = string.Empty;
        /// <summary>
        /// Kept as text so the box can hold anything; it is parsed on save and on test, and 41090
        /// is also the fallback on save.
        /// </summary>
        private string _streamPort = "41090";
        /// <summary>
        /// These defaults stay in place only until LoadSettings overwrites them from a non-null
        /// Config.
        /// </summary>
        private int _refreshAnnouncer = 10;
        private int _refreshScoreboard = 5;
        private int _refreshPractice = 10;
        private int _refreshQualify = 10;
        private int _refreshLadder = 30;
        private int _refreshNoLadder = 30;
        private string _statusMessage = string.Empty;

        public LiveTimingSetupViewModel(MainViewModel mainViewModel, FileService fileService)
        {
            _mainViewModel = mainViewModel;
            _fileService = fileService;

            TestStreamCommand = new RelayCommand(_ => OnTestStream());
            SaveSettingsCommand = new RelayCommand(_ => OnSaveSettings());
            StartWebServerCommand = new RelayCommand(_ => OnStartWebServer());
            StopWebServerCommand = new RelayCommand(_ => OnStopWebServer());
            OpenBrowserCommand = new RelayCommand(OnOpenBrowser);
        }

        public string StreamIp
        {
            get => _streamIp;
            set { SetProperty(ref _streamIp, value); }
        }

        public string StreamPort
        {
            get => _streamPort;
            set { SetProperty(ref _streamPort, value); }
        }

        public bool StreamEnabled
        {
            get => _streamEnabled;
            set { SetProperty(ref _streamEnabled, value); }
        }

        public int RefreshAnnouncer
        {
            get => _refreshAnnouncer;
            set { SetProperty(ref _refreshAnnouncer, value); }
        }

        public int RefreshScoreboard
        {
            get => _refreshScoreboard;
            set { SetProperty(ref _refreshScoreboard, value); }
        }

        public int RefreshPractice
        {
            get => _refreshPractice;
            set { SetProperty(ref _refreshPractice, value); }
        }

        public int RefreshQualify
        {
            get => _refreshQualify;
            set { SetProperty(ref _refreshQualify, value); }
        }

        public int RefreshLadder
        {
            get => _refreshLadder;
            set { SetProperty(ref _refreshLadder, value); }
        }

        public int RefreshNoLadder
        {
            get => _refreshNoLadder;
            set { SetProperty(ref _refreshNoLadder, value); }
        }

        /// <summary>
        /// Computed from MainViewModel, so no change event fires on its own; load, start and stop
        /// raise it explicitly.
        /// </summary>
        public bool WebServerRunning => _mainViewModel.WebServerRunning;

        public string WebServerUrl
        {
            get
            {
                var port = (_mainViewModel.SystemSettings.Config?.ServerPort ?? 9750) + 1;
                return $"http://localhost:{port}/";
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { SetProperty(ref _statusMessage, value); }
        }

        public ICommand TestStreamCommand { get; }
        public ICommand SaveSettingsCommand { get; }
        public ICommand StartWebServerCommand { get; }
        public ICommand StopWebServerCommand { get; }
        public ICommand OpenBrowserCommand { get; }

        /// <summary>
        /// When Config is null, the fields keep their current values, but the two server
        /// notifications are still raised.
        /// </summary>
        public void LoadSettings()
        {
            var config = _mainViewModel.SystemSettings.Config;
            if (config != null)
            {
                StreamIp = config.StreamHost;
                StreamPort = config.StreamPort.ToString();
                StreamEnabled = config.StreamEnabled;
                RefreshAnnouncer = config.RefreshAnnouncer;
                RefreshScoreboard = config.RefreshScoreboard;
                RefreshPractice = config.RefreshPractice;
                RefreshQualify = config.RefreshQualify;
                RefreshLadder = config.RefreshLadderElims;
                RefreshNoLadder = config.RefreshSingleElims;
            }
            
            // Fire property changed for properties that depend on web server state
            OnPropertyChanged(nameof(WebServerRunning));
            OnPropertyChanged(nameof(WebServerUrl));
        }

        /// <summary>
        /// SaveCommand runs and "Settings saved" is shown even when Config is null and nothing was
        /// copied.
        /// </summary>
        private void OnSaveSettings()
        {
            var vm = _mainViewModel.SystemSettings;
            var config = vm.Config;
            if (config != null)
            {
                config.StreamHost = StreamIp;
                // Text that is not an integer, such as "abc", is stored as 41090 rather than
                // rejected.
                config.StreamPort = int.TryParse(StreamPort, out var port) ? port : 41090;
                config.StreamEnabled = StreamEnabled;
                config.RefreshAnnouncer = RefreshAnnouncer;
                config.RefreshScoreboard = RefreshScoreboard;
                config.RefreshPractice = RefreshPractice;
                config.RefreshQualify = RefreshQualify;
                config.RefreshLadderElims = RefreshLadder;
                config.RefreshSingleElims = RefreshNoLadder;
            }
            vm.SaveCommand.Execute(null);
            StatusMessage = "Settings saved";
        }

        private void OnStartWebServer()
        {
            _mainViewModel.StartWebServer();
            OnPropertyChanged(nameof(WebServerRunning));
            OnPropertyChanged(nameof(WebServerUrl));
            // Success is judged by reading WebServerRunning back after the start call, not by any
            // return value.
            StatusMessage = WebServerRunning ? "Web server started at " + WebServerUrl : "Web server failed to start";
        }

        private void OnStopWebServer()
        {
            _mainViewModel.StopWebServer();
            // Only the running flag is refreshed, because the URL depends on configuration and not
            // on server state.
            OnPropertyChanged(nameof(WebServerRunning));
            StatusMessage = "Web server stopped";
        }

        private void OnOpenBrowser(object? param)
        {
            var page = param as string ?? "";
            var url = WebServerUrl + page;
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of treating it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                StatusMessage = "Opened " + url;
            }
            catch (Exception ex)
            {
                StatusMessage = "Failed to open browser: " + ex.Message;
            }
        }

        /// <summary>
        /// As an async void command handler, it catches every exception itself so that none escapes
        /// to the dispatcher.
        /// </summary>
        private async void OnTestStream()
        {
            if (string.IsNullOrWhiteSpace(StreamIp))
            {
                StatusMessage = "Enter a stream IP address";
                return;
            }

            StatusMessage = "Testing stream connection...";
            // The parse result is ignored, so text that is not a number sends the test to port 0.
            int.TryParse(StreamPort, out var port);

            try
            {
                var service = new LiveTimingService();
                // The timestamp uses local time, and the packet keeps the bracketed key=value
                // format with pipe separators.
                var testPacket = "[test=connection|tod=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]";
                var response = await service.SendStreamAsync(StreamIp, port, testPacket);
                // Only the first 50 characters of a reply are shown; a null reply counts as a
                // failed connection.
                StatusMessage = response != null
                    ? "Stream OK — response: " + response.Substring(0, Math.Min(50, response.Length))
                    : "Stream connection failed — no response";
            }
            catch (Exception ex)
            {
                AppLogger.Error("LiveTiming", $"Stream test to {StreamIp}:{port} failed", ex);
                StatusMessage = "Stream test error: " + ex.Message;
            }
        }
    }
}
