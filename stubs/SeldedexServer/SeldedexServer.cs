// Stand-in for the Seldedex document server: a small HTTP server on 127.0.0.1 that answers the plug-in's
// calls at the paths UriHelper builds, in the formats ParserHelper reads. Users, sessions, projects,
// privileges and installers come from <data folder>/seldedex.json; uploaded documents are kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SeldedexServer
{
    public class SeldedexServer : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private readonly JObject data;
        private readonly List<Document> documents = new List<Document>();
        private readonly object sync = new object();
        private int nextId = 7001;

        public SeldedexServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            data = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "seldedex.json")));
            BaseUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Answer(context)) { IsBackground = true }.Start();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                lock (sync)
                {
                    Route(context);
                }
            }
            catch (Exception ex)
            {
                Reply(context, 500, ex.Message);
            }
        }

        private static void Reply(HttpListenerContext context, int status, string body, string contentType = "text/plain")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private void Route(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = string.Join("/", request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            string[] segments = path.Split('/');

            if (path == "commonapi/model/getLatestInstallerVersion/plugin")
            {
                Reply(context, 200, LatestVersions(request).ToString(), "text/xml");
                return;
            }
            if (path.StartsWith("download/public/document"))
            {
                Download(context, request.QueryString["uuid"] ?? segments.Last());
                return;
            }

            JObject user = data["users"].Cast<JObject>().FirstOrDefault(u => (string)u["sessionId"] == request.Cookies["ASessionID"]?.Value);
            if (user == null)
            {
                Reply(context, 401, "Invalid session");
                return;
            }
            if (path == "commonapi/user/getUspBasedOnSessionID")
            {
                Reply(context, 200, Usp(user).ToString(), "application/json");
            }
            else if (path == "adoddle/dashboard" && request.QueryString["action_id"] == "207")
            {
                Reply(context, 200, new JObject { ["privileges"] = string.Join(",", Privileges(user, request.QueryString["projectId"])) }.ToString(), "application/json");
            }
            else if (path == "commonapi/event/uploadEventValidation")
            {
                Dictionary<string, string> form = ReadForm(request);
                Reply(context, 200, ValidateUpload(user, form["projectId"], form["folderId"], JArray.Parse(form["uploadFileDetails"])).ToString(), "application/json");
            }
            else if (segments.Length == 6 && segments[0] == "api" && segments[5] == "getPreviousRevisionOfXref")
            {
                Reply(context, 200, PreviousRevisions(segments[2], ReadForm(request)["xRefData"]).ToString(), "text/xml");
            }
            else if (path == "adoddle/upload" || path.StartsWith("adoddlenavigatorapi/documents/upload_file_with_distribution/"))
            {
                Upload(context, user, ReadMultipart(request));
            }
            else
            {
                Reply(context, 404, "Not found: " + path);
            }
        }

        #region Installers
        private XElement LatestVersions(HttpListenerRequest request)
        {
            var all = new XElement("all");
            foreach (JToken installer in data["installers"])
            {
                all.Add(new XElement((string)installer["product"],
                    new XElement("latestVersion", (string)installer["version"]),
                    new XElement("Installer_Download_URL", $"http://{request.Url.Authority}/download/public/document/{installer["uuid"]}")));
            }
            return new XElement("LatestVersions", new XElement("dc", all));
        }

        private void Download(HttpListenerContext context, string uuid)
        {
            JToken installer = data["installers"].FirstOrDefault(i => (string)i["uuid"] == uuid);
            string file = installer == null ? null : Path.Combine(dataFolder, (string)installer["file"]);
            if (file == null || !File.Exists(file))
            {
                Reply(context, 404, "No such document");
                return;
            }
            byte[] bytes = File.ReadAllBytes(file);
            context.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{Path.GetFileName(file)}\"");
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        #endregion

        #region Users and projects
        private JObject Usp(JObject user)
        {
            var userDataCenters = data["dataCenters"].Where(dc => user["dataCenters"].Any(id => (int)id == (int)dc["id"])).ToList();
            return new JObject
            {
                ["userID"] = user["userId"],
                ["email"] = user["email"],
                ["availableDatacenters"] = new JArray(userDataCenters).ToString(Formatting.None),
                ["availableCDNTypes"] = data["cdnTypes"].ToString(Formatting.None),
                ["userCDNTypeId"] = user["cdnTypeId"],
                ["dcExtnExistedList"] = string.Join(",", userDataCenters.Select(dc => (string)dc["suffix"]).Where(s => s != ""))
            };
        }

        private JObject Project(string projectId)
        {
            return data["projects"].Cast<JObject>().FirstOrDefault(p => (string)p["projectId"] == projectId);
        }

        private List<int> Privileges(JObject user, string projectId)
        {
            JToken privileges = Project(projectId)?["privileges"]?[(string)user["userId"]];
            return privileges == null ? new List<int>() : privileges.Select(p => (int)p).ToList();
        }

        /// <summary>The reason an upload into the project folder is refused; null when it is allowed.</summary>
        private string UploadRefusal(JObject user, string projectId, string folderId)
        {
            JObject project = Project(projectId);
            if (project == null || !project["folders"].Any(f => (string)f == folderId))
            {
                return "The folder does not exist in the workspace.";
            }
            if (project["privileges"][(string)user["userId"]] == null)
            {
                return "You do not have access to this workspace.";
            }
            return null;
        }

        private JArray ValidateUpload(JObject user, string projectId, string folderId, JArray uploadFileDetails)
        {
            string refusal = UploadRefusal(user, projectId, folderId);
            var failures = new JArray();
            foreach (JToken detail in uploadFileDetails)
            {
                if (refusal != null)
                {
                    failures.Add(new JObject { ["fileName"] = (string)detail["fileName"] ?? "", ["messageString"] = refusal });
                }
            }
            return failures;
        }
        #endregion

        #region Documents
        private class Parent
        {
            public string FileName;
            public int RevisionId;
            public int ImmParentRevId;
        }

        private class Revision
        {
            public int Id;
            public int Counter;
            public List<Parent> Parents = new List<Parent>();
        }

        private class Document
        {
            public int Id;
            public string ProjectId;
            public string FolderId;
            public string FileName;
            public List<Revision> Revisions = new List<Revision>();
        }

        private static string Hashed(int id)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(id.ToString()));
                return id + "$$" + BitConverter.ToString(hash, 0, 4).Replace("-", "");
            }
        }

        private static int DeHashed(string id)
        {
            return int.Parse(id.Split(new[] { "$$" }, StringSplitOptions.None)[0]);
        }

        /// <summary>Keeps the file as a new document of the folder, or as the next revision of the one of its name.</summary>
        private Revision AddRevision(string projectId, string folderId, string fileName, out Document document)
        {
            document = documents.FirstOrDefault(d => d.ProjectId == projectId && d.FolderId == folderId && d.FileName == fileName);
            if (document == null)
            {
                document = new Document { Id = nextId++, ProjectId = projectId, FolderId = folderId, FileName = fileName };
                documents.Add(document);
            }
            var revision = new Revision { Id = nextId++, Counter = document.Revisions.Count + 1 };
            document.Revisions.Add(revision);
            return revision;
        }

        private Revision FindRevision(int revisionId, out Document document)
        {
            document = documents.FirstOrDefault(d => d.Revisions.Any(r => r.Id == revisionId));
            return document?.Revisions.First(r => r.Id == revisionId);
        }

        private Revision LatestRevision(string projectId, string fileName)
        {
            return documents.FirstOrDefault(d => d.ProjectId == projectId && d.FileName == fileName)?.Revisions.Last();
        }

        /// <summary>Every revision, with each of its parents, of the x-refs named in "Parent##a.dwg_#b.dwg_#|...".</summary>
        private XElement PreviousRevisions(string projectId, string xRefData)
        {
            var names = (xRefData ?? "").Split('|')
                .SelectMany(group => group.Contains("##") ? group.Substring(group.IndexOf("##") + 2).Split(new[] { "_#" }, StringSplitOptions.RemoveEmptyEntries) : new string[0])
                .Distinct().ToList();
            var list = new XElement("seldedexDataList");
            foreach (Document document in documents.Where(d => d.ProjectId == projectId && names.Contains(d.FileName)))
            {
                foreach (Revision revision in document.Revisions)
                {
                    foreach (Parent parent in revision.Parents.DefaultIfEmpty(new Parent()))
                    {
                        list.Add(new XElement("RevisionVO",
                            new XElement("FolderID", Hashed(int.Parse(document.FolderId))),
                            new XElement("RevisionID", Hashed(revision.Id)),
                            new XElement("DocumentID", Hashed(document.Id)),
                            new XElement("ImmParentRevId", parent.ImmParentRevId == 0 ? "" : Hashed(parent.ImmParentRevId)),
                            new XElement("Revision_Counter", revision.Counter),
                            new XElement("ParentFilename", parent.FileName ?? ""),
                            new XElement("ParentRevisionId", parent.RevisionId == 0 ? "" : Hashed(parent.RevisionId)),
                            new XElement("FileName", document.FileName)));
                    }
                }
            }
            return new XElement("ResponseVO", list);
        }

        private void Upload(HttpListenerContext context, JObject user, Dictionary<string, Part> parts)
        {
            string Field(string name) => parts.TryGetValue(name, out Part part) ? part.Text : null;
            string projectId = Field("projId");
            string folderId = Field("folderId");
            string refusal = UploadRefusal(user, projectId, folderId);
            Part file = parts.Values.FirstOrDefault(p => p.FileName != null);
            if (refusal == null && file == null)
            {
                refusal = "No file was sent.";
            }
            if (refusal != null)
            {
                Reply(context, 403, refusal);
                return;
            }

            List<string> zipped = new List<string>();
            if (Field("zip_file_name") != null)
            {
                using (var zip = new ZipArchive(new MemoryStream(file.Bytes)))
                {
                    zipped = zip.Entries.Select(e => e.FullName.Split('/', '\\').Last()).ToList();
                }
            }
            int newXrefs = int.Parse(Field("totalXrefs") ?? "0");
            int existingXrefs = int.Parse(Field("totalExistingXrefs") ?? "0");
            string missing = Enumerable.Range(0, newXrefs).Select(i => Field("xrefFilename" + i)).FirstOrDefault(name => !zipped.Contains(name));
            if (missing != null)
            {
                Reply(context, 400, "The x-ref file is missing from the upload: " + missing);
                return;
            }

            var uploaded = new JArray();
            Revision main = AddRevision(projectId, folderId, Field("temp_file_name"), out Document mainDocument);
            uploaded.Add(new JObject { ["documentId"] = Hashed(mainDocument.Id), ["revisionId"] = Hashed(main.Id), ["fileName"] = mainDocument.FileName });
            for (int i = 0; i < newXrefs; i++)
            {
                string immParent = Field("immParentofXref" + i);
                Revision immParentRevision = immParent == mainDocument.FileName ? main : LatestRevision(projectId, immParent);
                Revision xref = AddRevision(projectId, folderId, Field("xrefFilename" + i), out Document xrefDocument);
                xref.Parents.Add(new Parent { FileName = Field("mainParentofXref" + i), RevisionId = main.Id, ImmParentRevId = immParentRevision?.Id ?? main.Id });
                // A new revision of an existing x-ref is applied to the parents of its earlier revisions: "folder|parentRev,xrefRev#..."
                foreach (string link in (Field("updateXrefParentFiles" + i) ?? "").Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int parentRevisionId = int.Parse(link.Split('|')[1].Split(',')[0]);
                    if (FindRevision(parentRevisionId, out Document parentDocument) != null && xref.Parents.All(p => p.RevisionId != parentRevisionId))
                    {
                        xref.Parents.Add(new Parent { FileName = parentDocument.FileName, RevisionId = parentRevisionId, ImmParentRevId = parentRevisionId });
                    }
                }
                uploaded.Add(new JObject { ["documentId"] = Hashed(xrefDocument.Id), ["revisionId"] = Hashed(xref.Id), ["fileName"] = xrefDocument.FileName });
            }
            for (int i = 0; i < existingXrefs; i++)
            {
                Revision existing = FindRevision(int.Parse(Field("xRefRevId" + i)), out Document existingDocument);
                if (existing == null || existingDocument.Id != int.Parse(Field("xRefDocId" + i)))
                {
                    Reply(context, 400, "No such x-ref revision: " + Field("xRefFilename" + i));
                    return;
                }
                existing.Parents.Add(new Parent { FileName = Field("mainParentofXref" + i), RevisionId = main.Id, ImmParentRevId = main.Id });
            }
            Reply(context, 200, new JArray(uploaded.ToString(Formatting.None)).ToString(), "application/json");
        }
        #endregion

        #region Requests
        private class Part
        {
            public string FileName;
            public byte[] Bytes;
            public string Text => Encoding.UTF8.GetString(Bytes);
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            return Encoding.UTF8.GetString(ReadBody(request)).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(field => field.Split(new[] { '=' }, 2))
                .ToDictionary(field => Uri.UnescapeDataString(field[0]), field => Uri.UnescapeDataString(field.Length > 1 ? field[1].Replace('+', ' ') : ""));
        }

        /// <summary>The parts of a multipart/form-data body by their names.</summary>
        private static Dictionary<string, Part> ReadMultipart(HttpListenerRequest request)
        {
            string boundary = request.ContentType.Split(';').Select(s => s.Trim()).First(s => s.StartsWith("boundary=")).Substring(9).Trim('"');
            string body = Latin1.GetString(ReadBody(request));
            var parts = new Dictionary<string, Part>();
            foreach (string section in body.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                int headerEnd = section.IndexOf("\r\n\r\n");
                if (headerEnd < 0)
                {
                    continue;
                }
                string headers = section.Substring(0, headerEnd);
                string content = section.Substring(headerEnd + 4);
                content = content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content;
                string name = HeaderParameter(headers, "name");
                if (name != null)
                {
                    parts[name] = new Part { FileName = HeaderParameter(headers, "filename"), Bytes = Latin1.GetBytes(content) };
                }
            }
            return parts;
        }

        private static string HeaderParameter(string headers, string parameter)
        {
            foreach (string item in headers.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
            {
                if (item.StartsWith(parameter + "="))
                {
                    return item.Substring(parameter.Length + 1).Trim('"');
                }
            }
            return null;
        }
        #endregion
    }
}
