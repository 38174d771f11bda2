// Stand-in of the CAD host's own part, and no more: reads an add-in manifest, loads the add-in,
// starts it with the API stand-in's UIControlledApplication, prints the ribbon it built, presses
// the buttons named on the command line as the host does (availability class first; a refused
// button does not run; then Execute on the open document), and shuts the add-in down. Dialogs
// print themselves (see the TaskDialog stand-in).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: RevitHost <manifest.addin> [button internal name ...]");
                return 2;
            }

            var manifest = Path.GetFullPath(args[0]);
            // Only the first AddIn entry whose Type is Application is loaded. Revit loads every
            // AddIn entry in a manifest, command entries included.
            var addIn = XDocument.Load(manifest).Descendants("AddIn").First(x => (string)x.Attribute("Type") == "Application");
            var assemblyPath = Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly"));
            var assembly = Assembly.LoadFrom(assemblyPath);
            var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType((string)addIn.Element("FullClassName"), true));

            var host = new Application();
            var controlled = new UIControlledApplication(host, new Guid((string)addIn.Element("AddInId")));
            Console.WriteLine("OnStartup: " + application.OnStartup(controlled));
            foreach (var tab in controlled.GetRibbonTabs())
            {
                Console.WriteLine("Tab " + tab);
                foreach (var panel in controlled.GetRibbonPanels(tab))
                {
                    Console.WriteLine("  Panel " + panel.Name);
                    foreach (PushButton button in panel.GetItems())
                        Console.WriteLine("    " + button.Name + " -> " + button.Data.ClassName
                            + (button.Data.AvailabilityClassName.Length > 0 ? " [" + button.Data.AvailabilityClassName + "]" : ""));
                }
            }

            var ui = new UIApplication(host);
            ui.OpenAndActivateDocument(host.NewProjectDocument(UnitSystem.Metric));
            foreach (var name in args.Skip(1))
                Press(assembly, controlled, ui, name);

            Console.WriteLine("OnShutdown: " + application.OnShutdown(controlled));
            return 0;
        }

        private static void Press(Assembly assembly, UIControlledApplication controlled, UIApplication ui, string name)
        {
            var button = controlled.GetRibbonTabs().SelectMany(controlled.GetRibbonPanels)
                .SelectMany(x => x.GetItems()).OfType<PushButton>().FirstOrDefault(x => x.Name == name);
            if (button == null)
            {
                Console.WriteLine("Button " + name + ": not on the ribbon.");
                return;
            }
            if (button.Data.AvailabilityClassName.Length > 0)
            {
                var availability = (IExternalCommandAvailability)Activator.CreateInstance(assembly.GetType(button.Data.AvailabilityClassName, true));
                // The category set is always empty here, as when nothing is selected. Revit passes
                // the categories of the elements currently selected.
                if (!availability.IsCommandAvailable(ui, new CategorySet()))
                {
                    Console.WriteLine("Button " + name + ": unavailable (" + button.Data.AvailabilityClassName + ").");
                    return;
                }
            }
            var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(button.Data.ClassName, true));
            string message = "";
            var result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            Console.WriteLine("Button " + name + ": " + result + (message.Length > 0 ? " (" + message + ")" : ""));
        }
    }
}
