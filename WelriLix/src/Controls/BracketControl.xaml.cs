/*
 * Draws a single-elimination bracket on a canvas from a flat collection of BracketSlot objects,
 * and lets the user edit it. RenderBracket clears every canvas child and rebuilds the drawing.
 * ComputeLayout first writes X, Y, Width and Height back onto the slots, then connector lines,
 * round labels and slot borders are added in that order. A rebuild runs whenever Slots,
 * BracketSize or RenderVersion is set, when the collection raises CollectionChanged, and after the
 * edits made here. Users edit by dropping drivers or other slots onto first-round slots, by
 * clicking a slot to run the winner command, or through a context menu that runs the clear
 * command; drops change the slot objects directly and raise bubbling routed events to the host.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WelriLix.Models;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.ObjectModel;

namespace WelriLix.Controls;

public partial class BracketControl : UserControl
{
    // Each slot measures SlotWidth x SlotHeight.
    // Two feeder slots (each SlotWidth x SlotHeight) stack vertically with PairGap between them.
    // Total pair height = 2*26 + 8 = 60.
    private const double SlotWidth = 150;
    private const double SlotHeight = 26;
    private const double PairGap = 8;
    private const double PairHeight = SlotHeight * 2 + PairGap;  // 60
    /// <summary>
    /// RoundSpacing reuses the 60-unit pair height as the horizontal gap between round columns, so
    /// column r starts at X = 20 + r * 210.
    /// </summary>
    private const double RoundSpacing = PairHeight;              // 60
    /// <summary>
    /// Added to SlotHeight to give a first-round pitch of 38 units between slot tops.
    /// </summary>
    private const double VerticalPadding = 12;
    private const double LineThickness = 1.5;

    /// <summary>
    /// These fields are shared by the handlers of every slot border: the press point recorded on
    /// mouse down, and a flag held while DoDragDrop runs so the move and click handlers ignore
    /// input during the drag.
    /// </summary>
    private Point _dragStartPoint;
    private bool _isDragging;

    // ── Dependency Properties ──────────────────────────────────────────

    public static readonly DependencyProperty SlotsProperty =
        DependencyProperty.Register(nameof(Slots),
            typeof(ObservableCollection<BracketSlot>),
            typeof(BracketControl),
            new PropertyMetadata(null, OnSlotsChanged));

    /// <summary>
    /// Number of first-round entries; RenderBracket derives the round count from it and draws
    /// nothing when it is below 2.
    /// </summary>
    public static readonly DependencyProperty BracketSizeProperty =
        DependencyProperty.Register(nameof(BracketSize),
            typeof(int),
            typeof(BracketControl),
            new PropertyMetadata(0, OnLayoutPropertyChanged));

    /// <summary>
    /// Bumped by the host VM every time the bracket structure changes (regenerate, load, wipe)
    /// on the assumption that the underlying BracketSlot instances are replaced/mutated in-place
    /// rather than swapped out as a collection. This guarantees a render even when the slot
    /// collection identity stays the same.
    /// </summary>
    public static readonly DependencyProperty RenderVersionProperty =
        DependencyProperty.Register(nameof(RenderVersion),
            typeof(int),
            typeof(BracketControl),
            new PropertyMetadata(0, OnLayoutPropertyChanged));

    /// <summary>
    /// Has no change callback, so toggling it affects only the borders built by the next
    /// RenderBracket; when false, no drag, drop, click or menu handlers are attached.
    /// </summary>
    public static readonly DependencyProperty IsEditableProperty =
        DependencyProperty.Register(nameof(IsEditable),
            typeof(bool),
            typeof(BracketControl),
            new PropertyMetadata(true));

    /// <summary>
    /// Executed with the clicked BracketSlot as its parameter; while it is null, clicks do nothing
    /// because of the null-conditional CanExecute check.
    /// </summary>
    public static readonly DependencyProperty AssignWinnerCommandProperty =
        DependencyProperty.Register(nameof(AssignWinnerCommand),
            typeof(ICommand),
            typeof(BracketControl),
            new PropertyMetadata(null));

    /// <summary>
    /// Run from a slot's "Remove Driver" menu item with that slot as its parameter; while it is
    /// null the menu item does nothing.
    /// </summary>
    public static readonly DependencyProperty ClearSlotCommandProperty =
        DependencyProperty.Register(nameof(ClearSlotCommand),
            typeof(ICommand),
            typeof(BracketControl),
            new PropertyMetadata(null));

    public ObservableCollection<BracketSlot> Slots
    {
        get => (ObservableCollection<BracketSlot>)GetValue(SlotsProperty);
        set => SetValue(SlotsProperty, value);
    }

    public int BracketSize
    {
        get => (int)GetValue(BracketSizeProperty);
        set => SetValue(BracketSizeProperty, value);
    }

    public int RenderVersion
    {
        get => (int)GetValue(RenderVersionProperty);
        set => SetValue(RenderVersionProperty, value);
    }

    public bool IsEditable
    {
        get => (bool)GetValue(IsEditableProperty);
        set => SetValue(IsEditableProperty, value);
    }

    public ICommand? AssignWinnerCommand
    {
        get => (ICommand?)GetValue(AssignWinnerCommandProperty);
        set => SetValue(AssignWinnerCommandProperty, value);
    }

    public ICommand? ClearSlotCommand
    {
        get => (ICommand?)GetValue(ClearSlotCommandProperty);
        set => SetValue(ClearSlotCommandProperty, value);
    }

    // ── Events ─────────────────────────────────────────────────────────

    public static readonly RoutedEvent DriverDroppedEvent =
        EventManager.RegisterRoutedEvent(nameof(DriverDropped), RoutingStrategy.Bubble,
            typeof(EventHandler<DriverDroppedEventArgs>), typeof(BracketControl));

    /// <summary>
    /// Raised before DriverDropped when a driver is dropped onto an occupied slot; it reuses
    /// DriverDroppedEventArgs to carry the displaced name.
    /// </summary>
    public static readonly RoutedEvent SlotClearedEvent =
        EventManager.RegisterRoutedEvent(nameof(SlotCleared), RoutingStrategy.Bubble,
            typeof(EventHandler<DriverDroppedEventArgs>), typeof(BracketControl));

    public event EventHandler<DriverDroppedEventArgs> DriverDropped
    {
        add => AddHandler(DriverDroppedEvent, value);
        remove => RemoveHandler(DriverDroppedEvent, value);
    }

    public event EventHandler<DriverDroppedEventArgs> SlotCleared
    {
        add => AddHandler(SlotClearedEvent, value);
        remove => RemoveHandler(SlotClearedEvent, value);
    }

    public BracketControl()
    {
        InitializeComponent();
    }

    // ── Property Changed ───────────────────────────────────────────────

    private static void OnSlotsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Moves the CollectionChanged subscription from the old collection to the new one, so a
        // replaced collection stops triggering renders of this control.
        var control = (BracketControl)d;

        if (e.OldValue is ObservableCollection<BracketSlot> oldCollection)
        {
            oldCollection.CollectionChanged -= control.OnSlotsCollectionChanged;
        }

        if (e.NewValue is ObservableCollection<BracketSlot> newCollection)
        {
            newCollection.CollectionChanged += control.OnSlotsCollectionChanged;
        }

        // Always re-render when the property is set, even to the null/empty
        // state during a regenerate cycle.
        control.RenderBracket();
    }

    /// <summary>
    /// Shared by BracketSize and RenderVersion; the new value itself is ignored, and the whole
    /// bracket is rebuilt.
    /// </summary>
    private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((BracketControl)d).RenderBracket();
    }

    private void OnSlotsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Any add, remove, replace or reset rebuilds the whole drawing instead of patching
        // individual children.
        RenderBracket();
    }

    private void RenderBracket()
    {
        // Clearing first means an empty or undersized bracket leaves a blank canvas rather than
        // stale elements.
        BracketCanvas.Children.Clear();

        var slots = Slots;
        if (slots == null || slots.Count == 0 || BracketSize < 2)
            return;

        // Example: BracketSize 8 gives Log2 3 + 1 = 4 rounds; a size of 6 truncates Log2 2.58 to
        // 2, giving 3 rounds.
        int numRounds = (int)Math.Log2(BracketSize) + 1;

        // Calculate positions
        ComputeLayout(slots, numRounds);

        // Draw lines
        DrawConnectingLines(slots);

        // Draw round labels
        DrawRoundLabels(numRounds);

        // Draw slots
        foreach (var slot in slots)
        {
            // Slots are added after the lines and labels, so with equal ZIndex their borders draw
            // over the connector ends.
            DrawSlot(slot);
        }

        // Set canvas size
        double maxRight = slots.Max(s => s.X + s.Width) + 20;
        // Max cannot throw here because an empty collection returned above; the extra 20 units
        // leave a margin right and below the furthest slot.
        double maxBottom = slots.Max(s => s.Y + s.Height) + 20;
        BracketCanvas.Width = maxRight;
        BracketCanvas.Height = maxBottom;
    }

    /// <summary>
    /// Assigns geometry to each slot whose Round lies between 0 and numRounds - 1; slots with any
    /// other Round keep their previous X and Y but are still drawn with them.
    /// </summary>
    private void ComputeLayout(ObservableCollection<BracketSlot> slots, int numRounds)
    {
        // Separate slots by round
        var rounds = new List<List<BracketSlot>>();
        for (int r = 0; r < numRounds; r++)
        {
            // Ordering by PositionInRound makes index i in each round list match its top-to-bottom
            // order on screen.
            rounds.Add(slots.Where(s => s.Round == r).OrderBy(s => s.PositionInRound).ToList());
        }

        int firstRoundCount = rounds[0].Count;

        double firstRoundPitch = SlotHeight + VerticalPadding;

        // Position first round slots densely (one per cell)
        for (int i = 0; i < firstRoundCount; i++)
        {
            var slot = rounds[0][i];
            slot.X = 20;
            // Example: index 0 sits at Y 30 and index 1 at Y 68, leaving 12 units between 26-unit
            // slots; the top offset of 30 leaves room for the labels at Y 6.
            slot.Y = 30 + i * firstRoundPitch;
            slot.Width = SlotWidth;
            slot.Height = SlotHeight;
        }

        // Position subsequent rounds
        for (int r = 1; r < numRounds; r++)
        {
            // Example: round 1 starts at X 230, which is 60 units right of the first column's
            // right edge at 170.
            double x = 20 + r * (SlotWidth + RoundSpacing);

            foreach (var slot in rounds[r])
            {
                slot.X = x;
                slot.Width = SlotWidth;
                slot.Height = SlotHeight;

                // Try to center between the two feeder slots
                if (slot.FeederTop != null && slot.FeederBottom != null)
                {
                    // Relies on both feeders already having Y values, which holds when they belong
                    // to an earlier round laid out in a previous iteration. Example: feeders at Y
                    // 30 and 68 have centres 43 and 81, so this slot's centre is 62 and its top is
                    // 49.
                    double centerTop = slot.FeederTop.Y + slot.FeederTop.Height / 2;
                    double centerBottom = slot.FeederBottom.Y + slot.FeederBottom.Height / 2;
                    slot.Y = (centerTop + centerBottom) / 2 - SlotHeight / 2;
                }
                else
                {
                    // Fallback: position based on index
                    slot.Y = 30 + slot.PositionInRound * firstRoundPitch * Math.Pow(2, r);
                }
            }
        }
    }

    /// <summary>
    /// For each slot with both feeders, draws an elbow connector: two horizontal stubs from the
    /// feeders' right edges, a vertical bar joining them at midX, and one stub into the slot's left
    /// edge. Slots with one or no feeder get no lines.
    /// </summary>
    private void DrawConnectingLines(ObservableCollection<BracketSlot> slots)
    {
        // The brush found at render time is assigned directly, so a changed theme resource only
        // shows after the next rebuild.
        var lineBrush = FindDynamicBrush("ThemeBorder") ?? Brushes.Gray;

        foreach (var slot in slots)
        {
            if (slot.FeederTop != null && slot.FeederBottom != null)
            {
                // Draw two lines from feeder edges to this slot
                double topEdgeX = slot.FeederTop.X + slot.FeederTop.Width;
                double topCenterY = slot.FeederTop.Y + slot.FeederTop.Height / 2;

                double bottomEdgeX = slot.FeederBottom.X + slot.FeederBottom.Width;
                double bottomCenterY = slot.FeederBottom.Y + slot.FeederBottom.Height / 2;

                double slotLeftEdgeX = slot.X;
                double slotCenterY = slot.Y + slot.Height / 2;

                // Example: feeders ending at X 170 and a round-1 slot starting at X 230 put the
                // elbow at X 200; only the top feeder's edge enters this midpoint.
                double midX = (topEdgeX + slotLeftEdgeX) / 2;

                // Line from top feeder right edge to midX, at top feeder's center Y
                AddLine(topEdgeX, topCenterY, midX, topCenterY, lineBrush);

                // Line from bottom feeder right edge to midX, at bottom feeder's center Y
                AddLine(bottomEdgeX, bottomCenterY, midX, bottomCenterY, lineBrush);

                // Vertical line at midX connecting both feeders
                AddLine(midX, topCenterY, midX, bottomCenterY, lineBrush);

                // Horizontal line from midX (at slot's center Y) to this slot's left edge
                AddLine(midX, slotCenterY, slotLeftEdgeX, slotCenterY, lineBrush);
            }
        }
    }

    private void AddLine(double x1, double y1, double x2, double y2, Brush stroke)
    {
        // SnapsToDevicePixels aligns the 1.5-unit strokes to device pixels so they render crisply.
        var line = new Line
        {
            X1 = x1, Y1 = y1,
            X2 = x2, Y2 = y2,
            Stroke = stroke,
            StrokeThickness = LineThickness,
            SnapsToDevicePixels = true
        };
        BracketCanvas.Children.Add(line);
    }

    private void DrawRoundLabels(int numRounds)
    {
        var labelBrush = FindDynamicBrush("ThemeFgAccent") ?? Brushes.Yellow;

        // numRounds is at least 2 here because RenderBracket rejects BracketSize below 2, and each
        // named case yields exactly numRounds entries. Example: 4 rounds gives First Round,
        // Quarters, Semis, Final; 8 rounds falls through to Round 1 through Round 7 followed by
        // Final.
        string[] labels = numRounds switch
        {
            2 => new[] { "First Round", "Final" },
            3 => new[] { "First Round", "Semis", "Final" },
            4 => new[] { "First Round", "Quarters", "Semis", "Final" },
            5 => new[] { "First Round", "Round of 16", "Quarters", "Semis", "Final" },
            6 => new[] { "First Round", "Round of 32", "Round of 16", "Quarters", "Semis", "Final" },
            7 => new[] { "First Round", "Round of 64", "Round of 32", "Round of 16", "Quarters", "Semis", "Final" },
            _ => Enumerable.Range(0, numRounds).Select(r => r == numRounds - 1 ? "Final" : $"Round {r + 1}").ToArray()
        };

        for (int r = 0; r < numRounds; r++)
        {
            // Uses the same column formula as ComputeLayout, so each label sits above its round's
            // column.
            double x = 20 + r * (SlotWidth + RoundSpacing);
            var label = new TextBlock
            {
                Text = labels[r],
                Foreground = labelBrush,
                FontSize = 11,
                FontWeight = FontWeights.Bold
            };
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, 6);
            BracketCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Builds one Border per slot with its text and state styling. Editing handlers are attached
    /// only when IsEditable is true. Tag carries the BracketSlot so the shared handlers can tell
    /// which slot raised an event.
    /// </summary>
    private void DrawSlot(BracketSlot slot)
    {
        var bgBrush = FindDynamicBrush("ThemeBgCard") ?? Brushes.DarkGray;
        var borderBrush = FindDynamicBrush("ThemeBorder") ?? Brushes.Gray;
        var fgBrush = GetSlotForeground(slot);

        var textBlock = new TextBlock
        {
            Text = slot.DisplayText,
            Foreground = fgBrush,
            FontSize = 12,
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = slot.IsWinner ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = slot.IsBye ? FontStyles.Italic : FontStyles.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var border = new Border
        {
            Width = slot.Width,
            Height = slot.Height,
            Background = bgBrush,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2),
            Child = textBlock,
            Tag = slot,
            Cursor = Cursors.Hand
        };

        // Drop targets include empty first-round slots, while drag sources must be occupied; byes
        // are excluded from every kind of editing.
        if (IsEditable)
        {
            // Drag and Drop for First Round Slots
            if (slot.Round == 0 && !slot.IsBye)
            {
                border.AllowDrop = true;
                border.DragEnter += SlotBorder_DragEnter;
                border.DragLeave += SlotBorder_DragLeave;
                border.DragOver += SlotBorder_DragOver;
                border.Drop += SlotBorder_Drop;
            }

            // Drag Source for Occupied First Round Slots
            if (slot.IsOccupied && !slot.IsBye && slot.Round == 0)
            {
                border.MouseMove += SlotBorder_MouseMove;
                border.PreviewMouseLeftButtonDown += SlotBorder_PreviewMouseDown;
            }

            // Winner Click Handler for All Occupied Slots
            if (slot.IsOccupied && !slot.IsBye && slot.NextSlot != null)
            {
                // Slots without a NextSlot get no click handler, so clicking them cannot assign a
                // winner.
                border.MouseLeftButtonUp += SlotBorder_Click;
            }

            // Context menu for all occupied slots to allow clearing
            if (slot.IsOccupied && !slot.IsBye)
            {
                var contextMenu = new ContextMenu();
                var removeMenuItem = new MenuItem { Header = "Remove Driver" };

                // The lambda captures this slot, so each menu item clears the slot it was built
                // for.
                removeMenuItem.Click += (s, e) =>
                {
                    if (ClearSlotCommand?.CanExecute(slot) == true)
                    {
                        ClearSlotCommand.Execute(slot);
                        // RenderBracket is called directly because changing properties on a slot
                        // does not trigger any of this control's re-render callbacks.
                        RenderBracket();
                    }
                };

                contextMenu.Items.Add(removeMenuItem);
                border.ContextMenu = contextMenu;
            }
        }

        Canvas.SetLeft(border, slot.X);
        Canvas.SetTop(border, slot.Y);
        BracketCanvas.Children.Add(border);
    }

    /// <summary>
    /// Checks run in priority order. A bye keeps its bye colour even if it is also marked winner,
    /// and a winner keeps the winner colour even if it is also eliminated; eliminated and empty
    /// slots share ThemeFgDim.
    /// </summary>
    private Brush? GetSlotForeground(BracketSlot slot)
    {
        if (slot.IsBye) return FindDynamicBrush("ThemeFgSecondary") ?? Brushes.Gray;
        if (slot.IsWinner) return FindDynamicBrush("ThemeFgValue") ?? Brushes.Green;
        if (slot.IsEliminated) return FindDynamicBrush("ThemeFgDim") ?? Brushes.DimGray;
        if (!slot.IsOccupied) return FindDynamicBrush("ThemeFgDim") ?? Brushes.DimGray;
        return FindDynamicBrush("ThemeFg") ?? Brushes.White;
    }

    /// <summary>
    /// Returns null when the key is missing or the resource is not a Brush, so callers supply their
    /// fallback with ??.
    /// </summary>
    private Brush? FindDynamicBrush(string key) => TryFindResource(key) as Brush;

    private void SlotBorder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Recorded in the preview phase so the press point is known before MouseMove runs; both
        // handlers pass null to GetPosition so their points share one reference frame.
        _dragStartPoint = e.GetPosition((IInputElement)null);
        _isDragging = false;
    }

    private void SlotBorder_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        if (_isDragging)
            return;

        // A drag starts only once movement on either axis reaches the system drag threshold, so a
        // plain click that assigns a winner does not begin a drag.
        Vector delta = e.GetPosition((IInputElement)null) - _dragStartPoint;

        // If the mouse hasn't moved enough, don't start a drag
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        if (sender is Border border && border.Tag is BracketSlot slot && slot.IsOccupied)
        {
            // The flag stays true while the blocking DoDragDrop call runs and is cleared once the
            // drop or cancel completes.
            _isDragging = true;
            
            // The slot object itself is the payload, keyed by its type, which is what the
            // drag-over and drop handlers test for.
            var dataObject = new DataObject(typeof(BracketSlot), slot);

            DragDrop.DoDragDrop(border, dataObject, DragDropEffects.Move);
            
            _isDragging = false;
        }
    }

    /// <summary>
    /// Gives the border a 2-unit accent outline for Driver or BracketSlot payloads; any other
    /// payload leaves the border unchanged.
    /// </summary>
    private void SlotBorder_DragEnter(object sender, DragEventArgs e)
    {
        if (sender is Border border)
        {
            if (e.Data.GetDataPresent(typeof(Driver)) || e.Data.GetDataPresent(typeof(BracketSlot)))
            {
                var highlightBrush = FindDynamicBrush("ThemeFgAccent") ?? Brushes.Yellow;
                border.BorderBrush = highlightBrush;
                border.BorderThickness = new Thickness(2);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Restores the default 1-unit ThemeBorder outline; after a completed drop, RenderBracket
    /// replaces every border anyway.
    /// </summary>
    private void SlotBorder_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border border)
        {
            var borderBrush = FindDynamicBrush("ThemeBorder") ?? Brushes.Gray;
            border.BorderBrush = borderBrush;
            border.BorderThickness = new Thickness(1);
            e.Handled = true;
        }
    }

    private void SlotBorder_DragOver(object sender, DragEventArgs e)
    {
        if (sender is not Border border || border.Tag is not BracketSlot targetSlot)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // Driver payloads are accepted on any drop-target slot, whether it is occupied or empty.
        if (e.Data.GetDataPresent(typeof(Driver)))
        {
            // A driver from the list and a dragged slot are both offered as Move, the only effect
            // the list's drag allows.
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
        else if (e.Data.GetDataPresent(typeof(BracketSlot)))
        {
            var sourceSlot = e.Data.GetData(typeof(BracketSlot)) as BracketSlot;
            // Dropping a slot onto itself reports None, so the cursor shows no drop effect.
            if (sourceSlot != null && sourceSlot != targetSlot)
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }
        else
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Both branches change the BracketSlot objects directly instead of going through a command,
    /// then rebuild the drawing.
    /// </summary>
    private void SlotBorder_Drop(object sender, DragEventArgs e)
    {
        if (sender is not Border border || border.Tag is not BracketSlot targetSlot)
            return;

        // Handle dropping a driver from the available list
        if (e.Data.GetData(typeof(Driver)) is Driver driver)
        {
            if (targetSlot.IsOccupied)
            {
                // SlotCleared handlers receive a new Driver that holds only the displaced name;
                // its other properties keep their defaults.
                var oldDriver = new Driver { Name = targetSlot.DriverName };
                RaiseEvent(new DriverDroppedEventArgs(SlotClearedEvent, this, oldDriver, targetSlot));
            }

            targetSlot.DriverName = driver.Name;
            // Only the dropped driver's name is copied, so the slot's ID is reset to 0.
            targetSlot.DriverId = 0;
            targetSlot.IsWinner = false;
            targetSlot.IsEliminated = false;

            // ClearDownstream runs before AutoAdvanceBye, so when the opponent is a bye the next
            // slot is refilled with the new driver after the old occupant may have been cleared
            // from it.
            ClearDownstream(targetSlot);

            AutoAdvanceBye(targetSlot);
            RenderBracket();

            // DriverDropped fires after the rebuild, so its handlers see the updated slot values
            // and positions.
            RaiseEvent(new DriverDroppedEventArgs(DriverDroppedEvent, this, driver, targetSlot));
            e.Handled = true;
            return;
        }

        // Handle dragging a BracketSlot (swap or move)
        if (e.Data.GetData(typeof(BracketSlot)) is BracketSlot sourceSlot && sourceSlot != targetSlot)
        {
            // Swap driver names and IDs (preferred for 1st round)
            (sourceSlot.DriverName, targetSlot.DriverName) = (targetSlot.DriverName, sourceSlot.DriverName);
            (sourceSlot.DriverId, targetSlot.DriverId) = (targetSlot.DriverId, sourceSlot.DriverId);

            // Reset state for both
            sourceSlot.IsWinner = false;
            // Winner and eliminated flags are reset on both sides because each slot now holds a
            // different driver from the one those flags described.
            sourceSlot.IsEliminated = false;
            targetSlot.IsWinner = false;
            targetSlot.IsEliminated = false;

            // Clear any downstream dependencies
            ClearDownstream(sourceSlot);
            // Each swapped slot goes through the same clear-then-advance sequence used for a
            // driver drop.
            ClearDownstream(targetSlot);

            AutoAdvanceBye(sourceSlot);
            AutoAdvanceBye(targetSlot);

            RenderBracket();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Walks forward along NextSlot, emptying each next slot this slot feeds and recursing from it.
    /// It stops at the first next slot that is empty, is not fed by this slot, or has a feeder
    /// marked IsWinner. Example: if the top feeder just got a new driver with IsWinner reset but
    /// the bottom feeder is IsWinner, the next slot keeps the bottom driver and nothing further is
    /// cleared.
    /// </summary>
    private void ClearDownstream(BracketSlot slot)
    {
        if (slot.NextSlot == null) return;

        // If the next slot is occupied by a winner of this slot, clear it
        if (slot.NextSlot.IsOccupied)
        {
            // Only clear when neither feeder of the next slot is marked as winner, then continue up the chain
            if (slot.NextSlot.FeederTop == slot || slot.NextSlot.FeederBottom == slot)
            {
                bool isTopWinner = slot.NextSlot.FeederTop?.IsWinner ?? false;
                bool isBottomWinner = slot.NextSlot.FeederBottom?.IsWinner ?? false;

                if (!isTopWinner && !isBottomWinner)
                {
                    slot.NextSlot.DriverName = string.Empty;
                    slot.NextSlot.DriverId = 0;
                    slot.NextSlot.IsWinner = false;
                    slot.NextSlot.IsEliminated = false;
                    
                    ClearDownstream(slot.NextSlot);
                }
            }
        }
    }

    private void SlotBorder_Click(object sender, MouseButtonEventArgs e)
    {
        // Ignores the button-up while a drag is in progress.
        if (_isDragging) return;

        if (sender is Border border && border.Tag is BracketSlot slot)
        {
            if (AssignWinnerCommand?.CanExecute(slot) == true)
            {
                AssignWinnerCommand.Execute(slot);
                RenderBracket();
            }
        }
    }

    /// <summary>
    /// When the other feeder of the same NextSlot is a bye and this slot holds a driver, marks this
    /// slot the winner and copies its name and ID forward exactly one round, with no recursion.
    /// Example: A and B feed N and B is a bye, so dropping a driver on A immediately puts that
    /// driver in N.
    /// </summary>
    private void AutoAdvanceBye(BracketSlot slot)
    {
        if (slot.NextSlot == null) return;

        // Any slot other than FeederTop is treated as the bottom feeder, so the top feeder is
        // taken as its sibling.
        var otherFeeder = slot.NextSlot.FeederTop == slot
            ? slot.NextSlot.FeederBottom
            : slot.NextSlot.FeederTop;

        if (otherFeeder != null && otherFeeder.IsBye && slot.IsOccupied)
        {
            slot.IsWinner = true;
            slot.NextSlot.DriverName = slot.DriverName;
            slot.NextSlot.DriverId = slot.DriverId;
        }
    }
}

/// <summary>
/// Payload for both routed events: the dropped driver (for SlotCleared, a Driver built from the
/// displaced name) and the slot concerned.
/// </summary>
public class DriverDroppedEventArgs : RoutedEventArgs
{
    public Driver Driver { get; }
    public BracketSlot Slot { get; }

    public DriverDroppedEventArgs(RoutedEvent routedEvent, object source, Driver driver, BracketSlot slot)
        : base(routedEvent, source)
    {
        Driver = driver;
        Slot = slot;
    }
}
