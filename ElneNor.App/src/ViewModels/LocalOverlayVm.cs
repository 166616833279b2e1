using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElneNor.App.ViewModels;

/// <summary>
/// One overlay installed under the overlays root: its folder (plus any duplicate
/// folders merged into it), layout file, size, install time and card thumbnail.
/// </summary>
public sealed class LocalOverlayVm : INotifyPropertyChanged
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp"];

    private readonly List<string> _folders = new();
    private bool _isDefault;
    private ImageSource? _thumb;
    private bool _webThumb;

    public LocalOverlayVm(string folder)
    {
        FolderPath = folder;
        Name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        _folders.Add(folder);
        try
        {
            Installed = Directory.GetCreationTime(folder);
            LayoutPath = Directory.GetFiles(folder, "*.fpsv.json", SearchOption.AllDirectories).FirstOrDefault();
            SizeBytes = new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch { /* unreadable folder — shown without layout */ }
    }

    /// <summary>Folder name; the designer resolves it under the overlays root.</summary>
    public string Name { get; private set; }
    public string FolderPath { get; private set; }
    public IReadOnlyList<string> AllFolders => _folders;
    public DateTime Installed { get; private set; }
    public long SizeBytes { get; private set; }
    public string? LayoutPath { get; private set; }
    public bool HasLayout => LayoutPath != null;

    public bool IsDefault
    {
        get => _isDefault;
        set { _isDefault = value; PropertyChanged?.Invoke(this, new(nameof(IsDefault))); }
    }

    public ImageSource? Thumb
    {
        get => _thumb;
        private set { _thumb = value; PropertyChanged?.Invoke(this, new(nameof(Thumb))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Folds a duplicate download of the same overlay into this card; the card
    /// then names the folder that holds a layout, so Edit and Set default open the same one.</summary>
    public void Merge(LocalOverlayVm other)
    {
        _folders.AddRange(other._folders);
        SizeBytes += other.SizeBytes;
        if (other.Installed > Installed) Installed = other.Installed;
        if (LayoutPath == null && other.LayoutPath != null)
        {
            Name = other.Name;
            FolderPath = other.FolderPath;
            LayoutPath = other.LayoutPath;
        }
    }

    /// <summary>The marketplace thumbnail; it wins over the overlay's own first image.</summary>
    public void SetWebThumb(ImageSource image)
    {
        _webThumb = true;
        Thumb = image;
    }

    public async Task LoadThumbAsync()
    {
        if (_thumb != null) return;
        var image = await Task.Run(LoadFirstImage);
        if (image != null && !_webThumb) Thumb = image;
    }

    public void LoadThumb()
    {
        if (_thumb == null) Thumb = LoadFirstImage();
    }

    // First image file in the overlay's folders, decoded small and frozen so any thread can hand it over.
    private BitmapImage? LoadFirstImage()
    {
        try
        {
            var file = _folders.SelectMany(d => Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                .FirstOrDefault(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
            if (file == null) return null;
            var b = new BitmapImage();
            b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.DecodePixelWidth = 480;
            b.UriSource = new Uri(file);
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch { return null; }
    }
}
