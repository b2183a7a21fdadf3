/*
 * A Blazor page that lets the user pick PNG images, tick up to two OCR language codes and send
 * each image to an OCR service. Each returned PDF is saved into a default directory and recorded
 * in SQLite. BuildRenderTree draws the picker button, the selection summary, the language
 * checkboxes and one status row per file, all from the component's fields. Each handler changes
 * those fields and then asks for a render. StartProcess handles a snapshot of the picked files one
 * at a time: it uploads the image with the joined codes, reads a token and balance from the reply,
 * downloads the PDF with that token, writes it and logs it. A timer per file moves the bar forward
 * while the requests run.
 */
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Data;
using MAUI.Blazor.Entities;
using MAUI.Blazor.Models;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;

namespace MAUI.Blazor.Components.Pages.Converters
{
    [Route("/png-to-pdf")]
    public class PngToPdf : ComponentBase
    {
        /// <summary>
        /// Shows the error toasts and the final success toast, each for 5000 ms.
        /// </summary>
        [Inject]
        private ToastService toastService { get; set; }

        /// <summary>
        /// Supplies the default save directory in OnInitializedAsync.
        /// </summary>
        [Inject]
        private StorageService storageService { get; set; }

        /// <summary>
        /// Receives the remaining balance reported by the OCR reply after each successful upload.
        /// </summary>
        [Inject]
        private AuthenticationState authState { get; set; }

        /// <summary>
        /// Stores one record per saved PDF: its name, full path and recognised text.
        /// </summary>
        [Inject]
        private SqliteHelper sqliteHelper { get; set; }

        /// <summary>
        /// Used twice per file: once to upload the image and get a token, then once to download the
        /// PDF with that token.
        /// </summary>
        [Inject]
        private OcrService ocrService { get; set; }

        [Inject]
        private FolderPickerService folderPickerService { get; set; }

        [Inject]
        private FilePickerService filePickerService { get; set; }

        /// <summary>
        /// Each entry carries a path plus Progress, Completed and HasError. StartProcess updates
        /// these and the render reads them for each row; SelectFile replaces the whole list and
        /// RemoveFile drops entries by path.
        /// </summary>
        private List<SelectedFile> selectedFiles = new List<SelectedFile>();
        private string fileExtension;
        /// <summary>
        /// Holds the codes sent as the Language field. The two defaults already fill the
        /// two-language limit, so another box can be ticked only after one of these is cleared.
        /// </summary>
        private List<string> selectedLanguages = new List<string> { "tur", "eng+enm" };
        /// <summary>
        /// Keys are display names passed to Translate and used in checkbox ids. Values are the
        /// codes stored in selectedLanguages, and one value such as eng+enm can already hold two
        /// codes.
        /// </summary>
        private Dictionary<string, string> availableLanguages = new Dictionary<string, string>
        {
            {"İspanyolca", "spa+spa_old"},
            {"İngilizce", "eng+enm"},
            {"Portekizce", "por"},
            {"Rusça", "rus"},
            {"Türkçe", "tur"},
            {"Almanca", "deu"},
            {"Fransızca", "fra+frm"},
            {"İtalyanca", "ita+ita_old"},
            {"Azerice", "aze+aze_cyrl"},
            {"Boşnakça", "bos"},
            {"Bulgarca", "bul"},
            {"Çekce", "ces"},
            {"Danca", "dan"},
            {"Yunanca", "ell"},
            {"Fince", "fin"},
            {"İrlanda", "gle"},
            {"Hırvatça", "hrv"},
            {"Macarca", "hun"},
            {"Endonezce", "ind"},
            {"İzlanda", "isl"},
            {"Gürcüce", "kat"},
            {"Makedonca", "mkd"},
            {"Felemenkçe", "nld"},
            {"Norveççe", "nor"},
            {"Lehçe", "pol"},
            {"Rumence", "ron"},
            {"Arnavutça", "sqi"},
            {"İsveççe", "swe"},
            {"Ukrayna", "ukr"},
        };

        /// <summary>
        /// Null until the lookup in OnInitializedAsync returns. It is used both as displayed text
        /// and as the folder the PDFs are written to.
        /// </summary>
        private string? outputDirectory;
        private bool isProcessing;
        private string ocrResult;
        /// <summary>
        /// When non-null, the message shows in red under the checkboxes; any accepted tick or
        /// untick sets it back to null.
        /// </summary>
        private string? languageSelectionError;

        /// <summary>
        /// Sequence numbers stay fixed per source position so the diff can match elements across
        /// renders. The container, card and card-body opened here close only at the very end, after
        /// the file list.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>PNG to PDF</h3>\r\n");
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
            // This button stays enabled during a run. Picking again replaces the list that
            // StartProcess checks before each file.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectFile()));
            builder.AddContent(12, TranslationExtensions.Translate("Select File"));
            builder.CloseElement();
            builder.CloseElement();

            // The summary, save directory, language choices and Start button appear only once at
            // least one file is picked.
            if (selectedFiles != null && selectedFiles.Count > 0)
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "alert alert-secondary");
                builder.OpenElement(15, "p");
                builder.AddAttribute(16, "class", "mb-1");
                builder.OpenElement(17, "strong");
                builder.AddContent(18, TranslationExtensions.Translate("Selected File Count"));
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
                builder.AddContent(27, TranslationExtensions.Translate("Files will be saved to default directory as pdf files."));
                builder.CloseElement();
                builder.AddMarkupContent(28, "\r\n                    ");
                builder.OpenElement(29, "small");
                builder.AddContent(30, TranslationExtensions.Translate("Naming will be {file-name}-{today-date}.pdf"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "mb-3");
                builder.OpenElement(33, "label");
                builder.AddAttribute(34, "class", "form-label fw-bold");
                builder.AddContent(35, TranslationExtensions.Translate("Save Directory"));
                builder.AddContent(36, ":");
                builder.CloseElement();
                builder.AddMarkupContent(37, "\r\n                    ");
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "p-2 border rounded bg-light");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "id", "saveLocation");
                builder.AddAttribute(42, "class", "text-primary fw-semibold");
                // Shows nothing until the directory lookup has returned, because outputDirectory
                // starts as null.
                builder.AddContent(43, outputDirectory);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(44, "\r\n                ");

                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "mb-3");
                builder.OpenElement(47, "label");
                builder.AddAttribute(48, "class", "form-label fw-bold");
                builder.AddContent(49, TranslationExtensions.Translate("Select OCR Languages"));
                builder.AddContent(50, ":");
                builder.CloseElement();
                builder.AddMarkupContent(51, "\r\n                    ");
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "p-3 border rounded bg-light");
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "row");
                // Each render redraws every tick from selectedLanguages, so the list, not the
                // browser, decides which boxes are checked.
                foreach (var lang in availableLanguages)
                {
                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "class", "form-check col-2");
                    builder.OpenElement(58, "input");
                    builder.AddAttribute(59, "class", "form-check-input");
                    builder.AddAttribute(60, "type", "checkbox");
                    builder.AddAttribute(61, "value", lang.Value);
                    builder.AddAttribute(62, "id", "lang_" + lang.Key);
                    builder.AddAttribute(63, "checked", selectedLanguages.Any(c => c == lang.Value));
                    // The lambda captures this iteration's lang, so each box reports its own code.
                    builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnLanguageSelectionChanged(lang.Value, e)));
                    // The browser's own tick is taken into the last render, so a refused third
                    // language is unticked again by the next one.
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.AddMarkupContent(65, "\r\n                                    ");
                    builder.OpenElement(66, "label");
                    builder.AddAttribute(67, "class", "form-check-label");
                    builder.AddAttribute(68, "for", "lang_" + lang.Key);
                    builder.AddContent(69, TranslationExtensions.Translate(lang.Key));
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
                builder.AddMarkupContent(73, "\r\n                \r\n                ");

                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "d-flex justify-content-end");
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "class", "btn btn-danger px-4");
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartProcess));
                // Prevents a second run over the same files while one is under way.
                builder.AddAttribute(112, "disabled", isProcessing);
                builder.AddContent(79, TranslationExtensions.Translate("Start Conversion"));
                builder.CloseElement();
                builder.CloseElement();
            }

            // An empty list renders an empty row. Each entry shows its file name, a remove icon
            // when no run is active, and a status cell.
            if (selectedFiles != null)
            {
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "row mt-5");
                foreach (var selectedFile in selectedFiles)
                {
                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "col-12 py-2");
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "row");
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "class", "col-6");
                    builder.OpenElement(88, "p");
                    builder.AddContent(89, Path.GetFileName(selectedFile.FilePath));
                    // With the icons hidden during a run, only a new pick can take files out of
                    // the list while StartProcess walks it.
                    if (!isProcessing)
                    {
                        builder.OpenElement(90, "i");
                        builder.AddAttribute(91, "class", "bi bi-x-circle text-danger cursor-pointer mx-2");
                        builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFile(selectedFile)));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(93, "\r\n                                ");
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "class", "col-6");
                    builder.OpenElement(96, "div");
                    builder.AddAttribute(97, "class", "progress");
                    builder.AddAttribute(98, "role", "progressbar");
                    builder.AddAttribute(99, "aria-label", "Example with label");
                    builder.AddAttribute(100, "aria-valuenow", "25");
                    builder.AddAttribute(101, "aria-valuemin", "0");
                    builder.AddAttribute(102, "aria-valuemax", "100");
                    // Completed takes precedence over HasError, which takes precedence over the
                    // bar; Progress 0 means the run has not reached the file yet.
                    if (selectedFile.Completed)
                    {
                        builder.AddMarkupContent(103, "<div class=\"progress-bar bg-success text-black\" style=\"width: 100%\"><i class=\"bi bi-check text-info\"></i></div>");
                    }
                    else if (selectedFile.HasError)
                    {
                        builder.AddMarkupContent(104, "<div class=\"progress-bar bg-danger text-black\" style=\"width: 100%\" )\">OCR Yapılamadı.</div>");
                    }
                    else if (selectedFile.Progress >= 1)
                    {
                        builder.OpenElement(105, "div");
                        builder.AddAttribute(106, "class", "progress-bar bg-danger text-black");
                        // Width follows Progress directly; for example, Progress 37 gives width:
                        // 37% and the label 37%.
                        builder.AddAttribute(107, "style", "width: " + $"{selectedFile.Progress}%");
                        builder.AddContent(108, $"{selectedFile.Progress}%");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(109, "div");
                        builder.AddAttribute(110, "class", "w-100 text-align-center text-center");
                        builder.AddContent(111, TranslationExtensions.Translate("In queue"));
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
            builder.CloseElement();
        }

        /// <summary>
        /// Matches by FilePath rather than by reference and removes only the first match; a path
        /// that is not in the list is ignored.
        /// </summary>
        private async Task RemoveFile(SelectedFile file)
        {
            var itemToRemove = selectedFiles.FirstOrDefault(i => i.FilePath == file.FilePath);
            if (itemToRemove != null)
            {
                selectedFiles.Remove(itemToRemove);
            }
        }
        /// <summary>
        /// Expects a bool in e.Value, as a checkbox change sends. A tick is refused once two codes
        /// are listed, which leaves the list unchanged and sets the limit message. An untick
        /// removes the code, and removing an absent code changes nothing.
        /// </summary>
        private void OnLanguageSelectionChanged(string language, ChangeEventArgs e)
        {
            if ((bool)e.Value)
            {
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
        /// Joins with '+', so the defaults tur and eng+enm give tur+eng+enm. An empty list would
        /// give an empty string, but StartProcess stops before sending in that case.
        /// </summary>
        private string GetCombinedLanguages()
        {
            return string.Join("+", selectedLanguages);
        }

        /// <summary>
        /// The first render can happen before the directory lookup returns, so outputDirectory can
        /// still be null then. The renderer awaits this, so it renders again once the value is in,
        /// and a failure reaches it.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            outputDirectory = await storageService.GetOrSetDefaulDirectory();
            base.OnInitialized();
        }

        /// <summary>
        /// Clears the current list before opening the picker, so a cancelled pick leaves no files.
        /// Each picked file starts at Progress 0, which its row shows as In queue.
        /// </summary>
        private async Task SelectFile()
        {
            selectedFiles.Clear();
            var options = new PickOptions
            {
                PickerTitle = "Bir veya birden fazla dosya seçin",
                FileTypes = FilePickerFileType.Png
            };

            var results = await FilePicker.Default.PickMultipleAsync(options);
            // A null result and an empty result are both treated as no pick.
            if (results != null && results.Any())
            {
                foreach (var file in results)
                {
                    selectedFiles.Add(new SelectedFile
                    {
                        FilePath = file.FullPath,
                        Progress = 0
                    });
                }
            }
        }

        /// <summary>
        /// Files are handled one at a time, in list order. isProcessing hides the per-file remove
        /// icons and disables Start until the run ends; a new pick ends the run at the next file.
        /// </summary>
        private async Task StartProcess()
        {
            // Returns without touching any state and only writes to the console.
            if (selectedFiles == null || !selectedFiles.Any())
            {
                Console.WriteLine("Dosya seçilmedi veya kayıt konumu belirlenmedi.");
                return;
            }

            // Reached when both language boxes have been unticked; no file is sent.
            if (!selectedLanguages.Any())
            {
                languageSelectionError = TranslationExtensions.Translate("Please select at least one language");
                StateHasChanged();
                return;
            }

            isProcessing = true;

            try
            {
                // Walks a copy, so a new pick that changes selectedFiles does not break the
                // enumeration. The Contains check then ends the run at the first file no longer in
                // the list.
                foreach (var selectedFile in selectedFiles.ToList())
                {
                    if (!selectedFiles.Contains(selectedFile)) break;
                    // Each file waits 1.5 s before its bar appears at 1%, which turns its row from
                    // In queue into a bar.
                    await Task.Delay(1500);
                    selectedFile.Progress = 1;
                    StateHasChanged();
                    // Fires on a thread-pool thread every 500 ms, starting at once. Each tick adds
                    // 1 and caps at 100, so from 1 it reaches 100 after about 49.5 s. InvokeAsync
                    // moves the render onto the component's dispatcher.
                    using var timer = new Timer(state =>
                    {
                        if (selectedFile.Progress <= 100)
                        {
                            selectedFile.Progress++;
                            if (selectedFile.Progress > 100)
                            {
                                selectedFile.Progress = 100;
                            }
                            InvokeAsync(() =>
                            {
                                StateHasChanged();
                            });
                        }
                    }, null, 0, 500);
                    // The stream stays open until the iteration ends, after the upload has read
                    // it.
                    using var fileStream = File.OpenRead(selectedFile.FilePath);
                    using var content = new MultipartFormDataContent();
                    var fileContent = new StreamContent(fileStream);
                    fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("multipart/form-data");

                    // Sends three form fields: File with the image name, outputFileName with the
                    // last segment of outputDirectory (a/b/Output gives Output), and Language with
                    // the joined codes.
                    content.Add(fileContent, "File", Path.GetFileName(selectedFile.FilePath));
                    content.Add(new StringContent(Path.GetFileName(outputDirectory)), "outputFileName");
                    content.Add(new StringContent(GetCombinedLanguages()), "Language");

                    var response = await ocrService.GetOcrResultAsync(content);
                    if (response.IsSuccessStatusCode)
                    {
                        // The stages are marked at 50 after the upload reply, 75 after the
                        // download and 100 at the end; between marks the timer keeps counting up
                        // from the last value set.
                        selectedFile.Progress = 50;
                        StateHasChanged();
                        ocrResult = $"Dönüşüm başarılı! PDF kaydedildi: {outputDirectory}";
                        var resultContent = await response.Content.ReadAsStringAsync();

                        // If the body deserializes to null, reading data.Token throws, and the
                        // outer catch ends the run.
                        var data = JsonConvert.DeserializeObject<OcrResult>(resultContent);

                        var token = data.Token;
                        var ocrText = data.OcrText;
                        // The balance is updated before the download, so it changes even when the
                        // download then fails.
                        await authState.SetBalance(data.BalanceLeft);
                        var downloadResponse = await ocrService.DownloadWithToken(token);

                        if (downloadResponse.IsSuccessStatusCode)
                        {
                            selectedFile.Progress = 75;
                            StateHasChanged();
                            var fileBytes = await downloadResponse.Content.ReadAsByteArrayAsync();

                            // outputDirectory'nin salt okunabilir olmadığından emin olun
                            var directoryInfo = new DirectoryInfo(outputDirectory);
                            // Clears only the read-only flag on the folder itself and leaves its
                            // other attributes as they were.
                            if ((directoryInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            {
                                directoryInfo.Attributes &= ~FileAttributes.ReadOnly;
                            }

                            // Tarih ve dosya adını oluştur
                            var currentDate = DateTime.Now.ToString("dd.MM.yyyy-HH.mm");
                            var originalFileName = Path.GetFileNameWithoutExtension(selectedFile.FilePath);
                            // A file named scan.png becomes scan-dd.MM.yyyy-HH.mm.ocr.pdf, using
                            // local time to the minute.
                            var newFileName = $"{originalFileName}-{currentDate}.ocr.pdf";

                            // Dosyayı kaydet
                            var fullFilePath = Path.Combine(outputDirectory, newFileName);
                            await File.WriteAllBytesAsync(fullFilePath, fileBytes);

                            ocrResult = $"PDF başarıyla kaydedildi: {outputDirectory}";

                            // GetFileNameWithoutExtension strips only .pdf, so the stored name
                            // keeps the .ocr part, as in scan-dd.MM.yyyy-HH.mm.ocr.
                            sqliteHelper.AddOcrToSql(Path.GetFileNameWithoutExtension(newFileName), fullFilePath, ocrText);
                            selectedFile.Progress = 100;
                            selectedFile.Completed = true;
                            StateHasChanged();
                        }
                        else
                        {
                            // A failed download marks the file without a toast and without its own
                            // render call; the row shows the failure on the next render.
                            selectedFile.HasError = true;
                        }
                    }
                    else
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        ocrResult = $"Hata oluştu: {error}";
                        selectedFile.HasError = true;
                        // Uses ErrorMessage from a JSON error body, or the HTTP reason phrase when
                        // that yields null. A body that is not valid JSON makes DeserializeObject
                        // throw, which the outer catch turns into a toast and which ends the run.
                        toastService.ShowToast("error", TranslationExtensions.Translate("Error"), JsonConvert.DeserializeObject<ApiResultModel<OcrResult>>(error)?.ErrorMessage ?? response.ReasonPhrase, 5000);
                    }
                    // Each file gets its own timer, which is stopped after that file's requests and
                    // save have returned, or when they throw.
                    timer.Dispose();
                }

                // The toast appears after the loop finishes, when each file was saved.
                if (selectedFiles.All(f => f.Completed))
                    toastService.ShowToast("success", TranslationExtensions.Translate("OcrFeedbackTitle"), TranslationExtensions.Translate("OcrFeedbackWithoutName"), 5000);
            }
            catch (Exception ex)
            {
                // Any exception, whether from opening a file, a request, parsing or writing, ends
                // the whole run. Files not yet reached stay In queue, and the failing file keeps
                // its last progress without being marked HasError.
                ocrResult = $"Hata: {ex.Message}";
                toastService.ShowToast("error", TranslationExtensions.Translate("Error"), ex.Message, 5000);
            }
            finally
            {
                // Runs after an exception too, so Start is enabled again and the remove icons come
                // back on the render that follows the handler's completion.
                isProcessing = false;
            }
        }
    }
}
