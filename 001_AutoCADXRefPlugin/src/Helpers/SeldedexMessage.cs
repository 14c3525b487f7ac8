/*
 * Holds the fixed user-facing text for the menu, the x-ref dialog with its grid headers and
 * buttons, and the privilege warning. Because these are const fields, their values are copied into
 * each referencing assembly at build time, so any code using them must be rebuilt to show changed
 * text.
 */
namespace ElviDor.Helpers
{
    public static class SeldedexMessage
    {
        //Menu
        public const string MenuTitle = "Seldedex";
        public const string MenuBtnTitle = "Connect to Seldedex";
        public const string MenuBtnTooltip = "Publish DWG file (including x-refs) to Seldedex CDE";


        //X-Ref popup
        public const string XrefTitle = "Manage x-refs";
        public const string XrefDetail = "Following x-refs are found with files being uploaded:";
        public const string ExistingXrefDetail = "Following x-refs already exist in the project:";

        //DataGrid Header
        public const string ColumnParentFile = "Parent File";
        public const string ColumnXrefFile = "x-ref File";
        public const string ColumnXrefRevNo = "Rev. No.";
        public const string ColumnXrefFilePath = "x-ref File Path";
        public const string ColumnExistingParentFile = "Existing Parent File in CDE";

        //X-Ref popup texts
        public const string RevisionUploadNote = "Do you want to publish selected x-ref(s) as new revision(s)?";
        /// <summary>
        /// The single asterisk ties this note to BtnYes, and the double asterisk in the next note
        /// ties it to BtnNo. An edit to either side must keep the markers matching.
        /// </summary>
        public const string RevisionUploadNote1 = "* Revised x-refs will be applied to all existing parents.";
        public const string RevisionUploadNote2 = "** Existing x-refs will be applied to new files being uploaded.";
        /// <summary>
        /// This sentence names BtnContinue and BtnCancel by their displayed text, so renaming
        /// either button means updating it too.
        /// </summary>
        public const string UploadNote = "Click 'Continue' to proceed with upload. Click 'Cancel' to go back to the upload page.";
        public const string BtnYes = "Yes*";
        public const string BtnNo = "No**";
        public const string BtnContinue = "Continue";
        public const string BtnCancel = "Cancel";

        //XRef Publish Privilege
        public const string XrefPrivilegeMsg = "You do not have privilege to publish x-refs. Please contact your Workspace Administrator.";

        //OK text
        public const string BtnOkTitle = "OK";
    }
}
