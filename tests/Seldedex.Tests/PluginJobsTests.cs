/*
 * Drives the plug-in's services end to end through a fresh Plugin fixture for each fact: a local
 * server, callback service, API service and the page's view model all share one Api instance.
 * Facts log in through OnLoginSuccess, start the page, or open drawings, then call Plugin.Pump so
 * work queued on this thread's dispatcher can finish before asserting. SeldedexManager.Instance
 * and UriHelper.dCUriManager are process-wide, which is why Dispose clears them. The upload fact
 * runs three uploads in order, and each later ManageXRefViewModel sees the earlier uploads as
 * revisions.
 */
using System.Collections.Generic;
using System.Linq;
using AutoCADXRefPlugin;
using ElviDor.Helpers;
using ElviDor.Managers;
using ElviDor.Models;
using ElviDor.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Seldedex.Tests
{
    /// <summary>The plug-in's jobs, through the callback service and view models as the plug-in joins them.</summary>
    public class PluginJobsTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every fact gets its own server port and
        /// temporary folder.
        /// </summary>
        private readonly Plugin plugin = new Plugin();
        private readonly SeldedexWebViewModel page;

        /// <summary>
        /// The page's view model. Its scripts go through Dispatcher.InvokeAsync, which Mono's WindowsBase cannot
        /// await: what the page is sent is not observed here, what the plug-in keeps and answers is.
        /// </summary>
        public PluginJobsTests()
        {
            page = new SeldedexWebViewModel(plugin.Api);
        }

        public void Dispose()
        {
            plugin.Dispose();
        }

        private void StartPage()
        {
            var started = page.Initialize(plugin.Callbacks);
            // Waits up to ten seconds for the Initialize task to complete and for WebPageModel to
            // be set.
            Assert.True(Plugin.Pump(() => started.IsCompleted && page.WebPageModel != null));
        }

        [Fact]
        public void PageStart_FetchesTheLatestVersion_AndOffersTheUpdateOnTheLoginPage()
        {
            plugin.Login();
            StartPage();
            Assert.Equal(new System.Version(2, 0, 0, 0), SeldedexManager.Instance.LatestVersion);
            Assert.Same(page, plugin.Callbacks.WebViewModel);
            // Clearing the manager here means the command below runs without the login just made,
            // so the page ends on the login URL.
            SeldedexManager.Instance.Destroy();

            page.WebViewInitializeCommand.Execute(null);

            Assert.True(Plugin.Pump(() => page.Url == UriHelper.LoginUrl()));
            // Compared as an exact string, so the key order matters too.
            Assert.Equal("{\"appName\":\"autocad\",\"envName\":\"live\"}", plugin.Callbacks.getPluginAppData(""));
        }

        [Fact]
        public void DataCentres_MapFromInitialJspGlobal_AndAfterLogoutFromTheUspOfTheSession()
        {
            StartPage();
            plugin.Login();
            plugin.Callbacks.initialJspGlobal("{\"USER_DC_JSON\":[{\"id\":1,\"suffix\":\"\"},{\"id\":3,\"suffix\":\"-us\"}],"
                + "\"CONTENT_ACCELERATION_JSON\":[{\"id\":1,\"suffix\":\"\"}],\"USER_CDN_TYPE_ID\":\"1\",\"dcExtnExistedList\":\"-us\"}");
            Assert.Equal("https://app-us.platform.example/", UriHelper.dCUriManager.GetDcUrl(3, "https://app.platform.example/"));

            plugin.Callbacks.logout("");
            // The user is cleared at once, while the page's move to the login URL needs the
            // dispatcher pumped.
            Assert.Null(SeldedexManager.Instance.User);
            Assert.True(Plugin.Pump(() => page.Url == UriHelper.LoginUrl()));

            plugin.Login();
            // After logging in again, the mapping comes from the session's USP: id 2 gets "-uk",
            // and id 3 falls back to the base URL, so the "-us" entry did not outlast the logout.
            Assert.Equal("https://app-uk.platform.example/", UriHelper.dCUriManager.GetDcUrl(2, "https://app.platform.example/"));
            Assert.Equal("https://app.platform.example/", UriHelper.dCUriManager.GetDcUrl(3, "https://app.platform.example/"));
        }

        [Fact]
        public void InitialUploadDetails_AnswerTrueForASavedDrawingOnly()
        {
            plugin.Open(plugin.Drawing("plan.dwg", "xref walls.dwg"));
            Assert.Equal("true", plugin.Callbacks.getInitialUploadDetails(""));

            // This file exists, but it is named like a new drawing and sits outside the proj\site
            // folder, and the answer for it is false.
            string unsaved = System.IO.Path.Combine(plugin.Folder, "Drawing1.dwg");
            System.IO.File.WriteAllText(unsaved, "");
            plugin.Open(unsaved);
            Assert.Equal("false", plugin.Callbacks.getInitialUploadDetails(""));
        }

        [Fact]
        public void DrawingSwitch_WhileLoggedIn_ReloadsThePage()
        {
            StartPage();
            plugin.Login();
            // The URL the page is expected to return to once the drawing switches.
            SeldedexManager.Instance.CurruntSource = "http://127.0.0.1/project/page";
            plugin.Open(plugin.Drawing("a.dwg"));
            plugin.FeatureService.CheckDocumentUpdated();

            plugin.Open(plugin.Drawing("b.dwg"));
            // Calling the check after each open lets it see the switch from a.dwg to b.dwg.
            plugin.FeatureService.CheckDocumentUpdated();

            Assert.True(Plugin.Pump(() => page.Url == "http://127.0.0.1/project/page"));
        }

        private ManageXRefViewModel ManageXrefs(UploadFileDetail detail)
        {
            var viewModel = new ManageXRefViewModel(plugin.Api, plugin.Callbacks);
            viewModel.Initialize(detail, plugin.Callbacks.GetXrefInformationList());
            // Loading finishes off the call, so the view model is only read once IsLoading turns
            // false.
            Assert.True(Plugin.Pump(() => !viewModel.IsLoading));
            return viewModel;
        }

        private static string Field(List<MultipartFormData> form, string name)
        {
            // Returns null when the field is absent, and throws if the field appears twice.
            return form.SingleOrDefault(f => f.FieldName == name)?.FieldValue;
        }

        private void Upload(List<MultipartFormData> form)
        {
            object uploaded = null;
            plugin.Api.UploadFileToServer("1", "2130", true, form, (result, error) => uploaded = result);
            // The callback has to run before UploadFileToServer returns, or this fails.
            Assert.NotNull(uploaded);
        }

        [Fact]
        public void Upload_PublishesXrefs_ThenFindsThemAsRevisionsForNewRevisionsOrLinks()
        {
            plugin.Login();
            plugin.Callbacks.setCurrentDcData("{\"upload\":{\"dataCenterId\":1}}");
            Assert.Equal(1, plugin.Callbacks.SelectedProject.dataCenterId);
            plugin.Drawing("doors.dwg");
            plugin.Drawing("grid.dwg");
            plugin.Drawing("walls.dwg", "xref doors.dwg");
            plugin.Drawing("photo.png", "image");
            plugin.Drawing("spec.pdf", "pdf");
            // The host lists five references of four kinds, and walls.dwg in turn references
            // doors.dwg.
            plugin.Open(plugin.Drawing("host.dwg", "xref walls.dwg", "overlay grid.dwg", "image photo.png", "pdf spec.pdf"));
            UploadFileDetail detail = ParserHelper.ParseUploadFileData("[{\"projectId\":\"2130\",\"folderId\":\"5001\",\"poiCode\":\"P-7\",\"revision\":\"A\"}]");

            // As uploadAttributesData does, the upload is validated before the x-refs are managed.
            plugin.Api.UploadEventValidation("1", "2130", "5001", detail, (failures, error) => Assert.Empty(failures));
            ManageXRefViewModel first = ManageXrefs(detail);
            Assert.True(first.HasXrefUploadPrivilege);
            Assert.False(first.IsRevisionUpload);
            // Sorted by name, so the order the view model lists them in doesn't matter.
            string[] references = { "doors.dwg", "grid.dwg", "photo.png", "spec.pdf", "walls.dwg" };
            Assert.Equal(references, first.XRefDataList.Where(x => x.IsChecked).Select(x => x.FileName).OrderBy(f => f));
            bool hasXrefs = false;
            List<MultipartFormData> form = first.GetRequestParamData(SeldedexManager.Instance.User.SessionId, ref hasXrefs);
            Assert.True(hasXrefs);
            Assert.Equal("5", Field(form, "totalXrefs"));
            // Filenames are numbered xrefFilename0 through xrefFilename4, one for each x-ref
            // counted in totalXrefs.
            Assert.Equal(references, Enumerable.Range(0, 5).Select(i => Field(form, "xrefFilename" + i)).OrderBy(f => f));
            Assert.Equal("P-7", (string)JObject.Parse(Field(form, "extra"))["filesAttributeList"][0]["poiCode"]);
            Upload(form);

            ManageXRefViewModel second = ManageXrefs(detail);
            // After the first upload, all five files are found on the server, so this becomes a
            // revision upload at revision counter 1.
            Assert.True(second.IsRevisionUpload);
            Assert.True(second.IsPublishAsNewRevision);
            Assert.Equal(5, second.XRefRevisionDataList.Count(r => r.RevisionCounter == 1));
            Assert.Contains(second.XRefRevisionParentDataList, p => p.Filename == "doors.dwg" && p.ParentFilename == "host.dwg");
            form = second.GetRequestParamData(SeldedexManager.Instance.User.SessionId, ref hasXrefs);
            // The parent entry starts with the target folder id 5001 followed by a bar.
            Assert.StartsWith("5001|", Field(form, "updateXrefParentFiles0"));
            Upload(form);

            ManageXRefViewModel third = ManageXrefs(detail);
            Assert.Equal(5, third.XRefRevisionDataList.Count(r => r.RevisionCounter == 2));
            // Turning off new revisions links the existing files instead, so the form carries
            // totalExistingXrefs and no totalXrefs.
            third.IsPublishAsNewRevision = false;
            form = third.GetRequestParamData(SeldedexManager.Instance.User.SessionId, ref hasXrefs);
            Assert.Equal("5", Field(form, "totalExistingXrefs"));
            Assert.Null(Field(form, "totalXrefs"));
            Upload(form);
        }
    }
}
