/*
 * Builds the MAUI app. It reads the API and hub addresses from appsettings.json into
 * GlobalConstants and registers a named HttpClient whose requests pass through
 * CustomHttpClientHandler. It migrates the SQLite database before registering one SqliteHelper for
 * it, then registers the services as singletons or per-window scoped ones. LocalizationProvider is
 * configured only after Build, because the LocalizationService singleton exists only in the built
 * container.
 */
using MAUI.Blazor.Constants;
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Data;
using MAUI.Blazor.Data.Migration;
using MAUI.Blazor.Interceptors;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using MAUI.Blazor.Services.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MAUI.Blazor;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddMauiBlazorWebView();

        var config = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();
        var apiBaseUrl = config.GetValue<string>("ApiBaseUrl");
        // The refresh address is made by plain concatenation, so ApiBaseUrl has to end with a
        // slash. A base ending in /api/ gives .../api/User/RefreshToken, while one without that
        // slash would run the two together as ...apiUser/RefreshToken.
        GlobalConstants.REFRESH_ENDPOINT = apiBaseUrl + "User/RefreshToken";
        GlobalConstants.HUB_URL = config.GetValue<string>("HubUrl");

        builder.Services.AddTransient<CustomHttpClientHandler>();
        // Services use this client by the name UmbracoApi with relative paths, which resolve
        // against this base address.
        builder.Services.AddHttpClient("UmbracoApi", client => client.BaseAddress = new Uri(apiBaseUrl))
            .AddHttpMessageHandler<CustomHttpClientHandler>();

        var dbPath = Path.Combine(FileSystem.AppDataDirectory, "ocr_texts.db");
        // Migrate runs before SqliteHelper is registered, so the schema is ready before any page
        // or service can query the database through it.
        new MigrationHelper(dbPath).Migrate();
        builder.Services.AddSingleton(new SqliteHelper(dbPath));

        builder.Services.AddSingleton<LocalizationService>();
        builder.Services.AddSingleton<StorageService>();
        builder.Services.AddSingleton<UpdateService>();
        builder.Services.AddSingleton<OcrService>();
        builder.Services.AddSingleton<FileConverterService>();
        builder.Services.AddSingleton<FolderPickerService>();
        builder.Services.AddSingleton<FilePickerService>();
        // AuthenticationState needs NavigationManager, so it and what depends on it live per window.
        builder.Services.AddScoped<AuthenticationState>();
        builder.Services.AddScoped<UserService>();
        builder.Services.AddScoped<ToastService>();
        builder.Services.AddScoped<SignalRService>();
        builder.Services.AddScoped<ConnectivityService>();

        var app = builder.Build();
        LocalizationProvider.Configure(app.Services.GetRequiredService<LocalizationService>());
        return app;
    }
}
