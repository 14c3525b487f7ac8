/*
 * Builds the AutoCAD side of the plugin: it reports the active drawing's saved path, raises an
 * event when the active drawing changes, and gathers every external reference of the active
 * drawing into a flat list of MyXrefInformation. FindxRefDetail walks the host drawing's xref
 * graph, with the host at index 0 and one entry per DWG node after it. For the host and for each
 * nested drawing it also calls FindXrefGraphOtherThenDWG, which adds raster images and DWF, DGN
 * and PDF underlays as extra children and extra list entries. Graph nodes that have no loaded
 * database are dropped from the final list.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ElviDor.Helpers;
using ElviDor.Managers;
using ElviDor.Models;
using ElviDor.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADXRefPlugin
{
  public class AutoCADXRefFeatureService: AFeatureService
  {
    public static readonly string APPLICATION_TYPE_ID = "18";
    /// <summary>
    /// Name of the active document as of the last CheckDocumentUpdated call; it is empty before the
    /// first call and after a call made with no active document.
    /// </summary>
    private string previousFile = string.Empty;
    public override event EventHandler ActiveDocumentChanged;

    public override string ApplicationTypeId()
    {
      return APPLICATION_TYPE_ID;
    }

    public override string GetProductName()
    {
      return "autocad";
    }

    public override void ResetToDefaultState()
    {

    }

    /// <summary>
    /// The parsed user is stored in the shared SeldedexManager only when parsing succeeds, so a
    /// failed parse keeps the previous user.
    /// </summary>
    public override void OnLoginSuccess(string message)
    {
      if (ParserHelper.ParseLoginResponse(message, out UserDetail user))
      {
        SeldedexManager.Instance.User = user;
      }
    }

    /// <summary>
    /// A document counts as saved when its name contains a backslash, that is, when it is a full
    /// path rather than a bare default name; no active document or any exception gives false.
    /// </summary>
    public override bool IsCurrentFileSaved()
    {
      bool isValidFile = false;
      try
      {
        var documentManager = Application.DocumentManager;
        Document acadDoc = documentManager.MdiActiveDocument;
        if (acadDoc != null && acadDoc.Name.Contains(@"\"))
        {
          isValidFile = true;
        }
      }
      catch
      {

      }
      return isValidFile;
    }

    /// <summary>
    /// Returns the active document's full path, or an empty string when it is unsaved or absent.
    /// </summary>
    public override string GetCurrentFileDetail()
    {
      string saveFilePath = string.Empty;
      if (IsCurrentFileSaved())
      {
        var documentManager = Application.DocumentManager;
        Document acadDoc = documentManager.MdiActiveDocument;
        if (acadDoc != null)
        {
          saveFilePath = acadDoc.Name;
        }
      }
      return saveFilePath;
    }

    /// <summary>
    /// Returns an empty list when the drawing is unsaved; otherwise the host entry is first,
    /// followed by DWG xrefs and then non-DWG references.
    /// </summary>
    public override List<MyXrefInformation> GetCurrentDocumentXRefDetails()
    {
      List<MyXrefInformation> myXrefInformations = new List<MyXrefInformation>();
      if (IsCurrentFileSaved())
      {
        var documentManager = Application.DocumentManager;
        Document acadDoc = documentManager.MdiActiveDocument;
        if (acadDoc != null)
        {
          myXrefInformations = FindxRefDetail(acadDoc, acadDoc.Database);
        }
      }
      return myXrefInformations;
    }

    /// <summary>
    /// The first call only records the name. Later calls raise ActiveDocumentChanged when the
    /// active name differs from the recorded one, for example "A.dwg" then "B.dwg". With no active
    /// document the comparison yields null, which is not 0, so the event fires and the stored name
    /// becomes empty.
    /// </summary>
    public override void CheckDocumentUpdated()
    {
      if (!string.IsNullOrEmpty(previousFile))
      {
        var documentManager = Application.DocumentManager;
        if (documentManager.MdiActiveDocument?.Name.CompareTo(previousFile) != 0)
          ActiveDocumentChanged?.Invoke(this, EventArgs.Empty);
      }
      previousFile = Application.DocumentManager.MdiActiveDocument?.Name ?? "";
    }

    /// <summary>
    /// Everything is read inside one transaction on the host database. Each nested drawing is
    /// opened as a side database only to scan it for images and underlays.
    /// </summary>
    private List<MyXrefInformation> FindxRefDetail(Document doc, Database db)
    {
      MyXrefInformation[] XrefArray;
      MyXrefInformation[] NonDwgXrefArray;
      string[] temp;
      using (Transaction tr = db.TransactionManager.StartTransaction())
      {
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // Read All Xref Information
        XrefGraph xg = db.GetHostDwgXrefGraph(true);

        // One slot per graph node, with node 0 being the host drawing itself.
        XrefArray = new MyXrefInformation[xg.NumNodes];
        // This array is always replaced by the call below, which leaves it either null or holding
        // the host's non-DWG references.
        NonDwgXrefArray = new MyXrefInformation[1];
        MyXrefInformation MyXrefInformationObj = new MyXrefInformation();
        XrefGraphNode xRefNode = xg.GetXrefNode(0);
        MyXrefInformationObj.Name = xRefNode.Name;
        // The host entry takes its paths from the document name, and its status is always
        // Resolved.
        MyXrefInformationObj.Path = doc.Name;
        MyXrefInformationObj.Filename = Path.GetFileName(MyXrefInformationObj.Path);

        MyXrefInformationObj.isCreatedInTree = false;

        MyXrefInformationObj.DrawingPath = doc.Name;
        MyXrefInformationObj.ParentFilename = Path.GetFileName(MyXrefInformationObj.DrawingPath);
        MyXrefInformationObj.Status = ConvertToMyXrefStatus(XrefStatus.Resolved);
        MyXrefInformationObj.IsNested = xRefNode.IsNested;
        MyXrefInformationObj.IsOverlay = false;
        // Sized to the outgoing edge count; slots for children that are not matched stay null.
        temp = new string[xRefNode.NumOut];
        if (!xRefNode.NumOut.Equals(0))
        {
          int i = 0;
          for (int j = 0; j < xRefNode.NumOut; j++)
          {
            int childPosition = FindGraphLocation(xRefNode.Out(j), xg);
            if (!childPosition.Equals(-1))
            {
              temp[i] = xg.GetXrefNode(childPosition).Name;
              i++;
            }
          }
        }
        // Check raster images and DWF, DGN and PDF underlays
        FindXrefGraphOtherThenDWG(doc, db, ref temp, ref NonDwgXrefArray);
        MyXrefInformationObj.ChildrenNames = temp;
        XrefArray[0] = MyXrefInformationObj;
        // Holds indexes of graph nodes that have no database, so they can be removed once the
        // array is complete.
        ArrayList removeList = new ArrayList();
        if (xg.NumNodes > 1)
        {
          for (int k = 1; k < xg.NumNodes; k++)
          {
            xRefNode = xg.GetXrefNode(k);
            BlockTableRecord bTR = (BlockTableRecord)tr.GetObject(xRefNode.BlockTableRecordId, OpenMode.ForRead);
            MyXrefInformationObj = new MyXrefInformation();
            // An empty placeholder keeps XrefArray aligned with graph indexes until the removal
            // step.
            if (xRefNode.Database == null)
            {
              removeList.Add(k);
              XrefArray[k] = MyXrefInformationObj;
            }
            else
            {
              MyXrefInformationObj.Name = xRefNode.Name;
              MyXrefInformationObj.Path = xRefNode.Database.Filename;
              MyXrefInformationObj.Filename = Path.GetFileName(MyXrefInformationObj.Path);
              MyXrefInformationObj.isCreatedInTree = false;

              // DrawingPath is taken from the host database for every node, nested or not.
              MyXrefInformationObj.DrawingPath = db.Filename;
              MyXrefInformationObj.ParentFilename = Path.GetFileName(MyXrefInformationObj.DrawingPath);
              string foundAtPath = "";
              if (xRefNode.XrefStatus == XrefStatus.Unresolved)
              {
                if (string.IsNullOrEmpty(foundAtPath))
                {
                  MyXrefInformationObj.Status = ConvertToMyXrefStatus(XrefStatus.Unresolved);
                }
                else
                {
                  MyXrefInformationObj.Status = ConvertToMyXrefStatus(XrefStatus.Resolved);
                }
              }
              else
              {
                MyXrefInformationObj.Status = ConvertToMyXrefStatus(xRefNode.XrefStatus);
              }
              if (MyXrefInformationObj.Status == ConvertToMyXrefStatus(XrefStatus.Resolved))
              {
                MyXrefInformationObj.FoundAtPath = foundAtPath;
              }
              MyXrefInformationObj.IsNested = xRefNode.IsNested;
              MyXrefInformationObj.IsOverlay = bTR.IsFromOverlayReference;
              // OwnerNames come from incoming edges, meaning the drawings that reference this
              // node.
              if (!xRefNode.NumIn.Equals(0))
              {
                temp = new string[xRefNode.NumIn];
                int i = 0;
                for (int j = 0; j < xRefNode.NumIn; j++)
                {
                  int childPosition = FindGraphLocation(xRefNode.In(j), xg);
                  if (!childPosition.Equals(-1))
                  {
                    temp[i] = xg.GetXrefNode(childPosition).Name;
                    i++;
                  }
                }
                MyXrefInformationObj.OwnerNames = temp;
              }
              // Reset so that a node without outgoing edges does not pass its owner names to the
              // scan below as children.
              temp = null;
              if (!xRefNode.NumOut.Equals(0))
              {
                temp = new string[xRefNode.NumOut];
                int i = 0;
                for (int j = 0; j < xRefNode.NumOut; j++)
                {
                  int childPosition = FindGraphLocation(xRefNode.Out(j), xg);
                  if (!childPosition.Equals(-1))
                  {
                    temp[i] = xg.GetXrefNode(childPosition).Name;
                    i++;
                  }
                }
                MyXrefInformationObj.ChildrenNames = temp;
              }
              // The xref file is read into a separate database so its own images and underlays can
              // be listed; that database is disposed after the scan.
              using (Database xrefDB = new Database(false, true))
              {
                xrefDB.ReadDwgFile(MyXrefInformationObj.Path, FileOpenMode.OpenForReadAndAllShare, true, "");
                MyXrefInformation[] childArray = null;
                FindXrefGraphOtherThenDWG(doc, xrefDB, ref temp, ref childArray);
                if (temp != null && temp.Length > 0)
                {
                  MyXrefInformationObj.ChildrenNames = temp;
                }
                if (childArray != null && childArray.Length > 0)
                {
                  // The array grows by copying, for example 2 existing entries plus 3 new ones
                  // gives a new array of 5.
                  if (NonDwgXrefArray == null)
                  {
                    NonDwgXrefArray = new MyXrefInformation[childArray.Length];
                    childArray.CopyTo(NonDwgXrefArray, 0);
                  }
                  else
                  {
                    MyXrefInformation[] TempXrefArray = new MyXrefInformation[NonDwgXrefArray.Length];
                    NonDwgXrefArray.CopyTo(TempXrefArray, 0);
                    NonDwgXrefArray = new MyXrefInformation[NonDwgXrefArray.Length + childArray.Length];
                    TempXrefArray.CopyTo(NonDwgXrefArray, 0);
                    childArray.CopyTo(NonDwgXrefArray, TempXrefArray.Length);
                  }
                }
              }
              XrefArray[k] = MyXrefInformationObj;
            }
          }
        }
        // Non-DWG entries are appended after all graph slots, so the indexes in removeList still
        // point at the placeholders.
        if (NonDwgXrefArray != null && NonDwgXrefArray.Length > 0)
        {
          MyXrefInformation[] TempXrefArray = new MyXrefInformation[XrefArray.Length];
          XrefArray.CopyTo(TempXrefArray, 0);
          XrefArray = new MyXrefInformation[XrefArray.Length + NonDwgXrefArray.Length];
          TempXrefArray.CopyTo(XrefArray, 0);
          NonDwgXrefArray.CopyTo(XrefArray, TempXrefArray.Length);
        }
        // For example, with 4 graph nodes, 2 non-DWG entries and node 2 lacking a database, the 6
        // entries become 5, with index 2 dropped.
        if (removeList.Count > 0)
        {
          MyXrefInformation[] TempXrefArray = new MyXrefInformation[XrefArray.Length - removeList.Count];
          int index1 = 0;
          int index2 = 0;
          while (index1 < XrefArray.Length)
          {
            if (!(removeList.Contains(index1)))
            {
              TempXrefArray[index2++] = XrefArray[index1];
            }
            index1++;
          }
          XrefArray = new MyXrefInformation[TempXrefArray.Length];
          TempXrefArray.CopyTo(XrefArray, 0);
        }
      }
      return XrefArray.ToList();
    }

    /// <summary>
    /// A linear scan that returns the index of the first graph node equal to xr.
    /// </summary>
    private int FindGraphLocation(GraphNode xr, XrefGraph XrGph)
    {
      int i = 0;
      for (i = 0; i < XrGph.NumNodes; i++)
      {
        if (XrGph.Node(i).Equals(xr))
        {
          break;
        }
      }
      return i;
    }

    /// <summary>
    /// Collects the loaded image and underlay files of db. Their short names are appended to
    /// tempArray, and childArray receives one entry each, or null when none are found, in which
    /// case tempArray is left unchanged.
    /// </summary>
    private void FindXrefGraphOtherThenDWG(Document doc, Database db, ref string[] tempArray, ref MyXrefInformation[] childArray)
    {
      ArrayList refList = new ArrayList();
      // The document lock is held because the definitions below are opened for write.
      using (doc.LockDocument())
      {
        // Start a transaction on the Database
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
          DBDictionary nodDictionary = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
          // These are the named-object dictionaries for DWF underlays, DGN underlays, raster
          // images and PDF underlays; missing ones are skipped.
          string[] namespaceList = new string[] { "ACAD_DWFDEFINITIONS", "ACAD_DGNDEFINITIONS", "ACAD_IMAGE_DICT", "ACAD_PDFDEFINITIONS" };
          string imageName = "";
          foreach (string namespaceItem in namespaceList)
          {
            if (nodDictionary.Contains(namespaceItem))
            {
              try
              {
                bool rasterImage = false;
                if (namespaceItem == "ACAD_IMAGE_DICT")
                {
                  rasterImage = true;
                }
                ObjectId RefDictObjId = nodDictionary.GetAt(namespaceItem);
                using (DBDictionary objRefList = (DBDictionary)tr.GetObject(RefDictObjId, OpenMode.ForRead))
                {
                  foreach (DBDictionaryEntry dicEntryItem in objRefList)
                  {
                    if (rasterImage)
                    {
                      using (RasterImageDef refOfUnderlay = ((RasterImageDef)tr.GetObject(dicEntryItem.Value, OpenMode.ForWrite, false)))
                      {
                        // Only loaded definitions with a non-blank active file name are listed.
                        if (refOfUnderlay.IsLoaded && refOfUnderlay.ActiveFileName.Trim().Length > 0)
                        {
                          imageName = refOfUnderlay.ActiveFileName;
                          refList.Add(imageName);
                        }
                      }
                    }
                    else
                    {
                      using (UnderlayDefinition refOfUnderlay = ((UnderlayDefinition)tr.GetObject(dicEntryItem.Value, OpenMode.ForWrite, false)))
                      {
                        if (refOfUnderlay.Loaded && refOfUnderlay.ActiveFileName.Trim().Length > 0)
                        {
                          imageName = refOfUnderlay.ActiveFileName;
                          refList.Add(imageName);
                        }
                      }
                    }
                  }
                }
              }
              catch (System.Exception ex)
              {
                // A failure shows a message box and the loop continues with the next dictionary.
                System.Windows.MessageBox.Show("\nError: " + ex.Message);
              }
            }
          }
        }
      }
      if (refList.Count > 0)
      {
        childArray = new MyXrefInformation[refList.Count];
        int arrayLength = 0;
        if (tempArray != null)
        {
          arrayLength = tempArray.Length;
        }
        int newArrayLength = arrayLength + refList.Count;
        string[] tempArray2 = null;
        int i = 0;
        tempArray2 = new string[newArrayLength];
        for (i = 0; i < arrayLength; i++)
        {
          tempArray2.SetValue(tempArray[i], i);
        }
        for (i = 0; i < refList.Count; i++)
        {
          string tempName = refList[i].ToString();
          // The name is the text after the last backslash, so "C:\a\b.png" becomes "b.png"; a name
          // without a backslash is kept whole.
          string[] tempNameArr = tempName.Split('\\');
          if (tempNameArr.Length > 1)
          {
            tempName = tempNameArr[tempNameArr.Length - 1];
          }
          tempArray2.SetValue(tempName, arrayLength + i);
          childArray[i] = new MyXrefInformation();
          childArray[i].Name = tempName;
          childArray[i].Path = refList[i].ToString();
          childArray[i].Filename = Path.GetFileName(childArray[i].Path);
          // The parent paths come from the active document, even when db is a nested xref's
          // database.
          childArray[i].DrawingPath = doc.Name;
          childArray[i].ParentFilename = Path.GetFileName(childArray[i].DrawingPath);
        }
        tempArray = tempArray2;
      }
      else
      {
        childArray = null;
      }
    }

    /// <summary>
    /// A one-to-one mapping onto the plugin's status enum; any other value throws.
    /// </summary>
    private MyXrefStatus ConvertToMyXrefStatus(XrefStatus xrefStatus)
    {
      switch (xrefStatus)
      {
        case XrefStatus.NotAnXref:
          return MyXrefStatus.NotAnXref;
        case XrefStatus.Resolved:
          return MyXrefStatus.Resolved;
        case XrefStatus.Unloaded:
          return MyXrefStatus.Unloaded;
        case XrefStatus.Unreferenced:
          return MyXrefStatus.Unreferenced;
        case XrefStatus.FileNotFound:
          return MyXrefStatus.FileNotFound;
        case XrefStatus.Unresolved:
          return MyXrefStatus.Unresolved;
        default:
          throw new ArgumentOutOfRangeException();
      }
    }
  }
}
