using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    /// <summary>
    /// Review views: a clean or a context copy of the active view under a JALNOTIA view template
    /// (created on first use, reused after), or the architectural/structural opening views that
    /// OpeningHostViewsCommand makes for a mode.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CreateJalnotiaReviewViewCommand : IExternalCommand
    {
        private const string DialogTitle = "JALNOTIA - Review View";
        internal const string CleanTemplateName = "JALNOTIA - Openings Clean Review";
        internal const string ContextTemplateName = "JALNOTIA - Openings Context Review";

        /// <summary>What a context review hides: markers, furniture and the service runs.</summary>
        private static readonly BuiltInCategory[] ContextHidden =
        {
            BuiltInCategory.OST_Sections, BuiltInCategory.OST_Elev, BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Conduit
        };

        /// <summary>A clean review also hides the walls, floors, columns and links around the openings.</summary>
        private static readonly BuiltInCategory[] CleanHidden = ContextHidden.Concat(new[]
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_RvtLinks
        }).ToArray();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                JalnotiaLogService.CommandStart("Review View");
                var choice = new TaskDialog(DialogTitle) { MainInstruction = "Which review view?", CommonButtons = TaskDialogCommonButtons.Cancel };
                choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Clean review view", "Openings and their tags only.");
                choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Context review view", "Openings with the walls, floors and links around them.");
                choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Architectural/structural opening views", "Split the openings by host class, with background selection.");
                switch (choice.Show())
                {
                    case TaskDialogResult.CommandLink1:
                        return CreateReviewView(commandData.Application.ActiveUIDocument, true);
                    case TaskDialogResult.CommandLink2:
                        return CreateReviewView(commandData.Application.ActiveUIDocument, false);
                    case TaskDialogResult.CommandLink3:
                        var mode = new TaskDialog(DialogTitle) { MainInstruction = "Which opening views?", CommonButtons = TaskDialogCommonButtons.Cancel };
                        mode.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Architectural (block walls)");
                        mode.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Structural (concrete walls and structural floors)");
                        mode.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Both");
                        switch (mode.Show())
                        {
                            case TaskDialogResult.CommandLink1: return OpeningHostViewsCommand.Run(commandData, ref message, OpeningHostViewMode.Architectural);
                            case TaskDialogResult.CommandLink2: return OpeningHostViewsCommand.Run(commandData, ref message, OpeningHostViewMode.Structural);
                            case TaskDialogResult.CommandLink3: return OpeningHostViewsCommand.Run(commandData, ref message, OpeningHostViewMode.Both);
                            default: return Result.Cancelled;
                        }
                    default:
                        return Result.Cancelled;
                }
            }
            catch (Exception ex)
            {
                JalnotiaErrorService.Handle("Review View", "JALNOTIA-RV-001", ex);
                return Result.Failed;
            }
        }

        /// <summary>Duplicates the active view with detailing under the clean or context review template and opens it.</summary>
        internal static Result CreateReviewView(UIDocument uiDoc, bool clean)
        {
            Document doc = uiDoc.Document;
            View source = uiDoc.ActiveView;
            if (source == null || source.IsTemplate || !source.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing))
            {
                TaskDialog.Show(DialogTitle, "Open a plan, section or elevation that supports Duplicate with Detailing.");
                return Result.Cancelled;
            }
            int openings = OpeningHostViewCollector.Collect(doc, source).Count;
            if (openings == 0)
            {
                TaskDialog.Show(DialogTitle, "No local openings were found in the active view.");
                return Result.Cancelled;
            }

            string templateName = clean ? CleanTemplateName : ContextTemplateName;
            View review;
            bool created;
            using (Transaction tx = new Transaction(doc, "JALNOTIA Review View"))
            {
                tx.Start();
                // Matched by prefix, as Project Setup's check finds it.
                View template = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(x => x.IsTemplate && x.Name.StartsWith(templateName, StringComparison.OrdinalIgnoreCase));
                created = template == null;
                if (created)
                {
                    template = source.CreateViewTemplate();
                    template.Name = templateName;
                    foreach (var category in clean ? CleanHidden : ContextHidden)
                        template.SetCategoryHidden(new ElementId(category), true);
                }
                review = (View)doc.GetElement(source.Duplicate(ViewDuplicateOption.WithDetailing));
                review.Name = UniqueName(doc, source.Name + " - " + (clean ? "JALNOTIA Clean Review" : "JALNOTIA Context Review"));
                review.ViewTemplateId = template.Id;
                tx.Commit();
            }

            uiDoc.ActiveView = review;
            TaskDialog.Show(DialogTitle, "Created view: " + review.Name + "\nTemplate: " + templateName + (created ? " (created)" : " (reused)")
                + "\nOpenings in the source view: " + openings);
            JalnotiaLogService.CommandSuccess("Review View");
            return Result.Succeeded;
        }

        private static string UniqueName(Document doc, string name)
        {
            var names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            string candidate = name;
            for (int n = 2; names.Contains(candidate); n++) candidate = name + " (" + n + ")";
            return candidate;
        }
    }
}
