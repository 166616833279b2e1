/*
 * Holds the designer's menu and toolbar commands: importing, merging and loading layouts from
 * disk, the snapshot-based undo and redo history, z-order moves, alignment of the selection, and
 * the extent anchor buttons. Layouts are read into OverlayLayout with System.Text.Json and swapped
 * into _profile.Layout, after which RebuildCanvas redraws everything. Commands that change the
 * layout call PushUndo before they change anything; it records a JSON snapshot and marks the
 * layout dirty. Undo and Redo move snapshots between two stacks and restore them through
 * RestoreLayout. Each command reports its result in SavedText.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ElneNor.App.Overlay;
using ElneNor.App.Services;
using ElneNor.Core.Models;
using ElneNor.Core.Services;

namespace ElneNor.App.Designer;

public partial class DesignerWindow
{
    /// <summary>
    /// Replaces the whole layout with a file picked by the user; cancelling the dialog changes
    /// nothing.
    /// </summary>
    private void OnImport(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "ElneNor Template (*.fpsv.json)|*.fpsv.json|JSON|*.json"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            var text = File.ReadAllText(dialog.FileName);
            var layout = System.Text.Json.JsonSerializer.Deserialize<OverlayLayout>(text);
            // An empty or unreadable layout is rejected before anything is touched, so the current
            // layout stays.
            if (layout is null || layout.Widgets.Count == 0)
            {
                SavedText.Text = L("Import failed");
                return;
            }

            // Snapshot before the swap, so an import can be undone.
            PushUndo("import");
            _profile.Layout = layout;
            // The imported layout is no longer tied to a previously loaded overlay file.
            _loadedOverlayFile = null;
            _selection.Clear();
            RebuildCanvas();
            SavedText.Text = L("Imported") + " ✓ (" + L("Save to apply") + ")";
        }
        catch
        {
            // Any read or JSON error ends here with the layout unchanged.
            SavedText.Text = L("Import failed");
        }
    }

    // Dynamic list of overlays under %AppData%\ElneNor\overlays
    private void OnDownloadedDropDownOpened(object sender, EventArgs e)
    {
        var keep = DownloadedCombo.SelectedItem as string;
        // Unsubscribed while the list is rebuilt, so clearing the items and restoring the
        // selection do not load an overlay.
        DownloadedCombo.SelectionChanged -= OnDownloadedOverlaySelected;
        DownloadedCombo.Items.Clear();
        try
        {
            // Each subfolder name under the overlays root becomes one entry, sorted; any error
            // just leaves the list empty.
            var root = OverlayDownloadManager.OverlaysRoot;
            if (Directory.Exists(root))
                foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d))
                    DownloadedCombo.Items.Add(Path.GetFileName(dir));
        }
        catch { }

        // The placeholder entry starts with a parenthesis, which OnDownloadedOverlaySelected uses
        // to ignore it.
        if (DownloadedCombo.Items.Count == 0)
            DownloadedCombo.Items.Add(L("(no downloaded overlays)"));
        // The earlier choice is kept only if that folder still exists.
        if (keep is not null && DownloadedCombo.Items.Contains(keep))
            DownloadedCombo.SelectedItem = keep;

        DownloadedCombo.SelectionChanged += OnDownloadedOverlaySelected;
    }

    private void OnDownloadedOverlaySelected(object sender, SelectionChangedEventArgs e)
    {
        if (DownloadedCombo.SelectedItem is not string name || string.IsNullOrEmpty(name)
            || name.StartsWith("(")) return;
        // Choosing an entry loads it and also applies it to the game overlay.
        LoadDownloadedOverlay(name, true);
    }

    // Loads a downloaded overlay into the editor.
    private void LoadDownloadedOverlay(string name, bool applyToGame)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var folder = Path.Combine(OverlayDownloadManager.OverlaysRoot, name);

        try
        {
            // Any .fpsv.json anywhere below the folder wins, and any .json is the fallback; when
            // several match, the first one returned is used.
            var jsons = Directory.GetFiles(folder, "*.fpsv.json", SearchOption.AllDirectories);
            var path = jsons.FirstOrDefault()
                       ?? Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).FirstOrDefault();
            if (path is null)
            {
                SavedText.Text = L("No .fpsv.json in") + " " + name;
                return;
            }

            var layout = System.Text.Json.JsonSerializer.Deserialize<OverlayLayout>(File.ReadAllText(path));
            if (layout is null || layout.Widgets.Count == 0)
            {
                SavedText.Text = L("Load failed");
                return;
            }

            var jsonDir = Path.GetDirectoryName(path)!;
            // Repairs asset paths recorded on another machine. An existing path is kept; otherwise
            // the file name is looked up beside the JSON, then at the overlay root, then anywhere
            // below it. If none is found, the original path is returned unchanged.
            string Fix(string p)
            {
                if (string.IsNullOrWhiteSpace(p) || File.Exists(p)) return p;
                var fn = Path.GetFileName(p);
                var beside = Path.Combine(jsonDir, fn);
                if (File.Exists(beside)) return beside;
                var atRoot = Path.Combine(folder, fn);
                if (File.Exists(atRoot)) return atRoot;
                return Directory.GetFiles(folder, fn, SearchOption.AllDirectories).FirstOrDefault() ?? p;
            }

            // Image and font paths of every widget, the background image and the layout font all
            // go through the same repair.
            foreach (var w in layout.Widgets)
            {
                if (!string.IsNullOrWhiteSpace(w.ImagePath)) w.ImagePath = Fix(w.ImagePath);
                if (!string.IsNullOrWhiteSpace(w.FontAsset)) w.FontAsset = Fix(w.FontAsset);
            }
            if (!string.IsNullOrWhiteSpace(layout.BackgroundImage))
                layout.BackgroundImage = Fix(layout.BackgroundImage);
            if (!string.IsNullOrWhiteSpace(layout.FontAsset))
                layout.FontAsset = Fix(layout.FontAsset);

            _profile.Layout = layout;
            // Remembered as a full path for later use with ApplyEditorLayout.
            _loadedOverlayFile = Path.GetFullPath(path);
            // Font choices are refreshed before the rebuild so that a font asset from the overlay
            // can be selected.
            RefreshFontChoices();
            _selection.Clear();
            RebuildCanvas();
            // A freshly loaded overlay matches its file, so it starts clean, and this load pushes
            // no undo snapshot.
            _dirty = false;

            // Applied to the running app only when requested and when the current application is
            // App.
            if (applyToGame && System.Windows.Application.Current is App app)
                app.ApplyEditorLayout(_profile.Layout, _loadedOverlayFile, updateProfile: true);

            SavedText.Text = L("Loaded") + " '" + name + "' ✓";
        }
        catch
        {
            SavedText.Text = L("Load failed");
        }
    }

    private void OnBrowseImage(object s, RoutedEventArgs e)
    {
        // Only image widgets take a picture; cancelling keeps the old path.
        if (Primary?.Type != "image") return;
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (dialog.ShowDialog() != true) return;

        Primary.ImagePath = dialog.FileName;
        PropImagePath.Text = dialog.FileName;
        RefreshBlock(Primary);
    }

    /// <summary>
    /// Records a snapshot of the current layout before a change. Callers must call it before they
    /// change anything.
    /// </summary>
    private void PushUndo(string tag)
    {
        // The layout is marked dirty even when the snapshot itself is skipped.
        _dirty = true;
        var tick = Environment.TickCount64;
        // The same tag within 800 ms shares one snapshot. The window runs from the last recorded
        // snapshot, so edits at 0, 500 and 900 ms record snapshots at 0 and 900 only.
        if (tag == _lastPushTag && tick - _lastPushTick < 800) return; // coalesce rapid edits
        _lastPushTag = tag;
        _lastPushTick = tick;
        _undo.Push(System.Text.Json.JsonSerializer.Serialize(_profile.Layout, UndoJson));
        // Past 60 entries the history is cut to the newest 50. Stack enumeration starts at the
        // top, so Take(50) picks the newest, and pushing them in reverse restores their order.
        if (_undo.Count > 60)
        {
            var arr = _undo.Take(50).ToArray();
            _undo.Clear();
            foreach (var s in arr.Reverse()) _undo.Push(s);
        }
        // A new edit makes the redo history unreachable, so it is dropped.
        _redo.Clear();
    }

    private void RestoreLayout(string json)
    {
        // A snapshot that deserializes to null is ignored and the current layout stays.
        var layout = System.Text.Json.JsonSerializer.Deserialize<OverlayLayout>(json);
        if (layout is null) return;
        _profile.Layout = layout;
        // The restored layout holds new WidgetConfig objects, so the old selection would point at
        // widgets that are gone.
        _selection.Clear();
        RebuildCanvas();
        // Listeners are notified so the live overlay follows undo and redo.
        LayoutChangedLive?.Invoke(_profile.Layout);
    }

    private void Undo()
    {
        // An empty history only reports the fact.
        if (_undo.Count == 0) { SavedText.Text = L("Nothing to undo"); return; }
        // The current state is saved onto the opposite stack first, so Undo and Redo can step back
        // and forth. This bypasses PushUndo, so redo is not cleared.
        _redo.Push(System.Text.Json.JsonSerializer.Serialize(_profile.Layout, UndoJson));
        RestoreLayout(_undo.Pop());
        SavedText.Text = L("Undo") + " ✓";
    }

    private void Redo()
    {
        if (_redo.Count == 0) { SavedText.Text = L("Nothing to redo"); return; }
        _undo.Push(System.Text.Json.JsonSerializer.Serialize(_profile.Layout, UndoJson));
        RestoreLayout(_redo.Pop());
        SavedText.Text = L("Redo") + " ✓";
    }

    private void OnMenuUndo(object s, RoutedEventArgs e) => Undo();
    private void OnMenuRedo(object s, RoutedEventArgs e) => Redo();

    private void OnMenuNew(object s, RoutedEventArgs e)
    {
        // Snapshot first, so a new blank layout can be undone.
        PushUndo("new");
        _profile.Layout = new OverlayLayout();
        _loadedOverlayFile = null;
        _selection.Clear();
        RebuildCanvas();
        SavedText.Text = L("New layout");
    }

    private void OnMenuMerge(object s, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "ElneNor Template (*.fpsv.json)|*.fpsv.json|JSON|*.json"
        };
        // Unlike Import, Merge adds the file's widgets to the current layout instead of replacing
        // it.
        if (dialog.ShowDialog() != true) return;
        try
        {
            var text = File.ReadAllText(dialog.FileName);
            var layout = System.Text.Json.JsonSerializer.Deserialize<OverlayLayout>(text);
            // A null result fails, but a layout with no widgets still succeeds and reports 0
            // layers.
            if (layout is null) { SavedText.Text = L("Merge failed"); return; }
            PushUndo("merge");
            foreach (var w in layout.Widgets)
            {
                // Each widget is cloned, shifted 24 pixels right and down, added to the model and
                // given a block directly, with no full rebuild.
                var c = Clone(w);
                c.X += 24; c.Y += 24; // offset so they don't stack exactly
                _profile.Layout.Widgets.Add(c);
                AddBlock(c);
            }
            SavedText.Text = $"{L("Merged")} {layout.Widgets.Count} {L("layers")} ✓";
        }
        catch
        {
            SavedText.Text = L("Merge failed");
        }
    }

    private void OnMenuDataSources(object s, RoutedEventArgs e)
    {
        var win = new DataSourcesWindow(selectMode: true) { Owner = this };
        win.ShowDialog();
        // The sensor list is reloaded only if the dialog reports a change.
        if (win.Changed)
        {
            PopulateSensorList();
            SavedText.Text = L("Data sources updated") + " ✓";
        }
    }

    private void OnMenuOpenWebsite(object s, RoutedEventArgs e) => OpenUrl("https://www.overlay-vendor.example");
    private void OnMenuOpenSupport(object s, RoutedEventArgs e) => OpenUrl("https://www.overlay-vendor.example/support.php");
    private void OnMenuOpenAbout(object s, RoutedEventArgs e) => OpenUrl("https://www.overlay-vendor.example/about.php");

    private static void OpenUrl(string url)
    {
        // Shell execution hands the URL to the system's default handler; any failure is swallowed.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Puts focus in the label box with its text selected, ready to type over.
    /// </summary>
    private void OnMenuEditLayer(object s, RoutedEventArgs e)
    {
        if (Primary is null) { SavedText.Text = L("Select a layer first"); return; }
        PropLabel.Focus(); PropLabel.SelectAll();
    }

    /// <summary>
    /// Top and Bottom repeat single MoveZ steps for as long as CanZ allows another step in that
    /// direction.
    /// </summary>
    private void OnMenuZTop(object s, RoutedEventArgs e) { while (CanZ(1)) MoveZ(Primary!, 1); }
    private void OnMenuZUp(object s, RoutedEventArgs e) { if (Primary is not null) MoveZ(Primary, 1); }
    private void OnMenuZDown(object s, RoutedEventArgs e) { if (Primary is not null) MoveZ(Primary, -1); }
    private void OnMenuZBottom(object s, RoutedEventArgs e) { while (CanZ(-1)) MoveZ(Primary!, -1); }

    /// <summary>
    /// True when Primary is in the widget list and its neighbour in that direction exists. With 5
    /// widgets, index 3 can move up to 4, while index 4 cannot move up.
    /// </summary>
    private bool CanZ(int dir)
    {
        if (Primary is null) return false;
        var i = _profile.Layout.Widgets.IndexOf(Primary);
        var j = i + dir;
        return i >= 0 && j >= 0 && j < _profile.Layout.Widgets.Count;
    }

    private void OnMenuCopy(object s, RoutedEventArgs e) => CopySelection();
    private void OnMenuPaste(object s, RoutedEventArgs e) => PasteClipboard();

    private void OnMenuOpenSettingsFolder(object s, RoutedEventArgs e)
    {
        try
        {
            // Opens the application's folder under the roaming AppData path; a failure to start
            // Explorer is ignored.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElneNor");
            Process.Start("explorer.exe", root);
        }
        catch { }
    }

    private void OnMenuHelpPlaceholder(object s, RoutedEventArgs e) => SavedText.Text = L("Coming soon");

    private void OnOpenSettings(object s, RoutedEventArgs e)
    {
        SavedText.Text = L("Settings are available on the app Settings page.");
    }

    /// <summary>
    /// Shows a fixed help text listing the shortcuts and the text tokens.
    /// </summary>
    private void OnShowShortcuts(object s, RoutedEventArgs e)
    {
        LocalizedMessageBox.Show(
            this,
            "Designer shortcuts:\n\n" +
            "Ctrl+S — Save layout\n" +
            "Ctrl+Z / Ctrl+Y — Undo / Redo\n" +
            "Ctrl+C / Ctrl+V — Copy / Paste layers\n" +
            "Ctrl+D — Data sources\n" +
            "Delete — Remove selection\n" +
            "Insert — Add layer\n" +
            "Enter — Edit selected layer\n" +
            "Home / End — Layer to top / bottom\n" +
            "[ / ] — Layer down / up\n" +
            "Drag empty area — select multiple\n" +
            "Ctrl+click — add to selection\n" +
            "Drag ◢ grip — resize\n\n" +
            "──────────────────────────────\n" +
            "Text tokens  (type inside a Text layer's Label —\n" +
            "they show live hardware values, case-insensitive):\n\n" +
            "<GPU>        Full GPU name (NVIDIA GeForce RTX 2080 SUPER)\n" +
            "<GPUSHORT>   Short GPU name (RTX 2080 SUPER)\n" +
            "<CPU>        Full CPU name\n" +
            "<CPUSHORT>   Short CPU name (Ryzen 7 5800X)\n" +
            "<RAM>        Installed RAM (e.g. 32 GB)\n" +
            "<RES>        Screen resolution (3440x1440)\n" +
            "<REFRESH>    Refresh rate (144 Hz)\n" +
            "<DRIVER>     GPU driver version\n" +
            "<FPS>        Current FPS\n" +
            "<AVGFPS>     Average FPS (session)\n" +
            "<MAXFPS>     Maximum FPS (session)\n" +
            "<FRAMETIME>  Average frame time in ms\n" +
            "<LOW1>       1% low FPS\n" +
            "<LOW01>      0.1% low FPS\n" +
            "<UPTIME>     Time since last boot (3h 12m)\n" +
            "<TIME>       Clock (24h)\n" +
            "<DATE>       Today's date",
            "Keyboard shortcuts & tokens");
    }

    // ALIGN
    private IReadOnlyList<(WidgetConfig cfg, double w, double h)> SelBounds()
    {
        // Widgets without a block, such as hidden ones, are left out, so alignment ignores them.
        var list = new List<(WidgetConfig, double, double)>();
        foreach (var cfg in _selection)
            if (_blocks.TryGetValue(cfg.Id, out var b))
            {
                // Forces a layout pass so ActualWidth and ActualHeight reflect recent edits before
                // they are measured.
                b.Block.UpdateLayout();
                list.Add((cfg, b.Block.ActualWidth, b.Block.ActualHeight));
            }
        return list;
    }

    /// <summary>
    /// Runs one alignment rule on the measured selection, then moves each Border to its new model
    /// position; no redraw is needed because only position changes.
    /// </summary>
    private void ApplyAlign(Action<List<(WidgetConfig cfg, double w, double h)>> fn)
    {
        // An empty selection only shows a message; a single widget aligns to itself.
        if (_selection.Count < 1) { SavedText.Text = L("Select layers first"); return; }
        PushUndo("align");
        var items = SelBounds().ToList();
        fn(items);
        foreach (var (cfg, _, _) in items)
            if (_blocks.TryGetValue(cfg.Id, out var b))
            {
                Canvas.SetLeft(b.Block, cfg.X);
                Canvas.SetTop(b.Block, cfg.Y);
            }
        PlaceGrip();
    }

    /// <summary>
    /// Left: with X values 10 and 40, both become 10.
    /// </summary>
    private void OnAlignLeft(object s, RoutedEventArgs e) => ApplyAlign(items =>
    {
        var minX = items.Min(i => i.cfg.X);
        foreach (var i in items) i.cfg.X = minX;
    });

    /// <summary>
    /// Right: (X 10, width 50) and (X 40, width 30) share a right edge of 70, so their X values
    /// become 20 and 40.
    /// </summary>
    private void OnAlignRight(object s, RoutedEventArgs e) => ApplyAlign(items =>
    {
        var maxR = items.Max(i => i.cfg.X + i.w);
        foreach (var i in items) i.cfg.X = maxR - i.w;
    });

    /// <summary>
    /// Centre: horizontal centres of 35 and 55 average to 45, so a width-20 widget goes to X 35 and
    /// a width-40 widget to X 25. Aligned positions are not grid-snapped.
    /// </summary>
    private void OnAlignCenterH(object s, RoutedEventArgs e) => ApplyAlign(items =>
    {
        var cx = items.Average(i => i.cfg.X + i.w / 2);
        foreach (var i in items) i.cfg.X = cx - i.w / 2;
    });

    private void OnAlignTop(object s, RoutedEventArgs e) => ApplyAlign(items =>
    {
        var minY = items.Min(i => i.cfg.Y);
        foreach (var i in items) i.cfg.Y = minY;
    });

    /// <summary>
    /// Bottom: every lower edge moves to the lowest one among the selected widgets.
    /// </summary>
    private void OnAlignBottom(object s, RoutedEventArgs e) => ApplyAlign(items =>
    {
        var maxB = items.Max(i => i.cfg.Y + i.h);
        foreach (var i in items) i.cfg.Y = maxB - i.h;
    });

    /// <summary>
    /// Middle: each widget's vertical centre moves to the average of all the centres.
    /// </summary>
    private void OnAlignMiddleV(object s, RoutedEventArgs e) => ApplyAlign(items =>
    {
        var cy = items.Average(i => i.cfg.Y + i.h / 2);
        foreach (var i in items) i.cfg.Y = cy - i.h / 2;
    });

    /// <summary>
    /// Anchor buttons carry a tag of horizontal and vertical anchors separated by a comma; any
    /// other shape of tag is ignored.
    /// </summary>
    private void OnExtentAlign(object sender, RoutedEventArgs e)
    {
        if (Primary is null) return;
        var preset = (sender as Button)?.Tag as string;
        if (preset is null) return;
        var parts = preset.Split(',');
        if (parts.Length != 2) return;

        // Choosing an anchor also switches the widget to its own extent.
        PushUndo("extent alignment");
        Primary.UseExtent = true;
        Primary.ExtentHorizontal = parts[0];
        Primary.ExtentVertical = parts[1];
        // The checkbox is set under the flag so its change event does not write the other
        // inspector fields back.
        _loadingProps = true;
        PropUseExtent.IsChecked = true;
        _loadingProps = false;
        RefreshExtentAnchorButtons();
        RefreshBlock(Primary);
        LayoutChangedLive?.Invoke(_profile.Layout);
        SavedText.Text = "Manual extent: " + parts[0] + " / " + parts[1];
    }

    /// <summary>
    /// Highlights the anchor button whose tag matches Primary's current pair, ignoring case.
    /// </summary>
    private void RefreshExtentAnchorButtons()
    {
        if (ExtentAnchorGrid is null) return;
        var tag = Primary is null ? "" : Primary.ExtentHorizontal + "," + Primary.ExtentVertical;
        foreach (var button in ExtentAnchorGrid.Children.OfType<Button>())
        {
            var selected = string.Equals(button.Tag as string, tag, StringComparison.OrdinalIgnoreCase);
            // Resource references let the highlight follow theme brush changes.
            button.SetResourceReference(Control.BackgroundProperty, selected ? "EdViolet" : "EdRow");
            button.SetResourceReference(Control.ForegroundProperty, selected ? "EdBg" : "EdText");
            button.SetResourceReference(Control.BorderBrushProperty, selected ? "EdVioletHi" : "EdBorder");
        }
    }

    /// <summary>
    /// Skipped during LoadProps, so filling the type dropdown cannot change the widget.
    /// </summary>
    private void OnTypeChanged(object sender, RoutedEventArgs e)
    {
        if (_loadingProps || Primary is null) return;
        if (PropType.SelectedItem is ComboBoxItem item)
        {
            Primary.Type = (string)item.Tag!;
            // Switching to image with no picture opens the picker at once; OnBrowseImage passes
            // its type check because Type is already set.
            if (Primary.Type == "image" && string.IsNullOrEmpty(Primary.ImagePath))
                OnBrowseImage(sender, e);
            // Rebuilt because a new type needs a different visual.
            RefreshBlock(Primary);
        }
    }

}
