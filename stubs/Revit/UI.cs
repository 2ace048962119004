// Stand-in for the Revit API's Autodesk.Revit.UI.TaskDialog (a modal question to the user): no one
// is there to click, so the answer is set beforehand by a test or the start; the dialog is printed.
namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons { Ok = 1, Yes = 2, No = 4 }

    public enum TaskDialogResult { Ok, Yes, No }

    public class TaskDialog
    {
        public TaskDialog(string title) => Title = title;

        /// <summary>What the user answers the next dialogs that offer it; otherwise each takes its default button.</summary>
        public static TaskDialogResult? Answer { get; set; }

        public string Title { get; }
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.Ok;

        public TaskDialogResult Show()
        {
            var answer = Answer is { } a && Enum.TryParse<TaskDialogCommonButtons>(a.ToString(), out var button) && CommonButtons.HasFlag(button)
                ? a : DefaultButton;
            Console.WriteLine($"[{Title}] {MainInstruction} -> {answer}");
            return answer;
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
            => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }
}

// Stand-in for the Revit API's Autodesk.Revit.ApplicationServices.Application: the session and
// its open documents.
namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public IList<Document> Documents { get; } = new List<Document>();
    }
}
