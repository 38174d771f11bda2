/*
 * Builds a metric project, opens it in a `UIApplication` and wraps it as `ExternalCommandData`, so
 * tests can run commands the way the host does. Each `Edit` call runs its change in its own
 * transaction and commits it. The creation helpers (`Pipe`, `Duct`, `GenericOpening`) rely on that
 * to add elements. `P` converts millimetre coordinates into internal feet through `Mm`. `Run`
 * executes a command and drains the dialog queue into one string.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace JALNOTIA.Tests
{
    /// <summary>A project in the host stand-in, opened in the UI, with helpers to place openings.</summary>
    internal sealed class TestModel
    {
        /// <summary>
        /// Revit's internal length unit is the foot (304.8 mm), so multiplying millimetres by this
        /// gives feet. For example, 1000 mm becomes about 3.2808.
        /// </summary>
        internal const double Mm = 1 / 304.8;

        internal TestModel(Application app = null)
        {
            App = app ?? new Application();
            Doc = App.NewProjectDocument(UnitSystem.Metric);
            UiApp = new UIApplication(App);
            UiApp.OpenAndActivateDocument(Doc);
            Data = new ExternalCommandData(UiApp);
            // Drains any dialogs shown during setup so that `Run` reports only those from the
            // command under test.
            TaskDialog.TakeShown();
        }

        internal Application App { get; }
        internal Document Doc { get; }
        internal UIApplication UiApp { get; }
        internal ExternalCommandData Data { get; }
        internal View View { get { return Doc.ActiveView; } }

        /// <summary>
        /// Commits right after `change` returns; the result is passed back so callers get the
        /// created element.
        /// </summary>
        internal T Edit<T>(Func<T> change)
        {
            using (var t = new Transaction(Doc, "test"))
            {
                t.Start();
                var result = change();
                t.Commit();
                return result;
            }
        }

        internal void Edit(Action change) { Edit(() => { change(); return 0; }); }

        internal Pipe Pipe(XYZ start, XYZ end, double diameterMm = 100)
        {
            return Edit(() =>
            {
                // Uses the first piping system type, pipe type and level found in the document.
                var pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(Doc, Of<PipingSystemType>().Id, Of<PipeType>().Id, Of<Level>().Id, start, end);
                // The diameter is given in millimetres and stored in feet.
                pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameterMm * Mm);
                return pipe;
            });
        }

        internal Duct Duct(XYZ start, XYZ end, double widthMm = 300, double heightMm = 200)
        {
            return Edit(() =>
            {
                // The rectangular type is picked by name because width and height are set below.
                var type = Elements<DuctType>().First(t => t.Name == "Rectangular Duct");
                var duct = Autodesk.Revit.DB.Mechanical.Duct.Create(Doc, Of<MechanicalSystemType>().Id, type.Id, Of<Level>().Id, start, end);
                duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(widthMm * Mm);
                duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(heightMm * Mm);
                return duct;
            });
        }

        /// <summary>A generic-model opening family instance (the family is loaded from a blank file).</summary>
        internal FamilyInstance GenericOpening(XYZ at, Element host = null)
        {
            return Edit(() =>
            {
                // The test family is loaded only on the first call; later calls reuse its symbol.
                var symbol = Elements<FamilySymbol>().FirstOrDefault(s => s.Family.Name == "JALNOTIA_TEST_OPENING");
                if (symbol == null)
                {
                    var path = Path.Combine(Path.GetTempPath(), "JALNOTIA_TEST_OPENING.rfa");
                    File.WriteAllText(path, "");
                    Family family;
                    Doc.LoadFamily(path, out family);
                    symbol = (FamilySymbol)Doc.GetElement(family.GetFamilySymbolIds().First());
                    // A family symbol must be active before an instance of it can be created.
                    symbol.Activate();
                }
                return Doc.Create.NewFamilyInstance(at, symbol, host, StructuralType.NonStructural);
            });
        }

        /// <summary>
        /// `First` throws if the document has no element of that class.
        /// </summary>
        internal T Of<T>() where T : Element { return Elements<T>().First(); }

        internal System.Collections.Generic.List<T> Elements<T>() where T : Element
        {
            // Unlike the tags lookup in TagsTests, this searches the whole document, not one view.
            return new FilteredElementCollector(Doc).OfClass(typeof(T)).Cast<T>().ToList();
        }

        /// <summary>Runs a command as the host does and returns its result and the dialogs it showed.</summary>
        internal Result Run(IExternalCommand command, out string text)
        {
            string message = "";
            var result = command.Execute(Data, ref message, new ElementSet());
            // Each dialog contributes its title and text, with separators between dialogs; the
            // command's message is appended last.
            text = string.Join("\n---\n", TaskDialog.TakeShown().Select(d => d.Title + "\n" + d.Text)) + message;
            return result;
        }

        internal static XYZ P(double xMm, double yMm, double zMm) { return new XYZ(xMm * Mm, yMm * Mm, zMm * Mm); }
    }
}
