/*
 * Tests GameDetectionService.AddManualAsync against a supported-games catalog written into the
 * server data folder before any test runs. Each case writes a small file into a temp folder and
 * adds it by path. It then checks the name and compatibility status taken from the catalog, and
 * that the same game appears in the cached list.
 */
using ElneNor.App.Models;
using ElneNor.App.Services;

namespace ElneNor.App.Tests;

public class GameDetectionServiceTests
{
    private static readonly string GamesDir = Directory.CreateTempSubdirectory("elnenor-games-").FullName;

    /// <summary>
    /// Written once by the static constructor. The rows cover a match on BETA.EXE despite case, a
    /// missing status that becomes Supported, and an unrecognised status that becomes Unknown.
    /// omega.exe is absent from the catalog, so it takes its name from the file name.
    /// </summary>
    static GameDetectionServiceTests() => File.WriteAllText(Path.Combine(TestServer.DataDir, "supported-games.json"), """
        { "games": [
          { "name": "Alpha Strike", "executables": ["alpha.exe"], "status": "supported" },
          { "name": "Beta Run", "executables": ["BETA.EXE"], "status": "limited" },
          { "name": "Gamma", "executables": ["gamma.exe"], "status": "unsupported" },
          { "name": "Delta", "executables": ["delta.exe"] },
          { "name": "Epsilon", "executables": ["epsilon.exe"], "status": "retired" }
        ] }
        """);

    [Theory]
    [InlineData("alpha.exe", "Alpha Strike", GameCompatibilityStatus.Supported)]
    [InlineData("beta.exe", "Beta Run", GameCompatibilityStatus.Limited)]
    [InlineData("gamma.exe", "Gamma", GameCompatibilityStatus.NotSupported)]
    [InlineData("delta.exe", "Delta", GameCompatibilityStatus.Supported)]
    [InlineData("epsilon.exe", "Epsilon", GameCompatibilityStatus.Unknown)]
    [InlineData("omega.exe", "omega", GameCompatibilityStatus.Unknown)]
    public async Task AddManualAsync_takes_name_and_status_from_the_catalog(string exe, string name, GameCompatibilityStatus status)
    {
        var path = Path.Combine(GamesDir, exe);
        File.WriteAllBytes(path, [0x4D, 0x5A]);
        var service = new GameDetectionService();

        var game = await service.AddManualAsync(path);

        Assert.NotNull(game);
        // The artwork provider is "Executable" for every row, whether the catalog matched or not.
        Assert.Equal((name, status, "Executable"), (game.Name, game.Status, game.ArtworkProvider));
        Assert.Equal(status, Assert.Single(service.LoadCachedGames(), g => g.ExecutablePath == path).Status);
    }
}
