/*
 * Code-behind only loads the XAML-defined layout of the event view.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelriLix.Views;

public partial class EventView : UserControl
{
    public EventView()
    {
        InitializeComponent();
    }
}
