/*
 * Switches the scoreboard screen over to a video after a delay. ApplyConfig sets VideoDelay and
 * VideoFilePath. StartVideoTimer skips when no file is set, shows the video at once for a delay of
 * zero or less, and otherwise arms a one-shot DispatcherTimer. It reports status through the
 * optional RaceControl. StopVideoAndShowScoreboard cancels any pending timer and hides the video.
 */
using System;
using WelriLix.Helpers;
using WelriLix.Models;

namespace WelriLix.ViewModels
{
    public class ScoreboardViewModel : ViewModelBase
    {
        private RaceControlViewModel? _raceControl;
        private bool _showVideo;
        /// <summary>
        /// Used as a one-shot timer: the Tick handler stops it before acting.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _videoTimer;
        private string _videoFilePath = string.Empty;
        private int    _videoDelay = 30;

        public ScoreboardViewModel()
        {
            _videoTimer = new System.Windows.Threading.DispatcherTimer();
            _videoTimer.Tick += (_, _) =>
            {
                _videoTimer.Stop();
                // The path is checked again at tick time, so clearing it during the wait cancels
                // the switch.
                if (!string.IsNullOrEmpty(VideoFilePath))
                    ShowVideo = true;
            };
        }

        public RaceControlViewModel? RaceControl
        {
            get => _raceControl;
            set => SetProperty(ref _raceControl, value);
        }

        public bool ShowVideo
        {
            get => _showVideo;
            set => SetProperty(ref _showVideo, value);
        }

        public string VideoFilePath
        {
            get => _videoFilePath;
            set => SetProperty(ref _videoFilePath, value);
        }

        public int VideoDelay
        {
            get => _videoDelay;
            set => SetProperty(ref _videoDelay, value);
        }

        public void ApplyConfig(AppConfiguration config)
        {
            VideoDelay    = config.VideoDelay;
            VideoFilePath = config.VideoFilePath;
        }

        public void StartVideoTimer()
        {
            // Stops any earlier countdown first, so a repeated call restarts the delay from now.
            _videoTimer.Stop();
            if (string.IsNullOrEmpty(VideoFilePath))
            {
                RaceControl?.SetStatus("Video timer skipped — no video file configured");
                return;
            }
            // A zero or negative delay shows the video immediately with no timer; a delay of 30
            // instead arms a 30-second wait.
            if (VideoDelay <= 0)
            {
                ShowVideo = true;
                return;
            }
            _videoTimer.Interval = TimeSpan.FromSeconds(VideoDelay);
            _videoTimer.Start();
            RaceControl?.SetStatus($"Video will play in {VideoDelay}s — {System.IO.Path.GetFileName(VideoFilePath)}");
        }

        public void StopVideoAndShowScoreboard()
        {
            // Stopping the timer first keeps a pending tick from turning the video back on after
            // this call.
            _videoTimer.Stop();
            ShowVideo = false;
        }
    }
}
