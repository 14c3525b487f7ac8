/*
 * Wraps one MyXrefInformation for display in a list: its fields are exposed read-only, and a
 * checked flag raises a change notification, so a bound view can track which xrefs the user
 * selects.
 */
using ElviDor.Models;
using ElviDor.ViewModels;

namespace AutoCADXRefPlugin
{
  public class XRefDataItemViewModel : BaseViewModel
  {
    private MyXrefInformation xRefDataItem;
    private bool isChecked;
    public XRefDataItemViewModel(MyXrefInformation xRefDataItem, bool isChecked)
    {
      this.xRefDataItem = xRefDataItem;
      this.isChecked = isChecked;
    }
    
    public string FilePath
    {
      get { return xRefDataItem.Path; }
    }

    public string FileName
    {
      get { return xRefDataItem.Filename; }
    }

    public string Name
    {
      get { return xRefDataItem.Name; }
    }

    public string ParentFile
    {
      get { return xRefDataItem.ParentFilename; }
    }

    public string ImmParentFileName
    {
      get { return xRefDataItem.ImmParentFileName; }
    }

    public string[] ChildrenNames
    {
      get { return xRefDataItem.ChildrenNames; }
    }

    public MyXrefInformation XRefDataItem
    {
      get { return xRefDataItem; }
    }

    public bool IsChecked
    {
      get
      {
        return this.isChecked;
      }
      set
      {
        // A notification is raised only when the value actually changes.
        if (this.isChecked != value)
        {
          this.isChecked = value;
          OnPropertyChanged("IsChecked");
        }
      }
    }
    
  }
}
