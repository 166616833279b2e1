using System.IO;

namespace ElneNor.App.Services;

/// <summary>
/// Cover artwork for detected games, kept in the Artwork folder under the games root and named
/// after the game's executable or its name (.png or .jpg). Without one, the game keeps the icon
/// taken from its executable.
/// </summary>
public sealed class GameArtworkService(string root)
{
    private static readonly string[] Extensions = [".png", ".jpg"];
    private readonly string _directory = Path.Combine(root, "Artwork");

    public Task<string> ResolveAsync(string name, string exeName, string fallbackIconPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var invalid = Path.GetInvalidFileNameChars();
        var found = new[] { Path.GetFileNameWithoutExtension(exeName), name }
            .Where(x => !string.IsNullOrWhiteSpace(x) && x.IndexOfAny(invalid) < 0)
            .SelectMany(x => Extensions.Select(ext => Path.Combine(_directory, x + ext)))
            .FirstOrDefault(File.Exists);
        return Task.FromResult(found ?? fallbackIconPath);
    }
}
