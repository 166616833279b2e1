/*
 * Handles the editing side of the overlay designer: mouse-up ends drags, resizes and rubber-band
 * selection; keyboard shortcuts, clipboard, z-order, add and delete, and colour and font changes
 * act on the widgets in _selection. Mutating actions call PushUndo first, then edit the
 * WidgetConfig objects in _profile.Layout.Widgets and keep the canvas blocks in _blocks in step
 * through AddBlock, RefreshBlock or RebuildCanvas. Live edits go out through LayoutChangedLive,
 * while save and export raise LayoutSaved. _loadingProps is set around programmatic property-box
 * updates so handlers that check it, as the font handlers here do, skip those updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using ElneNor.App.Overlay;
using ElneNor.App.Services;
using ElneNor.Core.Models;
using ElneNor.Core.Services;

namespace ElneNor.App.Designer;

/// <summary>Visual overlay layout editor: drag/resize widgets, palette to add layers,
/// live preview, export .fpsv.json.</summary>
public partial class DesignerWindow : Window
{
    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        // One-shot alignment guides disappear as soon as we let go.
        ClearGuides();
        // Clearing both flags ends the resize mode set by the grip and any widget drag, whichever
        // was active.
        _resizing = false;
        _draggingWidgets = false;
        if (_banding)
        {
            _banding = false;
            if (_bandRect != null)
            {
                // Rect built from two points is normalised, so dragging up-left still gives
                // positive sizes: start (100,80) and release (40,20) give X=40, Y=20, Width=60,
                // Height=60.
                var band = new System.Windows.Rect(_bandStart, e.GetPosition(DesignCanvas));
                SelectionSurface.Children.Remove(_bandRect);
                _bandRect = null;
                // A plain click (no drag) just clears the selection.
                if (band.Width < 4 && band.Height < 4)
                {
                    // Reached only when both sides are under 4 px; a 3×10 band still counts as a
                    // band because its height is not small.
                    _selection.Clear();
                }
                else
                {
                    // Only plain Ctrl adds to the current selection; Ctrl+Shift or no modifier
                    // replaces it.
                    if (Keyboard.Modifiers != ModifierKeys.Control)
                    {
                        _selection.Clear();
                    }
                    foreach (var (block, _) in _blocks.Values)
                    {
                        var w = (WidgetConfig)block.Tag;
                        // Position comes from the config and size from the rendered block, so the
                        // hit test matches what is drawn on the canvas.
                        var rect = new System.Windows.Rect(w.X, w.Y, block.ActualWidth, block.ActualHeight);
                        if (band.IntersectsWith(rect))
                        {
                            _selection.Add(w);
                        }
                    }
                }
                // The panels are refreshed only when a band rectangle actually existed, not on
                // every mouse-up.
                LoadProps();
                UpdateSelectionVisual();
                RefreshLayerList();
                RefreshInspectorHeader();
            }
        }
        // Capture may be held by the canvas (the grip captures it) or by the workspace surface, so
        // both are checked and released.
        if (DesignCanvas.IsMouseCaptured)
        {
            DesignCanvas.ReleaseMouseCapture();
        }
        if (WorkspaceSurface.IsMouseCaptured)
        {
            WorkspaceSurface.ReleaseMouseCapture();
        }
        QueueWorkspaceBounds();
    }

    private void UpdateSelectionVisual()
    {
        // Each widget's border is reset on every call: selected ones get the translucent green,
        // all others transparent, and the grip is rebuilt afterwards.
        QueueWorkspaceBounds();
        foreach (var (block, _) in _blocks.Values)
        {
            var w = (WidgetConfig)block.Tag;
            block.BorderBrush = _selection.Contains(w)
                ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(192, 0, 229, 160))
                : System.Windows.Media.Brushes.Transparent;
        }
        PlaceGrip();
    }

    // Round resize grip anchored to the single selected widget's bottom-right corner.
    private void PlaceGrip()
    {
        // The grip is recreated rather than moved, so the old one and its handler are removed
        // first to avoid stacked grips.
        if (_grip != null)
        {
            DesignCanvas.Children.Remove(_grip);
            _grip = null;
        }
        // Only a single selection gets a grip; with zero or several selected widgets none is
        // shown.
        if (_selection.Count != 1)
        {
            return;
        }
        var w = _selection.First();
        if (!_blocks.TryGetValue(w.Id, out var blk))
        {
            return;
        }
        // Forcing layout makes ActualWidth/ActualHeight reflect the block's current content before
        // the corner is computed.
        blk.Block.UpdateLayout();
        var right = w.X + blk.Block.ActualWidth;
        var bottom = w.Y + blk.Block.ActualHeight;
        _grip = new System.Windows.Shapes.Rectangle { Width = 10, Height = 10, Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 229, 160)), Cursor = System.Windows.Input.Cursors.SizeNWSE };
        // The 10 px square is centred on the corner: a widget at X=40 rendered 120 wide has
        // right=160, so the grip's left is 155.
        Canvas.SetLeft(_grip, right - 5);
        Canvas.SetTop(_grip, bottom - 5);
        // A very high Z index keeps the grip above every widget block on the canvas.
        System.Windows.Controls.Panel.SetZIndex(_grip, 9999);
        _grip.MouseLeftButtonDown += (_, e) =>
        {
            // The undo snapshot is taken once at grip press, so the whole resize drag undoes as a
            // single step.
            PushUndo("resize");
            _resizing = true;
            _resizeStartMouse = e.GetPosition(DesignCanvas);
            _resizeStart.Clear();
            _extentResizeStart.Clear();
            foreach (var sel in _selection)
            {
                // Start values are recorded per widget id so the resize can work from the original
                // size, height and font size instead of compounding changes.
                _resizeStart[sel.Id] = (sel.Size, sel.Height, sel.FontSize);
                // A stored extent is used when positive; otherwise the block's rendered size,
                // clamped to at least 1, serves as the start. blk is the block found when this
                // grip was placed.
                _extentResizeStart[sel.Id] = (
                    sel.ExtentWidth > 0 ? sel.ExtentWidth : Math.Max(1, blk.Block.ActualWidth),
                    sel.ExtentHeight > 0 ? sel.ExtentHeight : Math.Max(1, blk.Block.ActualHeight));
            }
            DesignCanvas.CaptureMouse();
            // Marking the event handled keeps the press from bubbling on to the canvas's own
            // mouse-down handling.
            e.Handled = true;
        };
        DesignCanvas.Children.Add(_grip);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Inline text editing owns the keyboard while active — no shortcuts in between.
        if (_inlineEditor != null)
        {
            // All shortcuts and nudges are skipped while the inline editor is open.
            return;
        }
        var textFocused = Keyboard.FocusedElement is System.Windows.Controls.TextBox;
        // Tested bitwise, so Ctrl+Shift also counts as Ctrl here, unlike the exact match used for
        // band selection.
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (ctrl)
        {
            // Select-all and clipboard shortcuts keep their normal text behaviour while a
            // property TextBox has focus; the other Ctrl shortcuts still work there.
            if (textFocused && (e.Key == Key.A || e.Key == Key.C || e.Key == Key.V || e.Key == Key.X))
            {
                return;
            }
            // Ctrl combinations always return after this switch, so Ctrl+arrow never nudges.
            switch (e.Key)
            {
                case Key.C: CopySelection(); e.Handled = true; break;
                case Key.V: PasteClipboard(); e.Handled = true; break;
                case Key.S: OnSave(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.Z: Undo(); e.Handled = true; break;
                case Key.Y: Redo(); e.Handled = true; break;
                case Key.D: OnMenuDataSources(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.N: OnMenuNew(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.L: OnImport(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.OemOpenBrackets:
                    if (Primary != null)
                    {
                        // [ moves the primary widget one layer down and ] one layer up, with or
                        // without Ctrl.
                        MoveZ(Primary, -1); e.Handled = true;
                    }
                    break;
                case Key.OemCloseBrackets:
                    if (Primary != null)
                    {
                        MoveZ(Primary, 1); e.Handled = true;
                    }
                    break;
            }
            return;
        }
        // While typing in a property box the remaining keys should never steal focus
        // or touch the canvas.
        if (textFocused)
        {
            // Every non-Ctrl key is ignored while a property TextBox has focus.
            return;
        }
        // Arrow-key nudge: 1 px, Shift = 10.
        var nudgeDx = e.Key == Key.Left ? -1 : e.Key == Key.Right ? 1 : 0;
        var nudgeDy = e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0;
        if ((nudgeDx != 0 || nudgeDy != 0) && _selection.Count > 0)
        {
            // Shift must be the only modifier for the 10 px step.
            var step = Keyboard.Modifiers == ModifierKeys.Shift ? 10 : 1;
            // An undo entry is pushed for every key press, so each nudge undoes separately.
            PushUndo("nudge");
            foreach (var w in _selection)
            {
                // Positions are clamped at zero: X=5 with Shift+Left gives max(0, -5) = 0.
                w.X = Math.Max(0, w.X + nudgeDx * step);
                w.Y = Math.Max(0, w.Y + nudgeDy * step);
                if (_blocks.TryGetValue(w.Id, out var b))
                {
                    Canvas.SetLeft(b.Block, w.X);
                    Canvas.SetTop(b.Block, w.Y);
                }
            }
            // Only the grip needs moving; borders and panels are unaffected by a nudge.
            PlaceGrip();
            e.Handled = true;
            return;
        }
        switch (e.Key)
        {
            case Key.Insert: OnAddLayer(this, new RoutedEventArgs()); e.Handled = true; break;
            // Enter, Home, End and the bracket keys act only when there is a primary widget;
            // otherwise they fall through unhandled.
            case Key.Enter when Primary != null: OnMenuEditLayer(this, new RoutedEventArgs()); e.Handled = true; break;
            case Key.Home when Primary != null: OnMenuZTop(this, new RoutedEventArgs()); e.Handled = true; break;
            case Key.End when Primary != null: OnMenuZBottom(this, new RoutedEventArgs()); e.Handled = true; break;
            case Key.OemOpenBrackets when Primary != null: MoveZ(Primary, -1); e.Handled = true; break;
            case Key.OemCloseBrackets when Primary != null: MoveZ(Primary, 1); e.Handled = true; break;
        }
    }

    // --- Clipboard (canvas) ---
    private void CmdCanEdit(object s, System.Windows.Input.CanExecuteRoutedEventArgs e)
    {
        // The routed Delete/Copy/Paste commands are disabled during inline editing or TextBox
        // focus, leaving those keys to the text control.
        e.CanExecute = _inlineEditor == null && Keyboard.FocusedElement is not System.Windows.Controls.TextBox;
    }

    private void CmdDelete(object s, ExecutedRoutedEventArgs e) => DeleteSelection();
    private void CmdCopy(object s, ExecutedRoutedEventArgs e) => CopySelection();
    private void CmdPaste(object s, ExecutedRoutedEventArgs e) => PasteClipboard();
    private void CopySelection()
    {
        // The clipboard holds clones, so later edits to the originals do not change what gets
        // pasted.
        _clipboard.Clear();
        _clipboard.AddRange(_selection.Select(Clone));
        SavedText.Text = $"{L("Copied")} {_clipboard.Count} ✓";
    }

    private void PasteClipboard()
    {
        if (_clipboard.Count == 0)
        {
            return;
        }
        PushUndo("paste");
        _selection.Clear();
        foreach (var src in _clipboard)
        {
            // Each paste clones again and offsets from the copied position, so pasting a widget
            // copied at (40,40) twice puts both copies at (56,56) as separate objects.
            var w = Clone(src);
            w.X += 16;
            w.Y += 16;
            _profile.Layout.Widgets.Add(w);
            AddBlock(w);
            _selection.Add(w);
        }
        LoadProps();
        UpdateSelectionVisual();
        SavedText.Text = $"{L("Pasted")} {_clipboard.Count} ✓";
    }

    /// <summary>
    /// Copies only the listed properties; Id is not among them, so the copy's Id comes from
    /// WidgetConfig's own initialisation.
    /// </summary>
    private static WidgetConfig Clone(WidgetConfig w) => new()
    {
        Type = w.Type, SensorId = w.SensorId, Label = w.Label, Name = w.Name, X = w.X, Y = w.Y, FontSize = w.FontSize,
        Size = w.Size, Height = w.Height, Max = w.Max, Color = w.Color, ImagePath = w.ImagePath, Rotate = w.Rotate, FanSpeed = w.FanSpeed,
        FanRpm = w.FanRpm, UseExtent = w.UseExtent, ExtentWidth = w.ExtentWidth, ExtentHeight = w.ExtentHeight, ExtentHorizontal = w.ExtentHorizontal,
        ExtentVertical = w.ExtentVertical, Style = w.Style, Visible = w.Visible,
        Locked = w.Locked, Rainbow = w.Rainbow, ShowUnit = w.ShowUnit, UnitPosition = w.UnitPosition, UnitSize = w.UnitSize, UnitColor = w.UnitColor,
        FontFamily = w.FontFamily, FontWeight = w.FontWeight, FontStyle = w.FontStyle, FontAsset = w.FontAsset, FontAssetHash = w.FontAssetHash, LightShape = w.LightShape,
        LightEffect = w.LightEffect, Thickness = w.Thickness, LightSpeed = w.LightSpeed, Rotation = w.Rotation
    };

    // --- z-order (canvas) ---
    private void MoveZ(WidgetConfig w, int dir)
    {
        var list = _profile.Layout.Widgets;
        // The widget swaps places with its neighbour in the layout list; moving past either end,
        // or a widget not in the list, does nothing.
        var i = list.IndexOf(w);
        var j = i + dir;
        if (i < 0 || j < 0 || j >= list.Count)
        {
            return;
        }
        (list[i], list[j]) = (list[j], list[i]);
        var block = _blocks[w.Id].Block;
        var zi = DesignCanvas.Children.IndexOf(block);
        DesignCanvas.Children.RemoveAt(zi);
        // The block is shifted one child position the same way; the index is clamped, and Count is
        // taken after removal, so inserting at Count appends.
        DesignCanvas.Children.Insert(Math.Clamp(zi + dir, 0, DesignCanvas.Children.Count), block);
        SavedText.Text = dir > 0 ? L("Layer up") + " ]" : L("Layer down") + " [";
    }

    // --- Toolbar actions ---
    private void DeleteSelection()
    {
        if (_selection.Count == 0)
        {
            return;
        }
        PushUndo("delete");
        // The loop runs over an array snapshot of the selection.
        foreach (var w in _selection.ToArray())
        {
            _profile.Layout.Widgets.Remove(w);
            if (_blocks.TryGetValue(w.Id, out var b))
            {
                // The built block's Stop callback, if set, runs before the block leaves the
                // canvas.
                b.Built.Stop?.Invoke();
                DesignCanvas.Children.Remove(b.Block);
                _blocks.Remove(w.Id);
            }
        }
        _selection.Clear();
        UpdateSelectionVisual();
    }

    /// <summary>
    /// A newly added widget becomes the only selected widget and its properties are loaded.
    /// </summary>
    private void Add(WidgetConfig w)
    {
        PushUndo("add");
        _profile.Layout.Widgets.Add(w);
        AddBlock(w);
        _selection.Clear();
        _selection.Add(w);
        LoadProps();
        UpdateSelectionVisual();
    }

    /// <summary>
    /// Each palette action builds a WidgetConfig with type-specific defaults and hands it to Add.
    /// </summary>
    private void OnAddLayer(object s, RoutedEventArgs e) => Add(new WidgetConfig { Type = "stat", Label = "", SensorId = "auto/gpu", X = 16, Y = 16 });
    private void OnAddText(object s, RoutedEventArgs e) => Add(new WidgetConfig { Type = "text", Label = "YOUR TEXT", FontSize = 18, X = 16, Y = 200, Color = "#E6EDF3" });
    private void OnAddFan(object s, RoutedEventArgs e) => Add(new WidgetConfig { Type = "fan", Label = "FAN", SensorId = "auto/gpu", Size = 64, Max = 100, X = 280, Y = 16, Color = "#E6EDF3", Rotate = true, FanSpeed = 1, FanRpm = 300 });
    private void OnAddGraph(object s, RoutedEventArgs e) => Add(new WidgetConfig { Type = "graph", Label = "GPU", SensorId = "auto/gpu", Size = 180, Height = 46, Style = 1, Max = 100, X = 16, Y = 200, Color = "#00E5A0" });
    private void OnAddRect(object s, RoutedEventArgs e) => Add(new WidgetConfig { Type = "rect", Color = "#000000", Size = 220, Height = 120, X = 8, Y = 8 });
    private void OnAddImage(object s, RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        // Cancelling the file dialog adds nothing and pushes no undo entry.
        if (ofd.ShowDialog() != true)
        {
            return;
        }
        Add(new WidgetConfig { Type = "image", ImagePath = ofd.FileName, Size = 100, Max = 180, X = 16, Y = 260 });
    }

    private void OnDelete(object sender, RoutedEventArgs e) => DeleteSelection();

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // When writing the loaded overlay file fails, the profile is not saved and _dirty stays
        // set.
        if (!SaveLoadedOverlayFile(true))
        {
            return;
        }
        _profiles.Save(_profile);
        LayoutSaved?.Invoke(_profile.Layout);
        _dirty = false;
        SavedText.Text = $"{L("Saved")} {DateTime.Now:HH:mm:ss} ✓";
    }

    private void OnPreview(object sender, RoutedEventArgs e)
    {
        // Sends the layout live without saving and without clearing _dirty.
        LayoutChangedLive?.Invoke(_profile.Layout);
        SavedText.Text = L("Preview applied");
    }

    private void OnLayerWheel(object s, RoutedEventArgs e)
    {
        if (Primary == null)
        {
            return;
        }
        // _pickingUnitColor decides whether OnWheelColor writes Color or UnitColor.
        _pickingUnitColor = false;
        _wheel.IsOpen = true;
    }

    private void OnUnitWheel(object s, RoutedEventArgs e)
    {
        if (Primary == null)
        {
            return;
        }
        _pickingUnitColor = true;
        _wheel.IsOpen = true;
    }

    private void OnClearUnitColor(object s, RoutedEventArgs e)
    {
        if (Primary == null)
        {
            return;
        }
        PushUndo("unit-color");
        foreach (var sel in _selection)
        {
            // An empty string clears the per-widget unit color.
            sel.UnitColor = "";
        }
        // The flag is raised while the boxes are cleared in code, then lowered again.
        _loadingProps = true;
        PropUnitColor.SelectedItem = null;
        PropUnitColorHex.Text = "";
        _loadingProps = false;
        foreach (var sel in _selection)
        {
            RefreshBlock(sel);
        }
        RefreshLayerList();
        LayoutChangedLive?.Invoke(_profile.Layout);
    }

    // Color wheel: apply the picked color live.
    private void OnWheelColor(System.Windows.Media.Color c)
    {
        PushUndo("color");
        // Opaque colours become #RRGGBB, others #AARRGGBB: A=128, R=255, G=0, B=0 gives #80FF0000.
        var hex = c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        // With nothing selected, no widget property is written, though the live event still fires.
        if (_selection.Count > 0 && _pickingUnitColor)
        {
            foreach (var sel in _selection)
            {
                sel.UnitColor = hex;
            }
            _loadingProps = true;
            PropUnitColorHex.Text = hex;
            _loadingProps = false;
            foreach (var sel in _selection)
            {
                RefreshBlock(sel);
            }
            RefreshLayerList();
        }
        else if (_selection.Count > 0)
        {
            foreach (var sel in _selection)
            {
                sel.Color = hex;
            }
            _loadingProps = true;
            PropColorHex.Text = hex;
            _loadingProps = false;
            foreach (var sel in _selection)
            {
                RefreshBlock(sel);
            }
            RefreshLayerList();
        }
        LayoutChangedLive?.Invoke(_profile.Layout);
    }

    private void OnApplyTemplate(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Header is not string name)
        {
            return;
        }
        PushUndo("template");
        var tpl = ThemeCatalog.BuildTemplate(name);
        // The new template keeps the current layout's font family.
        tpl.FontFamily = _profile.Layout.FontFamily;
        _profile.Layout = tpl;
        // The selection is cleared before rebuilding, since its widgets belong to the replaced
        // layout.
        _selection.Clear();
        RebuildCanvas();
    }

    private void OnApplyBundledTemplate(object sender, RoutedEventArgs e)
    {
        // The template path comes from the menu item's Tag; a missing file is ignored silently.
        if (sender is not MenuItem { Tag: string path } || !File.Exists(path))
        {
            return;
        }
        try
        {
            var layout = JsonSerializer.Deserialize<OverlayLayout>(File.ReadAllText(path));
            // A null layout or one with no widgets is rejected before any undo entry or change is
            // made.
            if (layout == null || layout.Widgets.Count == 0)
            {
                SavedText.Text = L("Template could not be loaded");
                return;
            }
            PushUndo("template");
            _profile.Layout = layout;
            // The applied template is detached from any previously loaded overlay file.
            _loadedOverlayFile = null;
            RefreshFontChoices();
            _selection.Clear();
            RebuildCanvas();
            LayoutChangedLive?.Invoke(_profile.Layout);
            SavedText.Text = L("Template applied") + " ✓";
        }
        catch
        {
            SavedText.Text = L("Template could not be loaded");
        }
    }

    private void OnApplyTheme(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Header is not string name)
        {
            return;
        }
        PushUndo("theme");
        // First throws if no theme matches the header, so each theme menu header must equal a
        // theme name.
        ThemeCatalog.Apply(ThemeCatalog.Themes.First(t => t.Name == name), _profile.Layout);
        RebuildCanvas();
    }

    private void OnFontChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingProps)
        {
            return;
        }
        // No selected item means nothing changes and no undo entry is pushed.
        var font = PropFont.SelectedItem as string;
        if (font == null)
        {
            return;
        }
        PushUndo("font");
        if (_selection.Count > 0)
        {
            foreach (var w in _selection)
            {
                w.FontFamily = font;
                // The font asset is re-resolved from the cache and its hash reset for each
                // selected widget.
                w.FontAsset = FontSyncService.ResolveCachedAsset(font, null, null);
                w.FontAssetHash = "";
            }
            foreach (var w in _selection)
            {
                RefreshBlock(w);
            }
            RefreshLayerList();
        }
        else
        {
            // With no selection the font applies to the whole layout, and the canvas is rebuilt.
            _profile.Layout.FontFamily = font;
            _profile.Layout.FontAsset = FontSyncService.ResolveCachedAsset(font, null, null);
            _profile.Layout.FontAssetHash = "";
            RebuildCanvas();
        }
    }

    private void RefreshFontChoices()
    {
        // The choices combine system fonts, cached families, the layout font and every widget
        // font, de-duplicated ignoring case and sorted.
        var fonts = System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).ToList();
        fonts.AddRange(FontSyncService.CachedFamilies());
        if (!string.IsNullOrWhiteSpace(_profile.Layout.FontFamily))
        {
            fonts.Add(_profile.Layout.FontFamily);
        }
        fonts.AddRange(_profile.Layout.Widgets.Select(w => w.FontFamily).Where(f => !string.IsNullOrWhiteSpace(f))!);
        PropFont.ItemsSource = fonts.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
        PropFont.SelectedItem = _profile.Layout.FontFamily;
    }

    private void OnFontStyleChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingProps)
        {
            return;
        }
        if (PropFontStyle.SelectedItem is not ComboBoxItem { Tag: string packed })
        {
            return;
        }
        // The Tag packs weight and style as "weight|style": "Bold|Italic" gives Bold and Italic,
        // while "Bold" alone leaves style empty.
        var parts = packed.Split('|');
        var weight = parts.Length > 0 ? parts[0] : "";
        var style = parts.Length > 1 ? parts[1] : "";
        if (_selection.Count == 0)
        {
            return; // no global bold/italic fallback
        }
        PushUndo("fontstyle");
        foreach (var w in _selection)
        {
            w.FontWeight = weight;
            w.FontStyle = style;
        }
        foreach (var w in _selection)
        {
            RefreshBlock(w);
        }
    }

    // --- Export ---
    private void OnExport(object sender, RoutedEventArgs e)
    {
        // The suggested file name is built from the profile's process name.
        var sfd = new SaveFileDialog { Filter = "ElneNor Template (*.fpsv.json)|*.fpsv.json", FileName = _profile.ProcessName + "-layout.fpsv.json" };
        if (sfd.ShowDialog() != true)
        {
            return;
        }
        // Font requirements are captured into the layout before it is written, so the exported
        // file includes them.
        FontSyncService.CaptureRequirements(_profile.Layout);
        WriteOverlayFileAtomically(sfd.FileName, _profile.Layout);
        LayoutSaved?.Invoke(_profile.Layout);
        SavedText.Text = L("Exported") + " ✓";
    }
}
