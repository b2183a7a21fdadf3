/*
 * Compares this assembly's version with the API's answer and installs a newer package. HasUpdate
 * sends major.minor.build and parses the JSON reply. DownloadMsixAsync saves the package to the
 * cache folder and asks the system to open it.
 */
using System.Reflection;
using Newtonsoft.Json;

namespace MAUI.Blazor.Services;

/// <summary>
/// Asks the web API whether a newer version than this app's exists, and fetches and opens its
/// package.
/// </summary>
public class UpdateService
{
    private readonly IHttpClientFactory _httpClientFactory;

    public UpdateService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<UpdateResponse> HasUpdate()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version!;
        var client = _httpClientFactory.CreateClient("UmbracoApi");
        var json = await client.GetStringAsync($"Update/CheckForUpdate?version={version.Major}.{version.Minor}.{version.Build}");
        return JsonConvert.DeserializeObject<UpdateResponse>(json);
    }

    public async Task DownloadMsixAsync()
    {
        var client = _httpClientFactory.CreateClient("UmbracoApi");
        var bytes = await client.GetByteArrayAsync("Update/DownloadMsix");
        // The file name is fixed, so each download overwrites the package saved before it.
        var packagePath = Path.Combine(FileSystem.CacheDirectory, "update.msix");
        await File.WriteAllBytesAsync(packagePath, bytes);
        await Launcher.OpenAsync(new Uri(packagePath));
    }
}
