/*
 * Hosts a setup layout that is defined entirely in markup.
 */
using System.Windows.Controls;

namespace WelriLix.Views
{
    public partial class LiveTimingSetupView : UserControl
    {
        public LiveTimingSetupView()
        {
            InitializeComponent();
        }
    }
}
