using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MAUI.Blazor.Tests;

/// <summary>
/// Points the MAUI stand-in's data folder at a fresh temporary folder before any test runs.
/// </summary>
public static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "maui-blazor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("MAUI_DATA_DIRECTORY", Root);
        // Every test builds the app anew; file watchers for its settings are not needed.
        Environment.SetEnvironmentVariable("DOTNET_hostBuilder__reloadConfigOnChange", "false");
    }
}
