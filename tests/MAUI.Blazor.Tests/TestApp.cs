using System.Diagnostics;
using System.Reflection;
using Bunit;
using MAUI.Blazor.Components.Layout;
using MAUI.Blazor.Constants;
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace MAUI.Blazor.Tests;

/// <summary>
/// Shared setup: the web API stand-in on the port that src/appsettings.json names, the app's
/// container as MauiProgram joins it, and a signed-in session like the Login page makes.
/// </summary>
public static class TestApp
{
    public const string Email = "demo@example.com";
    public const string Password = "Demo123!";
    public static readonly string DataFolder = Path.Combine(AppContext.BaseDirectory, "Data");

    static Process backend;
    static string backendVersion;
    /// <summary>What the running test built and started, stopped in reverse order when it ends.</summary>
    static readonly List<Func<Task>> builtByTest = new();

    /// <summary>Starts the stand-in (again, when another latest version is asked for).</summary>
    public static void StartBackend(string latestVersion = "1.0.0")
    {
        if (backend is { HasExited: false } && backendVersion == latestVersion) return;
        StopBackend();
        var binFolder = new DirectoryInfo(AppContext.BaseDirectory);
        var root = binFolder;
        while (!File.Exists(Path.Combine(root.FullName, "MAUI.Blazor.slnx"))) root = root.Parent;
        var dll = Path.Combine(root.FullName, "stubs", "Backend", "bin", binFolder.Parent.Name, binFolder.Name, "Backend.dll");
        var start = new ProcessStartInfo("dotnet", [dll, "--urls", "http://127.0.0.1:5080"]) { RedirectStandardOutput = true };
        start.Environment["Update__LatestVersion"] = latestVersion;
        backend = Process.Start(start);
        backendVersion = latestVersion;
        backend.OutputDataReceived += (_, _) => { };
        backend.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StopBackend();
        using var client = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try
            {
                if (client.GetAsync("http://127.0.0.1:5080/umbraco/api/").Result.IsSuccessStatusCode) return;
            }
            catch (Exception) { Thread.Sleep(200); }
        }
        throw new InvalidOperationException("The web API stand-in did not start.");
    }

    public static void StopBackend()
    {
        if (backend is { HasExited: false }) { backend.Kill(); backend.WaitForExit(); }
        backend = null;
    }

    /// <summary>Forgets the stored session and points the default directory at a new folder.</summary>
    public static string ResetStorage()
    {
        File.Delete(Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "securestorage.json"));
        var directory = Path.Combine(TestEnvironment.Root, "Documents-" + Guid.NewGuid().ToString("N")[..8]);
        Microsoft.Maui.Storage.SecureStorage.SetAsync(GlobalConstants.DEFAULT_DIRECTORY, directory).Wait();
        return directory;
    }

    /// <summary>A window's scope of the app's container, with the stand-in running and fresh storage.</summary>
    public static IServiceProvider Services(string latestVersion = "1.0.0")
    {
        StartBackend(latestVersion);
        ResetStorage();
        var app = MauiProgram.CreateMauiApp();
        var scope = app.Services.CreateScope();
        builtByTest.Add(() => { app.Dispose(); return Task.CompletedTask; });
        // The scope's ConnectivityService stops its timer when the scope is disposed.
        builtByTest.Add(() => { scope.Dispose(); return Task.CompletedTask; });
        var services = scope.ServiceProvider;
        services.GetRequiredService<LocalizationService>().LoadTranslationsAsync().Wait();
        return services;
    }

    /// <summary>
    /// Ends what the test built: each rendered MainLayout's hub connection (the layout keeps it for
    /// the app's one window, so a later test's notices would reach it), its scope and its app.
    /// </summary>
    public static void EndTest()
    {
        for (var i = builtByTest.Count - 1; i >= 0; i--) builtByTest[i]().Wait();
        builtByTest.Clear();
    }

    /// <summary>Signs in as the Login page does: UserService.Login, then AuthenticationState.LogInAsync.</summary>
    public static async Task SignIn(IServiceProvider services, string email = Email, string password = Password)
    {
        var result = await services.GetRequiredService<UserService>().Login(email, password);
        await services.GetRequiredService<AuthenticationState>().LogInAsync(result.Data.Token, email, result.Data.Credits, result.Data.RefreshToken, result.Data.Expiration);
    }

    /// <summary>Registers a new user, who starts without credits, and signs in as that user.</summary>
    public static async Task SignInWithoutCredits(IServiceProvider services)
    {
        var email = $"poor-{Guid.NewGuid():N}@example.com";
        services.GetRequiredService<UserService>().Register("Kredisiz", email, "secret");
        await SignIn(services, email, "secret");
    }

    public static MultipartFormDataContent Upload(string fileName, string language = "tur+eng+enm")
    {
        var content = new MultipartFormDataContent();
        content.Add(new ByteArrayContent(File.ReadAllBytes(Path.Combine(DataFolder, fileName))), "File", fileName);
        content.Add(new StringContent("Documents"), "OutputFileName");
        content.Add(new StringContent(language), "Language");
        return content;
    }

    /// <summary>A bunit context whose components get the app's services; JS interop is answered by bunit.</summary>
    public static BunitContext Components(IServiceProvider services)
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(services);
        context.ComponentFactories.Add(() =>
        {
            var layout = new MainLayout();
            builtByTest.Add(() => (typeof(MainLayout).GetField("_hubConnection", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(layout) as HubConnection)?.DisposeAsync().AsTask() ?? Task.CompletedTask);
            return layout;
        });
        return context;
    }

    /// <summary>Points the stand-in file picker at a new folder holding these test inputs.</summary>
    public static void PickerHolds(params string[] fileNames)
    {
        var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "Picks-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        foreach (var fileName in fileNames) File.Copy(Path.Combine(DataFolder, fileName), Path.Combine(folder, fileName));
        Environment.SetEnvironmentVariable("FILEPICKER_FOLDER", folder);
    }
}
