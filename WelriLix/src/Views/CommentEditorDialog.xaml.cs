using System.Windows;

namespace WelriLix.Views;

/// <summary>
/// Modal editor for a driver's comment — between Driver Registration and the part below it on the
/// Run tab the comment area is too cramped; the X-in-corner editor matches RAM's "Comments &amp;
/// Messages" dialog feel without the workflow-chatter of multiple pre-filled phrases.
/// </summary>
public partial class CommentEditorDialog : Window
{
    /// <summary>
    /// This reflects the box even after a cancel, so callers should check DialogResult first.
    /// </summary>
    public string CommentText => CommentBox.Text;

    public CommentEditorDialog(string driverName, string? initial)
    {
        InitializeComponent();
        HeaderText.Text = $"Comment — {driverName}";
        // A null comment shows as an empty box.
        CommentBox.Text = initial ?? string.Empty;
        Loaded += (_, _) =>
        {
            // Select-all + focus so the operator can retype without manually clearing the prior text.
            CommentBox.SelectAll();
            CommentBox.Focus();
        };
    }

    /// <summary>
    /// Setting DialogResult also closes the window.
    /// </summary>
    private void OK_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
