using MAUI.Blazor.Constants;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.Components;

namespace MAUI.Blazor.Components.Pages;

/// <summary>
/// Chooses the interface language and the folder that converted documents are saved into.
/// </summary>
[Route("/preferences")]
public partial class Preferences
{
    [Inject] LocalizationService localizationService { get; set; }
    [Inject] StorageService storageService { get; set; }
    [Inject] ToastService toastService { get; set; }

    private readonly Dictionary<string, string> languages = new() { { "Türkçe", "tr" }, { "English", "en" } };
    private string currentLanguage;
    private string defaultDirectory;
    private string newDirectory = string.Empty;

    protected override async Task OnInitializedAsync()
    {
        currentLanguage = await localizationService.GetCurrentLanguageAsync();
        defaultDirectory = await storageService.GetOrSetDefaulDirectory();
    }

    /// <summary>
    /// SetLanguageAsync stores the choice and raises OnLangChanged, so the menu and layout
    /// re-render in the new language.
    /// </summary>
    private async Task ChangeLanguage(string languageCode)
    {
        await localizationService.SetLanguageAsync(languageCode);
        currentLanguage = languageCode;
    }

    /// <summary>
    /// Creates the typed folder when it is missing and stores it as the default directory that the
    /// converter pages save into.
    /// </summary>
    private async Task ChangeDefaultDirectory()
    {
        if (string.IsNullOrWhiteSpace(newDirectory))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(newDirectory);
            await SecureStorage.SetAsync(GlobalConstants.DEFAULT_DIRECTORY, Path.GetFullPath(newDirectory));
            defaultDirectory = await storageService.GetOrSetDefaulDirectory();
            newDirectory = string.Empty;
            toastService.ShowToast("success", "Success".Translate(), "Default directory changed.".Translate(), 5000);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            toastService.ShowToast("error", "Error".Translate(), ex.Message, 5000);
        }
    }
}
