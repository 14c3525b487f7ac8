// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices: the open drawings and their events.
// A drawing is opened by its path (DocumentCollection.Open) and becomes the active one.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(string name)
        {
            Name = name;
            Database = new Database(false, false);
            Database.ReadDwgFile(name, FileOpenMode.OpenForReadAndAllShare, true, "");
        }

        public string Name { get; }

        public Database Database { get; }

        /// <summary>
        /// Returns a lock that does nothing in this stub, unlike AutoCAD, where LockDocument locks
        /// the document until the returned lock is disposed.
        /// </summary>
        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollection
    {
        private readonly List<Document> documents = new List<Document>();

        public event DocumentCollectionEventHandler DocumentToBeActivated;
        public event DocumentCollectionEventHandler DocumentActivated;

        public Document MdiActiveDocument { get; private set; }

        /// <summary>Opens the drawing at the path (or finds it open) and makes it the active one.</summary>
        public Document Open(string fileName)
        {
            Document document = documents.FirstOrDefault(d => d.Name == fileName);
            if (document == null)
            {
                document = new Document(fileName);
                documents.Add(document);
            }
            DocumentToBeActivated?.Invoke(this, new DocumentCollectionEventArgs(document));
            MdiActiveDocument = document;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(document));
            return document;
        }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class SystemVariableChangingEventArgs : EventArgs
    {
        public SystemVariableChangingEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
    public delegate void SystemVariableChangingEventHandler(object sender, SystemVariableChangingEventArgs e);
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>
        /// Never raised in this stub, unlike AutoCAD, which raises these events when a system
        /// variable changes.
        /// </summary>
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
        public static event SystemVariableChangingEventHandler SystemVariableChanging;
    }
}
