using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;
using ElviDor.Helpers;
using ElviDor.Utility;
using ElviDor.Managers;
using ElviDor.Services;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

using System;
using System.Drawing;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;


namespace AutoCADXRefPlugin
{
    /// <summary>
    /// Represents the main plugin class which implements IExtensionApplication
    /// </summary>
    public class AutoCADXRefPlugin : IExtensionApplication
    {
        private AutoHidePaletteSet leftPanel;

        // Private field to store the instance of AutoCADXRefFeatureService
        private AutoCADXRefFeatureService autoCADXRefFeatureService;

        private readonly string currentWorkspaceVariableKey = "WSCURRENT";

        // Private field for API service
        private SeldedexAPIService seldedexAPIService;

        // Private field for custom action dispatcher service
        private AutoCADXRefWebViewCallbackService autoCADXRefWebViewCallbackService;

        ///<Summary>        
        /// Constant default height for the palette
        ///</Summary>        
        public const int DefaultHeight = 400;

        ///<Summary>        
        /// Constant minimum height for the palette
        ///</Summary>        
        public const int MinimumHeight = 350;

        ///<Summary>        
        /// Constant minimum width for the Parent panel
        ///</Summary>        
        public const int MinimumParentPaneWidth = 630;

        public ISeldedexWebViewHelper ViewHelper { get; private set; }

        /// <summary>
        /// Initializes the AutoCAD extension application.
        /// </summary>
        public void Initialize()
        {
            // Create an instance of AutoCADXRefFeatureService
            autoCADXRefFeatureService = new AutoCADXRefFeatureService();

            // Assign the API service instance
            seldedexAPIService = new SeldedexAPIService(new NetworkServiceManager());
            // The static dCUriManager is set here, before the callback service and view helper are
            // created, and it shares the same API service instance.
            UriHelper.dCUriManager = new DCUriManager(seldedexAPIService);

            // Assign the custom action dispatcher service instance
            autoCADXRefWebViewCallbackService = new AutoCADXRefWebViewCallbackService(autoCADXRefFeatureService, seldedexAPIService);

            // Create an instance of SeldedexWebViewHelper with the callback service object
            ViewHelper = new SeldedexWebViewHelper(autoCADXRefFeatureService, autoCADXRefWebViewCallbackService);

            // Initialise webview
            ViewHelper.Initialise();

            // Add DocumentActivated event handler
            Application.DocumentManager.DocumentActivated += OnDocumentActivated;

            // Add ribbon handler
            if (ComponentManager.Ribbon == null)
                ComponentManager.ItemInitialized += RibbonLoadedHandler;
            else
            {
                // This order matters: ViewHelper must exist before the ribbon is built, because
                // InitializeRibbonMenu creates the palette, and the palette takes its content from
                // ViewHelper.GetWebView.
                InitializeRibbonMenu();
                LoadQuickAccessMenu();
                SetSystemVariableEventHandlers();
            }
        }

        /// <summary>
        /// Terminates the plugin
        /// </summary>
        public void Terminate()
        {
            // Remove a DocumentActivated event handler
            Application.DocumentManager.DocumentActivated -= OnDocumentActivated;

            // Delete the temp directory
            Utils.RemoveDirectory(autoCADXRefWebViewCallbackService.GetUserDataFolder());
        }

        /// <summary>
        /// Ribbon Loaded Event Handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RibbonLoadedHandler(object sender, RibbonItemEventArgs e)
        {
            // Unsubscribe first so the ribbon is built only once, on the first ItemInitialized
            // event, even though that event can fire for many items.
            ComponentManager.ItemInitialized -= RibbonLoadedHandler;
            InitializeRibbonMenu();
            LoadQuickAccessMenu();
            SetSystemVariableEventHandlers();
        }

        /// <summary>
        /// This method sets any required SystemVariables change event handlers
        /// </summary>
        private void SetSystemVariableEventHandlers()
        {
            // Removing before adding keeps exactly one subscription, even if this method runs more
            // than once.
            Application.SystemVariableChanged -= OnApplicationSystemVariableChanged;
            Application.SystemVariableChanged += OnApplicationSystemVariableChanged;

            // The same remove-then-add pattern keeps the Changing handler from being attached
            // twice.
            Application.SystemVariableChanging -= OnApplicationSystemVariableChanging;
            Application.SystemVariableChanging += OnApplicationSystemVariableChanging;
        }

        /// <summary>
        /// Action to be taken when there is SystemVariableChanging event occured
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnApplicationSystemVariableChanging(object sender, SystemVariableChangingEventArgs e)
        {
            if (e.Name == currentWorkspaceVariableKey)
            {
            }
        }

        /// <summary>
        /// Action to be taken when there is SystemVariableChanged event occured
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnApplicationSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            // A workspace switch can drop the custom tab. InitializeRibbonMenu returns early while
            // the tab is still there, so calling it again adds no duplicate.
            if (e.Name == currentWorkspaceVariableKey)
            {
                InitializeRibbonMenu();
            }
            // This runs for every system variable change, not only workspace changes, so the
            // button's enabled state keeps following whether a document is open.
            LoadQuickAccessMenu();
        }


        /// <summary>
        /// This method shows the button in the QuickAccessToolBar, adding it when it is missing
        /// </summary>
        public void LoadQuickAccessMenu()
        {
            string buttonId = "SeldedexButtonId";
            Autodesk.Windows.ToolBars.QuickAccessToolBarSource qatSource = ComponentManager.QuickAccessToolBar;

            // Without a quick access toolbar, nothing is added or updated.
            if (qatSource != null)
            {
                // Find the button to hide/show
                Autodesk.Windows.RibbonItem buttonToHide = qatSource.Items.FirstOrDefault(i => string.Equals(i.Id, buttonId, StringComparison.OrdinalIgnoreCase));
                if (buttonToHide != null)
                {
                    buttonToHide.IsVisible = true;
                    // The button is enabled only while there is an active document.
                    buttonToHide.IsEnabled = Application.DocumentManager.MdiActiveDocument != null;
                }
                else
                {
                    // Create a command to launch the window
                    ICommand openQuickAccess = new SeldedexCommand(x => ShowDockPane());

                    // Generate the Ribbon Menu
                    var ribbonButton = GenerateRibbonButton("Connect to Seldedex", "", "Publish DWG file (including x-refs) to Seldedex CDE", openQuickAccess, SeldedexConstant.SeldedexLogo, SeldedexConstant.SeldedexLogo16);
                    ribbonButton.Id = buttonId;
                    if (Application.DocumentManager.MdiActiveDocument == null)
                    {
                        ribbonButton.IsEnabled = false;
                    }
                    else
                    {
                        ribbonButton.IsEnabled = true;
                    }
                    qatSource.AddStandardItem(ribbonButton);
                }
            }
        }

        /// <summary>
        /// This method creates the ribbon tab with its button and adds it to the Ribbon menus
        /// </summary>
        private void InitializeRibbonMenu()
        {
            // Create a ribbon tab
            RibbonTab ribbonTab = new RibbonTab()
            {
                Title = "Seldedex",
                Id = "SeldedexTabId",
                Name = "Seldedex",
            };

            // A tab only counts as present when both Id and Name match. This early return also
            // skips InitialisePalette, which is harmless because the palette is created only once.
            if (ComponentManager.Ribbon.Tabs.Any(t => t.Id == ribbonTab.Id && t.Name == ribbonTab.Name))
            {
                return;
            }

            // Create a ribbon panel source
            var panelSource = new RibbonPanelSource
            {
                Title = "Seldedex",
            };

            // Create a ribbon panel and assign the ribbon panel source
            var panel = new RibbonPanel
            {
                Source = panelSource,
            };
            ribbonTab.Panels.Add(panel);

            // Create a command to launch the window
            ICommand openQuickAccess = new SeldedexCommand(x => ShowDockPane());

            // Generate the Ribbon Menu
            var ribbonButton = GenerateRibbonButton("Connect to Seldedex", "", "Publish DWG file (including x-refs) to Seldedex CDE", openQuickAccess, SeldedexConstant.SeldedexLogo, SeldedexConstant.SeldedexLogo16);
            panelSource.Items.Add(ribbonButton);

            //Initialise the side palette
            InitialisePalette("Seldedex");

            // Add the ribbon tab to the AutoCAD ribbon
            ComponentManager.Ribbon.Tabs.Add(ribbonTab);
        }

        /// <summary>
        /// This method generates a <see cref="RibbonButton"/> object
        /// </summary>
        /// <param name="btnTitle"></param>
        /// <param name="btnDescription"></param>
        /// <param name="btnTooltip"></param>
        /// <param name="command"></param>
        /// <param name="imageName"></param>
        /// <param name="smallImageName"></param>
        /// <returns></returns>
        private RibbonButton GenerateRibbonButton(string btnTitle, string btnDescription, string btnTooltip, ICommand command, string imageName, string smallImageName)
        {
            // Create a ribbon button
            var btn = new RibbonButton()
            {
                Size = RibbonItemSize.Large,
                ShowText = true,
                ShowImage = true,
                IsToolTipEnabled = true,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Text = btnTitle,
                Description = btnDescription,
                ToolTip = new RibbonToolTip
                {
                    Title = btnTitle,
                    Content = btnTooltip,
                    IsHelpEnabled = false
                },
                CommandHandler = command
            };

            // A null or empty image name leaves that image unset.
            if (!string.IsNullOrEmpty(smallImageName))
            {
                btn.Image = Utils.GetImage(smallImageName);
            }

            if (!string.IsNullOrEmpty(imageName))
            {
                btn.LargeImage = Utils.GetImage(imageName);
            }

            return btn;
        }

        /// <summary>
        /// Sets up and initializes the 'leftPanel'.
        /// </summary>
        /// <param name="paletteName">The name to be used for the palette.</param>
        private void InitialisePalette(string paletteName)
        {
            // The palette is created once for the life of the plugin. Later ribbon rebuilds reuse
            // the existing instance.
            if (leftPanel != default)
            {
                return;
            }

            leftPanel = new AutoHidePaletteSet(paletteName)
            {
                Style = PaletteSetStyles.ShowCloseButton,
                TitleBarLocation = PaletteSetTitleBarLocation.Right
            };
            // Visible is forced on only for the docking step. The final visibility is the state
            // reported by WasVisibleBeforeSoftwareClose.
            leftPanel.Visible = true;
            leftPanel.Dock = DockSides.Right;
            leftPanel.Visible = leftPanel.WasVisibleBeforeSoftwareClose;
            leftPanel.AddVisual("Content", ViewHelper.GetWebView);
            leftPanel.MinimumSize = new System.Drawing.Size(MinimumParentPaneWidth, DefaultHeight);
            leftPanel.Size = new System.Drawing.Size(MinimumParentPaneWidth, DefaultHeight); // for the first time we need to set the size otherwise property min is not working
            leftPanel.SizeChanged += OnPaletteSetSizeChanged;
        }

        /// <summary>
        /// This method sets minimum size of palette
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPaletteSetSizeChanged(object sender, EventArgs e)
        {
            // Resize events from any other palette set are ignored.
            if (!Equals(sender, leftPanel))
            {
                return;
            }

            // The size is clamped up to at least 630 wide and 350 high. For example, 500x300
            // becomes 630x350, while 700x400 is left unchanged and causes no resize.
            var currentWidth = leftPanel.Size.Width;
            var currentHeight = leftPanel.Size.Height;

            // Check if the width is less than the minimum
            int newWidth = Math.Max(currentWidth, MinimumParentPaneWidth);
            int newHeight = Math.Max(currentHeight, MinimumHeight);
            if (newWidth != currentWidth || newHeight != currentHeight)
            {
                // Temporarily remove the event handler to prevent recursion
                leftPanel.SizeChanged -= OnPaletteSetSizeChanged;

                try
                {
                    // Resize the palette to the minimum width
                    leftPanel.MinimumSize = new Size(MinimumParentPaneWidth, MinimumHeight);
                    // Setting Size raises SizeChanged again, which is why the handler is detached
                    // first. The finally block re-attaches it even if a setter throws.
                    leftPanel.Size = new Size(newWidth, newHeight);
                }
                finally
                {
                    // Re-add the event handler
                    leftPanel.SizeChanged += OnPaletteSetSizeChanged;
                }
            }
        }

        /// <summary>
        /// This method triggers the show palette window request
        /// </summary>
        private void ShowDockPane()
        {
            // Only a palette that exists and is hidden is shown and focused. An already visible
            // palette is left as it is and does not get focus.
            if (leftPanel != default && !leftPanel.Visible)
            {
                leftPanel.Visible = true;
                leftPanel.Focus();
            }
        }

        /// <summary>
        /// This method handles the DocumentActivated event, which occurs when a document is activated in the AutoCAD environment.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data.</param>
        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            // The document check runs only when there is an active document.
            if (Application.DocumentManager.MdiActiveDocument != null)
            {
                // This method check the properties of the document and trigger the webview2 change
                autoCADXRefFeatureService.CheckDocumentUpdated();
            }
        }
    }
}
