/*
 * Holds one process-wide LocalizationService set by Configure; Service stays null until Configure
 * runs.
 */
namespace MAUI.Blazor.Services.Localization
{
    public static class LocalizationProvider
    {
        public static LocalizationService Service { get; private set; }

        public static void Configure(LocalizationService localizationService)
        {
            Service = localizationService;
        }
    }
}
