/*
 * Queue entry for one chosen file, tracking status text (starting at "In queue"), progress, error,
 * completion and an optional operation id.
 */
namespace MAUI.Blazor.Models;

public class SelectedFile
{
    public string FilePath { get; set; }
    public string Status { get; set; } = "In queue";
    public int Progress { get; set; }
    public string ErrorMsg { get; set; }
    public bool HasError { get; set; }
    public bool Completed { get; set; }
    public Guid? OperationId { get; set; }
}
