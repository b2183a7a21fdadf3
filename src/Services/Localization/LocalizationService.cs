/*
 * Loads UI strings keyed by language and then by key, keeping them in memory and in a JSON file in
 * app data. LoadTranslationsAsync restores the saved language every time it runs. It fills the
 * table only while none is loaded: from the "UmbracoApi" client when the last-update stamp is
 * missing or over a day old, otherwise from the cached file. SetLanguageAsync saves a new language
 * and raises OnLangChanged so listeners can redraw. T looks up a key in the current language, and
 * the Translate extension routes string keys through the service held by LocalizationProvider.
 */
using Microsoft.Maui.Storage;
using MAUI.Blazor.Constants;
using System.Net.Http.Json;
using System.Text.Json;

namespace MAUI.Blazor.Services.Localization;

public class LocalizationService
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Outer key is the language code, inner key is the text key. It stays null until a load
    /// succeeds.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> _translations;
    private const string LastUpdateKey = "LastTranslationUpdate";
    private const string TranslationsKey = "Translations";
    private const string LanguageKey = "CurrentLanguage";
    /// <summary>
    /// "tr" is also the fallback whenever secure storage has no saved language.
    /// </summary>
    private string _currentLanguage = "tr";
    private readonly string _translationsFilePath;
    private readonly string _lastUpdateFilePath;
    /// <summary>
    /// Raised only by SetLanguageAsync, after the new code is stored.
    /// </summary>
    public event Action OnLangChanged;
    public LocalizationService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
        // Both files live in the app data folder, so the cache survives restarts.
        _translationsFilePath = Path.Combine(FileSystem.AppDataDirectory, "translations.json");
        _lastUpdateFilePath = Path.Combine(FileSystem.AppDataDirectory, "last_update.txt");
    }

    public async Task LoadTranslationsAsync()
    {
        // Load current language
        var lang = await SecureStorage.GetAsync(LanguageKey);
        // This runs on every call, so a language set only in memory is replaced by the stored one.
        _currentLanguage = lang ?? "tr";

        // Once loaded, the table is never refetched by this instance; later calls only refresh the
        // language.
        if (_translations == null)
        {
            // Check the last update time
            bool shouldFetchFromApi = true;
            var lastUpdateStr = await ReadFromFileAsync(_lastUpdateFilePath);
            // A missing or unparseable stamp leaves shouldFetchFromApi true, so the server is
            // asked.
            if (DateTime.TryParse(lastUpdateStr, out DateTime lastUpdate))
            {
                // A stamp 30 hours old gives 1.25 days, so the server is asked; one 20 hours old
                // gives about 0.83, so the file is read instead.
                shouldFetchFromApi = (DateTime.UtcNow - lastUpdate).TotalDays > 1;
            }

            // Fetch translations from API if needed
            if (shouldFetchFromApi)
            {
                try
                {
                    var client = _httpClientFactory.CreateClient("UmbracoApi");
                    var response = await client.GetAsync("Translations/GetAllTranslations");
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        _translations = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json);
                        // The raw JSON is cached so that later loads, or a failed request, can
                        // rebuild the same table offline.
                        await WriteToFileAsync(_translationsFilePath, json);
                        // The stamp is written only on a success status. Any other status leaves
                        // the old stamp and reads the cached file, so the next load asks the server
                        // again.
                        await WriteToFileAsync(_lastUpdateFilePath, DateTime.UtcNow.ToString());
                    }
                    else
                    {
                        // A non-success status reuses the cached file and leaves the old stamp in
                        // place.
                        await LoadFromFileAsync();
                    }
                }
                catch
                {
                    // If API call fails, load from file
                    await LoadFromFileAsync();
                }
            }
            else
            {
                // Load translations from file
                await LoadFromFileAsync();
            }
        }
    }

    /// <summary>
    /// A missing or empty file leaves _translations as it was. If it is still null, T shows
    /// bracketed keys and the next LoadTranslationsAsync tries again.
    /// </summary>
    private async Task LoadFromFileAsync()
    {
        var fileContent = await ReadFromFileAsync(_translationsFilePath);
        if (!string.IsNullOrEmpty(fileContent))
        {
            _translations = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(fileContent);
        }
    }

    // Helper method to read from file
    private async Task<string> ReadFromFileAsync(string filePath)
    {
        // Read errors are logged and treated like a missing file, so callers only ever see text or
        // an empty string.
        try
        {
            if (File.Exists(filePath))
            {
                return await File.ReadAllTextAsync(filePath);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error reading file: {filePath}. Exception: {ex.Message}");
        }
        return string.Empty;
    }

    // Helper method to write to file
    private async Task WriteToFileAsync(string filePath, string content)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            // Creates the app data folder if it is absent, so the first write does not fail on a
            // missing directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            await File.WriteAllTextAsync(filePath, content);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error writing to file: {filePath}. Exception: {ex.Message}");
        }
    }

    public async Task SetLanguageAsync(string languageCode)
    {
        // The field is set before the await, so T uses the new language even while storage is
        // still being written.
        _currentLanguage = languageCode;
        await SecureStorage.SetAsync(LanguageKey, languageCode);
        OnLangChanged?.Invoke();
    }

    public async Task<string> GetCurrentLanguageAsync()
    {
        // Storage is read only when the field is empty, which the "tr" default prevents unless an
        // empty code was set.
        if (string.IsNullOrEmpty(_currentLanguage))
        {
            var lang = await SecureStorage.GetAsync(LanguageKey);
            _currentLanguage = lang ?? "tr";
        }
        return _currentLanguage;
    }

    /// <summary>
    /// Returns the text for a key in the current language, or the key in brackets when the table,
    /// the language or the key is missing. For example, T("Save") with no "Save" entry returns
    /// "[Save]".
    /// </summary>
    public string T(string key)
    {
        if (_translations != null && _translations.ContainsKey(_currentLanguage) &&
            _translations[_currentLanguage].ContainsKey(key))
        {
            return _translations[_currentLanguage][key];
        }
        return $"[{key}]";
    }
}

public static class TranslationExtensions
{
    /// <summary>
    /// Lets a string key be translated directly. It throws if no service has been placed in
    /// LocalizationProvider yet.
    /// </summary>
    public static string Translate(this string key)
    {
        if (LocalizationProvider.Service == null)
        {
            throw new InvalidOperationException("LocalizationService has not been configured.");
        }

        return LocalizationProvider.Service.T(key);
    }
}
