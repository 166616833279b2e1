/*
 * Tests how OverlayDownloadManager moves a download between states, and how LocalOverlayVm scans
 * an overlay folder and merges a duplicate folder into one entry.
 */
using ElneNor.App.Services;
using ElneNor.App.ViewModels;

namespace ElneNor.App.Tests;

public class MyOverlaysTests
{
    [Fact]
    public void Pause_resume_cancel_move_a_download_between_states_and_raise_Status()
    {
        var mgr = OverlayDownloadManager.Instance;
        var item = new DownloadItem();
        var raised = new List<string>();
        // Records each Status change, so the final list shows exactly which calls changed state.
        item.PropertyChanged += (_, e) => { if (e.PropertyName == "Status") raised.Add(item.Status.ToString()); };

        mgr.Pause(item);
        mgr.Resume(item);
        mgr.Cancel(item);
        Assert.False(item.IsActive);
        // A finished download can be neither paused, resumed nor cancelled again.
        mgr.Pause(item);
        mgr.Resume(item);
        mgr.Cancel(item);
        // After Cancel the item is inactive, and the repeated calls raise no further changes,
        // leaving exactly three.
        Assert.Equal(["Paused", "Downloading", "Cancelled"], raised);
    }

    [Fact]
    public void Overlay_folders_scan_to_name_layout_and_size_and_duplicates_merge()
    {
        var root = Directory.CreateTempSubdirectory("overlays-").FullName;
        var main = Directory.CreateDirectory(Path.Combine(root, "Neon HUD")).FullName;
        File.WriteAllText(Path.Combine(main, "readme.txt"), "abc");
        var copy = Directory.CreateDirectory(Path.Combine(root, "Neon HUD (copy)", "layout")).FullName;
        File.WriteAllText(Path.Combine(copy, "neon.fpsv.json"), "{}");

        var vm = new LocalOverlayVm(main);
        Assert.Equal("Neon HUD", vm.Name);
        Assert.False(vm.HasLayout);

        // The merge takes its name and layout from the folder that has a .fpsv.json under its
        // layout subfolder. Sizes add up: 3 bytes of readme plus 2 bytes of "{}" give 5, and both
        // folders are kept.
        vm.Merge(new LocalOverlayVm(Path.GetDirectoryName(copy)!));
        Assert.True(vm.HasLayout);
        Assert.Equal("Neon HUD (copy)", vm.Name);
        Assert.Equal(Path.Combine(copy, "neon.fpsv.json"), vm.LayoutPath);
        Assert.Equal(5, vm.SizeBytes);
        Assert.Equal(2, vm.AllFolders.Count);
    }
}
