/*
 * A base implementation of IFeatureService with neutral defaults. Subclasses must supply the
 * application type id, the product name and a reset, and may override the rest. By default no file
 * counts as saved, the file detail is empty and the xref list is a new empty list.
 */
using ElviDor.Managers;
using ElviDor.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace ElviDor.Services
{
    public abstract class AFeatureService : Interfaces.IFeatureService
    {
        public virtual event EventHandler ActiveDocumentChanged;

        public virtual void OnLoginSuccess(string message)
        {
        }

        public string GetUserDataFolder()
        {
            // The folder name comes from GetProductName. For a product name "Cad" the result is
            // the temp path plus "Seldedex_Cad". The folder is not created here.
            return Path.Combine(Path.GetTempPath(), "Seldedex_" + GetProductName());
        }

        public virtual bool IsCurrentFileSaved()
        {
            return false;
        }

        public virtual string GetCurrentFileDetail()
        {
            return string.Empty;
        }

        public virtual List<MyXrefInformation> GetCurrentDocumentXRefDetails()
        {
            return new List<MyXrefInformation>();
        }

        public virtual void CheckDocumentUpdated()
        {
        }

        public abstract string ApplicationTypeId();
        public abstract string GetProductName();

        public abstract void ResetToDefaultState();
    }
}
