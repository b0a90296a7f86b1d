using System.Windows;
using WelriLix.Data;

namespace WelriLix.Views;

/// <summary>
/// Reason-for-Disqualification dialog for RAM's Disqualified button. Loads the active DQ reasons,
/// lets the operator pick one and optionally append a free-form note. <see cref="SelectedReason"/>
/// returns the picked reason text (with the note appended if any); DialogResult = true when the
/// operator commits. The caller decides what to do with the string.
/// </summary>
public partial class DqReasonDialog : Window
{
    private readonly IDataService _db;

    public string SelectedReason { get; private set; } = string.Empty;

    public DqReasonDialog(IDataService db)
    {
        _db = db;
        InitializeComponent();
        // Reasons are fetched on Loaded, so each opening shows the current active list.
        Loaded += (_, _) => LoadReasons();
    }

    private void LoadReasons()
    {
        var reasons = _db.GetDqReasons(activeOnly: true);
        ReasonCombo.ItemsSource = reasons;
        // The first reason is preselected. With no active reasons nothing is selected, and OK
        // keeps the dialog open.
        if (reasons.Count > 0) ReasonCombo.SelectedIndex = 0;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        if (ReasonCombo.SelectedItem is not DqReasonEntity reason)
        {
            MessageBox.Show("Pick a reason from the list.", "Disqualify", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var note = NotesBox.Text.Trim();
        // For example, reason "Red light" with note "  late " gives "Red light: late". A blank
        // note gives only the reason text.
        SelectedReason = string.IsNullOrEmpty(note) ? reason.Text : $"{reason.Text}: {note}";
        DialogResult = true;
    }
}
