// Stand-in of the host's API (RevitAPIUI): the ribbon. Tabs, panels and buttons are recorded so
// the host stand-in can print them and press the buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; ClassName = className;
        }

        public string Text { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; } = "";
    }

    public abstract class RibbonItem
    {
        internal RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; } = "";
    }

    public class RibbonButton : RibbonItem
    {
        // Kept as objects so that the host can load buttons where WPF is missing (Mono).
        private object image, largeImage;

        internal RibbonButton(string name) : base(name) { }
        public ImageSource Image { get { return (ImageSource)image; } set { image = value; } }
        public ImageSource LargeImage { get { return (ImageSource)largeImage; } set { largeImage = value; } }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data) : base(data.Name) { Data = data; }

        /// <summary>What the host keeps to run the button: assembly, command class and availability class.</summary>
        public PushButtonData Data { get; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }

        public string Name { get; }
        internal string Tab { get; }

        /// <summary>The buttons in the order they were added (stacked ones included).</summary>
        public IList<RibbonItem> GetItems() { return items.ToList(); }

        public RibbonItem AddItem(RibbonItemData itemData) { return Add(itemData); }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2)
        {
            return new[] { Add(item1), Add(item2) };
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3)
        {
            return new[] { Add(item1), Add(item2), Add(item3) };
        }

        private RibbonItem Add(RibbonItemData data)
        {
            var push = data as PushButtonData;
            if (push == null) throw new ArgumentException("This stand-in has push buttons only.");
            if (items.Any(x => x.Name == data.Name)) throw new ArgumentException("The panel already has an item named " + data.Name + ".");
            var button = new PushButton(push);
            items.Add(button);
            return button;
        }
    }

    public partial class UIControlledApplication
    {
        private readonly List<string> tabs = new List<string>();
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.Contains(tabName)) throw new Exceptions.ArgumentException("The tab already exists.");
            tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.Contains(tabName)) throw new Exceptions.ArgumentException("The tab does not exist.");
            var panel = new RibbonPanel(tabName, panelName);
            panels.Add(panel);
            return panel;
        }

        /// <summary>The panels of a tab in the order they were created.</summary>
        public List<RibbonPanel> GetRibbonPanels(string tabName) { return panels.Where(x => x.Tab == tabName).ToList(); }

        /// <summary>The tabs add-ins created.</summary>
        public IList<string> GetRibbonTabs() { return tabs.ToList(); }
    }
}
