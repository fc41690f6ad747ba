/*
 * Drives the file client's download and upload actions against the shared server. Each test checks
 * the result rows, the vault contents and the server items. Each test makes its own xmap folder
 * with NewXmap, writes files.txt through ArasFixture.Files, runs it with Run, then reads
 * "<operation>Result.xml" or a NORDELIX<action>Response.xml fault file. Uploads change server
 * items (new generations, locks), so later checks find items through Current by config_id instead
 * of the fixed ids in Data.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Xunit;
using FileClientCallState = ValriTor.NordelixArasFileClient.FileClient.FileClientCallState;

namespace ValriTor.Tests
{
    /// <summary>
    /// Joining the "Aras" collection shares the fixture and keeps these tests from running in
    /// parallel with others in it. This matters because one test changes this process's
    /// environment.
    /// </summary>
    [Collection("Aras")]
    public class FileTests
    {
        private readonly ArasFixture _Aras;

        public FileTests(ArasFixture aras)
        {
            _Aras = aras;
        }

        /// <summary>A local file to upload, in a folder of its own.</summary>
        private string Local(string xmap, string name)
        {
            // Creates a "local" subfolder. The content "uploaded " + name lets vault checks tell
            // uploaded files from the seeded "content of" files.
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(xmap, "local")).FullName, name);
            File.WriteAllText(path, "uploaded " + name);
            return path;
        }

        /// <summary>
        /// Each message element becomes its result plus the file name without its folder, e.g. "OK
        /// part.pdf", in document order.
        /// </summary>
        private static string[] Rows(string xmap, string operation)
        {
            XmlDocument result = new XmlDocument();
            result.Load(Path.Combine(xmap, operation + "Result.xml"));
            return result.SelectNodes("//message").Cast<XmlElement>()
                .Select(m => m.GetAttribute("result") + " " + Path.GetFileName(m.GetAttribute("fileName"))).ToArray();
        }

        /// <summary>
        /// The keys and fileNames attributes joined by " / ". A NullReferenceException is thrown if
        /// uploadResult.xml has no filesToDelete element.
        /// </summary>
        private static string FilesToDelete(string xmap)
        {
            XmlDocument result = new XmlDocument();
            result.Load(Path.Combine(xmap, "uploadResult.xml"));
            XmlElement delete = (XmlElement)result.SelectSingleNode("//filesToDelete");
            return delete.GetAttribute("keys") + " / " + delete.GetAttribute("fileNames");
        }

        /// <summary>
        /// The vault folder stores each file under its file id as the name.
        /// </summary>
        private string VaultContent(string fileId)
        {
            return File.ReadAllText(Path.Combine(_Aras.VaultDir, fileId));
        }

        /// <summary>
        /// Queries by config_id, so after a new generation it returns an item with a different id.
        /// The upload tests check this through getID.
        /// </summary>
        private Item Current(string type, string configId)
        {
            return _Aras.Apply("<AML><Item type='" + type + "' action='get'><config_id>" + configId + "</config_id></Item></AML>");
        }

        [Fact]
        public void DownloadFetchesTheListedAndDerivedFilesToTheirTargets()
        {
            string xmap = _Aras.NewXmap("download");
            string target = Path.Combine(_Aras.Root, "download-target");
            FileClientCallState state = _Aras.Files(xmap, "download",
                "# native and derived file of P-1",
                "1|C0000000000000000000000000000001|P-1|native_file|F0000000000000000000000000000001|1|0|" + Path.Combine(target, "part.CATPart"),
                "2|C0000000000000000000000000000001|P-1|viewable_file|-|1|0|" + Path.Combine(target, "part.pdf"),
                "3|C000000000000000000000000000000A|P-10|native_file|F0000000000000000000000000000072|1|0|" + Path.Combine(target, "sub", "renamed.CATPart"));
            // This first run is expected to succeed even with a trailing slash on the URL, empty
            // credentials and a null ParamsStr.
            state.SoapTargetUrl = _Aras.Url + "/";
            state.User = state.Password = "";
            state.ParamsStr = null;

            Assert.Equal(0, _Aras.Run(state));
            // The third line fetches F…72, so its row shows the server filename working.CATPart.
            // The file is written under the target name in a sub folder that did not exist before.
            Assert.Equal(new[] { "OK part.CATPart", "OK part.pdf", "OK working.CATPart" }, Rows(xmap, "download"));
            Assert.Equal("content of part.CATPart", File.ReadAllText(Path.Combine(target, "part.CATPart")));
            Assert.Equal("content of part.pdf", File.ReadAllText(Path.Combine(target, "part.pdf")));
            Assert.Equal("content of working.CATPart", File.ReadAllText(Path.Combine(target, "sub", "renamed.CATPart")));

            // F…FF is not in Data, so the run exits with 4 and writes a NOK row.
            state = _Aras.Files(xmap, "download", "1|C0000000000000000000000000000001|P-1|native_file|F00000000000000000000000000000FF|1|0|" + Path.Combine(xmap, "none.CATPart"));
            Assert.Equal(4, _Aras.Run(state));
            Assert.Equal(new[] { "NOK none.CATPart" }, Rows(xmap, "download"));

            // The same files.txt is reused with a bad password; the exit code 2 and the response
            // file show the login failure.
            state.Password = "wrong";
            Assert.Equal(2, _Aras.Run(state));
            Assert.Contains("Authentication failed", File.ReadAllText(Path.Combine(xmap, "NORDELIXdownloadResponse.xml")));
        }

        [Fact]
        public void UploadMakesANewGenerationWithNativeDerivedAndThumbnailFiles()
        {
            string xmap = _Aras.NewXmap("upload-new");
            // The thumbnail sits in the xmap folder as "<native file name>_thumb.jpg". Its vault
            // id is read later from the text after '=' in the thumbnail property.
            File.WriteAllText(Path.Combine(xmap, "gen.CATPart_thumb.jpg"), "thumbnail");
            FileClientCallState state = _Aras.Files(xmap, "upload",
                "1|C0000000000000000000000000000002|P-2|native_file|F0000000000000000000000000000011|-1|0|" + Local(xmap, "gen.CATPart"),
                "2|C0000000000000000000000000000002|P-2|viewable_file|-|-1|1|" + Local(xmap, "gen.pdf"));

            Assert.Equal(0, _Aras.Run(state));
            Assert.Equal(new[] { "OK gen.CATPart", "OK gen.pdf" }, Rows(xmap, "upload"));
            Item cad = Current("CAD", "C0000000000000000000000000000002");
            // A new id with generation "2" shows that the upload created a new generation instead
            // of changing item C…02.
            Assert.NotEqual("C0000000000000000000000000000002", cad.getID());
            Assert.Equal("2", cad.getProperty("generation"));
            Assert.Equal("uploaded gen.CATPart", VaultContent(cad.getProperty("native_file")));
            Assert.Equal("uploaded gen.pdf", VaultContent(cad.getProperty("viewable_file")));
            Assert.Equal("thumbnail", VaultContent(cad.getProperty("thumbnail").Split('=')[1]));
        }

        [Fact]
        public void UploadInPlaceNamesTheReplacedFilesForDeletion()
        {
            string xmap = _Aras.NewXmap("upload-in-place");
            FileClientCallState state = _Aras.Files(xmap, "upload",
                "1|C0000000000000000000000000000003|P-3|native_file|F0000000000000000000000000000021|1|0|" + Local(xmap, "place.CATPart"),
                "2|C0000000000000000000000000000003|P-3|viewable_file|-|1|0|" + Local(xmap, "place.pdf"));
            // With 1 in the field where the other uploads use -1, the item keeps its id. The
            // replaced native and viewable files are listed, joined by "','", for deletion.
            state.ParamsStr = "DeleteOrphanFilesAtUpdate=true";

            Assert.Equal(0, _Aras.Run(state));
            Assert.Equal("F0000000000000000000000000000021','F0000000000000000000000000000022 / place.CATPart','place.pdf", FilesToDelete(xmap));
            Item cad = Current("CAD", "C0000000000000000000000000000003");
            Assert.Equal("C0000000000000000000000000000003", cad.getID());
            Assert.Equal("uploaded place.CATPart", VaultContent(cad.getProperty("native_file")));
        }

        [Fact]
        public void CadFilesRelationsAreReplacedOnTheNewGenerationKeepingTheirAttributes()
        {
            string xmap = _Aras.NewXmap("upload-cadfiles");
            FileClientCallState state = _Aras.Files(xmap, "upload",
                "1|C0000000000000000000000000000004|P-4|native_file|F0000000000000000000000000000031|-1|0|" + Local(xmap, "multi.CATPart"),
                "2|C0000000000000000000000000000004|P-4|CADFiles|-|-1|0|" + Local(xmap, "shape_a.CATPart"),
                "3|C0000000000000000000000000000004|P-4|CADFiles|-|-1|0|" + Local(xmap, "shape_b.CATPart"));
            // ParamsStr holds pipe-separated key=value settings: which relation attributes to
            // keep, which attribute holds the state, and which state is read-only.
            state.ParamsStr = "CADFilesKeepAttrs=cad_note|CADFilesStateAttr=cad_state|CADFilesReadOnlyState=localized";

            Assert.Equal(0, _Aras.Run(state));
            // OrderBy is stable, so SKIPPED rows move to the front and the other rows keep their
            // order. shape_b is skipped because its relation state is "localized".
            Assert.Equal(new[] { "SKIPPED shape_b.CATPart", "OK multi.CATPart", "OK shape_a.CATPart" }, Rows(xmap, "upload").OrderBy(r => r[0] == 'S' ? 0 : 1).ToArray());
            Item cad = Current("CAD", "C0000000000000000000000000000004");
            Item relations = _Aras.Apply("<AML><Item type='CADFiles' action='get' select='cad_note,cad_state,attached_file'><source_id>" + cad.getID() + "</source_id></Item></AML>");
            // Data has three relations, two of them to shape_a files; the new generation has just
            // one for each name.
            Assert.Equal(2, relations.getItemCount());
            Item shapeA = relations.getItemsByXPath("//Item[attached_file/@keyed_name='shape_a.CATPart']");
            Assert.Equal("keep me", shapeA.getProperty("cad_note"));
            Assert.Equal("edited", shapeA.getProperty("cad_state"));
            Assert.Equal("uploaded shape_a.CATPart", VaultContent(shapeA.getProperty("attached_file")));
            Item shapeB = relations.getItemsByXPath("//Item[attached_file/@keyed_name='shape_b.CATPart']");
            // The skipped relation still points at the original file F…33.
            Assert.Equal("F0000000000000000000000000000033", shapeB.getProperty("attached_file"));
        }

        [Fact]
        public void ADesignTableGoesToItsClassThroughItsFileRelation()
        {
            string xmap = _Aras.NewXmap("upload-design-table");
            FileClientCallState state = _Aras.Files(xmap, "upload",
                "1|D0000000000000000000000000000001|T-1|native_file|F0000000000000000000000000000041|-1|0|" + Local(xmap, "table.xlsx"));

            Assert.Equal(0, _Aras.Run(state));
            Assert.Equal(new[] { "OK table.xlsx" }, Rows(xmap, "upload"));
            Item table = Current("DesignTable", "D0000000000000000000000000000001");
            // The design table is reached through the DesignTable class and gets generation 2. Its
            // new file is found through the DesignTableFile relation's related_id.
            Assert.Equal("2", table.getProperty("generation"));
            Item relation = _Aras.Apply("<AML><Item type='DesignTableFile' action='get'><source_id>" + table.getID() + "</source_id></Item></AML>");
            Assert.Equal("uploaded table.xlsx", VaultContent(relation.getProperty("related_id")));
        }

        [Fact]
        public void ANativeFileNamedOtherThanOnTheServerIsNotUploaded()
        {
            string xmap = _Aras.NewXmap("upload-other-name");
            FileClientCallState state = _Aras.Files(xmap, "upload",
                "1|C0000000000000000000000000000005|P-5|native_file|F0000000000000000000000000000051|-1|0|" + Local(xmap, "local_name.CATPart"));

            // The local name local_name differs from the server file server_name.CATPart, so the
            // run exits with 5. The item keeps its id, and no vault file holds the local content.
            Assert.Equal(5, _Aras.Run(state));
            Assert.Equal(new[] { "NOK local_name.CATPart" }, Rows(xmap, "upload"));
            Assert.Equal("C0000000000000000000000000000005", Current("CAD", "C0000000000000000000000000000005").getID());
            Assert.DoesNotContain(Directory.GetFiles(_Aras.VaultDir), f => File.ReadAllText(f) == "uploaded local_name.CATPart");
        }

        [Fact]
        public void TheCadItemIsLockedBeforeTheUploadWhenAsked()
        {
            string xmap = _Aras.NewXmap("upload-lock");
            FileClientCallState state = _Aras.Files(xmap, "upload",
                "1|C0000000000000000000000000000006|P-6|native_file|F0000000000000000000000000000061|1|0|" + Local(xmap, "lock.CATPart"));
            // Set in this process so that the helper started by Run inherits it. The finally block
            // clears it so later tests see it unset.
            Environment.SetEnvironmentVariable("NORDELIX_FILECLIENT_CHECK_CAD_LOCK_BEFORE_UPLOAD", "true");
            try
            {
                Assert.Equal(0, _Aras.Run(state));
            }
            finally
            {
                Environment.SetEnvironmentVariable("NORDELIX_FILECLIENT_CHECK_CAD_LOCK_BEFORE_UPLOAD", null);
            }
            // The item is still locked by the admin user after the upload.
            Assert.Equal(ArasFixture.Admin, Current("CAD", "C0000000000000000000000000000006").getProperty("locked_by_id"));
        }

        [Fact]
        public void AnUnknownActionAndAnIncompleteLineGiveAFaultResponse()
        {
            string xmap = _Aras.NewXmap("file-faults");
            FileClientCallState state = _Aras.Files(xmap, "copy", "1|C0000000000000000000000000000001|P-1|native_file|F0000000000000000000000000000001|1|0|" + Path.Combine(xmap, "part.CATPart"));
            // An unknown action "copy" exits with 5, and the response file names the action.
            Assert.Equal(5, _Aras.Run(state));
            Assert.Contains("'Action' is 'copy'", File.ReadAllText(Path.Combine(xmap, "NORDELIXcopyResponse.xml")));

            // A line with only four fields exits with 4; the fault message cites the entry by its
            // first field, '7'.
            state = _Aras.Files(xmap, "download", "7|C0000000000000000000000000000001|P-1|native_file");
            Assert.Equal(4, _Aras.Run(state));
            Assert.Contains("Failed to parse input file on entry '7'", File.ReadAllText(Path.Combine(xmap, "NORDELIXdownloadResponse.xml")));
        }
    }
}
