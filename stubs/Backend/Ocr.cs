// Stands in for the app's web API: OCR with Tesseract, PDF and Word to TIFF with Ghostscript and
// LibreOffice, and the long OCR operations that run in the background.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR;

namespace Backend;

public enum OcrOperationStatus { Pending, Processing, Completed, Failed }

public class OcrOperation
{
    public Guid Id { get; init; }
    public int UserId { get; init; }
    public required string FilePath { get; init; }
    public long FileSize { get; init; }
    public int PageCount { get; init; }
    public OcrOperationStatus Status { get; set; }
    public string? ResultPath { get; set; }
    public string? ExtractedText { get; set; }
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public required string Language { get; init; }
    int downloaded;
    internal bool Downloaded => downloaded == 1;

    /// <summary>True for the first caller only, so two racing downloads give the PDF once.</summary>
    internal bool TakeDownload() => Interlocked.Exchange(ref downloaded, 1) == 0;
}

public static class Tools
{
    static readonly string WorkRoot = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ocr-backend-" + Environment.ProcessId)).FullName;

    /// <summary>A new folder for one request's files.</summary>
    public static string NewWorkDirectory() => Directory.CreateDirectory(Path.Combine(WorkRoot, Guid.NewGuid().ToString("N"))).FullName;

    public static async Task Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var stderr = process.StandardError.ReadToEndAsync();
        await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{program} failed ({process.ExitCode}): {(await stderr).Trim()}");
    }

    /// <summary>Tesseract with both pdf and txt outputs: the searchable PDF's path and the text.</summary>
    public static async Task<(string Pdf, string Text)> Ocr(string input, string language)
    {
        var outputBase = Path.Combine(Path.GetDirectoryName(input)!, "ocr");
        await Run("tesseract", input, outputBase, "-l", language, "pdf", "txt");
        return (outputBase + ".pdf", await File.ReadAllTextAsync(outputBase + ".txt"));
    }

    /// <summary>The pages of a PDF as one multi-page TIFF.</summary>
    public static async Task<string> PdfToTiff(string pdf)
    {
        var tiff = Path.ChangeExtension(pdf, ".tiff");
        await Run("gs", "-q", "-dNOPAUSE", "-dBATCH", "-dSAFER", "-sDEVICE=tiffg4", "-r300", "-sOutputFile=" + tiff, pdf);
        return tiff;
    }

    /// <summary>A Word document as PDF, through LibreOffice with a profile of this process's own.</summary>
    public static async Task<string> WordToPdf(string document)
    {
        var directory = Path.GetDirectoryName(document)!;
        await Run("soffice", "-env:UserInstallation=file://" + Path.Combine(WorkRoot, "libreoffice-profile"),
            "--headless", "--convert-to", "pdf", "--outdir", directory, document);
        var pdf = Path.ChangeExtension(document, ".pdf");
        return File.Exists(pdf) ? pdf : throw new InvalidOperationException("LibreOffice wrote no PDF.");
    }

    /// <summary>The number of images in a TIFF (its chain of IFDs); 0 when the bytes are no TIFF.</summary>
    public static int CountTiffPages(byte[] bytes)
    {
        if (bytes.Length < 8) return 0;
        bool little = bytes[0] == 'I' && bytes[1] == 'I';
        if (!little && !(bytes[0] == 'M' && bytes[1] == 'M')) return 0;
        uint U32(long at) => little ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan((int)at)) : BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan((int)at));
        ushort U16(long at) => little ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan((int)at)) : BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan((int)at));
        int pages = 0;
        long offset = U32(4);
        while (offset >= 8 && offset + 2 <= bytes.Length && pages < 100000)
        {
            long next = offset + 2 + 12L * U16(offset);
            if (next + 4 > bytes.Length) break;
            pages++;
            offset = U32(next);
        }
        return pages;
    }

    public static bool StartsWith(byte[] bytes, params byte[] magic) => bytes.AsSpan().StartsWith(magic);
}

/// <summary>Long OCR operations: queued, run one at a time in the background, their end sent to the
/// user's hub connections.</summary>
public class OcrOperations(IHubContext<OcrHub> hub)
{
    readonly ConcurrentDictionary<Guid, OcrOperation> operations = new();
    readonly SemaphoreSlim oneAtATime = new(1);

    public IEnumerable<OcrOperation> Of(User user) => operations.Values.Where(o => o.UserId == user.Id).OrderBy(o => o.CreatedAt);

    public OcrOperation? Find(User user, Guid id) => operations.TryGetValue(id, out var o) && o.UserId == user.Id ? o : null;

    public OcrOperation Queue(User user, string fileName, string input, long size, int pages, string language)
    {
        var operation = new OcrOperation
        {
            Id = Guid.NewGuid(), UserId = user.Id, FilePath = fileName, FileSize = size, PageCount = pages,
            Status = OcrOperationStatus.Pending, CreatedAt = DateTime.UtcNow, Language = language,
        };
        operations[operation.Id] = operation;
        _ = Task.Run(() => RunAsync(user, operation, input));
        return operation;
    }

    async Task RunAsync(User user, OcrOperation operation, string input)
    {
        await oneAtATime.WaitAsync();
        try
        {
            operation.Status = OcrOperationStatus.Processing;
            operation.UpdatedAt = DateTime.UtcNow;
            var (pdf, text) = await Tools.Ocr(input, operation.Language);
            operation.ResultPath = pdf;
            operation.ExtractedText = text;
            operation.Status = OcrOperationStatus.Completed;
        }
        catch (Exception ex)
        {
            operation.ErrorMessage = ex.Message;
            operation.Status = OcrOperationStatus.Failed;
        }
        finally
        {
            operation.UpdatedAt = DateTime.UtcNow;
            oneAtATime.Release();
        }
        await hub.Clients.Group(OcrHub.GroupOf(user.Email)).SendAsync("OcrCompleted", operation.Id.ToString());
    }
}

/// <summary>The app's hub: greets each connection and tells a user's connections when an
/// operation ends.</summary>
[Microsoft.AspNetCore.Authorization.Authorize]
public class OcrHub : Hub
{
    public static string GroupOf(string email) => "user:" + email.ToLowerInvariant();

    public override async Task OnConnectedAsync()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, GroupOf(Context.User!.FindFirst("email")!.Value));
        await Clients.Caller.SendAsync("Connected");
    }
}
