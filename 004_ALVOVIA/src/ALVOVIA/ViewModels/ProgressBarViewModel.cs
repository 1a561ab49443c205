/*
 * Holds display settings for the shared progress bar partial; Id forms the element id
 * progressBar_{Id}, which live updates target.
 */
namespace ALVOVIA.ViewModels;
public class ProgressBarViewModel
{
    public required string Id { get; set; }
    public string? Label { get; set; }
    public bool IsIndented { get; set; }
    public string Color { get; set; } = "#007bff"; // màu sắc mặc định
    public int Height { get; set; } = 15;
    public string LabelFontSize { get; set; } = "1rem";
    public string CurrentText { get; set; } = "";
}
