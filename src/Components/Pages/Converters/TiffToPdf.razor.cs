/*
 * Implements a Blazor page, with a hand-written render tree, where the user picks TIFF files,
 * chooses up to two OCR language entries and uploads each file in turn to the OCR service, which
 * answers with an operation id and a balance. The ids link each file row to completion events from
 * the shared SignalR service; each event marks the matching row done and reloads the
 * pending-operations table. isProcessing, selectedFiles and selectedLanguages are shared between
 * the render code and the handlers, and any handler that changes them causes a re-render.
 * OnInitializedAsync subscribes the completion handler, loads the table and reads the save
 * directory. Dispose removes the subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Data;
using MAUI.Blazor.Entities;
using MAUI.Blazor.Models;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using MAUI.Blazor.Services.SignalR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;

namespace MAUI.Blazor.Components.Pages.Converters
{
    [Route("/tiff-to-pdf")]
    public class TiffToPdf : ComponentBase, IDisposable
    {
        /// <summary>
        /// Files picked in the current selection, each with its own status text and operation id.
        /// SelectFile refills it, and Reset and RemoveFile shrink it. StartProcess reads it, and
        /// the completion handler marks its entries done.
        /// </summary>
        List<SelectedFile> selectedFiles = new List<SelectedFile>();
        /// <summary>
        /// Pending operations from ocrService, replaced as a whole by GetTransactions and shown in
        /// the lower card.
        /// </summary>
        List<OcrOperation> ocrOperations = new List<OcrOperation>();

        /// <summary>
        /// Filled once in OnInitializedAsync. It is shown in the Save Directory panel, and only its
        /// last path segment is sent with each upload.
        /// </summary>
        private string outputDirectory;
        /// <summary>
        /// Starts with two entries, so the cap in OnLanguageSelectionChanged is already reached;
        /// the user must untick one before ticking another.
        /// </summary>
        private List<string> selectedLanguages = new List<string>() { "tur", "eng+enm" };
        /// <summary>
        /// The key is the display text passed to Translate and used in the checkbox id; the value
        /// is what gets stored in selectedLanguages. A value such as "eng+enm" already joins two
        /// codes and still counts as one selection.
        /// </summary>
        private Dictionary<string, string> availableLanguages = new Dictionary<string, string>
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
        /// <summary>
        /// Null hides the error line. It is set by the two-language cap and by StartProcess when no
        /// language is chosen, and cleared by any accepted checkbox change.
        /// </summary>
        private string? languageSelectionError;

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
        /// Set by StartProcess and cleared only by Reset, which SelectFile also calls. It stays
        /// true after the upload loop ends, so Start stays disabled and the Reset button stays
        /// visible until then.
        /// </summary>
        private bool isProcessing = false;

        private static string Translate(string key) => TranslationExtensions.Translate(key);

        /// <summary>
        /// Builds three regions: the picker card with settings and per-file rows, then the
        /// operations card. Sequence numbers are fixed per call site, so rows emitted inside loops
        /// reuse the same numbers on each pass.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>TIFF to PDF</h3>\r\n");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "container mt-5");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card-body");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "mb-3");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn btn-primary");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFile));
            builder.AddContent(12, Translate("Select File"));
            builder.CloseElement();
            builder.CloseElement();

            // The directory, language and start controls only appear once at least one file is
            // picked.
            if (selectedFiles != null && selectedFiles.Count > 0)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "alert alert-secondary");
                builder.OpenElement(15, "p");
                builder.AddAttribute(16, "class", "mb-1");
                builder.OpenElement(17, "strong");
                builder.AddContent(18, Translate("Selected File Count"));
                builder.AddContent(19, ":");
                builder.CloseElement();
                builder.AddContent(20, " ");
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "id", "filePath");
                builder.AddContent(23, selectedFiles.Count);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(25, "p");
                builder.AddAttribute(26, "class", "mb-0 text-muted");
                builder.AddContent(27, Translate("Files will be saved to default directory as pdf files."));
                builder.CloseElement();
                builder.OpenElement(29, "small");
                builder.AddContent(30, Translate("Naming will be {file-name}-{today-date}.pdf"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "mb-3");
                builder.OpenElement(33, "label");
                builder.AddAttribute(34, "class", "form-label fw-bold");
                builder.AddContent(35, Translate("Save Directory"));
                builder.AddContent(36, ":");
                builder.CloseElement();
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "p-2 border rounded bg-light");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "id", "saveLocation");
                builder.AddAttribute(42, "class", "text-primary fw-semibold");
                builder.AddContent(43, outputDirectory);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "mb-3");
                builder.OpenElement(47, "label");
                builder.AddAttribute(48, "class", "form-label fw-bold");
                builder.AddContent(49, Translate("Select OCR Languages"));
                builder.AddContent(50, ":");
                builder.CloseElement();
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "p-3 border rounded bg-light");
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "row");
                foreach (var lang in availableLanguages)
                {
                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "class", "form-check col-2");
                    builder.OpenElement(58, "input");
                    builder.AddAttribute(59, "class", "form-check-input");
                    builder.AddAttribute(60, "type", "checkbox");
                    builder.AddAttribute(61, "value", lang.Value);
                    builder.AddAttribute(62, "id", "lang_" + lang.Key);
                    // The checked state is read back from selectedLanguages on every render, which
                    // is what lets a refused tick be undone.
                    builder.AddAttribute(63, "checked", selectedLanguages.Any(c => c == lang.Value));
                    // The foreach variable is fresh on each pass, so each lambda passes its own
                    // language code.
                    builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnLanguageSelectionChanged(lang.Value, e)));
                    // The browser's own tick is taken into the last render, so a refused third
                    // language is unticked again by the next one.
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.OpenElement(66, "label");
                    builder.AddAttribute(67, "class", "form-check-label");
                    builder.AddAttribute(68, "for", "lang_" + lang.Key);
                    builder.AddContent(69, Translate(lang.Key));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (languageSelectionError != null)
                {
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "text-danger mt-2");
                    builder.AddContent(72, languageSelectionError);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "d-flex justify-content-end");
                // Reset is offered only during a run; it empties selectedFiles, which makes the
                // StartProcess loop stop at its next file.
                if (isProcessing)
                {
                    builder.OpenElement(75, "button");
                    builder.AddAttribute(76, "class", "btn btn-danger px-4 mx-3");
                    builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
                    builder.AddContent(78, Translate("Reset"));
                    builder.CloseElement();
                }
                builder.OpenElement(79, "button");
                builder.AddAttribute(80, "class", "btn btn-success px-4");
                // Blazor leaves the disabled attribute out when the value is false, so the button
                // is clickable only while no run is active.
                builder.AddAttribute(81, "disabled", isProcessing);
                builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartProcess));
                builder.AddContent(83, Translate("Start Conversion"));
                builder.CloseElement();
                builder.CloseElement();
            }

            if (selectedFiles != null)
            {
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "row mt-5");
                foreach (var selectedFile in selectedFiles)
                {
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "class", "col-12 py-2");
                    builder.OpenElement(88, "div");
                    builder.AddAttribute(89, "class", "row");

                    builder.OpenElement(90, "div");
                    builder.AddAttribute(91, "class", "col-6");
                    builder.OpenElement(92, "p");
                    builder.AddContent(93, Path.GetFileName(selectedFile.FilePath));
                    // The remove icon is hidden during a run, so only Reset can shrink the list
                    // while uploads are going.
                    if (!isProcessing)
                    {
                        builder.OpenElement(94, "i");
                        builder.AddAttribute(95, "class", "bi bi-x-circle text-danger cursor-pointer mx-2");
                        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFile(selectedFile)));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(98, "div");
                    builder.AddAttribute(99, "class", "col-6");
                    builder.OpenElement(100, "div");
                    builder.AddAttribute(101, "class", "progress");
                    builder.AddAttribute(102, "role", "progressbar");
                    builder.AddAttribute(103, "aria-label", "Example with label");
                    builder.AddAttribute(104, "aria-valuenow", "25");
                    builder.AddAttribute(105, "aria-valuemin", "0");
                    builder.AddAttribute(106, "aria-valuemax", "100");
                    // Completed is set by the SignalR handler. Until then the bar shows the row's
                    // Status text, such as "In queue", the started-with-id text or "Failed",
                    // through Translate.
                    if (selectedFile.Completed)
                    {
                        builder.OpenElement(107, "div");
                        builder.AddAttribute(108, "class", "progress-bar bg-success text-white font-weight-bold");
                        builder.AddAttribute(109, "style", "width: 100%");
                        builder.AddContent(110, Translate("OCR Completed"));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(111, "div");
                        builder.AddAttribute(112, "class", "progress-bar bg-warn text-white font-weight-bold");
                        builder.AddAttribute(113, "style", "width: 100%");
                        builder.AddContent(114, Translate(selectedFile.Status));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "card my-3");
            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "card-body");
            builder.OpenElement(120, "h6");
            builder.AddContent(121, Translate("Operations In Process"));
            builder.CloseElement();
            // Shows a table when GetTransactions has returned at least one operation, otherwise a
            // placeholder line.
            if (ocrOperations.Count > 0)
            {
                builder.OpenElement(122, "table");
                builder.AddAttribute(123, "class", "table");
                builder.OpenElement(124, "thead");
                builder.OpenElement(125, "tr");
                builder.OpenElement(126, "th");
                builder.AddAttribute(127, "scope", "col");
                builder.AddContent(128, Translate("Operation No"));
                builder.CloseElement();
                builder.OpenElement(130, "th");
                builder.AddAttribute(131, "scope", "col");
                builder.AddContent(132, Translate("File Name"));
                builder.CloseElement();
                builder.OpenElement(134, "th");
                builder.AddAttribute(135, "scope", "col");
                builder.AddContent(136, Translate("Page Count"));
                builder.CloseElement();
                builder.OpenElement(138, "th");
                builder.AddAttribute(139, "scope", "col");
                builder.AddContent(140, Translate("File Size"));
                builder.CloseElement();
                builder.OpenElement(142, "th");
                builder.AddAttribute(143, "scope", "col");
                builder.AddContent(144, Translate("Status"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(146, "tbody");
                foreach (var transaction in ocrOperations)
                {
                    builder.OpenElement(147, "tr");
                    builder.OpenElement(148, "th");
                    builder.AddAttribute(149, "scope", "row");
                    // Shows only the first eight characters of the id's text.
                    builder.AddContent(150, transaction.Id.ToString()[..8]);
                    builder.CloseElement();
                    builder.OpenElement(152, "td");
                    builder.AddContent(153, Path.GetFileName(transaction.FilePath));
                    builder.CloseElement();
                    builder.OpenElement(155, "td");
                    builder.AddContent(156, transaction.PageCount);
                    builder.CloseElement();
                    builder.OpenElement(158, "td");
                    builder.AddContent(159, FormatBytes(transaction.FileSize));
                    builder.CloseElement();
                    builder.OpenElement(161, "td");
                    builder.AddContent(162, GetStatus(transaction.Status));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(163, "p");
                builder.AddContent(164, Translate("No running operations in process"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Reads the new checkbox state from e.Value as a bool. A tick adds the code under the
        /// two-entry cap and an untick removes it. An accepted change clears any earlier error.
        /// </summary>
        private void OnLanguageSelectionChanged(string language, ChangeEventArgs e)
        {
            if ((bool)e.Value)
            {
                // Adding is refused once two codes are held. The list is left unchanged and only
                // the error text is set, so the re-render takes the checked state from
                // selectedLanguages again and unticks the box.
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
                selectedLanguages.Remove(language);
            }
            languageSelectionError = null;
            StateHasChanged();
        }

        /// <summary>
        /// Joins the stored entries with "+". For example, ["tur", "eng+enm"] gives "tur+eng+enm",
        /// which is sent as the Language form field.
        /// </summary>
        private string GetCombinedLanguages()
        {
            return string.Join("+", selectedLanguages);
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the largest unit is reached. For
        /// example, 1536 gives "1.5 KB", 1048576 gives "1 MB" and 1000 stays "1000 Bytes".
        /// </summary>
        public string FormatBytes(long bytes)
        {
            if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes), "Byte value cannot be negative.");
            string[] sizes = { "Bytes", "KB", "MB", "GB", "TB", "PB", "EB" };
            double len = bytes;
            int order = 0;
            // The order bound keeps the index inside sizes; long.MaxValue only reaches about 8 EB,
            // so the loop stops before the bound matters.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            // The "0.##" format prints up to two decimals and drops trailing zeros, so 1.5 prints
            // as "1.5", not "1.50".
            return $"{len:0.##} {sizes[order]}";
        }

        private Action<string> onOcrCompleted;

        /// <summary>
        /// Subscribes first so completions that arrive during the awaits below still update the
        /// page, then loads the table and the save directory.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // The handler stays subscribed to the shared SignalR service until Dispose and is
            // called for any completed job. Only a selected file whose OperationId equals the
            // parsed id is marked done. The pending list is refreshed in every case.
            onOcrCompleted = async (id) => { 
                _ = Guid.TryParse(id, out Guid guid);
                // OperationId is set by StartProcess from the service's answer, which is what
                // links the event to a row.
                var file = selectedFiles.FirstOrDefault(i => i.OperationId == guid);
                if (file != null) file.Completed = true;
                await GetTransactions();
            };
            signalRService.OcrCompleted += onOcrCompleted;
            await GetTransactions();
            // The result is shown in the Save Directory panel and used by StartProcess for the
            // OutputFileName field.
            outputDirectory = await storageService.GetOrSetDefaulDirectory();
            StateHasChanged();
            base.OnInitialized();
        }

        /// <summary>
        /// Removing works because onOcrCompleted holds the same delegate instance that was added; a
        /// new lambda here would not match and the handler would stay attached.
        /// </summary>
        public void Dispose()
        {
            signalRService.OcrCompleted -= onOcrCompleted;
        }

        /// <summary>
        /// Called at start-up, after each accepted upload and on each completion event. It replaces
        /// the list, then asks for a re-render.
        /// </summary>
        private async Task GetTransactions()
        {
            ocrOperations = await ocrService.GetPendingOperations();
            StateHasChanged();
        }

        /// <summary>
        /// Maps the status to text through localizationService, not the static Translate used
        /// elsewhere. Any value outside the four listed cases shows as Unknown.
        /// </summary>
        private string GetStatus(OcrOperationStatus status)
        {
            switch (status)
            {
                case OcrOperationStatus.Pending:
                    return localizationService.T("Pending");
                case OcrOperationStatus.Processing:
                    return localizationService.T("Processing");
                case OcrOperationStatus.Failed:
                    return localizationService.T("Failed");
                case OcrOperationStatus.Completed:
                    return localizationService.T("Completed");
                default:
                    return localizationService.T("Unknown");
            }
        }

        /// <summary>
        /// Matches by FilePath, so when the same path was picked twice only the first entry is
        /// removed.
        /// </summary>
        private async Task RemoveFile(SelectedFile file)
        {
            var item = selectedFiles.FirstOrDefault(i => i.FilePath == file.FilePath);
            if (item != null)
                selectedFiles.Remove(item);
        }

        /// <summary>
        /// Clears the current selection before opening the picker, so a cancelled pick leaves no
        /// files. The platform map gives each OS its own identifier for TIFF files.
        /// </summary>
        private async Task SelectFile()
        {
            Reset();
            var customFileType = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                        {DevicePlatform.iOS, new[] { "public.tiff" }},
                        {DevicePlatform.Android, new[] { "image/tiff" }},
                        {DevicePlatform.WinUI, new[] { ".tiff", ".tif" } },
                        {DevicePlatform.MacCatalyst, new[] { "public.tiff" }}
                });

            var options = new PickOptions
            {
                PickerTitle = "Bir veya birden fazla TIFF dosyası seçin",
                FileTypes = customFileType
            };

            var result = await FilePicker.Default.PickMultipleAsync(options);
            // A null or empty result adds nothing and leaves the list empty.
            if (result != null && result.Any())
            {
                foreach (var file in result)
                {
                    // Each new row starts at "In queue", which the progress bar shows until an
                    // upload or completion changes it.
                    selectedFiles.Add(new SelectedFile { FilePath = file.FullPath, Progress = 0, Status = "In queue" });
                }
            }
        }

        /// <summary>
        /// Called from the Reset button and from SelectFile. Emptying the list is also the signal
        /// that stops a running upload loop.
        /// </summary>
        private void Reset()
        {
            selectedFiles.Clear();
            isProcessing = false;
        }

        /// <summary>
        /// Does nothing without files. With files but no languages it only shows an error and does
        /// not start.
        /// </summary>
        private async Task StartProcess()
        {
            if (selectedFiles != null && selectedFiles.Count > 0)
            {
                if (selectedLanguages.Count <= 0)
                {
                    languageSelectionError = Translate("Please select at least one language");
                    StateHasChanged();
                    return;
                }
                isProcessing = true;
                // Files are uploaded one at a time. Each request is awaited before the next file
                // is opened. A Reset or a new pick ends the run at the next file.
                foreach (var item in selectedFiles.ToList())
                {
                    if (!selectedFiles.Contains(item)) break;
                    // The using declarations keep the stream and form content open until the
                    // response is awaited, and dispose them at the end of each pass.
                    using var fileStream = File.OpenRead(item.FilePath);
                    using var content = new MultipartFormDataContent();
                    var fileContent = new StreamContent(fileStream);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
                    // Sends the file under the form field "File" with its own file name; the next
                    // two parts add OutputFileName and Language.
                    content.Add(fileContent, name: "File", fileName: Path.GetFileName(item.FilePath));
                    content.Add(new StringContent(Path.GetFileName(outputDirectory)), "OutputFileName");
                    content.Add(new StringContent(GetCombinedLanguages()), "Language");
                    var response = await ocrService.GetTiffOcrResultAsync(content);
                    if(response.IsSuccessStatusCode)
                    {
                        var responseString = await response.Content.ReadAsStringAsync();
                        // The answer gives the operation id and the remaining balance. A null
                        // result leaves the row at "In queue".
                        var result = JsonConvert.DeserializeObject<LongOcrResult>(responseString);
                        if (result != null)
                        {
                            item.Status = $"{Translate("Process started with id:")}{result.Id.ToString()[..8]}";
                            // Storing the id lets the SignalR handler find this row when the job
                            // completes.
                            item.OperationId = result.Id;
                            // Updates the shared balance from the service's figure before the
                            // table is reloaded.
                            await authState.SetBalance(result.BalanceLeft);
                            await GetTransactions();
                            StateHasChanged();
                        }
                    }
                    else
                    {
                        // A refused upload fails this file and shows the service's reason.
                        item.Status = "Failed";
                        // Reads the error body as an ApiResultModel and shows its ErrorMessage;
                        // when it is null or the body parses to null, the HTTP reason phrase is
                        // shown instead.
                        toastService.ShowToast("error", Translate("Error"), JsonConvert.DeserializeObject<ApiResultModel<LongOcrResult>>(await response.Content.ReadAsStringAsync())?.ErrorMessage ?? response.ReasonPhrase, 5000);
                        StateHasChanged();
                    }
                }
            }
        }
    }
}
