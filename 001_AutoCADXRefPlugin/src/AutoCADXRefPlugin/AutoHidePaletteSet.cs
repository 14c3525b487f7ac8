/*
 * Keeps a palette set's visibility tied to document switching. Just before another document
 * activates, it records whether the palette is visible, unless it is on the start page with no
 * document. After activation, it shows the palette only if a document exists and the palette was
 * visible before. Visibility at shutdown is saved to and read back from the palette's
 * configuration.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADXRefPlugin
{
  public class AutoHidePaletteSet : PaletteSet
  {
    private DocumentCollection docs;
    private bool isInStartingPage;
    private bool wasVisibleBeforeDocChange;
    public bool WasVisibleBeforeSoftwareClose { get; private set; }
    public bool WasVisibleInLastWorkspace { get; set; }

    public AutoHidePaletteSet(string name) : base(name)
    {
      docs = Application.DocumentManager;
      docs.DocumentActivated += OnDocumentActivated;
      docs.DocumentToBeActivated += OnDocumentToBeActivated;
      this.Load += (o, e) => {
        WasVisibleBeforeSoftwareClose = System.Convert.ToBoolean(e.ConfigurationSection.ReadProperty("WasVisibleBeforeSoftwareClose", false));
      };

      this.Save += (o, e) => {
        e.ConfigurationSection.WriteProperty("WasVisibleBeforeSoftwareClose", this.Visible);
      };
    }

    private void OnDocumentToBeActivated(object sender, DocumentCollectionEventArgs e)
    {
      // Skipped on the start page, so the visibility recorded before reaching it is kept for the
      // next real document.
      if (!isInStartingPage)
        wasVisibleBeforeDocChange = this.Visible;
    }

    private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
    {
      // With no document, meaning the start page, the palette is hidden and the flag is set so the
      // next switch keeps the earlier state.
      this.Visible = e.Document != null && wasVisibleBeforeDocChange;
      isInStartingPage = e.Document == null;
    }
  }
}
