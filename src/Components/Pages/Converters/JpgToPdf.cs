/*
 * Renders a page where the user picks JPEG files, ticks up to two OCR languages and turns each
 * file into a PDF through the OCR service. The picked files live in selectedFiles as SelectedFile
 * rows, and their Progress, Completed and HasError values drive the per-file bars drawn in
 * BuildRenderTree. StartProcess walks a snapshot of that list one file at a time. For each file it
 * uploads the image with the joined language codes, reads back a token and the remaining balance,
 * downloads the PDF by token, writes it into the directory loaded in OnInitializedAsync and
 * records it through sqliteHelper. isProcessing stays set for the whole run; it disables the start
 * button and hides the remove icons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Data;
using MAUI.Blazor.Entities;
using MAUI.Blazor.Models;
using MAUI.Blazor.Services;
using MAUI.Blazor.Services.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;

namespace MAUI.Blazor.Components.Pages.Converters
{
    [Route("/jpg-to-pdf")]
    public class JpgToPdf : ComponentBase
    {
        [Inject] private ToastService toastService { get; set; }
        [Inject] private StorageService storageService { get; set; }
        [Inject] private AuthenticationState authState { get; set; }
        [Inject] private SqliteHelper sqliteHelper { get; set; }
        [Inject] private OcrService ocrService { get; set; }
        [Inject] private FolderPickerService folderPickerService { get; set; }
        [Inject] private FilePickerService filePickerService { get; set; }

        /// <summary>
        /// Starts empty and is only cleared or shrunk, never set to null, so the null checks in
        /// BuildRenderTree always pass. Each entry carries its own progress state, which both the
        /// render code and the timer in StartProcess mutate.
        /// </summary>
        private List<SelectedFile> selectedFiles = new List<SelectedFile>();
        private string? fileExtension;
        private string? outputDirectory;
        private bool isProcessing = false;

        /// <summary>
        /// Holds the last status text written by StartProcess, for success, service error or
        /// exception alike.
        /// </summary>
        string ocrResult;
        /// <summary>
        /// Two entries are ticked from the start, so the two-language limit is already reached and
        /// the user must untick one before ticking another. An entry such as "eng+enm" counts as
        /// one selection even though it holds two codes.
        /// </summary>
        List<string> selectedLanguages = new List<string> { "tur", "eng+enm" };
        /// <summary>
        /// Keys are display names, passed through Translate for the checkbox labels and used to
        /// build element ids. Values are the language codes sent to the service, and several of
        /// them already join two codes with "+".
        /// </summary>
        Dictionary<string, string> availableLanguages = new Dictionary<string, string>
        {
            {"İspanyolca","spa+spa_old"},
            {"İngilizce","eng+enm"},
            {"Portekizce","por"},
            {"Rusça","rus"},
            {"Türkçe","tur"},
            {"Almanca","deu"},
            {"Fransızca","fra+frm"},
            {"İtalyanca","ita+ita_old"},
            {"Azerice","aze+aze_cyrl"},
            {"Boşnakça","bos"},
            {"Bulgarca","bul"},
            {"Çekce","ces"},
            {"Danca","dan"},
            {"Yunanca","ell"},
            {"Fince","fin"},
            {"İrlanda","gle"},
            {"Hırvatça","hrv"},
            {"Macarca","hun"},
            {"Endonezce","ind"},
            {"İzlanda","isl"},
            {"Gürcüce","kat"},
            {"Makedonca","mkd"},
            {"Felemenkçe","nld"},
            {"Norveççe","nor"},
            {"Lehçe","pol"},
            {"Rumence","ron"},
            {"Arnavutça","sqi"},
            {"İsveççe","swe"},
            {"Ukrayna","ukr"}
        };
        /// <summary>
        /// Null hides the red message under the language box; any other value is shown there.
        /// </summary>
        string languageSelectionError;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The integer arguments are sequence numbers that Blazor's diff uses to match each
            // call to its source position. Keep each number fixed for its call when editing, and
            // give new calls unused numbers.
            builder.AddMarkupContent(0, "<h3>JPG/JPEG to PDF</h3>\r\n");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "container mt-5");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card-body");

            // file selection button
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "mb-3");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn btn-primary");
            // Going through EventCallback makes the component render again once SelectFile's pick
            // has finished, so the new list shows without an explicit StateHasChanged.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectFile()));
            builder.AddContent(12, "Select File".Translate());
            builder.CloseElement();
            builder.CloseElement();

            // The summary, directory, language and start sections appear only once at least one
            // file is picked. This is also why languageSelectionError set by StartProcess is
            // visible, since StartProcess returns early when no files are picked.
            if (selectedFiles != null && selectedFiles.Count > 0)
            {
                // selection summary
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
                // Shows how many rows are currently in selectedFiles, which drops as files are
                // removed.
                builder.AddContent(23, selectedFiles.Count);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(25, "p");
                builder.AddAttribute(26, "class", "mb-0 text-muted");
                builder.AddContent(27, "Files will be saved to default directory as pdf files.".Translate());
                builder.CloseElement();
                builder.OpenElement(29, "small");
                builder.AddContent(30, "Naming will be {file-name}-{today-date}.pdf".Translate());
                builder.CloseElement();
                builder.CloseElement();

                // save directory
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "mb-3");
                builder.OpenElement(33, "label");
                builder.AddAttribute(34, "class", "form-label fw-bold");
                builder.AddContent(35, "Save Directory".Translate());
                builder.AddContent(36, ":");
                builder.CloseElement();
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "p-2 border rounded bg-light");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "id", "saveLocation");
                builder.AddAttribute(42, "class", "text-primary fw-semibold");
                // This may be null on the first render, because OnInitializedAsync fills it without
                // the first render waiting for it.
                builder.AddContent(43, outputDirectory);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // OCR languages
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "mb-3");
                builder.OpenElement(46, "label");
                builder.AddAttribute(47, "class", "form-label fw-bold");
                builder.AddContent(48, "Select OCR Languages".Translate());
                builder.AddContent(49, ":");
                builder.CloseElement();
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "p-3 border rounded bg-light");
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "row");
                foreach (var lang in availableLanguages)
                {
                    // The id is built from the display name so the label's "for" attribute below
                    // can point at this checkbox.
                    string inputId = "lang_" + lang.Key;

                    builder.OpenElement(55, "div");
                    builder.AddAttribute(56, "class", "form-check col-2");
                    builder.OpenElement(57, "input");
                    builder.AddAttribute(58, "class", "form-check-input");
                    builder.AddAttribute(59, "type", "checkbox");
                    builder.AddAttribute(60, "value", lang.Value);
                    builder.AddAttribute(61, "id", inputId);
                    // The tick is derived from selectedLanguages on each render rather than kept
                    // by the browser.
                    builder.AddAttribute(62, "checked", selectedLanguages.Any(c => c == lang.Value));
                    // C# gives each foreach iteration its own lang, so each checkbox's handler
                    // reports its own code.
                    builder.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnLanguageSelectionChanged(lang.Value, e)));
                    // The browser's own tick is taken into the last render, so a refused third
                    // language is unticked again by the next one.
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.OpenElement(65, "label");
                    builder.AddAttribute(66, "class", "form-check-label");
                    builder.AddAttribute(67, "for", inputId);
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

                // start button
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "d-flex justify-content-end");
                builder.OpenElement(74, "button");
                builder.AddAttribute(75, "class", "btn btn-danger px-4");
                builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartProcess));
                // Prevents a second run over the same files while one is under way.
                builder.AddAttribute(110, "disabled", isProcessing);
                builder.AddContent(77, "Start Conversion".Translate());
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            // Lists each picked file with its remove icon and progress bar below the card, in pick
            // order.
            if (selectedFiles != null)
            {
                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "row mt-5");
                foreach (SelectedFile selectedFile in selectedFiles)
                {
                    builder.OpenElement(80, "div");
                    builder.AddAttribute(81, "class", "col-12 py-2");
                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "row");

                    // file name and remove icon
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "col-6");
                    builder.OpenElement(86, "p");
                    // Only the file name is shown, so two picks with the same name from different
                    // folders look alike.
                    builder.AddContent(87, Path.GetFileName(selectedFile.FilePath));
                    // Removal is offered only between runs, which keeps the StartProcess snapshot
                    // and the visible list in step.
                    if (!isProcessing)
                    {
                        builder.OpenElement(88, "i");
                        builder.AddAttribute(89, "class", "bi bi-x-circle text-danger cursor-pointer mx-2");
                        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveFile(selectedFile)));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    // progress
                    builder.OpenElement(92, "div");
                    builder.AddAttribute(93, "class", "col-6");
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "class", "progress");
                    builder.AddAttribute(96, "role", "progressbar");
                    builder.AddAttribute(97, "aria-label", "Example with label");
                    builder.AddAttribute(98, "aria-valuenow", "25");
                    builder.AddAttribute(99, "aria-valuemin", "0");
                    builder.AddAttribute(100, "aria-valuemax", "100");
                    // Branch order matters: a completed row shows the check even if other fields
                    // are set, an error wins over any progress, and Progress 0 means the file has
                    // not been reached yet.
                    if (selectedFile.Completed)
                    {
                        builder.AddMarkupContent(101, "<div class=\"progress-bar bg-success text-black\" style=\"width: 100%\"><i class=\"bi bi-check text-info\"></i></div>");
                    }
                    else if (selectedFile.HasError)
                    {
                        // Failure shows a full red bar with fixed text, whether the upload or the
                        // download failed.
                        builder.AddMarkupContent(102, "<div class=\"progress-bar bg-danger text-black\" style=\"width: 100%\" )\">OCR Yapılamadı.</div>");
                    }
                    else if (selectedFile.Progress >= 1)
                    {
                        // The number is used both as the bar width and as its label. For example,
                        // Progress 37 gives "width: 37%" and the text "37%".
                        string percent = $"{selectedFile.Progress}%";
                        builder.OpenElement(103, "div");
                        builder.AddAttribute(104, "class", "progress-bar bg-danger text-black");
                        builder.AddAttribute(105, "style", "width: " + percent);
                        builder.AddContent(106, percent);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(107, "div");
                        builder.AddAttribute(108, "class", "w-100 text-align-center text-center");
                        builder.AddContent(109, "In queue".Translate());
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
        }

        /// <summary>
        /// Accepts a tick only while fewer than two entries are selected. An untick always succeeds
        /// and clears any earlier error message.
        /// </summary>
        void OnLanguageSelectionChanged(string language, ChangeEventArgs e)
        {
            // A checkbox change event carries a bool that is true when the box became ticked.
            if ((bool)e.Value)
            {
                // Kullanıcı en fazla 2 dil seçebilmeli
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
                // Remove deletes the first matching code, and unticking a code that is not in the
                // list changes nothing.
                selectedLanguages.Remove(language);
            }

            languageSelectionError = null;
            StateHasChanged();
        }

        /// <summary>
        /// Joins the selected codes with "+"; for example, ["tur", "eng+enm"] gives "tur+eng+enm".
        /// An empty list gives an empty string, which StartProcess prevents by requiring at least
        /// one language.
        /// </summary>
        string GetCombinedLanguages()
        {
            return string.Join("+", selectedLanguages);
        }

        /// <summary>
        /// The first render can happen before the default directory has arrived; the renderer
        /// awaits this, so it renders again once it has, and a failure reaches it.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Runs before the default directory exists on screen. The awaited value is what
            // StartProcess writes into and what the directory box shows.
            outputDirectory = await storageService.GetOrSetDefaulDirectory();
            base.OnInitialized();
        }

        /// <summary>
        /// Matches by FilePath rather than by reference, so it removes the first row with that
        /// path. The page renders again afterwards because the call comes through an EventCallback.
        /// </summary>
        private async Task RemoveFile(SelectedFile file)
        {
            var existingFile = selectedFiles.FirstOrDefault(i => i.FilePath == file.FilePath);
            if (existingFile != null)
            {
                selectedFiles.Remove(existingFile);
            }
        }

        /// <summary>
        /// Each pick replaces the whole list instead of adding to it. If the picker returns
        /// nothing, the list stays empty and the page falls back to just the select button.
        /// </summary>
        private async Task SelectFile()
        {
            selectedFiles.Clear();

            // The picker offers only JPEG files, matching the page's purpose.
            var options = new PickOptions()
            {
                PickerTitle = "Bir veya birden fazla dosya seçin",
                FileTypes = FilePickerFileType.Jpeg
            };

            var result = await FilePicker.Default.PickMultipleAsync(options);
            if (result != null && result.Any())
            {
                foreach (var file in result)
                {
                    // New rows start at Progress 0, which the list renders as "In queue".
                    selectedFiles.Add(
                        new SelectedFile()
                        {
                            FilePath = file.FullPath,
                            Progress = 0
                        });
                }
            }
        }

        /// <summary>
        /// Runs the conversion for every picked file in turn. Each file's outcome is recorded on
        /// its own row, and only an exception ends the run early.
        /// </summary>
        private async Task StartProcess()
        {
            // Without files there is nothing to send, and the message goes only to the console,
            // not the page.
            if (selectedFiles == null || selectedFiles.Count <= 0)
            {
                Console.WriteLine("Dosya seçilmedi veya kayıt konumu belirlenmedi.");
                return;
            }
            // Required A Language
            if (selectedLanguages.Count <= 0)
            {
                // Shown in the language box's error slot, which exists because files are known to
                // be picked at this point.
                languageSelectionError = "Please select at least one language".Translate();
                StateHasChanged();
                return;
            }

            // Set before any await so the first render of the handler already shows the disabled
            // button and the hidden remove icons.
            isProcessing = true;
            try
            {
                // Files are processed one after another, in pick order.
                // A new pick during the run ends it at the next file.
                foreach (var selectedFile in selectedFiles.ToList())
                {
                    if (!selectedFiles.Contains(selectedFile)) break;
                    // Each file, the first included, waits 1.5 seconds before its upload begins.
                    await Task.Delay(1500);
                    // Moving Progress to 1 switches the row from "In queue" to a percentage bar.
                    selectedFile.Progress = 1;
                    StateHasChanged();

                    // With a zero due time and a 500 ms period, the timer adds 1% at once and then
                    // every half second, capped at 100. At that rate it takes about 25 seconds to
                    // pass 50 if the service is slow.
                    using var progressTimer = new Timer(_ =>
                    {
                        if (selectedFile.Progress > 100)
                            return;

                        selectedFile.Progress += 1;
                        if (selectedFile.Progress > 100)
                            selectedFile.Progress = 100;

                        // Timer callbacks run on thread-pool threads, so the re-render is sent
                        // through InvokeAsync to the component's dispatcher.
                        InvokeAsync(() =>
                        {
                            StateHasChanged();
                        });
                    }, null, 0, 500);

                    using (var fileStream = File.OpenRead(selectedFile.FilePath))
                    using (var content = new MultipartFormDataContent())
                    {
                        var fileContent = new StreamContent(fileStream);
                        // Sets the content type on the file part itself. The service receives
                        // three form fields named File, OutputFileName and Language.
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
                        content.Add(fileContent, "File", Path.GetFileName(selectedFile.FilePath));
                        // Sends Path.GetFileName of the output directory, which is the directory's
                        // last folder name.
                        content.Add(new StringContent(Path.GetFileName(outputDirectory)), "OutputFileName");
                        content.Add(new StringContent(GetCombinedLanguages()), "Language");

                        var resultMessage = await ocrService.GetOcrResultAsync(content);

                        if (resultMessage.IsSuccessStatusCode)
                        {
                            // The real milestones of 50, 75 and 100 overwrite whatever the timer
                            // has reached, and the timer keeps counting from each new value.
                            selectedFile.Progress = 50;
                            StateHasChanged();

                            ocrResult = $"Dönüşüm başarılı! PDF kaydedildi: {outputDirectory}";

                            var responseString = await resultMessage.Content.ReadAsStringAsync();
                            // The success body supplies the download token, the recognized text
                            // kept for the database and the remaining balance.
                            var ocrResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<OcrResult>(responseString);
                            var token = ocrResponse.Token;

                            string ocrText = ocrResponse.OcrText;

                            // The user's balance is updated from the service before the PDF is
                            // fetched, so it changes even if the download then fails.
                            await authState.SetBalance(ocrResponse.BalanceLeft);

                            // The PDF is fetched in a second request keyed by the token from the
                            // upload.
                            var downloadResult = await ocrService.DownloadWithToken(token);
                            if (downloadResult.IsSuccessStatusCode)
                            {
                                selectedFile.Progress = 75;
                                StateHasChanged();

                                var pdfBytes = await downloadResult.Content.ReadAsByteArrayAsync();

                                var directoryInfo = new DirectoryInfo(outputDirectory);

                                // Read Only özelliği var mı kontrol et ve kaldır
                                if ((directoryInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                {
                                    // Clears only the read-only flag and leaves the directory's
                                    // other attributes as they are.
                                    directoryInfo.Attributes &= ~FileAttributes.ReadOnly;
                                }
                                string dt = DateTime.Now.ToString("dd.MM.yyyy-HH.mm");
                                string fileNameOnly = Path.GetFileNameWithoutExtension(selectedFile.FilePath);
                                // The format gives names such as
                                // photo-<day.month.year-hour.minute>.ocr.pdf for photo.jpg.
                                // WriteAllBytesAsync overwrites, so a second file with the same
                                // base name saved within the same minute replaces the first.
                                string newFileName = fileNameOnly + "-" + dt + ".ocr.pdf";
                                string savePath = Path.Combine(outputDirectory, newFileName);
                                await File.WriteAllBytesAsync(savePath, pdfBytes);
                                ocrResult = $"PDF başarıyla kaydedildi: {outputDirectory}";
                                // The record's name drops only the final extension, so it ends in
                                // ".ocr"; the full path and the recognized text are stored
                                // alongside it.
                                sqliteHelper.AddOcrToSql(Path.GetFileNameWithoutExtension(newFileName), savePath, ocrText);
                                selectedFile.Progress = 100;
                                selectedFile.Completed = true;
                                StateHasChanged();
                            }
                            else
                            {
                                // A failed download marks the row as failed without setting
                                // Completed, which also blocks the success toast at the end.
                                selectedFile.HasError = true;
                                selectedFile.ErrorMsg = "İndirilemedi.";
                            }
                        }
                        else
                        {
                            // A rejected upload marks the row failed and shows the service's reason.
                            var errorContent = await resultMessage.Content.ReadAsStringAsync();
                            ocrResult = $"Hata oluştu: {errorContent}";
                            selectedFile.HasError = true;
                            // The body is parsed as ApiResultModel<OcrResult> for its
                            // ErrorMessage. If the parse yields null or the message is null, the
                            // HTTP reason phrase is shown instead. A body that is not valid JSON
                            // makes Newtonsoft throw into the catch below, which ends the run.
                            toastService.ShowToast("error", "Error".Translate(), Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResultModel<OcrResult>>(errorContent)?.ErrorMessage ?? resultMessage.ReasonPhrase, 5000);
                        }

                        // Stops the ticks before the next file starts. The using declaration
                        // disposes the timer again at the end of the iteration, which Timer
                        // allows.
                        progressTimer.Dispose();
                    }
                }

                // Shown once, after every file has been attempted, when each file was saved.
                if (selectedFiles.All(f => f.Completed))
                    toastService.ShowToast("success", "OcrFeedbackTitle".Translate(), "OcrFeedbackWithoutName".Translate(), 5000);
            }
            catch (Exception ex)
            {
                // Any exception, from file access, the service, JSON parsing or the disk write,
                // ends the whole run. Later files stay queued, and the current file keeps its
                // partial progress without being marked as failed.
                ocrResult = $"Hata: {ex.Message}";
                toastService.ShowToast("error", "Error".Translate(), ex.Message, 5000);
            }
            finally
            {
                // Reset on every exit path. Because StartProcess was invoked through an
                // EventCallback, the component renders again after it returns, which re-enables
                // the button and shows the remove icons.
                isProcessing = false;
            }
        }
    }
}
