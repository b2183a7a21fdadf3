/*
 * Lets the user pick PDF files and choose up to two OCR languages, then sends each file through a
 * two-stage remote pipeline. First the PDF is uploaded for conversion to TIFF. The returned TIFF
 * is written to a temp file and uploaded again, with the language string and an output name, to
 * start a long-running OCR job. The job id that comes back is stored on the file's entry, and the
 * SignalR service's completion event, carrying that id, marks the entry done and reloads the
 * pending-operations table. Render state lives in a few fields (picked files, chosen languages,
 * processing flag, error text) that the handlers change before the page re-renders.
 */
using MAUI.Blazor.Data;
using MAUI.Blazor.Entities;
using MAUI.Blazor.Models;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MAUI.Blazor.Components.Pages.Converters
{
    /// <summary>
    /// Routable page at /pdf-to-pdf that builds its markup in code. Dispose unsubscribes from the
    /// SignalR service, so a closed page no longer reacts to completion events.
    /// </summary>
    [Route("/pdf-to-pdf")]
    public class PdfToPdf : ComponentBase, IDisposable
    {
        #region Services

        /// <summary>
        /// Receives the PDF upload in StartProcess; the response body is saved as a .tiff file and
        /// sent on for OCR.
        /// </summary>
        [Inject] private FileConverterService fileConverterService { get; set; }
        [Inject] private Services.SignalR.SignalRService signalRService { get; set; }

        /// <summary>
        /// Used only by GetStatus, to localize the operation status labels.
        /// </summary>
        [Inject] private LocalizationService localizationService { get; set; }
        /// <summary>
        /// Shows the error toast when an OCR request is refused.
        /// </summary>
        [Inject] private ToastService toastService { get; set; }
        /// <summary>
        /// Supplies the output directory once, at initialization.
        /// </summary>
        [Inject] private StorageService storageService { get; set; }
        /// <summary>
        /// Receives the remaining balance reported by each accepted OCR request.
        /// </summary>
        [Inject] private Contexts.AuthenticationState authState { get; set; }
        [Inject] private SqliteHelper sqliteHelper { get; set; }
        /// <summary>
        /// Starts OCR jobs from TIFF uploads and lists the pending operations shown in the table.
        /// </summary>
        [Inject] OcrService ocrService { get; set; }
        [Inject] private FolderPickerService folderPickerService { get; set; }
        [Inject] private FilePickerService filePickerService { get; set; }

        #endregion

        /// <summary>
        /// Files picked in the current round. Each entry carries its path and a status text shown
        /// in its progress bar. Once OCR starts, it also carries the operation id that the
        /// completion handler looks for.
        /// </summary>
        List<SelectedFile> selectedFiles = new List<SelectedFile>();
        /// <summary>
        /// Pending operations from the OCR service, replaced as a whole on every GetTransactions
        /// call; an empty list renders the "no running operations" text instead of the table.
        /// </summary>
        List<OcrOperation> ocrOperations = [];
        /// <summary>
        /// Holds dictionary values, not keys, in tick order. At most two are kept, and the defaults
        /// already fill both slots, so the user must untick one before ticking another.
        /// GetCombinedLanguages joins them with "+".
        /// </summary>
        List<string> selectedLanguages = new List<string> { "tur", "eng+enm" };

        /// <summary>
        /// Maps a display name to a language value. The key builds the checkbox id and the
        /// translated label; the value is what gets stored and sent. Some values already contain
        /// "+", so one tick can stand for more than one code.
        /// </summary>
        Dictionary<string, string> availableLanguages = new Dictionary<string, string>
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
        /// Loaded once at initialization and shown on screen; its last path segment is sent as
        /// OutputFileName with each OCR request.
        /// </summary>
        private string outputDirectory;

        /// <summary>
        /// True from the start of a run until Reset or a new pick. While set, the Start button is
        /// disabled, the per-file remove icons are hidden and the Reset button is shown.
        /// </summary>
        private bool isProcessing;
        /// <summary>
        /// Null hides the error line under the language grid. It is set by the two-language limit
        /// or by starting with no language, and cleared by any accepted tick change.
        /// </summary>
        private string languageSelectionError;

        /// <summary>
        /// The sequence numbers passed to the builder are fixed literals that Blazor's diff uses to
        /// match frames between renders. Elements emitted in loops reuse the same numbers for every
        /// item, and any new element needs numbers not already in use. The options block appears
        /// only once files are picked; the file list and the operations card follow it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>PDF to PDF</h3>\r\n");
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
            // Picking always starts a fresh selection, because SelectFile resets the list and the
            // flag before opening the picker.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectFile));
            builder.AddContent(12, "Select File".Translate());
            builder.CloseElement();
            builder.CloseElement();

            // The save location, language grid and action buttons appear only when at least one
            // file is picked.
            if (selectedFiles != null && selectedFiles.Count > 0)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "alert alert-secondary");
                builder.OpenElement(15, "p");
                builder.AddAttribute(16, "class", "mb-1");
                builder.OpenElement(17, "strong");
                builder.AddContent(18, "Selected File Count".Translate());
                builder.AddContent(19, ":");
                builder.CloseElement();
                builder.AddContent(20, " ");
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "id", "filePath");
                builder.AddContent(23, selectedFiles.Count);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(24, "\r\n                    ");
                builder.OpenElement(25, "p");
                builder.AddAttribute(26, "class", "mb-0 text-muted");
                builder.AddContent(27, "Files will be saved to default directory as pdf files.".Translate());
                builder.CloseElement();
                builder.AddMarkupContent(28, "\r\n                    ");
                builder.OpenElement(29, "small");
                builder.AddContent(30, "Naming will be {file-name}-{today-date}.pdf".Translate());
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "mb-3");
                builder.OpenElement(33, "label");
                builder.AddAttribute(34, "class", "form-label fw-bold");
                builder.AddContent(35, "Save Directory".Translate());
                builder.AddContent(36, ":");
                builder.CloseElement();
                builder.AddMarkupContent(37, "\r\n                    ");
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "p-2 border rounded bg-light");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "id", "saveLocation");
                builder.AddAttribute(42, "class", "text-primary fw-semibold");
                builder.AddContent(43, outputDirectory);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "mb-3");
                builder.OpenElement(46, "label");
                builder.AddAttribute(47, "class", "form-label fw-bold");
                builder.AddContent(48, "Select OCR Languages".Translate());
                builder.AddContent(49, ":");
                builder.CloseElement();
                builder.AddMarkupContent(50, "\r\n                    ");
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "p-3 border rounded bg-light");
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "row");
                // One checkbox per dictionary entry. "checked" reflects whether the value is in
                // selectedLanguages, so the render, not the browser, decides the final tick state.
                foreach (var lang in availableLanguages)
                {
                    builder.OpenElement(55, "div");
                    builder.AddAttribute(56, "class", "form-check col-2");
                    builder.OpenElement(57, "input");
                    builder.AddAttribute(58, "class", "form-check-input");
                    builder.AddAttribute(59, "type", "checkbox");
                    builder.AddAttribute(60, "value", lang.Value);
                    builder.AddAttribute(61, "id", "lang_" + lang.Key);
                    builder.AddAttribute(62, "checked", selectedLanguages.Any(c => c == lang.Value));
                    // The lambda captures the loop variable; foreach gives each iteration its own
                    // copy, so each checkbox reports its own language value.
                    builder.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnLanguageSelectionChanged(lang.Value, e)));
                    // The browser's own tick is taken into the last render, so a refused third
                    // language is unticked again by the next one.
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.AddMarkupContent(64, "\r\n                                ");
                    builder.OpenElement(65, "label");
                    builder.AddAttribute(66, "class", "form-check-label");
                    builder.AddAttribute(67, "for", "lang_" + lang.Key);
                    builder.AddContent(68, lang.Key.Translate());
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (languageSelectionError != null)
                {
                    builder.OpenElement(69, "div");
                    builder.AddAttribute(70, "class", "text-danger mt-2");
                    builder.AddContent(71, languageSelectionError);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "d-flex justify-content-end");
                // Reset is offered only during a run; StartProcess checks before each file whether
                // the entry is still in the list, so clearing the list stops the run.
                if (isProcessing)
                {
                    builder.OpenElement(74, "button");
                    builder.AddAttribute(75, "class", "btn btn-danger px-4 mx-3");
                    builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
                    builder.AddContent(77, "Reset".Translate());
                    builder.CloseElement();
                }
                builder.OpenElement(78, "button");
                builder.AddAttribute(79, "class", "btn btn-success px-4");
                // Disabling Start while processing keeps a second run from walking the same list
                // at the same time.
                builder.AddAttribute(80, "disabled", isProcessing);
                builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartProcess));
                builder.AddContent(82, "Start Conversion".Translate());
                builder.CloseElement();
                builder.CloseElement();
            }

            // Each picked file shows its name and a bar. The bar is green with "OCR Completed"
            // once the completion event has matched the file's operation id; otherwise it shows
            // the file's current status text.
            if (selectedFiles != null)
            {
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "row mt-5");
                foreach (var selectedFile in selectedFiles)
                {
                    builder.OpenElement(85, "div");
                    builder.AddAttribute(86, "class", "col-12 py-2");
                    builder.OpenElement(87, "div");
                    builder.AddAttribute(88, "class", "row");
                    builder.OpenElement(89, "div");
                    builder.AddAttribute(90, "class", "col-6");
                    builder.OpenElement(91, "p");
                    builder.AddContent(92, Path.GetFileName(selectedFile.FilePath));
                    // Removal is offered only while no run is active; during a run, only Reset or
                    // a new pick can empty the list.
                    if (!isProcessing)
                    {
                        builder.OpenElement(93, "i");
                        builder.AddAttribute(94, "class", "bi bi-x-circle text-danger cursor-pointer mx-2");
                        // Captures the entry itself; RemoveFile then matches by path, so with
                        // duplicate paths the first occurrence is removed.
                        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFile(selectedFile)));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(96, "\r\n                                ");
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "class", "col-6");
                    builder.OpenElement(99, "div");
                    builder.AddAttribute(100, "class", "progress");
                    builder.AddAttribute(101, "role", "progressbar");
                    builder.AddAttribute(102, "aria-label", "Example with label");
                    builder.AddAttribute(103, "aria-valuenow", "25");
                    builder.AddAttribute(104, "aria-valuemin", "0");
                    builder.AddAttribute(105, "aria-valuemax", "100");
                    if (selectedFile.Completed)
                    {
                        builder.OpenElement(106, "div");
                        builder.AddAttribute(107, "class", "progress-bar bg-success text-white font-weight-bold");
                        builder.AddAttribute(108, "style", "width: 100%");
                        builder.AddContent(109, "OCR Completed".Translate());
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(110, "div");
                        builder.AddAttribute(111, "class", "progress-bar bg-warn text-white font-weight-bold");
                        builder.AddAttribute(112, "style", "width: 100%");
                        builder.AddContent(113, selectedFile.Status.Translate());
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
            builder.AddMarkupContent(114, "\r\n\r\n    ");

            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "card my-3");
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "card-body");
            builder.OpenElement(119, "h6");
            builder.AddContent(120, "Operations In Process".Translate());
            builder.CloseElement();
            // The table is rendered only when the service reported at least one pending operation.
            if (ocrOperations.Count > 0)
            {
                builder.OpenElement(121, "table");
                builder.AddAttribute(122, "class", "table");
                builder.OpenElement(123, "thead");
                builder.OpenElement(124, "tr");
                builder.OpenElement(125, "th");
                builder.AddAttribute(126, "scope", "col");
                builder.AddContent(127, "Operation No".Translate());
                builder.CloseElement();
                builder.AddMarkupContent(128, "\r\n                            ");
                builder.OpenElement(129, "th");
                builder.AddAttribute(130, "scope", "col");
                builder.AddContent(131, "File Name".Translate());
                builder.CloseElement();
                builder.AddMarkupContent(132, "\r\n                            ");
                builder.OpenElement(133, "th");
                builder.AddAttribute(134, "scope", "col");
                builder.AddContent(135, "Page Count".Translate());
                builder.CloseElement();
                builder.AddMarkupContent(136, "\r\n                            ");
                builder.OpenElement(137, "th");
                builder.AddAttribute(138, "scope", "col");
                builder.AddContent(139, "File Size".Translate());
                builder.CloseElement();
                builder.AddMarkupContent(140, "\r\n                            ");
                builder.OpenElement(141, "th");
                builder.AddAttribute(142, "scope", "col");
                builder.AddContent(143, "Status".Translate());
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(144, "\r\n                    ");
                builder.OpenElement(145, "tbody");
                foreach (var operation in ocrOperations)
                {
                    builder.OpenElement(146, "tr");
                    builder.OpenElement(147, "th");
                    builder.AddAttribute(148, "scope", "row");
                    // Shows the first 8 characters of the id's default string form, e.g.
                    // "3f2504e0" for "3f2504e0-4f89-11d3-9a0c-0305e82c3301". The same prefix
                    // appears in the file's status once its job starts.
                    builder.AddContent(149, operation.Id.ToString().Substring(0, 8));
                    builder.CloseElement();
                    builder.AddMarkupContent(150, "\r\n                                ");
                    builder.OpenElement(151, "td");
                    builder.AddContent(152, Path.GetFileName(operation.FilePath));
                    builder.CloseElement();
                    builder.AddMarkupContent(153, "\r\n                                ");
                    builder.OpenElement(154, "td");
                    builder.AddContent(155, operation.PageCount);
                    builder.CloseElement();
                    builder.AddMarkupContent(156, "\r\n                                ");
                    builder.OpenElement(157, "td");
                    // For example, a 2,621,440-byte file is shown as "2.5 MB".
                    builder.AddContent(158, FormatBytes(operation.FileSize));
                    builder.CloseElement();
                    builder.AddMarkupContent(159, "\r\n                                ");
                    builder.OpenElement(160, "td");
                    builder.AddContent(161, GetStatus(operation.Status));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(162, "p");
                builder.AddContent(163, "No running operations in process".Translate());
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// For example, ["tur", "eng+enm"] gives "tur+eng+enm". An empty list would give "", but
        /// StartProcess refuses to start with no language, so that is never sent.
        /// </summary>
        private string GetCombinedLanguages()
        {
            return string.Join("+", selectedLanguages);
        }

        /// <summary>
        /// e.Value comes from a checkbox change and is cast to bool; the cast would throw for any
        /// other payload.
        /// </summary>
        private void OnLanguageSelectionChanged(string language, ChangeEventArgs e)
        {
            var isChecked = (bool)e.Value;
            if (isChecked)
            {
                // A refused tick leaves the list untouched and only shows the message; the
                // following re-render then unticks the box.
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
                // Unticking a value that is not in the list changes nothing, and the error is
                // still cleared below.
                selectedLanguages.Remove(language);
            }
            languageSelectionError = null;
            StateHasChanged();
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the unit list runs out, then prints
        /// at most two decimals with trailing zeros dropped. For example, 1536 gives 1.5 after one
        /// division, so "1.5 KB"; 1023 stays "1023 Bytes"; 0 gives "0 Bytes". Negative input
        /// throws.
        /// </summary>
        public string FormatBytes(long bytes)
        {
            if (bytes < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bytes), "Byte value cannot be negative.");
            }

            // Define units
            string[] units = { "Bytes", "KB", "MB", "GB", "TB", "PB", "EB" };
            double size = bytes;
            int unitIndex = 0;

            // Loop to convert to the next highest unit
            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }

            // Format the result with two decimal places and the appropriate unit
            return $"{size:0.##} {units[unitIndex]}";
        }

        /// <summary>
        /// Kept in a field so that Dispose removes the same delegate instance that was added; a
        /// fresh lambda in Dispose would not match, and the handler would stay subscribed.
        /// </summary>
        private Action<string> onOcrCompleted;

        /// <summary>
        /// Subscribes first, then loads the pending operations and the output directory. The
        /// directory stays null until its await completes, so a render before then shows an empty
        /// save location.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // The subscription is made on every initialization of the page and removed in
            // Dispose. The handler matches the notified id against the OperationId values set in
            // StartProcess.
            onOcrCompleted = async (id) =>
            {
                // When the id does not parse, docId is Guid.Empty and the lookup runs with that
                // value.
                Guid.TryParse(id, out var docId);
                // Only entries whose OCR request was accepted in this page instance carry an
                // OperationId that can match. The table is refreshed whether or not an entry
                // matched.
                var file = selectedFiles.FirstOrDefault(i => i.OperationId == docId);
                if (file != null)
                {
                    file.Completed = true;
                }
                await GetTransactions();
            };
            signalRService.OcrCompleted += onOcrCompleted;

            await GetTransactions();
            outputDirectory = await storageService.GetOrSetDefaulDirectory();
            StateHasChanged();
            base.OnInitialized();
        }

        /// <summary>
        /// If initialization never assigned the handler, removing null leaves the event unchanged.
        /// </summary>
        public void Dispose()
        {
            signalRService.OcrCompleted -= onOcrCompleted;
        }

        /// <summary>
        /// Replaces the whole list and re-renders. Called at initialization, after each accepted
        /// OCR request and on every completion event.
        /// </summary>
        private async Task GetTransactions()
        {
            ocrOperations = await ocrService.GetPendingOperations();
            StateHasChanged();
        }

        /// <summary>
        /// Any enum value outside the four listed falls through to "Unknown".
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

        /// <summary>
        /// Matches by file path rather than by instance, and removes only the first entry with that
        /// path.
        /// </summary>
        private async Task RemoveFile(SelectedFile file)
        {
            var selectedFile = selectedFiles.FirstOrDefault(i => i.FilePath == file.FilePath);
            if (selectedFile != null)
                selectedFiles.Remove(selectedFile);
        }

        /// <summary>
        /// Clears the previous selection and the processing flag before the picker opens.
        /// Cancelling the picker therefore leaves an empty list, and a run in progress stops at its
        /// next file. New entries start at "In queue" with no operation id.
        /// </summary>
        private async Task SelectFile()
        {
            Reset();
            // Each platform filters by its own kind of identifier: uniform type on iOS and Mac
            // Catalyst, MIME type on Android, and file extension on Windows.
            var fileType = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.iOS, new[] { "com.adobe.pdf" } },
            { DevicePlatform.Android, new[] { "application/pdf" } },
            { DevicePlatform.WinUI, new[] { ".pdf" } },
            { DevicePlatform.MacCatalyst, new[] { "com.adobe.pdf" } }
        });

            var options = new PickOptions
            {
                PickerTitle = "Bir veya birden fazla dosya seçin",
                FileTypes = fileType
            };

            var result = await FilePicker.Default.PickMultipleAsync(options);
            // A null or empty result adds nothing, leaving the list empty after the reset above.
            if (result != null && result.Any())
            {
                foreach (var file in result)
                {
                    selectedFiles.Add(new SelectedFile
                    {
                        FilePath = file.FullPath,
                        Progress = 0,
                        Status = "In queue"
                    });
                }
            }
        }

        /// <summary>
        /// Clears only the file list and the flag; the language choice, the error text and the
        /// operations table are kept.
        /// </summary>
        private void Reset()
        {
            selectedFiles.Clear();
            isProcessing = false;
        }

        /// <summary>
        /// Returns early when no files are picked, or when no language is chosen (after showing the
        /// error). Each file then goes through PDF upload, TIFF save, OCR request and temp-file
        /// cleanup, in that order.
        /// </summary>
        private async Task StartProcess()
        {
            if (selectedFiles == null || selectedFiles.Count <= 0) return;

            if (selectedLanguages.Count <= 0)
            {
                languageSelectionError = "Please select at least one language".Translate();
                StateHasChanged();
                return;
            }

            isProcessing = true;

            // Files are processed one after another. Each file's conversion and OCR request finish
            // before the next file starts. A Reset or a new pick ends the run at the next file.
            foreach (var item in selectedFiles.ToList())
            {
                // The ToList snapshot above lets the list be cleared during the awaits without
                // breaking the enumeration; this check is what stops the run.
                if (!selectedFiles.Contains(item)) break;
                await Task.Delay(500);
                item.Status = "Conversion to tiff started";
                StateHasChanged();
                // The PDF stays open until this file's OCR request and cleanup have finished,
                // because both stages sit inside this using block.
                using (var fileStream = System.IO.File.OpenRead(item.FilePath))
                using (var content = new MultipartFormDataContent())
                {
                    // Add the file stream to the content
                    var streamContent = new StreamContent(fileStream);
                    // The part is labelled multipart/form-data as its own content type and is sent
                    // under the form field "File" with the PDF's file name.
                    streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("multipart/form-data");
                    content.Add(streamContent, "File", Path.GetFileName(item.FilePath));
                    var response = await fileConverterService.ConvertPdfToTiff(content);

                    // A failed conversion returns from the whole method. Later files keep "In
                    // queue", and this file's new status appears at the next render.
                    if (!response.IsSuccessStatusCode)
                    {
                        item.Status = "Conversion to tiff failed";
                        return;
                    }

                    item.Status = "Conversion finished, starting ocr process";
                    StateHasChanged();

                    // Read the content of the converted file
                    var tempFilePath = Path.GetTempFileName();
                    var convertedContent = await response.Content.ReadAsByteArrayAsync();
                    var updatedFilePath = Path.ChangeExtension(tempFilePath, ".tiff");
                    await File.WriteAllBytesAsync(updatedFilePath, convertedContent);

                    using (var tiffStream = File.OpenRead(updatedFilePath))
                    using (var tiffReqContent = new MultipartFormDataContent())
                    {
                        // Add the file stream to the content
                        var tiffStreamContent = new StreamContent(tiffStream);
                        tiffStreamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("multipart/form-data");
                        // The TIFF part keeps the PDF's base name with a tiff extension; for
                        // example, report.pdf is sent as report.tiff.
                        tiffReqContent.Add(tiffStreamContent, "File", Path.ChangeExtension(Path.GetFileName(item.FilePath), "tiff"));

                        // For example, an output directory of C:\Docs\Out sends "Out"; a path
                        // ending in a separator sends an empty string.
                        tiffReqContent.Add(new StringContent(Path.GetFileName(outputDirectory)), "OutputFileName");
                        tiffReqContent.Add(new StringContent(GetCombinedLanguages()), "Language");
                        // Send the file for processing
                        var longOcrResponse = await ocrService.GetTiffOcrResultAsync(tiffReqContent);
                        // The body is read before the status check, so both branches can use it.
                        var longOcrResponseString = await longOcrResponse.Content.ReadAsStringAsync();

                        if (longOcrResponse.IsSuccessStatusCode)
                        {
                            // A body that deserializes to null leaves the status at "Conversion
                            // finished…" with no operation id, so the completion event can never
                            // mark this entry.
                            var ocrResult = JsonConvert.DeserializeObject<LongOcrResult>(longOcrResponseString);
                            if (ocrResult != null)
                            {
                                item.Status = "Process started with id:".Translate() + ocrResult.Id.ToString().Substring(0, 8);
                                // This is the id the completion handler compares against.
                                item.OperationId = ocrResult.Id;
                                // Stores the balance the service reported after this request.
                                await authState.SetBalance(ocrResult.BalanceLeft);
                                await GetTransactions();
                                StateHasChanged();
                            }
                        }
                        else
                        {
                            // A refused request fails this file and shows the service's reason.
                            item.Status = "Failed";
                            // Reads the body as an ApiResultModel wrapper; when it carries no
                            // ErrorMessage, the HTTP reason phrase is shown instead. The run then
                            // continues with the next file.
                            toastService.ShowToast("error", "Error".Translate(), JsonConvert.DeserializeObject<ApiResultModel<LongOcrResult>>(longOcrResponseString)?.ErrorMessage ?? longOcrResponse.ReasonPhrase, 5000);
                            StateHasChanged();
                        }
                    }

                    // Runs for both success and failure of the OCR request, after the TIFF stream
                    // has been disposed; the empty temp file goes with it.
                    if (File.Exists(updatedFilePath))
                    {
                        System.IO.File.Delete(updatedFilePath);
                    }
                    File.Delete(tempFilePath);
                }
            }
        }
    }
}
