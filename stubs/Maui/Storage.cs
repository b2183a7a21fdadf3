// Stand-in for .NET MAUI's Storage (FileSystem, SecureStorage, FilePicker): plain files and folders
// on this machine, no native dialog and no encryption.
using System.Text.Json;
using Microsoft.Maui.Devices;

namespace Microsoft.Maui.Storage;

public static class FileSystem
{
    /// <summary>The environment variable MAUI_DATA_DIRECTORY points both folders elsewhere (tests do).</summary>
    static string Root => Environment.GetEnvironmentVariable("MAUI_DATA_DIRECTORY") is { Length: > 0 } root
        ? root
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MAUI.Blazor");

    /// <summary>
    /// Each read creates the folder under Root if it is missing and returns its full path. MAUI
    /// gives the app's own platform data folder instead.
    /// </summary>
    public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Root, "AppData")).FullName;
    /// <summary>
    /// The cache folder likewise sits under Root, not in the platform's cache location as in MAUI.
    /// </summary>
    public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(Root, "Cache")).FullName;
}

/// <summary>String values kept in a JSON file under FileSystem.AppDataDirectory (not encrypted).</summary>
public static class SecureStorage
{
    static readonly object Gate = new();
    static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "securestorage.json");

    static Dictionary<string, string> Read() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
        : new();

    public static Task<string?> GetAsync(string key)
    {
        lock (Gate) return Task.FromResult(Read().GetValueOrDefault(key));
    }

    public static Task SetAsync(string key, string value)
    {
        lock (Gate)
        {
            var values = Read();
            values[key] = value;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
        return Task.CompletedTask;
    }

    public static bool Remove(string key)
    {
        lock (Gate)
        {
            var values = Read();
            var removed = values.Remove(key);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
            return removed;
        }
    }
}

public class FilePickerFileType
{
    readonly IDictionary<DevicePlatform, IEnumerable<string>> fileTypes;

    public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes) => this.fileTypes = fileTypes;

    public static FilePickerFileType Jpeg { get; } = new(new Dictionary<DevicePlatform, IEnumerable<string>> { { DevicePlatform.WinUI, new[] { ".jpg", ".jpeg" } } });
    public static FilePickerFileType Png { get; } = new(new Dictionary<DevicePlatform, IEnumerable<string>> { { DevicePlatform.WinUI, new[] { ".png" } } });

    public IEnumerable<string> Value => fileTypes.TryGetValue(DeviceInfo.Platform, out var types) ? types : Array.Empty<string>();
}

public class PickOptions
{
    public string? PickerTitle { get; set; }
    public FilePickerFileType? FileTypes { get; set; }
}

public class FileResult
{
    public FileResult(string fullPath) => FullPath = fullPath;
    public string FullPath { get; }
    public string FileName => Path.GetFileName(FullPath);
}

public interface IFilePicker
{
    Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions? options = null);
}

/// <summary>No dialog here: "picks" the files of the folder that FILEPICKER_FOLDER names whose
/// extensions the options allow on this platform.</summary>
public class FilePicker : IFilePicker
{
    public static IFilePicker Default { get; } = new FilePicker();

    public Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions? options = null)
    {
        var folder = Environment.GetEnvironmentVariable("FILEPICKER_FOLDER");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return Task.FromResult(Enumerable.Empty<FileResult>());
        var allowed = options?.FileTypes?.Value.ToList();
        var files = Directory.GetFiles(folder).Order()
            .Where(f => allowed == null || allowed.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .Select(f => new FileResult(f)).ToList();
        return Task.FromResult<IEnumerable<FileResult>>(files);
    }
}
