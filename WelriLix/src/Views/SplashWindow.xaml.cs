/*
 * Shows a branded splash filled from BrandInfo and the app revision, then closes itself after 15
 * seconds or on a mouse click, whichever comes first.
 */
using System;
using System.Windows;
using System.Windows.Input;
using WelriLix.Branding;
using WelriLix.Helpers;
using WelriLix.ViewModels;

namespace WelriLix.Views;

/// <summary>
/// Boot splash. Uses the generated app icon, closes on its own after
/// <see cref="Duration"/>, and a click dismisses it early. Content comes
/// from BrandInfo.
/// </summary>
public partial class SplashWindow : Window
{
    private static readonly TimeSpan Duration = TimeSpan.FromSeconds(15);

    private System.Windows.Threading.DispatcherTimer? _closeTimer;
    private bool _closed;

    public SplashWindow()
    {
        InitializeComponent();

        Icon = AppIconGenerator.CreateIcon(256);

        BadgeBorder.Background = Brush(BrandInfo.IconColor1);
        // The badge shows the two icon letters joined together.
        BadgeText.Text         = BrandInfo.IconLetter1 + BrandInfo.IconLetter2;
        TitleText.Text         = BrandInfo.AppName;
        SubtitleText.Text      = BrandInfo.TimingSystemName;
        VersionText.Text       = MainViewModel.SoftwareRevision;
        CopyrightText.Text     = BrandInfo.Copyright;

        // The timer starts on Loaded, so the 15 seconds count from when the window loads rather
        // than from construction.
        Loaded += (_, _) =>
        {
            _closeTimer = new System.Windows.Threading.DispatcherTimer { Interval = Duration };
            _closeTimer.Tick += (_, _) => CloseSplash();
            _closeTimer.Start();
        };
    }

    private void OnMouseClick(object sender, MouseButtonEventArgs e) => CloseSplash();

    private void CloseSplash()
    {
        // The flag stops a click and a timer tick from both closing the window.
        if (_closed) return;
        _closed = true;
        _closeTimer?.Stop();
        Close();
    }

    private static System.Windows.Media.Brush Brush(string hex)
    {
        // Any exception from parsing gives a gray badge rather than stopping the splash.
        try { return new System.Windows.Media.SolidColorBrush(BrandInfo.ParseColor(hex)); }
        catch { return System.Windows.Media.Brushes.Gray; }
    }
}
