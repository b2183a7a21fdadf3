/*
 * Lets the user pick Word documents and turns each one into an OCR job in two web requests: the
 * document is sent to a converter that returns a TIFF image, and that TIFF is uploaded with the
 * chosen OCR languages to an OCR service that answers with an operation id. StartProcess walks the
 * selected files in order. It ends the whole run when a conversion fails, but only marks the file
 * when the OCR request is refused. SelectFile and Reset clear the shared file list, and a running
 * loop checks that list before each file. A SignalR completion event marks the file with the
 * matching operation id as completed and reloads the pending operations through GetTransactions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Data;
using MAUI.Blazor.Entities;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using MAUI.Blazor.Services.SignalR;
using Microsoft.JSInterop;
using MAUI.Blazor.Models;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using System.Threading.Channels;

namespace MAUI.Blazor.Components.Pages.Converters;

[Route("/word-to-pdf")]
public partial class WordToPdf : IDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; }
    [Inject] FileConverterService fileConverterService { get; set; }
    [Inject] SignalRService signalRService { get; set; }
    [Inject] LocalizationService localizationService { get; set; }
    [Inject] ToastService toastService { get; set; }
    [Inject] StorageService storageService { get; set; }
    [Inject] AuthenticationState authState { get; set; }
    [Inject] SqliteHelper sqliteHelper { get; set; }
    [Inject] OcrService ocrService { get; set; }
    [Inject] FolderPickerService folderPickerService { get; set; }
    [Inject] FilePickerService filePickerService { get; set; }

    /// <summary>
    /// The working queue shared by SelectFile, RemoveFile, StartProcess and the SignalR handler;
    /// entries are matched by FilePath or OperationId rather than by reference.
    /// </summary>
    List<SelectedFile> selectedFiles = new();

    /// <summary>
    /// Replaced as a whole on each GetTransactions call, never edited in place.
    /// </summary>
    List<OcrOperation> ocrOperations = new();
    
    /// <summary>
    /// Filled in OnInitializedAsync; StartProcess sends only its last path segment to the OCR
    /// service.
    /// </summary>
    private string outputDirectory = string.Empty;

    // Languages selected for OCR by default
    private List<string> selectedLanguages = new() { "tur", "eng+enm" };

    /// <summary>
    /// Set by StartProcess and cleared only by Reset, so a run that returns early leaves it true.
    /// </summary>
    private bool isProcessing = false;
    private string? languageSelectionError;

    // OCR için desteklenen diller
    private Dictionary<string, string> availableLanguages = new()
    {
        { "İspanyolca", "spa+spa_old" },
        { "İngilizce", "eng+enm" },
        { "Portekizce", "por" },
        { "Rusça", "rus" },
        { "Türkçe", "tur" },
        { "Almanca", "deu" },
        { "Fransızca", "fra+frm" },
        { "İtalyanca", "ita+ita_old" },
        { "Azerice", "aze+aze_cyrl" },
        { "Boşnakça", "bos" },
        { "Bulgarca", "bul" },
        { "Çekce", "ces" },
        { "Danca", "dan" },
        { "Yunanca", "ell" },
        { "Fince", "fin" },
        { "İrlanda", "gle" },
        { "Hırvatça", "hrv" },
        { "Macarca", "hun" },
        { "Endonezce", "ind" },
        { "İzlanda", "isl" },
        { "Gürcüce", "kat" },
        { "Makedonca", "mkd" },
        { "Felemenkçe", "nld" },
        { "Norveççe", "nor" },
        { "Lehçe", "pol" },
        { "Rumence", "ron" },
        { "Arnavutça", "sqi" },
        { "İsveççe", "swe" },
        { "Ukrayna", "ukr" }
    };

    private void OnLanguageSelectionChanged(string language, ChangeEventArgs e )
    {
        // The checkbox change event carries the new checked state as a boxed bool.
        if ((bool)e.Value)
        {
            // At most two languages may be checked; the list is not changed, and the bound checked
            // value unticks the box again on the next render.
            if (selectedLanguages.Count >= 2)
            {
                languageSelectionError = "En fazla iki dil seçebilirsiniz.";
                StateHasChanged();
                return;
            }

            selectedLanguages.Add(language);
        }
        else
        {
            // Unticking a language that is not in the list changes nothing.
            selectedLanguages.Remove(language);
        }

        // Reached after every accepted change, so it also clears the "select at least one
        // language" message set by StartProcess.
        languageSelectionError = null;
        StateHasChanged();
    }

    /// <summary>
    /// Entries may already hold several codes, so the default pick {"tur", "eng+enm"} becomes
    /// "tur+eng+enm".
    /// </summary>
    private string GetCombinedLanguages()
    {
        return string.Join("+", selectedLanguages);
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest suffix is reached, e.g. 1536
    /// gives 1.5 with order 1, so "1.5 KB", while 500 stays "500 Bytes".
    /// </summary>
    public string FormatBytes(long bytes)
    {
        if (bytes < 0)
            throw new ArgumentOutOfRangeException(nameof(bytes), "Byte value cannot be negative.");

        string[] suffixes = { "Bytes", "KB", "MB", "GB", "TB", "PB", "EB" };
        double size = bytes;
        int order = 0;

        while (size >= 1024 && order < suffixes.Length - 1)
        {
            size /= 1024;
            order++;
        }

        // The format keeps at most two decimals and drops trailing zeros, so 1048576 bytes prints
        // as "1 MB"; the decimal separator follows the current culture.
        return $"{size:0.##} {suffixes[order]}";
    }

    /// <summary>
    /// Kept in a field so that Dispose unsubscribes the same delegate instance that was subscribed.
    /// </summary>
    private Action<string> onOcrCompleted;

    /// <summary>
    /// The renderer awaits this, so a failure while loading reaches it; the explicit
    /// StateHasChanged calls show the loaded data as it arrives.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The handler is attached on every initialization of the page and detached in Dispose.
        onOcrCompleted = async (string id) =>
        {
            // If the id does not parse, guid is Guid.Empty and only matches a file whose
            // OperationId was never set, if OperationId defaults to the empty Guid.
            Guid.TryParse(id, out var guid);
            // Only the first file with that id is marked; the rest of the list is left as it is.
            var createdFile = selectedFiles.FirstOrDefault(i => i.OperationId == guid);
            if (createdFile is not null)
            {
                createdFile.Completed = true;
            }

            // Reloads the pending list after each completion so that the finished job drops out or
            // shows its new status.
            await GetTransactions();
        };
        // Subscribing before the first load means that a completion arriving during loading still
        // triggers a refresh.
        signalRService.OcrCompleted += onOcrCompleted;
        await GetTransactions();

        this.outputDirectory = await storageService.GetOrSetDefaulDirectory();

        StateHasChanged();
        // This is the synchronous hook, called only after all loading has finished.
        base.OnInitialized();
    }

    public void Dispose()
    {
        // Without this the service would keep the page's delegate and keep calling into a disposed
        // page.
        signalRService.OcrCompleted -= onOcrCompleted;
    }

    private async Task GetTransactions()
    {
        ocrOperations = await ocrService.GetPendingOperations();

        StateHasChanged();
    }

    /// <summary>
    /// Each known status maps to its own localized text; any other value falls through to
    /// "Unknown".
    /// </summary>
    private string GetStatus(OcrOperationStatus status)
    {
        switch (status)
        {
            case OcrOperationStatus.Pending: return localizationService.T("Pending");
            case OcrOperationStatus.Processing: return localizationService.T("Processing");
            case OcrOperationStatus.Failed: return localizationService.T("Failed");
            case OcrOperationStatus.Completed: return localizationService.T("Completed");

            default: return localizationService.T("Unknown");
        }
    }

    private async Task RemoveFile(SelectedFile file)
    {
        // Matching by path means that the entry removed can be a different object with the same
        // path, and only the first such entry goes.
        var selectedFile = selectedFiles.FirstOrDefault(i => i.FilePath == file.FilePath);
        if (selectedFile != null)
            selectedFiles.Remove(selectedFile);
    }

    private async Task SelectFile()
    {
        // The list is cleared before the picker opens, so cancelling the picker leaves no files
        // selected.
        Reset();

        // WinUI filters by file extension, the other platforms by document type identifier or MIME
        // type.
        var customFileType = new FilePickerFileType(
        new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.iOS, new[] { "org.openxmlformats.wordprocessingml.document" } },
            { DevicePlatform.Android, new[] { "application/vnd.openxmlformats-officedocument.wordprocessingml.document" } },
            { DevicePlatform.WinUI, new[] { ".docx", ".doc" } },
            { DevicePlatform.MacCatalyst, new[] { "org.openxmlformats.wordprocessingml.document" } }
        });


        var options = new PickOptions
        {
            PickerTitle = "Bir veya birden fazla dosya seçin",
            FileTypes = customFileType
        };

        // A cancelled pick is handled by the null and empty check below, which adds nothing.
        var results = await FilePicker.Default.PickMultipleAsync(options);

        if (results != null && results.Any())
        {
            foreach (var result in results)
            {
                // Every picked file starts queued with progress 0 and no OperationId.
                selectedFiles.Add(new() { FilePath = result.FullPath, Progress = 0, Status = "In queue" });
            }
        }
    }

    private void Reset()
    {
        selectedFiles.Clear();
        isProcessing = false;
    }

    private async Task StartProcess()
    {
        // With no files selected nothing happens, not even the language check.
        if (selectedFiles != null && selectedFiles.Count > 0)
        {
            if (selectedLanguages.Count <= 0)
            {
                languageSelectionError = "Please select at least one language".Translate();
                StateHasChanged();
                return;
            }

            isProcessing = true;
            // A Reset or a new pick ends the run at the next file.
            foreach (var item in selectedFiles.ToList())
            {
                if (!selectedFiles.Contains(item)) break;
                await Task.Delay(500);

                item.Status = "Conversion to tiff started";
                StateHasChanged();
                // With "using var", both the stream and the form content are disposed at the end
                // of each loop iteration.
                using var fileStream = File.OpenRead(item.FilePath);
                using var content = new MultipartFormDataContent();
                var streamContent = new StreamContent(fileStream);
                streamContent.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");

                // The converter receives the form field "File" under the document's own file name.
                content.Add(streamContent, "File", Path.GetFileName(item.FilePath));

                // A failed conversion returns from the whole method, so later files keep "In
                // queue" and isProcessing stays true.
                var response = await fileConverterService.ConvertWordToTiff(content);
                if (!response.IsSuccessStatusCode)
                {
                    item.Status = "Conversion to tiff failed";

                    string res = await response.Content.ReadAsStringAsync();
                    await JSRuntime.InvokeVoidAsync("log", res);
                    StateHasChanged();
                    return;
                }

                item.Status = "Conversion finished, starting ocr process";
                StateHasChanged();

                // GetTempFileName creates an empty file at the returned path; it is deleted below
                // together with the .tiff path derived from it.
                string tempFilePath = Path.GetTempFileName();
                // The successful response body is the TIFF image, written to disk before it is
                // uploaded again.
                var bytes = await response.Content.ReadAsByteArrayAsync();
                var path = Path.ChangeExtension(tempFilePath, ".tiff");
                await File.WriteAllBytesAsync(path, bytes);

                using (var tiffStream = File.OpenRead(path))
                using (var tiffReqContent = new MultipartFormDataContent())
                {
                    var tiffStreamContent = new StreamContent(tiffStream);
                    tiffStreamContent.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");

                    // The upload name swaps the extension, e.g. "report.docx" is sent as
                    // "report.tiff".
                    tiffReqContent.Add(tiffStreamContent, "File", Path.ChangeExtension(Path.GetFileName(item.FilePath), "tiff"));
                    // For an outputDirectory such as "C:\Docs\Output", only "Output" is sent.
                    tiffReqContent.Add(new StringContent(Path.GetFileName(outputDirectory)), "OutputFileName");
                    tiffReqContent.Add(new StringContent(GetCombinedLanguages()), "Language");

                    var tiffRes = await ocrService.GetTiffOcrResultAsync(tiffReqContent);


                    if (tiffRes.IsSuccessStatusCode)
                    {
                        var responseString = await tiffRes.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeObject<LongOcrResult>(responseString);
                        // If the body deserializes to null, the file keeps its "Conversion
                        // finished" status and gets no OperationId.
                        if (result != null)
                        {
                            // Shows the first eight characters of the id's text form, which is its
                            // first hyphen-separated group.
                            item.Status = "Process started with id:".Translate() + result.Id.ToString().Substring(0, 8);
                            // This id is what the SignalR completion handler matches against.
                            item.OperationId = result.Id;

                            // The balance shown to the user is taken from the OCR response.
                            await authState.SetBalance(result.BalanceLeft);

                            await GetTransactions();
                            StateHasChanged();
                        }
                    }
                    else
                    {
                        // A refused request fails this file and shows the service's reason.
                        item.Status = "Failed";
                        // The toast shows the service's ErrorMessage, or the HTTP reason phrase if
                        // the body gives none; unlike a conversion failure, the loop goes on to
                        // the next file.
                        toastService.ShowToast("error", "Error".Translate(), JsonConvert.DeserializeObject<ApiResultModel<LongOcrResult>>(await tiffRes.Content.ReadAsStringAsync())?.ErrorMessage ?? tiffRes.ReasonPhrase, 5000);
                        StateHasChanged();
                    }
                }


                // This cleanup runs only after the OCR request has finished; if the conversion
                // fails the loop returns before writing a .tiff, and if the OCR call throws this
                // line is skipped and the file remains. The empty temp file goes with it.
                if (File.Exists(path)) File.Delete(path);
                File.Delete(tempFilePath);
            }
        }
    }
}
