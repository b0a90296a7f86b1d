/*
 * Lets the user pick a race class and drag drivers out of a list, and passes both the class choice
 * and the bracket's drop events to the LadderViewModel found in DataContext. A left-button press
 * records a start point. Each later mouse move waits until the pointer passes the system drag
 * threshold, then starts a Move drag that carries the selected Driver. Drops and clears raised by
 * the bracket control go on to the view model, which holds the ladder state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelriLix.Models;
using WelriLix.ViewModels;

namespace WelriLix.Views
{
    public partial class LadderView : UserControl
    {
        /// <summary>
        /// Window-relative position of the last left-button press; mouse moves measure their drag
        /// distance from this point.
        /// </summary>
        private Point _dragStartPoint;

        // ── wiring ------------------------------------------------------------

        public LadderView()
        {
            InitializeComponent();
        }

        // ── class selection ---------------------------------------------------

        private void ClassCombo_SelectionChanged(object sender,
                                                 SelectionChangedEventArgs e)
        {
            // Nothing happens unless there is both a view model and a RaceClass selection, so
            // clearing the combo leaves the view model's class unchanged.
            if (DataContext is LadderViewModel vm &&
                ClassCombo.SelectedItem is RaceClass rc)
            {
                vm.SelectedClassName = rc.Name;
            }
        }

        // ── drag (source) -----------------------------------------------------

        private void DriverList_PreviewMouseLeftButtonDown(object sender,
                                                           MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
        }

        private void DriverList_PreviewMouseMove(object sender,
                                                 MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            Vector diff = e.GetPosition(null) - _dragStartPoint;
            // The method returns only when both axes are under their thresholds, so crossing
            // either one starts the drag.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            if (sender is not ListBox list) return;
            if (list.SelectedItem is not Driver driver) return;

            var data = new DataObject(typeof(Driver), driver);
            DragDrop.DoDragDrop(list, data, DragDropEffects.Move);
        }

        // ── drop (from BracketControl) ----------------------------------------

        private void BracketControl_DriverDropped(object sender,
                                                  Controls.DriverDroppedEventArgs e)
        {
            if (DataContext is LadderViewModel vm)
                vm.OnDriverDropped(e.Driver);
        }

        private void BracketControl_SlotCleared(object sender,
                                                Controls.DriverDroppedEventArgs e)
        {
            if (DataContext is LadderViewModel vm)
                vm.OnDriverDisplaced(e.Driver);
        }
    }
}
