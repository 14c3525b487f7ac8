/*
 * Describes what the host application supplies to the web layer: identity, storage folder, session
 * reset and login handling. It also covers drawing queries for save state, current file details
 * and x-refs, plus an active-document change event.
 */
using ElviDor.Models;

using System;
using System.Collections.Generic;

namespace ElviDor.Interfaces
{
    public interface IFeatureService
    {
        string ApplicationTypeId();
        string GetProductName();
        string GetUserDataFolder();
        void ResetToDefaultState();
        void OnLoginSuccess(string message);

        #region AutoCAD Specific
        event EventHandler ActiveDocumentChanged;
        bool IsCurrentFileSaved();
        string GetCurrentFileDetail();
        List<MyXrefInformation> GetCurrentDocumentXRefDetails();
        void CheckDocumentUpdated();
        #endregion
    }
}
