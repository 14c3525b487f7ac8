// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices: a drawing's database, its x-ref graph and
// its named-objects dictionary, as the plug-in reads them.
//
// A stand-in drawing is a text file with one reference a line, "<kind> <path>", the path relative to the
// drawing's folder; the kinds: xref, overlay (DWG x-refs), image (raster image), pdf, dwf, dgn (underlays).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public enum FileOpenMode { OpenForReadAndReadShare, OpenForReadAndWriteNoShare, OpenForReadAndAllShare, OpenTryForReadShare }

    public enum XrefStatus { NotAnXref, Resolved, Unloaded, Unreferenced, FileNotFound, Unresolved }

    public struct ObjectId
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; }
    }

    public class DBObject : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class BlockTable : DBObject
    {
    }

    public class BlockTableRecord : DBObject
    {
        public bool IsFromOverlayReference { get; internal set; }
    }

    public class RasterImageDef : DBObject
    {
        public string ActiveFileName { get; internal set; }

        /// <summary>
        /// Reports only whether the file exists in this stub, unlike AutoCAD, where IsLoaded tells
        /// whether the image definition is loaded in the drawing.
        /// </summary>
        public bool IsLoaded => File.Exists(ActiveFileName);
    }

    public class UnderlayDefinition : DBObject
    {
        public string ActiveFileName { get; internal set; }

        /// <summary>
        /// As with IsLoaded above, this stub checks only that the file exists, not whether AutoCAD
        /// has the underlay loaded.
        /// </summary>
        public bool Loaded => File.Exists(ActiveFileName);
    }

    public class DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly Dictionary<string, ObjectId> entries = new Dictionary<string, ObjectId>();

        public bool Contains(string entryName)
        {
            return entries.ContainsKey(entryName);
        }

        public ObjectId GetAt(string entryName)
        {
            return entries[entryName];
        }

        internal void SetAt(string entryName, DBObject value)
        {
            entries[entryName] = new ObjectId(value);
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator()
        {
            return entries.Select(e => new DBDictionaryEntry(e.Key, e.Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Transaction : IDisposable
    {
        /// <summary>
        /// Both overloads ignore the open mode and return the object itself, whereas AutoCAD opens
        /// it under the transaction in the given mode.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.Target;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return id.Target;
        }

        /// <summary>
        /// Does nothing here; in AutoCAD, Commit keeps the transaction's changes, and disposing
        /// without committing rolls them back.
        /// </summary>
        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public class GraphNode
    {
        internal readonly List<GraphNode> Ins = new List<GraphNode>();
        internal readonly List<GraphNode> Outs = new List<GraphNode>();

        public int NumIn => Ins.Count;

        public int NumOut => Outs.Count;

        public GraphNode In(int index)
        {
            return Ins[index];
        }

        public GraphNode Out(int index)
        {
            return Outs[index];
        }
    }

    public class XrefGraphNode : GraphNode
    {
        public string Name { get; internal set; }

        public Database Database { get; internal set; }

        public XrefStatus XrefStatus { get; internal set; }

        public bool IsNested { get; internal set; }

        public ObjectId BlockTableRecordId { get; internal set; }
    }

    public class XrefGraph
    {
        internal readonly List<XrefGraphNode> Nodes = new List<XrefGraphNode>();

        public int NumNodes => Nodes.Count;

        public GraphNode Node(int index)
        {
            return Nodes[index];
        }

        public XrefGraphNode GetXrefNode(int index)
        {
            return Nodes[index];
        }
    }

    public class Database : IDisposable
    {
        private static readonly Dictionary<string, string> UnderlayDictionaries = new Dictionary<string, string>
        {
            { "image", "ACAD_IMAGE_DICT" }, { "pdf", "ACAD_PDFDEFINITIONS" }, { "dwf", "ACAD_DWFDEFINITIONS" }, { "dgn", "ACAD_DGNDEFINITIONS" }
        };

        private readonly List<KeyValuePair<string, string>> references = new List<KeyValuePair<string, string>>();
        private readonly DBDictionary namedObjects = new DBDictionary();

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            BlockTableId = new ObjectId(new BlockTable());
            NamedObjectsDictionaryId = new ObjectId(namedObjects);
        }

        public string Filename { get; private set; } = string.Empty;

        public ObjectId BlockTableId { get; }

        public ObjectId NamedObjectsDictionaryId { get; }

        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>Reads a stand-in drawing: its references, and its image and underlay definitions.</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            Filename = fileName;
            // A missing file leaves an empty drawing in this stub, whereas AutoCAD's ReadDwgFile
            // throws.
            if (!File.Exists(fileName))
            {
                return;
            }
            string folder = Path.GetDirectoryName(fileName);
            foreach (string line in File.ReadAllLines(fileName))
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                if (parts.Length < 2)
                {
                    continue;
                }
                string path = Path.GetFullPath(Path.Combine(folder, parts[1].Trim()));
                references.Add(new KeyValuePair<string, string>(parts[0].ToLowerInvariant(), path));
                if (UnderlayDictionaries.TryGetValue(parts[0].ToLowerInvariant(), out string dictionaryName))
                {
                    if (!namedObjects.Contains(dictionaryName))
                    {
                        namedObjects.SetAt(dictionaryName, new DBDictionary());
                    }
                    DBObject definition = dictionaryName == "ACAD_IMAGE_DICT"
                        ? (DBObject)new RasterImageDef { ActiveFileName = path }
                        : new UnderlayDefinition { ActiveFileName = path };
                    ((DBDictionary)namedObjects.GetAt(dictionaryName).Target).SetAt(Path.GetFileNameWithoutExtension(path), definition);
                }
            }
        }

        /// <summary>
        /// Node 0 is this drawing; each DWG x-ref file, nested ones included, is a node linked to the drawings
        /// that reference it. Overlays inside an x-ref are not carried into the host, as in AutoCAD.
        /// </summary>
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts)
        {
            // includeGhosts is ignored here, while AutoCAD uses it to decide whether ghost nodes
            // are included in the graph.
            var graph = new XrefGraph();
            var host = new XrefGraphNode { Name = Path.GetFileNameWithoutExtension(Filename), Database = this, XrefStatus = XrefStatus.NotAnXref };
            graph.Nodes.Add(host);
            var nodesByPath = new Dictionary<string, XrefGraphNode>(StringComparer.OrdinalIgnoreCase) { { Filename, host } };
            AddXrefNodes(graph, host, nodesByPath);
            foreach (XrefGraphNode node in graph.Nodes.Skip(1))
            {
                node.IsNested = !host.Outs.Contains(node);
            }
            return graph;
        }

        private void AddXrefNodes(XrefGraph graph, XrefGraphNode owner, Dictionary<string, XrefGraphNode> nodesByPath)
        {
            foreach (KeyValuePair<string, string> reference in references)
            {
                bool overlay = reference.Key == "overlay";
                if (reference.Key != "xref" && !(overlay && owner == graph.Nodes[0]))
                {
                    continue;
                }
                if (!nodesByPath.TryGetValue(reference.Value, out XrefGraphNode node))
                {
                    node = new XrefGraphNode
                    {
                        Name = Path.GetFileNameWithoutExtension(reference.Value),
                        BlockTableRecordId = new ObjectId(new BlockTableRecord { IsFromOverlayReference = overlay }),
                        XrefStatus = File.Exists(reference.Value) ? XrefStatus.Resolved : XrefStatus.FileNotFound
                    };
                    if (node.XrefStatus == XrefStatus.Resolved)
                    {
                        node.Database = new Database(false, true);
                        node.Database.ReadDwgFile(reference.Value, FileOpenMode.OpenForReadAndAllShare, true, "");
                    }
                    nodesByPath.Add(reference.Value, node);
                    graph.Nodes.Add(node);
                    node.Database?.AddXrefNodes(graph, node, nodesByPath);
                }
                if (!owner.Outs.Contains(node))
                {
                    owner.Outs.Add(node);
                    node.Ins.Add(owner);
                }
            }
        }

        /// <summary>
        /// Frees nothing in this stub, unlike AutoCAD, where disposing a Database releases the
        /// drawing it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
