using MAUI.Blazor.Constants;

namespace MAUI.Blazor.Services;

/// <summary>
/// Keeps the folder that converted documents are saved into.
/// </summary>
public class StorageService
{
    /// <summary>
    /// Returns the stored DEFAULT_DIRECTORY; without one, a folder under the user's Documents is
    /// stored. The folder is created when missing.
    /// </summary>
    public async Task<string> GetOrSetDefaulDirectory()
    {
        var directory = await SecureStorage.GetAsync(GlobalConstants.DEFAULT_DIRECTORY);
        if (string.IsNullOrEmpty(directory))
        {
            directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "OCR Documents");
            await SecureStorage.SetAsync(GlobalConstants.DEFAULT_DIRECTORY, directory);
        }

        Directory.CreateDirectory(directory);
        return directory;
    }
}
