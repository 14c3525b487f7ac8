// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows: the dockable palette set and its saved settings.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, NameEditable = 16, ShowTabForSingle = 64 }

    public enum PaletteSetTitleBarLocation { Left, Right }

    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    public interface IConfigurationSection
    {
        object ReadProperty(string name, object defaultValue);
        void WriteProperty(string name, object value);
    }

    public class PalettePersistEventArgs : EventArgs
    {
        public PalettePersistEventArgs(IConfigurationSection configurationSection)
        {
            ConfigurationSection = configurationSection;
        }

        public IConfigurationSection ConfigurationSection { get; }
    }

    public delegate void PalettePersistEventHandler(object sender, PalettePersistEventArgs e);

    public class PaletteSet
    {
        private readonly Dictionary<string, Visual> visuals = new Dictionary<string, Visual>();
        private Size size;

        public PaletteSet(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Never raised in this stub, whereas AutoCAD raises Load and Save to read and write the
        /// palette set's saved settings.
        /// </summary>
        public event PalettePersistEventHandler Load;
        public event PalettePersistEventHandler Save;
        public event EventHandler SizeChanged;

        public string Name { get; }

        public PaletteSetStyles Style { get; set; }

        public PaletteSetTitleBarLocation TitleBarLocation { get; set; }

        public bool Visible { get; set; }

        public DockSides Dock { get; set; }

        public Size MinimumSize { get; set; }

        public Size Size
        {
            get => size;
            set
            {
                size = new Size(Math.Max(value.Width, MinimumSize.Width), Math.Max(value.Height, MinimumSize.Height));
                SizeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void AddVisual(string name, Visual control)
        {
            visuals[name] = control;
        }

        /// <summary>
        /// Does nothing here, unlike AutoCAD, which gives the palette set the focus.
        /// </summary>
        public void Focus()
        {
        }
    }
}
