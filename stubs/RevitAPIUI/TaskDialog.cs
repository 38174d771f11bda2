// Stand-in of the host's API (RevitAPIUI): task dialogs. A dialog prints its title, texts and
// buttons to standard output and answers with the next answer queued by a test or the host,
// else its default button, else its first command link, else its first common button.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult
    {
        None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8,
        CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    public class TaskDialog
    {
        private static readonly Queue<TaskDialogResult> Answers = new Queue<TaskDialogResult>();
        private static readonly List<TaskDialog> Shown = new List<TaskDialog>();
        private readonly List<KeyValuePair<TaskDialogCommandLinkId, string>> links = new List<KeyValuePair<TaskDialogCommandLinkId, string>>();

        public TaskDialog(string title) { Title = title ?? ""; }

        public string Title { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string ExpandedContent { get; set; } = "";
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.None;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        /// <summary>The answer this dialog gave.</summary>
        public TaskDialogResult Result { get; private set; }

        /// <summary>The dialog's texts joined, as a reader of standard output sees them.</summary>
        public string Text { get { return string.Join("\n", new[] { MainInstruction, MainContent, ExpandedContent }.Where(x => !string.IsNullOrEmpty(x))); } }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainInstruction)
        {
            links.Add(new KeyValuePair<TaskDialogCommandLinkId, string>(id, mainInstruction));
        }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainInstruction, string supportingText)
        {
            AddCommandLink(id, mainInstruction + (string.IsNullOrEmpty(supportingText) ? "" : " - " + supportingText));
        }

        public TaskDialogResult Show()
        {
            var buttons = Enum.GetValues(typeof(TaskDialogCommonButtons)).Cast<TaskDialogCommonButtons>()
                .Where(b => b != TaskDialogCommonButtons.None && CommonButtons.HasFlag(b)).ToList();
            // The title is printed exactly as set, and TitleAutoPrefix is ignored in this stub,
            // unlike Revit, which puts the add-in's name in front of the title when that property
            // is true.
            Console.WriteLine("[TaskDialog] " + Title);
            // MainIcon is never printed or used in this stub, while Revit shows the chosen icon in
            // the dialog.
            foreach (var text in new[] { MainInstruction, MainContent, ExpandedContent })
                if (!string.IsNullOrEmpty(text)) Console.WriteLine(text);
            foreach (var link in links) Console.WriteLine("  (" + link.Key + ") " + link.Value);
            if (buttons.Count > 0) Console.WriteLine("  [" + string.Join("] [", buttons) + "]");
            TaskDialogResult answer;
            lock (Answers)
            {
                if (Answers.Count > 0) answer = Answers.Dequeue();
                else if (DefaultButton != TaskDialogResult.None) answer = DefaultButton;
                else if (links.Count > 0) answer = (TaskDialogResult)(int)links[0].Key;
                else if (buttons.Count > 0) answer = (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), buttons[0].ToString());
                else answer = TaskDialogResult.Close;
                Result = answer;
                Shown.Add(this);
            }
            Console.WriteLine("  -> " + answer);
            return answer;
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = TaskDialogCommonButtons.Close }.Show();
        }

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        }

        /// <summary>Queues the answer the next dialog gives (as the user's click would).</summary>
        public static void QueueAnswer(TaskDialogResult answer) { lock (Answers) Answers.Enqueue(answer); }

        /// <summary>Every dialog shown since the last call, in order; clears the record and the queue.</summary>
        public static IList<TaskDialog> TakeShown()
        {
            lock (Answers)
            {
                var result = Shown.ToList();
                Shown.Clear();
                Answers.Clear();
                return result;
            }
        }
    }
}
