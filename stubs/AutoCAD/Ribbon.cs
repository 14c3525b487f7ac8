// Stand-in for AutoCAD's ribbon library (AdWindows: Autodesk.Windows): tabs, panels, buttons and the
// quick-access toolbar, as plain objects.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard, Large }

    public class RibbonItem
    {
        public string Id { get; set; }

        public string Text { get; set; }

        public string Description { get; set; }

        public bool IsVisible { get; set; } = true;

        public bool IsEnabled { get; set; } = true;

        public bool ShowText { get; set; }

        public bool ShowImage { get; set; }

        public bool IsToolTipEnabled { get; set; }

        public object ToolTip { get; set; }

        public RibbonItemSize Size { get; set; }

        public ImageSource Image { get; set; }

        public ImageSource LargeImage { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public Orientation Orientation { get; set; }

        public ICommand CommandHandler { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }

        public object Content { get; set; }

        public bool IsHelpEnabled { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }

        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonTab
    {
        public string Title { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public class RibbonItemEventArgs : EventArgs
    {
    }

    public static class ComponentManager
    {
        /// <summary>
        /// Null until some code assigns it in this stub, whereas AutoCAD fills it in once the
        /// ribbon has been created.
        /// </summary>
        public static RibbonControl Ribbon { get; set; }

        public static ToolBars.QuickAccessToolBarSource QuickAccessToolBar { get; set; }

        /// <summary>
        /// Never raised in this stub, while AutoCAD raises it as ribbon items are initialized.
        /// </summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
    }
}

namespace Autodesk.Windows.ToolBars
{
    public class QuickAccessToolBarSource
    {
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();

        public void AddStandardItem(RibbonItem item)
        {
            Items.Add(item);
        }
    }
}
