using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElviDor.Helpers;
using ElviDor.Models;
using Xunit;

namespace Seldedex.Tests
{
    public class AutoCADXRefPluginTests : IDisposable
    {
        private readonly Plugin plugin = new Plugin();

        public void Dispose()
        {
            plugin.Dispose();
        }

        /// <summary>
        /// Referenced drawings are created before the drawings that name them, with the host
        /// created last. The host's path is returned so the test can pass it to Open.
        /// </summary>
        private string HostWithXrefs()
        {
            plugin.Drawing("doors.dwg");
            plugin.Drawing("furniture.dwg");
            plugin.Drawing("walls.dwg", "xref doors.dwg", "overlay furniture.dwg");
            plugin.Drawing("grid.dwg");
            plugin.Drawing("photo.png", "image");
            plugin.Drawing("spec.pdf", "pdf");
            return plugin.Drawing("host.dwg", "xref walls.dwg", "overlay grid.dwg", "image photo.png", "pdf spec.pdf", "xref missing.dwg");
        }

        [Fact]
        public void XrefTree_FindsXrefsNestedOnesOverlaysAndUnderlays_WithTheirImmediateParents()
        {
            string host = plugin.Open(HostWithXrefs());

            List<MyXrefInformation> tree = plugin.Callbacks.GetXrefInformationList();
            // Single makes the test fail if a file name is missing from the tree or appears in it
            // twice.
            MyXrefInformation Find(string file) => tree.Single(x => Path.GetFileName(x.Path) == file);

            // The entries are compared after sorting by file name, so their order is not checked
            // here, except that the host must come first. Two files are expected to be absent:
            // furniture.dwg, which is only an overlay inside walls.dwg, and missing.dwg, which is
            // never created.
            Assert.Equal(new[] { "doors.dwg", "grid.dwg", "host.dwg", "photo.png", "spec.pdf", "walls.dwg" }, tree.Select(x => Path.GetFileName(x.Path)).OrderBy(f => f));
            Assert.Equal(host, tree[0].Path);
            Assert.Equal(host, tree[0].DrawingPath);
            Assert.Equal("host.dwg", Find("walls.dwg").ImmParentFileName);
            Assert.False(Find("walls.dwg").IsNested);
            Assert.Equal("walls.dwg", Find("doors.dwg").ImmParentFileName);
            // ParentFilename names the top host even two levels down, while ImmParentFileName on
            // the line above gives walls.dwg.
            Assert.Equal("host.dwg", Find("doors.dwg").ParentFilename);
            Assert.True(Find("doors.dwg").IsNested);
            Assert.True(Find("grid.dwg").IsOverlay);
            Assert.Equal(MyXrefStatus.Resolved, Find("grid.dwg").Status);
            Assert.Equal("host.dwg", Find("photo.png").ImmParentFileName);
            Assert.Equal("host.dwg", Find("spec.pdf").ImmParentFileName);
        }

        [Fact]
        public void Api_AfterLogin_AnswersEachCallFromTheServer()
        {
            plugin.Login();
            // The final check of 6 means every callback has already run by the time its call
            // returns; a callback that never fired would leave the count short.
            int answers = 0;

            plugin.Api.GetLatestPluginVersion("autocad", (url, version, error) => { answers++; Assert.EndsWith("/7d1e5c2a", url); });
            plugin.Api.GetUspBasedOnSessionID((usp, error) => { answers++; Assert.Null(error); });
            plugin.Api.GetProjectPrivillage("1", "2130", (privileges, error) => { answers++; Assert.Null(error); });
            // Folder 9999 is expected to come back as a single failure saying it does not exist,
            // reported through failures rather than through error.
            plugin.Api.UploadEventValidation("1", "2130", "9999", new UploadFileDetail(), (failures, error) =>
            {
                answers++;
                Assert.Contains("does not exist", failures.Single().ToString());
            });

            string drawing = plugin.Drawing("plan.dwg");
            // Only the last entry has the flag set, and it carries the drawing's path where the
            // other entries carry plain values.
            var form = new List<MultipartFormData>
            {
                new MultipartFormData("projId", "2130", false), new MultipartFormData("folderId", "5001", false),
                new MultipartFormData("temp_file_name", "plan.dwg", false), new MultipartFormData("application/xml", drawing, true)
            };
            plugin.Api.UploadFileToServer("1", "2130", false, form, (result, error) => { answers++; Assert.Null(error); });
            plugin.Api.GetPreviousXRefRevisionData("1", "2130", "5001", "host.dwg##plan.dwg_#|", (revisions, error) => { answers++; Assert.Null(error); });

            Assert.Equal(6, answers);
        }

        [Fact]
        public void ClashParse_KeepsEveryItem_WhenOneLacksItsTitleOrStatus()
        {
            // Builds one clash item with two custom attributes. The components argument is spliced
            // in before those attributes, so it must end with a comma.
            string Item(string id, string components) => "{\"customObjectInstanceId\":\"" + id + "\",\"customObjectComponents\":{" + components
                + "\"customAttributes\":[{\"attributeName\":\"Clash Element1\",\"attributeValue\":\"11#a\"},{\"attributeName\":\"Clash Element2\",\"attributeValue\":\"12#b\"}]}}";
            // Item 1 has empty title and status arrays, while item 2 has both fields filled in.
            string json = "{\"data\":[" + Item("1", "\"title\":[],\"status\":[],") + "," + Item("2", "\"title\":[{\"title\":\"Beam\"}],\"status\":[{\"statusName\":\"Open\"}],") + "]}";

            Assert.True(ParserHelper.ParseClashElementData(json, out List<ClashElementData> clashes));
            // The item without a title must be kept with an empty string; it must not be dropped
            // or make the whole parse fail.
            Assert.Equal(new[] { "", "Beam" }, clashes.Select(c => c.Title));
            Assert.Equal("Open", clashes[1].StatusName);
        }

        [Fact]
        public void Api_WithRefusedSession_ReportsTheRefusal()
        {
            plugin.Login("expired-session");
            int answers = 0;

            // With the refused session, the lookup is expected to give no usp and to pass the
            // server's message on as the error.
            plugin.Api.GetUspBasedOnSessionID((usp, error) => { answers++; Assert.Null(usp); Assert.Equal("Invalid session", error.Message); });
            plugin.Api.GetProjectPrivillage("1", "2130", (privileges, error) => { answers++; Assert.NotNull(error); });
            plugin.Api.UploadEventValidation("1", "2130", "5001", new UploadFileDetail(), (failures, error) => { answers++; Assert.NotNull(error); });

            Assert.Equal(3, answers);
        }
    }
}
