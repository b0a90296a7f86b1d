/*
 * Swaps the scoreboard grid for a looping video when the bound view model's ShowVideo becomes
 * true, and back when it becomes false. The control follows DataContextChanged so that only the
 * current view model's PropertyChanged drives the swap.
 */
using System;
using System.IO;
using WelriLix.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace WelriLix.Views;

/// <summary>
/// Full-screen scoreboard view.
/// Toggles between the video player and the scoreboard grid.
/// </summary>
public partial class ScoreboardView : UserControl
{
    public ScoreboardView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model stops a replaced one from still toggling this control.
        if (e.OldValue is ScoreboardViewModel oldVm)
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        if (e.NewValue is ScoreboardViewModel newVm)
            newVm.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ScoreboardViewModel.ShowVideo)) return;

        // The cast holds because the handler is attached only to a ScoreboardViewModel that is the
        // current DataContext.
        var vm = (ScoreboardViewModel)DataContext;
        if (vm.ShowVideo)
        {
            var path = vm.VideoFilePath;
            // With no path or a missing file, the grid stays visible and nothing plays.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                ScoreboardGrid.Visibility = Visibility.Hidden;
                VideoPlayer.Source        = new Uri(path, UriKind.Absolute);
                VideoPlayer.Visibility    = Visibility.Visible;
                VideoPlayer.MediaEnded   += OnMediaEnded;
                VideoPlayer.Play();
            }
        }
        else
        {
            // Playback is stopped and the source cleared before the grid is shown again.
            VideoPlayer.Stop();
            VideoPlayer.Source      = null;
            VideoPlayer.MediaEnded -= OnMediaEnded;
            VideoPlayer.Visibility  = Visibility.Hidden;
            ScoreboardGrid.Visibility = Visibility.Visible;
        }
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        // WPF doesn't loop automatically; restart for a seamless loop.
        VideoPlayer.Position = TimeSpan.Zero;
        VideoPlayer.Play();
    }
}
