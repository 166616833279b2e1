using System.Windows;

namespace ElneNor.App;

public partial class App : Application
{
    /// <summary>One shared instance of each service the pages and windows resolve.</summary>
    public static IServiceProvider Services { get; private set; } = null!;
}
