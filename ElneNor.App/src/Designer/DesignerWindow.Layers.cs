/*
 * Builds and drives the designer canvas and its Layers panel. Each visible WidgetConfig gets a
 * transparent Border that wraps the visual built by WidgetFactory; the Border is stored in _blocks
 * by Id, and its Tag points back to the config so that mouse handlers can find it. Mouse-down on a
 * block selects it and starts a drag. Mouse-move then pans, resizes, drags with alignment and grid
 * snapping, or draws a marquee, depending on which state flag is set. Edits change the config
 * first and then redraw through RefreshBlock, RebuildCanvas or plain canvas positions.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ElneNor.App.Overlay;
using ElneNor.Core.Models;
using ElneNor.Core.Services;
using Media = System.Windows.Media;

namespace ElneNor.App.Designer;

public partial class DesignerWindow : Window
{
    /// <summary>Rebuilds the Layers panel from the profile (top = front-most).</summary>
    private void RefreshLayerList()
    {
        // Guards against a call made before the panel exists.
        if (LayerList == null) return;
        LayerList.Children.Clear();
        // Walks the widget list backwards, so the row for the last widget in the list comes first.
        for (int i = _profile.Layout.Widgets.Count - 1; i >= 0; i--)
        {
            var w = _profile.Layout.Widgets[i];
            // Local helper; w is declared inside the loop, so each button's Tag captures its own
            // row's widget, which the click handlers read back.
            Button IconButton(string resKey, string tip, RoutedEventHandler click, double op)
            {
                var b = new Button
                {
                    Style = (Style)FindResource("IconBtn"),
                    Padding = new Thickness(3),
                    ToolTip = L(tip),
                    Tag = w,
                    Opacity = op
                };
                // Falls back to a bullet glyph when the icon resource is missing, so the button is
                // never empty.
                if (TryFindResource(resKey) is ImageSource src)
                    b.Content = new Image { Source = src, Width = 15, Height = 15 };
                else
                    b.Content = new TextBlock { Text = "•" };
                b.Click += click;
                return b;
            }

            // Rows whose display name does not contain the filter text, ignoring case, are
            // skipped; an empty filter shows every row.
            string nm = DisplayLayerName(w);
            if (_layerFilter.Length > 0 &&
                nm.IndexOf(_layerFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;

            // Selected rows get the brighter background.
            bool sel = _selection.Contains(w);
            var row = new Border
            {
                Background = new SolidColorBrush(sel
                    ? Media.Color.FromRgb(42, 42, 94)
                    : Media.Color.FromRgb(22, 27, 38)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 9, 10, 9),
                Margin = new Thickness(0, 0, 0, 7),
                Cursor = Cursors.Hand,
                Tag = w
            };
            // Five columns: eye, stretching name, delete, lock, colour dot.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            // A hidden layer's eye is dimmed to 0.35 opacity; an unlocked layer's lock button is
            // dimmed to 0.45 below.
            var eye = IconButton("Ico.HideUnhide", "Show / hide layer", OnLayerEye,
                w.Visible ? 1 : 0.35);
            Grid.SetColumn(eye, 0);
            grid.Children.Add(eye);

            var nameTb = new TextBlock
            {
                Text = nm,
                Foreground = new SolidColorBrush(Media.Color.FromRgb(230, 237, 243)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 6, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameTb, 1);
            grid.Children.Add(nameTb);

            var del = IconButton("Ico.Delete", "Delete layer", OnLayerDelete, 0.85);
            Grid.SetColumn(del, 2);
            grid.Children.Add(del);

            var lockB = IconButton("Ico.LockSquare", "Lock / unlock layer", OnLayerLock,
                w.Locked ? 1 : 0.45);
            Grid.SetColumn(lockB, 3);
            grid.Children.Add(lockB);

            // The colour dot goes through ParseColorSafe, so an invalid or missing colour still
            // draws.
            var sw = new System.Windows.Shapes.Ellipse
            {
                Width = 13, Height = 13,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = new SolidColorBrush(ParseColorSafe(w.Color))
            };
            Grid.SetColumn(sw, 4);
            grid.Children.Add(sw);

            row.Child = grid;
            // Clicking anywhere on the row outside the buttons selects that widget.
            row.MouseLeftButtonDown += OnLayerRowClick;
            LayerList.Children.Add(row);
        }
    }

    /// <summary>
    /// Any failure to convert the string falls back to the same light colour used for the row text.
    /// </summary>
    private static Media.Color ParseColorSafe(string hex)
    {
        try { return (Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!; }
        catch { return Media.Color.FromRgb(230, 237, 243); }
    }

    /// <summary>
    /// Replaces the whole selection with the clicked layer, then refreshes the canvas highlight,
    /// the inspector, the list and the header, and expands the General section.
    /// </summary>
    private void OnLayerRowClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b || b.Tag is not WidgetConfig wc) return;
        _selection.Clear();
        _selection.Add(wc);
        UpdateSelectionVisual();
        LoadProps();
        RefreshLayerList();
        RefreshInspectorHeader();
        if (GeneralSection != null) GeneralSection.IsExpanded = true;
    }

    /// <summary>
    /// Toggles visibility and rebuilds the whole canvas, because AddBlock creates no block for a
    /// hidden widget.
    /// </summary>
    private void OnLayerEye(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not WidgetConfig w) return;
        w.Visible = !w.Visible;
        RebuildCanvas();
        e.Handled = true;
    }

    /// <summary>
    /// Only the list is redrawn; the lock is read again by OnWidgetMouseDown on each click.
    /// </summary>
    private void OnLayerLock(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not WidgetConfig w) return;
        w.Locked = !w.Locked;
        RefreshLayerList();
        e.Handled = true;
    }

    /// <summary>
    /// Removes the widget from both the model and the selection before the rebuild, so no selected
    /// entry outlives its layer.
    /// </summary>
    private void OnLayerDelete(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not WidgetConfig w) return;
        _profile.Layout.Widgets.Remove(w);
        _selection.Remove(w);
        RebuildCanvas();
        e.Handled = true;
    }

    /// <summary>Inspector header: icon + name track the primary selection.</summary>
    private void RefreshInspectorHeader()
    {
        // Guards against a call made before the header controls exist.
        if (InspTitle == null) return;
        var p = Primary;
        if (p == null)
        {
            InspTitle.Text = L("No layer selected");
            InspSubtitle.Text = "—";
            InspIcon.Text = "•";
            return;
        }
        InspTitle.Text = DisplayLayerName(p);
        // Types not listed fall back to the stat label, and the icon switch below covers fewer
        // types, so circle and gauge get the bullet icon.
        InspSubtitle.Text = L(p.Type switch
        {
            "text" => "Text Layer", "image" => "Image Layer", "graph" => "Graph Layer",
            "fan" => "Fan Layer", "fps" => "FPS Layer", "circle" => "Circle Layer",
            "gauge" => "Gauge Layer", _ => "Stat Layer"
        });
        InspIcon.Text = p.Type switch
        {
            "text" => "T", "image" => "▣", "graph" => "↗", "fan" => "✳", "fps" => "#", _ => "●"
        };
    }

    /// <summary>
    /// Invisible widgets get no block and no _blocks entry, so RefreshBlock later returns early for
    /// them.
    /// </summary>
    private void AddBlock(WidgetConfig w)
    {
        if (!w.Visible) return;
        var built = WidgetFactory.Build(w, _profile.Layout.FontFamily, _profile.Layout.FontAsset);
        var box = new Border
        {
            Child = built.Root,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(1),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            Tag = w
        };
        Canvas.SetLeft(box, w.X);
        Canvas.SetTop(box, w.Y);
        // Attached before OnWidgetMouseDown; handlers on one element run in the order they were
        // added, so marking the double-click handled stops the drag handler from running.
        box.MouseLeftButtonDown += (s, e) =>
        {
            if (e.ClickCount == 2)
            {
                BeginInlineEdit((WidgetConfig)((Border)s!).Tag);
                // An opened editor keeps the click, so no drag starts and takes its focus.
                e.Handled = _inlineEditor != null;
            }
        };
        box.MouseLeftButtonDown += OnWidgetMouseDown;
        // Any size change in a block asks for the workspace bounds to be recomputed.
        box.SizeChanged += (_, _) => QueueWorkspaceBounds();
        DesignCanvas.Children.Add(box);
        // Indexed by Id, so a second add for the same Id replaces the earlier entry.
        _blocks[w.Id] = (box, built);
        // Fed the engine's latest snapshot so the new visual shows current values at once.
        built.Update(_engine.LatestSnapshot());
    }

    /// <summary>Double-click a text/stat widget → inline WYSIWYG text editor.</summary>
    private void BeginInlineEdit(WidgetConfig w)
    {
        // Only text and stat widgets are edited in place; other types ignore the double-click.
        if (w.Type is not ("text" or "stat")) return;
        // Font size is at least 12 so small labels stay editable; the box is placed at the
        // widget's top-left corner.
        _inlineEditor = new TextBox
        {
            Text = w.Label,
            FontSize = Math.Max(12, w.FontSize),
            MinWidth = 80
        };
        Canvas.SetLeft(_inlineEditor, w.X);
        Canvas.SetTop(_inlineEditor, w.Y);
        // Raised above the alignment guides (z-index 10000) and every widget.
        Panel.SetZIndex(_inlineEditor, 99999);
        DesignCanvas.Children.Add(_inlineEditor);
        _inlineEditor.Focus();
        _inlineEditor.SelectAll();
        // Losing focus commits, like Enter. Escape only removes the box and clears the field, and
        // once the field is null CommitInlineEdit returns at once.
        _inlineEditor.LostFocus += (_, _) => CommitInlineEdit(w);
        _inlineEditor.KeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Enter)
            {
                CommitInlineEdit(w);
                ke.Handled = true;
            }
            else if (ke.Key == Key.Escape)
            {
                DesignCanvas.Children.Remove(_inlineEditor);
                _inlineEditor = null;
            }
        };
    }

    /// <summary>
    /// Returns when no editor is open, so a commit that follows another commit or a cancel does
    /// nothing.
    /// </summary>
    private void CommitInlineEdit(WidgetConfig w)
    {
        if (_inlineEditor == null) return;
        // Snapshot first, so undo restores the label from before the edit.
        PushUndo("edit");
        w.Label = _inlineEditor.Text;
        DesignCanvas.Children.Remove(_inlineEditor);
        _inlineEditor = null;
        RefreshBlock(w);
        // The inspector's label box is refreshed under the flag, and only when the edited widget
        // is the one the inspector shows.
        if (Primary == w) { _loadingProps = true; PropLabel.Text = w.Label; _loadingProps = false; }
    }

    /// <summary>Mirrors the widget's size and extent into the inspector boxes.</summary>
    private void SyncSizeBoxes(WidgetConfig w)
    {
        // Returns quietly if the inspector boxes do not exist yet. Called during live resize so
        // the boxes follow the grip.
        if (PropWpx == null || PropHpx == null) return;
        _loadingProps = true;
        PropWpx.Text = w.Size.ToString("0.#", CultureInfo.InvariantCulture);
        PropHpx.Text = w.Height.ToString("0.#", CultureInfo.InvariantCulture);
        PropUseExtent.IsChecked = w.UseExtent;
        PropExtentW.Text = (w.ExtentWidth > 0 ? w.ExtentWidth : Math.Max(1, w.Size))
            .ToString("0.#", CultureInfo.InvariantCulture);
        PropExtentH.Text = (w.ExtentHeight > 0 ? w.ExtentHeight : Math.Max(1, w.Height > 0 ? w.Height : w.FontSize * 1.5))
            .ToString("0.#", CultureInfo.InvariantCulture);
        _loadingProps = false;
    }

    /// <summary>Rebuilds a single block's visual (after resize/recolor) and refreshes values.</summary>
    private void RefreshBlock(WidgetConfig w)
    {
        // Widgets without a block, such as hidden ones, are skipped.
        if (!_blocks.TryGetValue(w.Id, out var old)) return;
        // The old child index is recorded so the new block can be inserted at the same stacking
        // position; -1 becomes 0 through the Math.Max below.
        int z = DesignCanvas.Children.IndexOf(old.Block);
        // Stops the old visual through its optional Stop callback before it is dropped.
        old.Built.Stop?.Invoke();
        DesignCanvas.Children.Remove(old.Block);
        _blocks.Remove(w.Id);

        // Rebuilt from scratch with the same handlers as AddBlock, since widget settings can
        // change the whole visual tree.
        var built = WidgetFactory.Build(w, _profile.Layout.FontFamily, _profile.Layout.FontAsset);
        var box = new Border
        {
            Child = built.Root,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(1),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.SizeAll,
            Tag = w
        };
        Canvas.SetLeft(box, w.X); Canvas.SetTop(box, w.Y);
        box.MouseLeftButtonDown += (s, e) =>
        {
            if (e.ClickCount == 2)
            {
                BeginInlineEdit((WidgetConfig)((Border)s!).Tag);
                // An opened editor keeps the click, so no drag starts and takes its focus.
                e.Handled = _inlineEditor != null;
            }
        };
        box.MouseLeftButtonDown += OnWidgetMouseDown;
        box.SizeChanged += (_, _) => QueueWorkspaceBounds();
        DesignCanvas.Children.Insert(Math.Max(0, z), box);
        _blocks[w.Id] = (box, built);
        built.Update(_engine.LatestSnapshot());
        // The Border has been replaced, so the selection display is redone against the new one.
        UpdateSelectionVisual();
    }

    /// <summary>
    /// Selects the clicked widget and starts a drag of the whole selection. Locked widgets can be
    /// selected but never moved.
    /// </summary>
    private void OnWidgetMouseDown(object sender, MouseButtonEventArgs e)
    {
        var w = (WidgetConfig)((Border)sender).Tag;
        if (w.Locked)
        {
            // Locked layers are still selected (for property access)
            // but never start a drag.
            _selection.Clear();
            _selection.Add(w);
            UpdateSelectionVisual();
            LoadProps();
            RefreshLayerList();
            RefreshInspectorHeader();
            e.Handled = true;
            return;
        }
        // Exactly Ctrl toggles membership: Add returns false for a widget that is already
        // selected, which then removes it.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (!_selection.Add(w)) _selection.Remove(w);
        }
        else if (!_selection.Contains(w))
        {
            _selection.Clear();
            _selection.Add(w);
        }
        LoadProps();
        UpdateSelectionVisual();
        DesignCanvas.Focus();   // arrow nudging works while the widget is selected

        // Snapshot before any movement, so one undo returns the group to where the drag began.
        PushUndo("move");
        _draggingWidgets = true;
        _dragStartMouse = e.GetPosition(DesignCanvas);
        _dragStartPos.Clear();
        // Start positions are recorded only for unlocked widgets; the drag loop skips any widget
        // without an entry.
        foreach (var wc in _selection)
            if (!wc.Locked) _dragStartPos[wc.Id] = new Point(wc.X, wc.Y);   // locked layers stay put
        // Capturing the mouse keeps move events coming while the pointer leaves the canvas.
        DesignCanvas.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>Empty-canvas drag → rubber-band (marquee) selection.</summary>
    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A widget click was already marked handled by OnWidgetMouseDown, so only empty-canvas
        // presses reach the marquee code.
        if (e.Handled || _panTool || _workspacePanning) return; // clicks on widgets / pan tool
        if (e.OriginalSource is DependencyObject origin && IsWorkspaceControl(origin)) return;
        DesignCanvas.Focus();
        _banding = true;
        _bandStart = e.GetPosition(DesignCanvas);
        // The marquee rectangle ignores hit testing so it never takes the mouse events it is drawn
        // under.
        _bandRect = new Rectangle
        {
            Stroke = new SolidColorBrush(Media.Color.FromArgb(192, 0, 229, 160)),
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 3 },
            Fill = new SolidColorBrush(Media.Color.FromArgb(24, 0, 229, 160)),
            IsHitTestVisible = false
        };
        SelectionSurface.Children.Add(_bandRect);
        DrawWorkspaceBand(_bandStart);
        // Capture goes to the workspace surface so the band keeps following the pointer outside
        // the canvas.
        WorkspaceSurface.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Only one mode runs per move, checked in this order: panning, resizing, dragging, then the
    /// marquee.
    /// </summary>
    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (_workspacePanning)
        {
            var pos = e.GetPosition(CanvasScroll);
            // Scrolling by the start offset minus the mouse travel makes the content follow the
            // pointer.
            var delta = pos - _panStart;
            ScrollWorkspace(_panOffset.X - delta.X, _panOffset.Y - delta.Y);
            e.Handled = true;
            return;
        }

        var p = e.GetPosition(DesignCanvas);

        // Resizing works only on a single-widget selection, using the width, height and font size
        // stored at grip-down.
        if (_resizing && _selection.Count == 1)
        {
            double dx = p.X - _resizeStartMouse.X, dy = p.Y - _resizeStartMouse.Y;
            foreach (var wc in _selection)
            {
                if (!_resizeStart.TryGetValue(wc.Id, out var s)) continue;
                // Each widget type resizes differently. Box-like types change width and height,
                // round types change one size, and text changes its extent box or its font size.
                switch (wc.Type)
                {
                    case "image" or "graph" or "rect":
                        if (Keyboard.Modifiers == ModifierKeys.Shift)
                        {
                            // lock aspect: drive width, keep W:H ratio
                            double ar = (s.h > 0 ? s.h : s.w) / s.w;
                            // With Shift held, the larger of dx and dy drives the width and the
                            // height keeps the start ratio. With a start of 100×50, dx 20 and dy
                            // 10 give 120×60. A zero start height counts as a square.
                            double nw = Math.Max(30, s.w + Math.Max(dx, dy));
                            wc.Size = nw; wc.Height = Math.Max(2, nw * ar);
                        }
                        else { wc.Size = Math.Max(30, s.w + dx); wc.Height = Math.Max(2, (s.h > 0 ? s.h : s.w) + dy); }
                        break;
                    case "light":
                        // Light shapes may shrink to a width of 4, narrower than the 30 allowed
                        // for boxes.
                        wc.Size = Math.Max(4, s.w + dx);
                        wc.Height = Math.Max(2, (s.h > 0 ? s.h : s.w) + dy);
                        break;
                    case "gauge" or "circle" or "fan":
                        // Round widgets grow evenly from the larger drag component, with a minimum
                        // size of 40.
                        wc.Size = Math.Max(40, s.w + Math.Max(dx, dy));
                        break;
                    default:
                        // Text with its own extent resizes that box, with 12 as the minimum on
                        // each side.
                        if (wc.UseExtent && _extentResizeStart.TryGetValue(wc.Id, out var ext))
                        {
                            wc.ExtentWidth = Math.Max(12, ext.w0 + dx);
                            wc.ExtentHeight = Math.Max(12, ext.h0 + dy);
                        }
                        else
                        {
                            // Otherwise vertical travel scales the font at 0.3 points per pixel
                            // within 8–90, so a start of 20 and dy 50 gives 35.
                            wc.FontSize = Math.Clamp(s.fs + dy * 0.3, 8, 90);
                        }
                        break;
                }
                // Each step redraws the block and mirrors the new size into the inspector boxes.
                RefreshBlock(wc);
                SyncSizeBoxes(wc);
            }
            PlaceGrip();
            QueueWorkspaceBounds();
            return;
        }

        // Requires the button to still be down, so a missed mouse-up does not keep dragging.
        if (_draggingWidgets && e.LeftButton == MouseButtonState.Pressed)
        {
            double dx = p.X - _dragStartMouse.X;
            double dy = p.Y - _dragStartMouse.Y;
            // Holding Shift constrains the drag to a single axis.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // The axis with the larger travel wins and the other is zeroed; a tie keeps the
                // horizontal move.
                if (Math.Abs(dx) >= Math.Abs(dy)) dy = 0; else dx = 0;
            }
            // Old guides are removed on every move, so a guide disappears once nothing lines up.
            ClearGuides();
            // Smart alignment: snap the primary widget's edges/centers to those
            // of the unselected widgets.
            if (Primary != null && _dragStartPos.TryGetValue(Primary.Id, out var startPos)
                && _blocks.TryGetValue(Primary.Id, out var pb))
            {
                // Primary's edges come from its rendered size, offset by the proposed move.
                double w = pb.Block.ActualWidth, h = pb.Block.ActualHeight;
                double left0 = startPos.X + dx, top0 = startPos.Y + dy;
                double[] mx = { left0, left0 + w / 2, left0 + w };
                double[] my = { top0, top0 + h / 2, top0 + h };
                // Starting at GuideTol with a strict less-than means only a distance below the
                // tolerance snaps; the closest match on each axis wins.
                double bestDX = GuideTol, bestDY = GuideTol;
                double guideX = double.NaN, guideY = double.NaN;
                double adjX = 0, adjY = 0;
                foreach (var wc in _profile.Layout.Widgets)
                {
                    // Selected widgets move together, so they are never snap targets; widgets
                    // without a block are skipped as well.
                    if (_selection.Contains(wc) || !_blocks.TryGetValue(wc.Id, out var otherBlock)) continue;
                    double bw = otherBlock.Block.ActualWidth, bh = otherBlock.Block.ActualHeight;
                    double[] ox = { wc.X, wc.X + bw / 2, wc.X + bw };
                    double[] oy = { wc.Y, wc.Y + bh / 2, wc.Y + bh };
                    // Checks all nine pairs of left, centre and right against each other widget's
                    // lines; the vertical loop below does the same for top, middle and bottom.
                    foreach (double m in mx)
                        foreach (double o in ox)
                        {
                            double d = Math.Abs(m - o);
                            if (d < bestDX) { bestDX = d; adjX = o - m; guideX = o; }
                        }
                    foreach (double m in my)
                        foreach (double o in oy)
                        {
                            double d = Math.Abs(m - o);
                            if (d < bestDY) { bestDY = d; adjY = o - m; guideY = o; }
                        }
                }
                // The snap correction is added to the shared offset, so every selected widget
                // shifts with Primary.
                if (!double.IsNaN(guideX)) { dx += adjX; DrawGuide(ref _vGuide, guideX, guideX, 0, DesignCanvas.Height); }
                if (!double.IsNaN(guideY)) { dy += adjY; DrawGuide(ref _hGuide, 0, DesignCanvas.Width, guideY, guideY); }
            }
            foreach (var wc in _selection)
            {
                if (!_dragStartPos.TryGetValue(wc.Id, out var s0)) continue;
                // Positions are rounded to the nearest multiple of GridSnap and kept at 0 or
                // above. With a step of 10, a raw 123.6 becomes 120.
                wc.X = Math.Max(0, Math.Round((s0.X + dx) / GridSnap) * GridSnap);
                wc.Y = Math.Max(0, Math.Round((s0.Y + dy) / GridSnap) * GridSnap);
                var box = _blocks[wc.Id].Block;
                Canvas.SetLeft(box, wc.X);
                Canvas.SetTop(box, wc.Y);
            }
            PlaceGrip();
            QueueWorkspaceBounds();
            return;
        }

        // Marquee mode only redraws the band; which widgets it selects is decided elsewhere.
        if (_banding && _bandRect != null)
            DrawWorkspaceBand(p);
    }

    /// <summary>Lazily creates + positions an alignment guide line on the canvas.</summary>
    private void DrawGuide(ref Line? line, double x1, double x2, double y1, double y2)
    {
        // The ref parameter lets the caller's field hold the line after it is created on first
        // use; later calls only move it.
        if (line == null)
        {
            line = new Line
            {
                Stroke = new SolidColorBrush(Media.Color.FromRgb(255, 45, 149)),
                StrokeThickness = 1,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            // Kept below the inline editor's z-index but above the widgets.
            Panel.SetZIndex(line, 10000);
            DesignCanvas.Children.Add(line);
        }
        line.X1 = x1; line.X2 = x2; line.Y1 = y1; line.Y2 = y2;
    }

    private void ClearGuides()
    {
        // Both guide fields are reset to null, so the next DrawGuide creates fresh lines.
        if (_vGuide != null) { DesignCanvas.Children.Remove(_vGuide); _vGuide = null; }
        if (_hGuide != null) { DesignCanvas.Children.Remove(_hGuide); _hGuide = null; }
    }
}
