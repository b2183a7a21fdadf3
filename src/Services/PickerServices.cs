namespace MAUI.Blazor.Services;

/// <summary>
/// Injected by the converter pages; they pick through FilePicker.Default, and no member of either
/// service is called.
/// </summary>
public class FolderPickerService
{
}

/// <inheritdoc cref="FolderPickerService"/>
public class FilePickerService
{
}
