/*
 * A WPF dialog that lists the external references of a drawing through a ManageXRefViewModel and
 * later turns the user's selection into multipart upload data. The constructor builds the view
 * model, sizes the window to 60% of the working area of the screen under the mouse cursor, binds
 * the view model and fills it from the file data and xref list. The checkbox handlers pass each
 * click to the view model and then refresh its table. The Continue and Cancel buttons set the
 * dialog result. UploadDataList is meant to be called after the dialog closes; it builds request
 * data only when isAccepted is true.
 */
using ElviDor.Helpers;
using ElviDor.Interfaces;
using ElviDor.Managers;
using ElviDor.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ElviDor.Utility;

namespace AutoCADXRefPlugin
{
    /// <summary>
    /// Interaction logic for ManageXRefDialog.xaml
    /// </summary>
    public partial class ManageXRefDialog : System.Windows.Window
    {
        /// <summary>
        /// Gates UploadDataList. It starts true when there is exactly one xref entry, and Continue
        /// also sets it.
        /// </summary>
        private bool isAccepted;

        private ManageXRefViewModel viewModel;

        public ManageXRefDialog(ISeldedexAPIService seldedexAPIManger, IWebViewCallbackService webViewCallbackService, UploadFileDetail fileData, List<MyXrefInformation> myXrefInformations)
        {
            viewModel = new ManageXRefViewModel(seldedexAPIManger, webViewCallbackService);
            InitializeComponent();
            var currentScreen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
            Width = currentScreen.WorkingArea.Width * 0.6;
            Height = currentScreen.WorkingArea.Height * 0.6;
            this.DataContext = viewModel;
            viewModel.Initialize(fileData, myXrefInformations);
            // A null list gives null == 1, which is false. So only a single-entry list is accepted
            // without the user pressing Continue.
            isAccepted = myXrefInformations?.Count == 1;
        }

        public void ContinueBtn_Clicked(object sender, System.EventArgs e)
        {
            isAccepted = true;
            this.DialogResult = true;
            Close();
        }

        public void CancelBtn_Clicked(object sender, System.EventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        public void SelectAllCheckbox_Clicked(object sender, System.EventArgs e)
        {
            viewModel.UpdateSelectAll();
            viewModel.UpdateTableData();
        }

        public void Checkbox_Clicked(object sender, System.EventArgs e)
        {
            System.Windows.Controls.CheckBox checkBox = sender as System.Windows.Controls.CheckBox;
            // A checkbox whose DataContext is not an XRefDataItemViewModel skips the child update,
            // but the table is still refreshed below.
            XRefDataItemViewModel dataItemViewModel = checkBox?.DataContext as XRefDataItemViewModel;
            if (dataItemViewModel != null)
            {
                viewModel.UpdateChildren(dataItemViewModel);
            }
            viewModel.UpdateTableData();
        }

        /// <summary>
        /// If isAccepted is false, this returns false with hasXRefs false and an empty list.
        /// Otherwise the view model fills the list, and may set hasXRefs, using the current session
        /// id from SeldedexManager.
        /// </summary>
        public bool UploadDataList(out bool hasXRefs, out List<MultipartFormData> multipartFormDatas, string tempFileZipPath = "", string zipFileName = "")
        {
            hasXRefs = false;
            multipartFormDatas = new List<MultipartFormData>();
            if (isAccepted)
            {
                multipartFormDatas = viewModel.GetRequestParamData(SeldedexManager.Instance.User.SessionId, ref hasXRefs, tempFileZipPath, zipFileName);
            }
            return isAccepted;
        }
    }
}
