using Aras.IOM;
using Aras.IOME;
using ValriTor.FileClient;
using ValriTor.Windows;
using NordelixArasCommon;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ValriTor.NordelixArasFileClient
{
    /// <summary>
    /// One instance serves one call: the constructor is private, so callers go through the static
    /// Execute, and the three maps below are filled during an upload run and never cleared.
    /// </summary>
    public class FileClient : NordelixCommonClient
    {
        /// <summary>
        /// The numeric values are set explicitly to -1, 0 and 1, so anything that stores or
        /// compares these members as integers depends on exactly those numbers.
        /// </summary>
        public enum UpdateAction
        {
            CreateNewVersion = -1, // no lock exists in Aras Innovator or lock created by not this user
            ReferencedByReleasedOrSuperseeded = 0,
            None = 1 // locked by this user
        }

        // Call options
        [Serializable]
        public class FileClientCallState : NordelixArasMethodCallState
        {
            /// <summary>
            /// Name of the list file, combined with ExMapDir by GetFileInformation; each line of it
            /// becomes one InputFileInfo entry.
            /// </summary>
            public string FileListFile { get; set; }
            /// <summary>
            /// Item type of CAD documents, used in every CAD query and AML string here; checkin
            /// results whose type differs from it are not handled as CAD documents.
            /// </summary>
            public string CadFileClass { get; set; }
            /// <summary>
            /// Item type of design-table documents; BuildDesignTableItem writes it into the AML and
            /// ProcessNativeFileResultMessages recognises returned design-table items by it.
            /// </summary>
            public string CadDesignTableMainClass { get; set; }
            /// <summary>
            /// Relationship type between a design-table document and its file; BuildDesignTableItem
            /// either updates the one whose related_id is the old file or adds a new one.
            /// </summary>
            public string CadDesignTableFileRelation { get; set; }

            private int _MaxNumberOfNodes;

            public int MaxNumberOfNodes
            {
                get { return _MaxNumberOfNodes; }
                set
                {
                    // Zero and negative values are stored as 0, so a setting of -3 reads back as
                    // 0; only positive values are kept as given.
                    if (value <= 0)
                    {
                        _MaxNumberOfNodes = 0;
                    }
                    else
                    {
                        _MaxNumberOfNodes = value;
                    }
                }
            }

            /// <summary>
            /// True whenever CreateThumbnailsTypes is neither null nor empty; with the
            /// constructor's default list it stays true unless a caller clears that list.
            /// </summary>
            public bool CreateThumbnails
            {
                get { return !string.IsNullOrEmpty(CreateThumbnailsTypes); }
            }

            /// <summary>
            /// Local thumbnail generation runs only when this text contains "true"; otherwise
            /// BuildThumbnailFileItem expects the thumbnail file to exist in ExMapDir already.
            /// </summary>
            public string CreateThumbnailWithWindows { get; set; }

            /// <summary>
            /// Extensions joined by '|'. Callers test an extension with a substring search on the
            /// whole string, so ".CATPart" matches the default ".CATPart|.CATDrawing".
            /// </summary>
            public string CreateThumbnailsTypes { get; set; }

            /// <summary>
            /// Extensions that send a native file down the design-table path instead of the CAD
            /// path, tested with the same substring search as CreateThumbnailsTypes.
            /// </summary>
            public string DesignTableFileTypes { get; set; }
            /// <summary>
            /// Written as authoring_tool_version on every CAD and design-table item that is checked
            /// in, next to AuthoringTool.
            /// </summary>
            public string CadVersion { get; set; }
            public string AuthoringTool
            {
                get
                {
                    // An unset or empty value falls back to "CATIA" on every read, so the setter
                    // may store "" while the AML never carries an empty authoring_tool.
                    var authoringTool = _AuthoringTool;
                    if (string.IsNullOrEmpty(authoringTool))
                    {
                        authoringTool = "CATIA";
                    }

                    return authoringTool;
                }
                set { _AuthoringTool = value; }
            }
            private string _AuthoringTool = "";

            /// <summary>
            /// Raw '|'-separated name=value pairs read through GetParams; keys used here are
            /// CustomLoginTokenUrl, NordelixContextProductId, DeleteOrphanFilesAtUpdate,
            /// NordelixNativeFileIsStaleAttr, CADFilesKeepAttrs, CADFilesStateAttr and
            /// CADFilesReadOnlyState.
            /// </summary>
            public string ParamsStr { get; set; }

            /// <summary>
            /// ParamsStr is parsed once and cached, so later changes to ParamsStr are not seen.
            /// Example: "A=1|B=2" gives {A:1, B:2}. A null ParamsStr gives no parameters.
            /// </summary>
            public IDictionary<string, string> GetParams()
            {
                if (!_ParamsDictCreated)
                {
                    // Empty segments from doubled or trailing '|' are dropped, so "A=1||B=2|"
                    // still yields exactly two entries.
                    foreach (string param in (ParamsStr ?? string.Empty).Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] nameValueArray = param.Split("=".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        // Each pair must split into exactly two non-empty parts: "A" and "A=" give
                        // one part, "A=1=2" gives three, and every one of these throws instead of
                        // being skipped.
                        if (nameValueArray.Length != 2)
                        {
                            throw new NordelixArasCommon.NordelixClientSessionException("FileClientCallState.GetParams -> NameValueArray.Length == " + nameValueArray.Length.ToString() + " != 2 !", null, null);
                        }

                        string name = nameValueArray[0];
                        string value = nameValueArray[1];

                        // A repeated name throws rather than overwriting, so "A=1|A=2" fails on
                        // the second pair.
                        if (_ParamsDict.ContainsKey(name))
                        {
                            throw new NordelixArasCommon.NordelixClientSessionException("FileClientCallState.GetParams -> _ParamsDict already contains '" + name + "' !", null, null);
                        }

                        _ParamsDict.Add(name, value);
                    }
                    // The flag is set only after every pair has been added, so a throw above
                    // leaves it false.
                    _ParamsDictCreated = true;
                }


                return _ParamsDict;
            }
            private bool _ParamsDictCreated = false;
            /// <summary>
            /// GetParams hands out this same dictionary object to every caller, so all readers see
            /// one shared set of parameters.
            /// </summary>
            private readonly IDictionary<string, string> _ParamsDict = new Dictionary<string, string>();

            public FileClientCallState()
            {
                // Defaults: thumbnails for CATPart and CATDrawing files, spreadsheet and text
                // extensions routed to the design-table path, and local thumbnail generation
                // switched on.
                CreateThumbnailsTypes = ".CATPart|.CATDrawing";
                DesignTableFileTypes = ".xls|.xlsx|.xlsm|.txt";
                CreateThumbnailWithWindows = "true";

                // MethodName holds the full name of the static Execute of this class, matching the
                // namespace and class declared here.
                ClassName = "FileClientCallState";
                MethodName = "ValriTor.NordelixArasFileClient.FileClient.Execute";
            }

            public override string ToString()
            {
                // Produces a leading space, the base text, then Action, FileListFile and ParamsStr
                // separated by spaces, e.g. " <base> upload list.txt A=1".
                return string.Format(" {0} {1} {2} {3}", base.ToString(), Action, FileListFile, ParamsStr);
            }
        }

        /// <summary>
        /// Collects every input entry of one CAD item id: at most one native file, plus CADFiles
        /// entries and other file properties, the latter two keyed by file name so a repeated name
        /// within one group throws on Add.
        /// </summary>
        private class FileUploadInfo
        {
            public IDictionary<string, InputFileInfo> CadFilesInfos { get; } = new Dictionary<string, InputFileInfo>();
            public IDictionary<string, InputFileInfo> OtherFileAttrInfos { get; set; } = new Dictionary<string, InputFileInfo>();

            public FileUploadInfo(string CadItemId)
            {
                this.CadItemId = CadItemId;
            }

            public override string ToString()
            {
                // Builds a multi-line log text with the three ids and one line per file entry; a
                // missing native file shows as <null>.
                StringBuilder sb = new StringBuilder("FileUploadInfo: '" + CadItemId + "' / '" + CadItemNumber + "' / '" + NewGenCadItemId + "'");
                sb.Append(Environment.NewLine + "NativeFileInfo:'");
                sb.Append(NativeFileInfo != null ? NativeFileInfo.ToString() : "<null>");
                sb.Append("'");
                foreach (var kvp in OtherFileAttrInfos)
                {
                    sb.Append(Environment.NewLine + "OtherFileAttrInfo:'" + kvp.ToString() + "'");
                }
                foreach (var kvp in CadFilesInfos)
                {
                    sb.Append(Environment.NewLine + "CadFilesInfo:'" + kvp.ToString() + "'");
                }
                return sb.ToString();
            }

            /// <summary>
            /// Last native_file entry seen for this CAD item; when it is null the group contributes
            /// no CAD document with files to the first checkin.
            /// </summary>
            public InputFileInfo NativeFileInfo { get; set; }
            public string CadItemId { get; set; }
            /// <summary>
            /// Overwritten by every entry of the group, so it ends with the
            /// CorrespondingCadItemNumber of the last one; ProcessNewCadDocGenerations matches new
            /// generations by it.
            /// </summary>
            public string CadItemNumber { get; set; }
            /// <summary>
            /// Set by ProcessNewCadDocGenerations when the first checkin created a new generation;
            /// the CADFiles round then attaches relationships to this id instead of CadItemId.
            /// </summary>
            public string NewGenCadItemId { get; set; }
        }

        /// <summary>
        /// Thread count for both CheckoutManager downloads and CheckinManager checkins, e.g. 8 on
        /// an eight-processor machine.
        /// </summary>
        private static readonly int DOWNLOAD_THREADS_NO = Environment.ProcessorCount;

        /// <summary>
        /// Entry point: runs one FileClient and stores its return code in Options.Result. Options
        /// must be a FileClientCallState, otherwise the cast throws InvalidCastException, which
        /// reaches the general catch.
        /// </summary>
        public static void Execute(NordelixSession Session, NordelixMethodCallState Options)
        {
            try
            {
                FileClient executor = new FileClient(Session, (FileClientCallState)Options);
                Options.Result = executor.Execute();
            }
            catch (ObjectDisposedException ex)
            {
                // These handlers show the message and swallow the exception, leaving
                // Options.Result unset; the instance method catches everything inside its own try,
                // so they see only failures from the cast, the constructor, SetLogFile, or calls
                // made in that method's catch and finally blocks.
                MessageBox.Show(ex.Message, "File Client Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (SecurityException ex)
            {
                MessageBox.Show(ex.Message, "File Client Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (IOException ex)
            {
                MessageBox.Show(ex.Message, "File Client Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "General Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // Any exception type not listed above is shown in a message box and then rethrown
                // to the caller.
                throw;
            }
        }

        private readonly FileClientCallState _Options;
        
        /// <summary>
        /// Maps an input CAD item id to the item of the same config_id found by the second query in
        /// GetLatestGenerationsOfCadItems, with id, config_id and thumbnail;
        /// DetectObsoleteThumbnailFile reads its thumbnail.
        /// </summary>
        private readonly IDictionary<string, Item> LatestGenerationOfCadMap = new Dictionary<string, Item>();
        /// <summary>
        /// Maps a design-table config_id to the id given in the input, so
        /// ProcessNativeFileResultMessages can trace a returned design-table item back to its input
        /// entry.
        /// </summary>
        private readonly IDictionary<string, string> DesignTableIdMap = new Dictionary<string, string>();
        /// <summary>
        /// Maps an input CAD item id to that item with config_id, native_file and item_number;
        /// Execute compares native file names against it before anything is uploaded.
        /// </summary>
        private readonly IDictionary<string, Item> _CadMap = new Dictionary<string, Item>();

        private FileClient(NordelixSession Session, FileClientCallState Options)
            : base(Session)
        {
            _Options = Options;
        }

        /// <summary>
        /// Returns 0 on success, 2 when login fails, and after an exception either the code already
        /// set, such as 5 from the native file name check, or 4 for download and 5 for upload.
        /// </summary>
        private int Execute()
        {
            // Runs before the try, so a failure to set the log file reaches the static Execute's
            // handlers instead of the response file.
            Session.SetLogFile(_Options.LogDirectory, "NordelixFileClient.log");

            int returnCode = 0;

            try
            {
                Session.Log("FileClient.Execute -> Action:'" + _Options.Action + "'");
                Session.Log("FileClient.Execute -> ConnectionString:'" + _Options.SoapTargetUrl + "'");
                Session.Log("FileClient.Execute -> User:'" + _Options.User + "'");
                Session.Log("FileClient.Execute -> ExMapDir:'" + _Options.ExMapDir + "'");
                Session.Log("FileClient.Execute -> FileListFile:'" + _Options.FileListFile + "'");
                Session.Log("FileClient.Execute -> CadFileClass:'" + _Options.CadFileClass + "'");
                Session.Log("FileClient.Execute -> CadDesignTableFileRelation:'" + _Options.CadDesignTableFileRelation + "'");
                Session.Log("FileClient.Execute -> CreateThumbnailsTypes:'" + _Options.CreateThumbnailsTypes + "'");
                Session.Log("FileClient.Execute -> CreateThumbnailWithWindows:'" + _Options.CreateThumbnailWithWindows + "'");
                Session.Log("FileClient.Execute -> CadVersion:'" + _Options.CadVersion + "'");
                Session.Log("FileClient.Execute -> AuthoringTool:'" + _Options.AuthoringTool + "'");
                Session.Log("FileClient.Execute -> AsyncCall:'" + _Options.AsyncCall + "'");
                Session.Log("FileClient.Execute -> MaxNumberOfNodes:'" + _Options.MaxNumberOfNodes + "'");
                Session.Log("FileClient.Execute -> Debug:'" + _Options.Debug + "'");
                Session.Log("FileClient.Execute -> AdditionalInfo:'" + _Options.AdditionalInfo + "'");
                Session.Log("FileClient.Execute -> AddlFileClientParamsStr:'" + _Options.ParamsStr + "'");

                // Only the exact lowercase strings pass; "Upload" throws here and ends in the
                // general catch with code 5, because the action is not "download".
                if ((_Options.Action != "download") &&
                    (_Options.Action != "upload")
                    )
                {
                    throw new NordelixArasCommon.NordelixClientSessionException("FileClient.Execute-> 'Action' is '" + _Options.Action + "' != 'download' or 'upload' !", null, null);
                }

                // The list is read before login, so a malformed or incomplete entry fails the run
                // without contacting the server; the same holds for a malformed ParamsStr parsed
                // just below.
                List<InputFileInfo> fileInfoList = new List<InputFileInfo>();
                GetFileInformation(_Options.ExMapDir, _Options.FileListFile, fileInfoList);

                string customLoginTokenUrl = null;
                var dictParams = _Options.GetParams();
                // Without a CustomLoginTokenUrl parameter, null is passed to Session.Login.
                if (dictParams.ContainsKey("CustomLoginTokenUrl"))
                {
                    customLoginTokenUrl = dictParams["CustomLoginTokenUrl"];
                }

                // Establish connection to server
                Item rootItem = Session.Login(_Options.User, _Options.Password, _Options.AdditionalLoginArgumentsXml, _Options.SoapTargetUrl, customLoginTokenUrl);

                // If the login worked, process the request
                if (rootItem != null && !rootItem.isError())
                {
                    // Every path below appends OK, NOK or SKIPPED entries here; a single NOK makes
                    // the run end as failed after the result file is written.
                    List<ResultFileInfo> fileResultInfoList = new List<ResultFileInfo>();

                    // File name to old file id for files that become orphaned by an in-place
                    // update; filled by the upload builders and written as the filesToDelete
                    // element of the result file.
                    IDictionary<string, string> filesToDeleteDict = new Dictionary<string, string>();

                    // Check Derived attributes
                    VerifyDerivedFileIds(fileInfoList);

                    if (_Options.Action == "download")
                    {
                        // Download CAD and associated files (native or reference) if there is an associated file of a CAD

                        List<string> Dirs = new List<string>();
                        // Collects each distinct directory of entries that have a real file id;
                        // entries whose FileId is "-" do not add a directory of their own.
                        foreach (InputFileInfo FileInfo in fileInfoList)
                        {
                            if (!string.Equals(FileInfo.FileId, "-"))
                            {
                                string dir = Path.GetDirectoryName(FileInfo.FilePath);
                                if (!Dirs.Contains(dir))
                                {
                                    Dirs.Add(dir);
                                }
                            }
                        }

                        foreach (string DownloadDir in Dirs)
                        {
                            List<InputFileInfo> tmpFileInfoList;
                            // Each batch holds every entry whose path lies in that directory,
                            // including ones with FileId "-", which CheckoutManagerDownload leaves
                            // out of its request.
                            tmpFileInfoList = fileInfoList.FindAll(delegate (InputFileInfo p) { return Path.GetDirectoryName(p.FilePath).Equals(DownloadDir); });
                            CheckoutManagerDownload(tmpFileInfoList, DownloadDir, fileResultInfoList);
                        }
                    }
                    else
                    {
                        // upload: CAD Documents (if one or more of their associated files changed) and all CAD-associated files changed

                        var catTypeFileInfoList = fileInfoList.FindAll(delegate (InputFileInfo p)
                        {
                            // Only native_file entries drive the version check, the
                            // latest-generation lookup and the file name check below; other
                            // entries follow their group.
                            return p.FileItemProperty == "native_file";
                        });

                        foreach (InputFileInfo FileInfo in catTypeFileInfoList)
                        {
                            // A versioning request becomes an in-place update when the CAD item
                            // has no native file yet; entries already marked as update are not
                            // queried at all.
                            if (!FileInfo.IsCreateNewVersion)
                            {
                                continue;
                            }

                            Item currentCadItem = Session.InnovatorObj.getItemById(_Options.CadFileClass, FileInfo.CadItemId);
                            if (currentCadItem == null)
                            {
                                // An id the server does not return leaves the entry's versioning
                                // flag as it is.
                                continue;
                            }

                            var NativeFileItem = currentCadItem.getProperty("native_file");

                            if (NativeFileItem == null)
                            {
                                FileInfo.IsCreateNewVersion = false;
                            }
                        }

                        // Must run before the name check below, which reads _CadMap, and before
                        // checkin, which reads LatestGenerationOfCadMap and DesignTableIdMap.
                        GetLatestGenerationsOfCadItems(catTypeFileInfoList);

                        var mightContainsMultiShapeFiles = false;
                        foreach (InputFileInfo FileInfo in catTypeFileInfoList)
                        {
                            if (_CadMap.ContainsKey(FileInfo.CadItemId))
                            {
                                var currentCadItem = _CadMap[FileInfo.CadItemId];
                                string nativeFileName = currentCadItem.getPropertyAttribute("native_file", "keyed_name", "");
                                // A different non-empty native file name means the upload would
                                // put a file of another name on the item, e.g. "B.CATPart" sent
                                // for an item whose native file is "A.CATPart"; every such entry
                                // gets a NOK and the whole upload stops before checkin.
                                if(!string.IsNullOrEmpty(nativeFileName) && nativeFileName != FileInfo.FileName)
                                {
                                    string currentCadItemNumber = currentCadItem.getProperty("item_number", "");
                                    Session.Log("FileClient.Execute -> found Item with changed native_file");
                                    Session.Log("Item id: " + FileInfo.CadItemId);
                                    Session.Log("Catia filename: " + FileInfo.FileName);
                                    Session.Log("Aras native_file: " + nativeFileName);
                                    Session.Log("Catia item_number: " + FileInfo.CorrespondingCadItemNumber);
                                    Session.Log("Aras item_number: " + currentCadItemNumber);

                                    WriteFileItemError(FileInfo.CadItemId, FileInfo.FileName, "Try to upload >" + FileInfo.FileName + "< for >" + currentCadItemNumber + "< with origial file name >" + nativeFileName + "<", fileResultInfoList);
                                    // Setting 5 here makes the catch keep it instead of choosing
                                    // the code by action, and the flag defers the stop until every
                                    // entry has been checked.
                                    mightContainsMultiShapeFiles = true;
                                    returnCode = 5;
                                }
                            }
                        }

                        if(mightContainsMultiShapeFiles)
                        {
                            // Results are written before throwing so the NOK entries reach the
                            // result file; the thrown Exception then goes to the general catch,
                            // which also writes the response file.
                            WriteFileServiceResultToExMap(_Options.ExMapDir, _Options.Action, fileResultInfoList, filesToDeleteDict);
                            throw new Exception("File transfer error");
                        }

                        CheckinManagerUpload(
                            fileInfoList, // all expected files
                            fileResultInfoList, // Error logging
                            ref filesToDeleteDict);
                    }

                    // Written for both actions before the NOK check, so the per-file results are
                    // on disk even when the run fails right after.
                    WriteFileServiceResultToExMap(_Options.ExMapDir, _Options.Action, fileResultInfoList, filesToDeleteDict);
                    foreach (ResultFileInfo fileResult in fileResultInfoList)
                    {
                        // The first NOK throws; the catch then sets 4 or 5, since returnCode is
                        // still 0 on this path.
                        if (fileResult.ResultString == "NOK")
                        {
                            throw new Exception("File transfer error");
                        }
                    }
                }
                else
                {
                    //e.g. Login failed, wrong credentials etc.
                    string errMessage = string.Empty;

                    // Code 2 marks a failed or rejected login; this branch writes no result file,
                    // only the response file with the SOAP fault text from rootItem.
                    returnCode = 2;

                    errMessage = AddSoapFaultResponse(rootItem, errMessage);
                    Session.WriteResponseFile(_Options.Action, _Options.ExMapDir, errMessage);
                }//? ((rootItem != null) && (!rootItem.isError()))

                Session.Log("FileClient.Execute-> Action '" + _Options.Action + "' done");
            }
            catch (ApplicationException ex)
            {
                // Handled exactly like the general catch below: log, write the SOAP fault text to
                // the response file, and pick 4 for download or 5 for upload unless a code was set
                // earlier.
                Session.Log("FileClient.Execute -> caught ApplicationException:'" + ex.ToString() + "'");

                string errMessage = string.Empty;

                errMessage = AddSoapFaultResponse(ex, errMessage);

                Session.WriteResponseFile(_Options.Action, _Options.ExMapDir, errMessage);
                if (returnCode == 0)
                {
                    if (_Options.Action == "download")
                    {
                        returnCode = 4;
                    }
                    else
                    {
                        returnCode = 5;
                    }
                }
                return returnCode;
            }
            catch (Exception ex)
            {
                // Catches every other exception the same way, so nothing thrown inside the try
                // leaves this method; the return code is the only failure signal.
                Session.Log("FileClient.Execute -> caught Exception:'" + ex.ToString() + "'");

                string errMessage = string.Empty;

                errMessage = AddSoapFaultResponse(ex, errMessage);

                Session.WriteResponseFile(_Options.Action, _Options.ExMapDir, errMessage);
                if (returnCode == 0)
                {
                    if (_Options.Action == "download")
                    {
                        returnCode = 4;
                    }
                    else
                    {
                        returnCode = 5;
                    }
                }
                return returnCode;
            }
            finally
            {
                // Flushing here keeps the debug log complete whichever way the method leaves,
                // including the returns inside the catch blocks.
                if (Session != null)
                {
                    if (Session.DebugWriter != null)
                    {
                        Session.DebugWriter.Flush();
                    }
                }
                // With AsyncCall exactly "true", the marker file AsyncPdmRequestRunning in
                // ExMapDir is removed at the end of every run, whether it succeeded or failed; a
                // missing file is only logged.
                if ((_Options.AsyncCall != null) && (_Options.AsyncCall.Equals("true")))
                {
                    // delete sync file
                    string sync = "AsyncPdmRequestRunning";
                    string filePath = Path.Combine(_Options.ExMapDir, sync);
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                            Session.Log("Deleted file '" + filePath + "'");
                        }
                        else
                        {
                            Session.Log("File '" + filePath + "' does not exist");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is only logged, so it can neither throw out of finally
                        // nor change the return code.
                        Session.Log("Could not delete file '" + filePath + "' !");
                        Session.Log("Error:" + ex.Message);
                        Session.Log(ex.StackTrace);
                    }
                }
            }

            // This is reached only when the try block finishes, with 0 or the code it set, such as
            // 2 for a failed login.
            return returnCode;
        }
        
        /// <summary>
        /// Builds a temporary AML item that versions or updates a design-table document and
        /// replaces or adds its file relationship. Returns null for a null entry or one whose
        /// CadItemId is empty or "-", in which case nothing is added to the dictionaries.
        /// </summary>
        private Item BuildDesignTableItem(InputFileInfo CatFile, IDictionary<string, Item> DesignTableFileDict, ref IDictionary<string, string> FilesToDelete)
        {
            Item designTableFileItem = null;
            if (CatFile != null && !string.IsNullOrEmpty(CatFile.CadItemId) && CatFile.CadItemId != "-")
            {
                // Used only for the file's name; the physical path is attached from
                // CatFile.FilePath below.
                FileInfo configFileInfoObj = new FileInfo(CatFile.FilePath);

                /****************** Create file instance ********************/
                //Now create a new file item to receive the given file
                string existingFileId = CatFile.FileId;
                // This File item carries the local file for upload; it is also kept in
                // DesignTableFileDict so the result can report its id later.
                Item designTableFile = Session.InnovatorObj.newItem("File", "add");

                //Set the filename property
                designTableFile.setProperty("filename", configFileInfoObj.Name);

                //This will attach the file as preparation to upload
                designTableFile.attachPhysicalFile(CatFile.FilePath);

                Session.CheckItem(designTableFile, "FileClient.BuildDesignTableItem -> DesignTableFileItem");

                StringBuilder amlSb = new StringBuilder();
                // For an update the AML starts like <Item nordelixControl='1' isNew='1' isTemp='1'
                // type='T' id='ID' action='update' version='0'>; a version request writes
                // action='version' in that place instead.
                amlSb.Append("<Item nordelixControl='1' isNew='1' isTemp='1' type='");
                amlSb.Append(_Options.CadDesignTableMainClass);
                amlSb.Append("' id='");
                amlSb.Append(CatFile.CadItemId);
                if (CatFile.IsCreateNewVersion)
                {
                    amlSb.Append("' action='version'");
                }
                else
                {
                    amlSb.Append("' action='update' version='0'");
                }
                amlSb.Append(">");
                amlSb.Append("<authoring_tool>");
                amlSb.Append(_Options.AuthoringTool);
                amlSb.Append("</authoring_tool><authoring_tool_version>");
                amlSb.Append(_Options.CadVersion);
                amlSb.Append("</authoring_tool_version>");
                amlSb.Append("<Relationships><Item type='");
                amlSb.Append(_Options.CadDesignTableFileRelation);
                // With an existing file id the relationship pointing at that file is updated
                // through a where clause on related_id; with "-" or no id a new relationship is
                // added.
                if (!string.IsNullOrEmpty(existingFileId) && existingFileId != "-")
                {
                    amlSb.Append("' action='update' version='0' where=\"related_id='");
                    amlSb.Append(existingFileId);
                    amlSb.Append("'\">");
                }
                else
                {
                    amlSb.Append("' action='add'>");
                }
                amlSb.Append("<related_id>");
                amlSb.Append(designTableFile);
                amlSb.Append("</related_id></Item></Relationships></Item>");

                designTableFileItem = Session.InnovatorObj.newItem();
                designTableFileItem.loadAML(amlSb.ToString());

                // Only an in-place update with an existing file leaves the old file orphaned, so
                // only then is its id listed under the new file's name; Add throws if that name is
                // already listed.
                if (!CatFile.IsCreateNewVersion && !string.IsNullOrEmpty(existingFileId) && existingFileId != "-")
                {
                    FilesToDelete.Add(configFileInfoObj.Name, existingFileId);
                }

                // Keyed by the id written into the AML, which is the input CadItemId;
                // ProcessNativeFileResultMessages finds the File item again through the id
                // DesignTableIdMap returns for the same config_id.
                DesignTableFileDict.Add(designTableFileItem.getID(), designTableFile);
            }

            return designTableFileItem;
        }

        /// <summary>
        /// Returns a File item for the thumbnail of a native file, or null when its extension is
        /// not configured, no thumbnail file exists, or building fails; a failure adds a NOK under
        /// the thumbnail name but does not stop the upload.
        /// </summary>
        private Item BuildThumbnailFileItem(FileInfo NativeFileInfo, string BusinessItemId, List<ResultFileInfo> FileResultInfoList)
        {
            Item thumbnailFileItem = null;

            // The extension includes its dot, e.g. ".CATPart", which is then searched for inside
            // CreateThumbnailsTypes.
            string nativeFileExt = Path.GetExtension(NativeFileInfo.Name);

            if (_Options.CreateThumbnails && _Options.CreateThumbnailsTypes.Contains(nativeFileExt))
            {
                // E.g. "Bracket.CATPart" gives "Bracket.CATPart_thumb.jpg", looked for or written
                // in ExMapDir rather than next to the native file.
                string thumbFileName = GetThumbnailFileName(NativeFileInfo.Name);
                FileInfo thumbFileInfo = new FileInfo(Path.Combine(_Options.ExMapDir, thumbFileName));
                try
                {
                    bool createdThumb = false;
                    if (_Options.CreateThumbnailWithWindows.Contains("true"))
                    {
                        createdThumb = GetThumbnailFile(NativeFileInfo.FullName, thumbFileInfo);

                        // FileInfo caches file state, so without Refresh Exists could still report
                        // the just-written thumbnail as missing and the upload would skip it.
                        thumbFileInfo.Refresh();
                    }
                    else
                    {
                        // Without local generation the thumbnail must already be in ExMapDir under
                        // the derived name, otherwise only a log line is written and null is
                        // returned.
                        createdThumb = thumbFileInfo.Exists;
                    }

                    if (createdThumb && thumbFileInfo.Exists)
                    {
                        thumbnailFileItem = Session.InnovatorObj.newItem("File", "add");

                        var dictParams = _Options.GetParams();
                        string nordelixContextProductIdAttr = "NordelixContextProductId";
                        // The optional context attribute is copied onto every File item built for
                        // upload, here as well as in the CAD and CADFiles paths.
                        if (dictParams.ContainsKey(nordelixContextProductIdAttr))
                        {
                            thumbnailFileItem.setAttribute(nordelixContextProductIdAttr, dictParams[nordelixContextProductIdAttr]);
                        }

                        //Set the filename property
                        thumbnailFileItem.setProperty("filename", thumbFileName);

                        //This will attach the file as preparation to upload
                        thumbnailFileItem.attachPhysicalFile(thumbFileInfo.FullName);

                        Session.CheckItem(thumbnailFileItem, "FileClient.BuildThumbnailFileItem-> ThumbnailFileItem");
                    }
                    else
                    {
                        Session.Log("FileClient.BuildThumbnailFileItem-> The expected thumbnail file to upload does not exist: '" + thumbFileName + "'");
                    }
                }
                catch (Exception ex)
                {
                    Session.Log("FileClient.BuildThumbnailFileItem -> error message:'" + ex.Message + "'");
                    Session.Log(ex.StackTrace);
                    WriteFileItemError(BusinessItemId, thumbFileName, ex.Message, FileResultInfoList);
                }
            }

            return thumbnailFileItem;
        }

        /// <summary>
        /// Lists the current thumbnail of a CAD item's latest generation for deletion when, after
        /// the checkin, no generation of any item of the CAD class still references its vault URL.
        /// </summary>
        private void DetectObsoleteThumbnailFile(string NativeFileName, string BusinessItemId, ref IDictionary<string, string> FilesToDelete)
        {
            string thumbFileName = GetThumbnailFileName(NativeFileName);

            //detect possible thumbnail file to delete
            if (LatestGenerationOfCadMap.ContainsKey(BusinessItemId))
            {
                string thumbnailVaultURL = LatestGenerationOfCadMap[BusinessItemId].getProperty("thumbnail");
                if (!string.IsNullOrEmpty(thumbnailVaultURL))
                {
                    // generation like '%' widens the search to every generation, not only the
                    // latest, so a thumbnail still held by an older generation is not listed.
                    string amlStr = string.Format(@"
						<AML><Item type='{0}' action='get' select='id'>
						<thumbnail>{1}</thumbnail>
						<generation condition='like'>%</generation>
						</Item></AML>
						", _Options.CadFileClass, thumbnailVaultURL);

                    Item tmpResult = Session.InnovatorObj.applyAML(amlStr);
                    if (tmpResult.isEmpty())
                    {
                        // The current thumbnail is not referenced anymore
                        string existingFileId = thumbnailVaultURL.Substring(thumbnailVaultURL.LastIndexOf('=') + 1);
                        // Listed under the thumbnail name derived from the native file; Add throws
                        // if that name is already present.
                        FilesToDelete.Add(thumbFileName, existingFileId);
                    }
                }
            }
        }
        
        /// <summary>
        /// Writes a 150 by 150 JPEG preview of the source file into ThumbFileInfo and returns true;
        /// any failure, in rendering or in writing, is logged and reported as false, never thrown.
        /// </summary>
        private bool GetThumbnailFile(string ThumbnailSourceFilePath, FileInfo ThumbFileInfo)
        {
            try
            {
                ThumbTool thumbTool = new ThumbTool();
                thumbTool.DesiredSize = new Size(150, 150);
                // Create truncates, so an older, longer file keeps no trailing bytes.
                using (Bitmap thumbnail = thumbTool.GetThumbNail(ThumbnailSourceFilePath))
                using (FileStream fs = ThumbFileInfo.Create())
                {
                    thumbnail.Save(fs, ImageFormat.Jpeg);
                }
            }
            catch (Exception ex)
            {
                Session.Log("FileClient.GetThumbnailFile -> Caught exception:'" + ex.Message + "'");
                Session.Log("FileClient.GetThumbnailFile -> Stack trace:\n" + ex.StackTrace);
                Session.Log("FileClient.GetThumbnailFile -> Thumbnail generation failed for file '" + ThumbnailSourceFilePath + "'");

                return false;
            }

            return true;
        }

        /// <summary>
        /// The whole native name is kept, extension included, so different native files with the
        /// same base name get different thumbnail names.
        /// </summary>
        private string GetThumbnailFileName(string NativeFileName)
        {
            return NativeFileName + "_thumb.jpg";
        }

        /// <summary>
        /// Downloads one directory's files in a single CheckoutManager call, then gives each input
        /// entry an OK or NOK result and moves downloaded files to their listed FilePath. Results
        /// are looked up by file id in the returned hash table; when an id is absent the method
        /// falls back to the Result XML of the first successful download.
        /// </summary>
        private void CheckoutManagerDownload(List<InputFileInfo> FileInfoList,
            string DownloadDir,
            List<ResultFileInfo> FileResultInfoList)
        {
            // Capacity is only a size hint: "<AML></AML>" plus 71 characters per item, which is
            // the length of one Item element with a 32-character id.
            StringBuilder downloadListBuilder = new StringBuilder(12 + FileInfoList.Count * 71);
            downloadListBuilder.Append("<AML>");

            foreach (InputFileInfo fileInfo in FileInfoList)
            {
                // "-" marks an entry without a file to fetch, so it is left out of the request.
                if (!string.Equals(fileInfo.FileId, "-"))
                {
                    downloadListBuilder.Append("<Item type=\"File\" action=\"get\" id=\"");
                    downloadListBuilder.Append(fileInfo.FileId);
                    downloadListBuilder.Append("\" />");
                }
            }

            downloadListBuilder.Append("</AML>");
            Item downloadList = Session.InnovatorObj.newItem();
            downloadList.loadAML(downloadListBuilder.ToString());

            IomFactory factory = new IomFactory();
            CheckoutManager checkoutMgr = factory.CreateCheckoutManager(downloadList);
            checkoutMgr.Lock();
            Session.Log("FileClient.CheckoutManagerDownload -> Starting download to " + DownloadDir + " using [" + DOWNLOAD_THREADS_NO + "] threads.");
            // The returned table is keyed by file id; it is read once to find a fallback Result
            // node and again for each entry below.
            Hashtable checkoutResultHt = checkoutMgr.DownloadFiles(DownloadDir, DOWNLOAD_THREADS_NO);

            XmlNode checkoutResultXmlNode = null;
            // Only the first successful result that contains a Result element is kept, and it
            // serves as the fallback for every id missing from the table.
            foreach (DictionaryEntry kvp in checkoutResultHt)
            {
                DownloadResult dr = (DownloadResult)kvp.Value;
                if (dr != null && dr.Result != null && !dr.Result.isError())
                {
                    checkoutResultXmlNode = dr.Result.dom.SelectSingleNode(".//Result");
                    if (checkoutResultXmlNode != null)
                    {
                        Session.Log("FileClient.CheckoutManagerDownload -> A CheckoutResultXmlNode was retrieved");
                        break;
                    }
                }
            }

            checkoutMgr.Dispose();

            foreach (InputFileInfo FileInfo in FileInfoList)
            {
                var cadItemId = FileInfo.CadItemId;
                var fileId = FileInfo.FileId;
                string filePathFromItem = null;
                string filePathFromFileXmlNode = null;
                var useFileXmlNode = false;

                string currentErrorString = null;


                // Entries with FileId "-" are looked up too and, being absent from the table, go
                // through the fallback search like any other missing id.
                DownloadResult currentDownloadResult = (DownloadResult)checkoutResultHt[fileId];
                if (currentDownloadResult == null)
                {
                    Session.Log("FileClient.CheckoutManagerDownload -> Download result not found in CheckoutResult hash table, key = " + fileId);

                    if (checkoutResultXmlNode != null)
                    {
                        Session.Log("FileClient.CheckoutManagerDownload -> Searching the item in the CheckoutResultXmlNode ...");

                        // Matches an Item child whose id child element equals the file id; the
                        // entry counts as downloaded only when both filename and checkedout_path
                        // are non-empty there.
                        XmlNode currentItemXmlNode = checkoutResultXmlNode.SelectSingleNode("child::Item[id='" + fileId + "']");
                        if (currentItemXmlNode != null)
                        {
                            XmlElement filePathElemItem = currentItemXmlNode["filename"];
                            if (filePathElemItem != null)
                            {
                                filePathFromItem = filePathElemItem.InnerText;
                            }

                            XmlElement filePathElemFile = currentItemXmlNode["checkedout_path"];
                            if (filePathElemFile != null)
                            {
                                filePathFromFileXmlNode = filePathElemFile.InnerText;
                            }

                            if (!string.IsNullOrEmpty(filePathFromItem) && !string.IsNullOrEmpty(filePathFromFileXmlNode))
                            {
                                useFileXmlNode = true;
                                Session.Log("FileClient.CheckoutManagerDownload -> Valid ItemXmlNode of this id found in CheckoutResultXmlNode");
                            }
                        }
                        else
                        {
                            Session.Log("FileClient.CheckoutManagerDownload -> ItemXmlNode of this id NOT found in CheckoutResultXmlNode");
                        }//?else if(currentItemXmlNode != null)
                    }

                    if (!useFileXmlNode)
                    {
                        currentErrorString = "File not found in download results.";
                    }
                }
                else
                {
                    // An Error combines its message with the result's error string, e.g. "timeout
                    // / <server text>"; if reading that string throws ApplicationException, its
                    // message is joined instead.
                    if (currentDownloadResult.Error != null)
                    {
                        currentErrorString = currentDownloadResult.Error.Message;
                        try
                        {
                            if (currentDownloadResult.Result != null)
                            {
                                currentErrorString += " / ";
                                currentErrorString += currentDownloadResult.Result.getErrorString();
                            }
                        }
                        catch (ApplicationException ex)
                        {
                            currentErrorString += " / ";
                            currentErrorString += ex.Message;
                        }
                    }
                    else if (currentDownloadResult.Result.isError())
                    {
                        currentErrorString = currentDownloadResult.Result.getErrorString();
                    }
                }

                // Errors are recorded under the CAD item id, with the entry's local path as the
                // file name.
                if (currentErrorString != null)
                {
                    //Something went wrong
                    //Returned as a soap error explanation
                    string testFilePath = "";
                    if (FileInfo != null)
                    {
                        testFilePath = FileInfo.FilePath;
                    }

                    WriteFileItemError(cadItemId, testFilePath, currentErrorString, FileResultInfoList);
                }
                else
                {
                    //Close the resulting Item
                    Item fileItem;

                    // The fallback gives no Item, so a File item with only the id set is built;
                    // WriteFileItemResult then records that id as OK.
                    if (useFileXmlNode)
                    {
                        fileItem = Session.InnovatorObj.newItem("File");
                        fileItem.setID(fileId);
                    }
                    else
                    {
                        fileItem = currentDownloadResult.Result;
                        //Reading the filename
                        filePathFromItem = fileItem.getProperty("filename");
                        filePathFromFileXmlNode = fileItem.getProperty("checkedout_path");
                    }

                    // OK is recorded before the move, so a failed move adds a NOK next to it for
                    // the same file.
                    WriteFileItemResult(fileItem, cadItemId, filePathFromItem, FileResultInfoList);

                    Session.Log("FileClient.CheckoutManagerDownload -> File: '" + cadItemId + "' '" + filePathFromItem + "' downloaded.");

                    //Aras Innovator 10.0 downloads the file always to file folder where exmap file located.
                    //So there might be a rename/move of the file necessary to place to target folder.
                    if (!string.Equals(filePathFromFileXmlNode, FileInfo.FilePath))
                    {
                        try
                        {
                            // An existing target is deleted first because File.Move does not
                            // overwrite; when the target is missing its directory is created
                            // instead.
                            if (File.Exists(FileInfo.FilePath))
                            {
                                File.Delete(FileInfo.FilePath);
                            }
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(FileInfo.FilePath));
                            }
                            File.Move(filePathFromFileXmlNode, FileInfo.FilePath);

                            Session.Log("FileClient.CheckoutManagerDownload -> File: '" + filePathFromFileXmlNode + " moved to " + FileInfo.FilePath);
                        }
                        catch (Exception ex)
                        {
                            WriteFileItemError(cadItemId, FileInfo.FilePath, ex.Message, FileResultInfoList);
                        }
                    }//?!(String.Equals(FilenameFromFileXmlNode, FileInfo.FilePath))
                }//?(currentErrorString != null)
            }//?foreach (InputFileInfo FileInfo in FileInfoList)
        }

        /// <summary>
        /// Runs the upload as two checkins. The first carries CAD documents with native, derived
        /// and thumbnail files plus design tables; the second adds CADFiles relationships, which
        /// have to point at the new generation id that only the first round's result provides.
        /// </summary>
        private void CheckinManagerUpload(List<InputFileInfo> FileInfoList,
            List<ResultFileInfo> FileResultInfoList,
            ref IDictionary<string, string> FilesToDeleteDict)
        {
            Session.Log("FileClient.CheckinManagerUpload -> _Options.GetParams():");
            foreach (var kvp in _Options.GetParams())
            {
                Session.Log(" -> '" + kvp.Key + "' -> '" + kvp.Value + "'");
            }
            // File item id to the CAD item id it was uploaded for; the builders fill it and result
            // processing uses it to report each file against its CAD item.
            IDictionary<string, string> CadWithNewVersion = new Dictionary<string, string>();
            // Input design-table id to its new File item, filled by BuildDesignTableItem and read
            // when the design-table result is reported.
            IDictionary<string, Item> DesignTableFileDict = new Dictionary<string, Item>();

            Dictionary<string, FileUploadInfo> FileUploadInfoHt_CadId = new Dictionary<string, FileUploadInfo>();
            Dictionary<string, FileUploadInfo> FileUploadInfoHt_FileName = new Dictionary<string, FileUploadInfo>();

            // Both maps are filled here and must be complete before any AML is built, since every
            // later step walks the groups by CAD id or file name.
            ProcessInputFileInfoList(FileInfoList, FileUploadInfoHt_CadId, FileUploadInfoHt_FileName);

            bool returnShouldBeFileItemOrError;
            bool createsNewCadDocGen;
            var checkinMgrInputAmlStr = GetCheckinMgrInputAml(
                FileUploadInfoHt_CadId, FileInfoList,
                FileResultInfoList, CadWithNewVersion, DesignTableFileDict, ref FilesToDeleteDict,
                out returnShouldBeFileItemOrError,
                out createsNewCadDocGen);

            Session.Log("FileClient.CheckinManagerUpload -> CheckinMgrInputAmlStr: " + checkinMgrInputAmlStr);

            Item amlResultItem = null;
            // An empty first round, the bare "<AML></AML>", skips straight to the CADFiles round.
            if (checkinMgrInputAmlStr != "<AML></AML>")
            {
                // A round with a native file or design table goes through CheckinManager, which
                // uploads attached files; otherwise only bare version items of CADFiles-only
                // groups remain, and plain applyAML sends them.
                if (returnShouldBeFileItemOrError)
                {
                    CreateAndUseCheckinMgrItem(checkinMgrInputAmlStr,
                        FileResultInfoList, FilesToDeleteDict, CadWithNewVersion, DesignTableFileDict,
                        FileUploadInfoHt_CadId, out amlResultItem);

                    Session.Log("FileClient.CheckinManagerUpload -> AmlResultItem: " + amlResultItem);
                }
                else
                {
                    amlResultItem = Session.InnovatorObj.applyAML(checkinMgrInputAmlStr);

                    if (amlResultItem.isError())
                    {
                        Session.Log("FileClient.CheckinManagerUpload -> ResultItem error string: " + amlResultItem.getErrorString());
                    }
                    else if (amlResultItem.node != null)
                    {
                        Session.Log("FileClient.CheckinManagerUpload -> ResultItem outer XML: " + amlResultItem.node.OuterXml);
                    }
                    else
                    {
                        Session.Log("FileClient.CheckinManagerUpload -> unknown result");
                    }
                }
            }

            // New generation ids are read only when some group asked for a version and the result
            // has content.
            if (createsNewCadDocGen && amlResultItem != null)
            {
                if (amlResultItem.node != null || amlResultItem.nodeList != null)
                {
                    ProcessNewCadDocGenerations(amlResultItem, FileUploadInfoHt_CadId);
                }
            }

            /******** Create file instance **********/
            StringBuilder tmpAmlSb = new StringBuilder();
            tmpAmlSb.Append("<AML>");

            foreach (var kvp in FileUploadInfoHt_CadId)
            {
                // Groups without CADFiles entries have nothing for the second round.
                if (kvp.Value.CadFilesInfos.Count == 0)
                {
                    continue;
                }

                // A versioned CAD item receives its relationships on the new id; otherwise the
                // original id is used.
                string cadDocItemId = !string.IsNullOrEmpty(kvp.Value.NewGenCadItemId) ? kvp.Value.NewGenCadItemId : kvp.Value.CadItemId;
                CreateFilesAndUpdateCADFilesRelations(kvp.Value, cadDocItemId, tmpAmlSb, CadWithNewVersion, FileResultInfoList);
            }//?foreach (var kvp in FileUploadInfoHt_CadId)

            tmpAmlSb.Append("</AML>");
            var checkinMgrInputAmlForCADFilesRelsStr = tmpAmlSb.ToString();
            Session.Log("FileClient.CheckinManagerUpload -> CheckinMgrInputAmlForCADFilesRelsStr: " + checkinMgrInputAmlForCADFilesRelsStr);

            // Groups without CADFiles, or whose CADFiles entries were all skipped, add no items,
            // so there is no second checkin.
            if (checkinMgrInputAmlForCADFilesRelsStr == "<AML></AML>")
            {
                Session.Log("FileClient.CheckinManagerUpload -> no CADFiles, returning");
                return;
            }

            // The second round uses the same helper, so its result also goes through the error and
            // native-file reporting of CreateAndUseCheckinMgrItem.
            Item mgrForCADFilesRelResult;
            // Create CheckinManager action for CADFiles processing
            CreateAndUseCheckinMgrItem(checkinMgrInputAmlForCADFilesRelsStr,
                FileResultInfoList, FilesToDeleteDict, CadWithNewVersion, DesignTableFileDict,
                FileUploadInfoHt_CadId, out mgrForCADFilesRelResult);

            Session.Log("FileClient.CheckinManagerUpload -> CheckinMgrForCADFilesRelsResultItem: " + mgrForCADFilesRelResult);

            Session.Log("\n");

            // Success of CADFiles uploads is read only from the Message element of this result,
            // not from the returned items.
            ProcessCADFilesResultMessages(mgrForCADFilesRelResult, FileResultInfoList, FileUploadInfoHt_FileName);
        }

        /// <summary>
        /// Sets NewGenCadItemId on each group whose CadItemNumber appears among the returned CAD
        /// items, e.g. an item returned with item_number "P-100" and id N sets N on the group
        /// numbered "P-100".
        /// </summary>
        private void ProcessNewCadDocGenerations(Item AmlResultItem, Dictionary<string, FileUploadInfo> FileUploadInfoHt_CadId)
        {
            //determine the new item ids of the new generation of the CAD item of interest
            Dictionary<string, string> NewGenCadItemNumberToIdDict = GetItemNumberToIdDict(AmlResultItem);
            Session.Log("FileClient.ProcessNewCadDocGenerations -> NewGenCadItemNumberToIdDict:");
            foreach (var kvp in NewGenCadItemNumberToIdDict)
            {
                Session.Log(" -> '" + kvp.Key + "' -> '" + kvp.Value.ToString() + "'");
            }

            foreach (var kvp in FileUploadInfoHt_CadId)
            {
                if (NewGenCadItemNumberToIdDict.ContainsKey(kvp.Value.CadItemNumber))
                {
                    Session.Log("FileClient.ProcessNewCadDocGenerations -> found entry for key '" + kvp.Value.CadItemNumber + "':" + NewGenCadItemNumberToIdDict[kvp.Value.CadItemNumber]);
                    kvp.Value.NewGenCadItemId = NewGenCadItemNumberToIdDict[kvp.Value.CadItemNumber];
                }
            }
        }

        private Dictionary<string, string> GetItemNumberToIdDict(Item AmlResultItem)
        {
            Dictionary<string, string> itemNumberToIdDict = new Dictionary<string, string>();
            // Selects returned items whose type attribute is literally "CAD", independent of
            // CadFileClass; a null or error selection leaves the map empty.
            Item RetrievedCadItems = AmlResultItem.getItemsByXPath("//Item[@type='CAD']");

            if (RetrievedCadItems == null)
            {
                Session.Log(" -> RetrievedCadItems == null");
            }
            else if (RetrievedCadItems.isError())
            {
                Session.Log(" -> RetrievedCadItems is error:" + RetrievedCadItems.getErrorString());
            }
            else if (RetrievedCadItems.isCollection())
            {
                Session.Log(" -> RetrievedCadItems is a collection.");
                for (int itemIndex = 0; itemIndex < RetrievedCadItems.getItemCount(); itemIndex++)
                {
                    Item currentItem = RetrievedCadItems.getItemByIndex(itemIndex);
                    // Items failing CheckItemSoft are skipped; two returned items with the same
                    // item_number make Add throw.
                    if (Session.CheckItemSoft(currentItem, " -> current item with index " + itemIndex))
                    {
                        string itemNumberStr = currentItem.getProperty("item_number");
                        Session.Log(" -> ItemNumberStr (" + (itemIndex+1) + "/" + RetrievedCadItems.getItemCount() + "):'" + itemNumberStr + "'");
                        itemNumberToIdDict.Add(currentItem.getProperty("item_number"), currentItem.getID());
                    }
                }
            }
            else
            {
                Session.Log(" -> RetrievedCadItems is something else, probably a single item.");
                string itemNumberStr = RetrievedCadItems.getProperty("item_number");
                Session.Log(" -> ItemNumberStr:'" + itemNumberStr + "'");
                itemNumberToIdDict.Add(RetrievedCadItems.getProperty("item_number"), RetrievedCadItems.getID());
            }

            return itemNumberToIdDict;
        }

        private void CreateAndUseCheckinMgrItem(string CheckinMgrInputAmlStr,
            List<ResultFileInfo> FileResultInfoList,
            IDictionary<string, string> FilesToDeleteDict,
            IDictionary<string, string> CadWithNewVersion, IDictionary<string, Item> DesignTableFileDict,
            Dictionary<string, FileUploadInfo> FileUploadInfoHt_CadId,
            out Item CheckinMgrResult)
        {
            Item AmlItem = Session.InnovatorObj.newItem();
            AmlItem.loadAML(CheckinMgrInputAmlStr);
            // Preset to an error item, so an exception in Checkin still leaves an error result,
            // carrying the exception's base type and message.
            CheckinMgrResult = Session.InnovatorObj.newError("FileClient.CheckinManagerUpload, Checkin error");

            try
            {
                IomFactory factory = new IomFactory();
                CheckinManager checkinMgr = factory.CreateCheckinManager(AmlItem);
                DateTime checkinStartTime = DateTime.Now;
                Session.Log("FileClient.CheckinManagerUpload -> starting upload using [" + DOWNLOAD_THREADS_NO + "] threads (time:'" + checkinStartTime.ToString() + "').");
                // Uploads attached files with the same processor-count thread number as downloads.
                CheckinMgrResult = checkinMgr.Checkin(DOWNLOAD_THREADS_NO);
                DateTime checkinEndTime = DateTime.Now;
                TimeSpan diffTime = checkinEndTime - checkinStartTime;
                Session.Log("FileClient.CheckinManagerUpload -> Time for CheckIn: " + diffTime.TotalSeconds + ", (time:'" + checkinEndTime.ToString() + "').");
            }
            catch (Exception ex)
            {
                Session.Log("FileClient.CheckinManagerUpload -> Checkin Exception: " + ex.ToString());

                CheckinMgrResult.setErrorString("FileClient.CheckinManagerUpload -> Checkin " + ex.GetBaseException().GetType().Name + ": " + ex.GetBaseException().Message);
            }

            // On error every group with a native file receives a NOK carrying the checkin error
            // text.
            if (CheckinMgrResult.isError())
            {
                ProcessUploadErrorResult(
                    CheckinMgrResult,
                    FileUploadInfoHt_CadId,
                    FileResultInfoList);
            }

            // Runs whether or not the checkin failed, after the error handling above.
            ProcessNativeFileResultMessages(
                CheckinMgrResult,
                CadWithNewVersion, DesignTableFileDict,
                FileResultInfoList,
                FilesToDeleteDict);
        }

        /// <summary>
        /// Reports OK or NOK for each native, viewable and design-table file in a checkin result. A
        /// CAD item is reported only when its native_file id was recorded in CadWithNewVersion
        /// while building the AML; a design-table item is traced back by config_id through
        /// DesignTableIdMap to the input id and its File item.
        /// </summary>
        private void ProcessNativeFileResultMessages(Item Result,
            IDictionary<string, string> CadWithNewVersion, IDictionary<string, Item> DesignTableFileDict,
            List<ResultFileInfo> FileResultInfoList,
            IDictionary<string, string> FilesToDelete)
        {
            for (int index = 0; index < Result.getItemCount(); index++)
            {
                Item item = Result.getItemByIndex(index);

                if (item.getType() == _Options.CadFileClass)
                {
                    Item nativeFile = item.getPropertyItem("native_file");
                    if (CadWithNewVersion == null)
                    {
                        Session.Log("FileClient.ProcessNativeFileResultMessages -> CadWithNewVersion == null");
                    }
                    if (nativeFile == null)
                    {
                        Session.Log("FileClient.ProcessNativeFileResultMessages -> NativeFile == null");
                    }

                    string busItemId;
                    // The returned native file id is the id of the File item built for upload,
                    // which is how the result finds its input CAD id.
                    if (nativeFile != null && CadWithNewVersion != null && CadWithNewVersion.ContainsKey(nativeFile.getID()))
                    {
                        busItemId = CadWithNewVersion[nativeFile.getID()];
                    }
                    else
                    {
                        if (nativeFile != null)
                        {
                            Session.Log("FileClient.ProcessNativeFileResultMessages -> 'CadWithNewVersion' does not contain '" + nativeFile.getID() + "' NativeFile.node.OuterXml:'" + nativeFile.node.OuterXml + "' -> continuing");
                        }

                        continue;
                    }

                    string nativeFilename = item.getPropertyAttribute("native_file", "keyed_name");
                    string ext = Path.GetExtension(nativeFilename);
                    // Thumbnail clean-up runs only for configured extensions and only when the old
                    // native file is already listed for deletion, that is, on the orphan-deleting
                    // update path.
                    if (_Options.CreateThumbnails && _Options.CreateThumbnailsTypes.Contains(ext) && FilesToDelete.ContainsKey(nativeFilename))
                    {
                        // item.getID() is the returned CAD id, which is a LatestGenerationOfCadMap
                        // key when the item was updated in place rather than versioned.
                        DetectObsoleteThumbnailFile(nativeFilename, item.getID(), ref FilesToDelete);
                    }

                    WriteFileItemResult(nativeFile, busItemId, nativeFilename, FileResultInfoList);

                    //Check if a viewable file is available
                    Item viewableFile = item.getPropertyItem("viewable_file");

                    // A viewable file is reported under the same CAD item id whenever the result
                    // carries one.
                    if (viewableFile != null)
                    {
                        string viewableFilename = item.getPropertyAttribute("viewable_file", "keyed_name");
                        WriteFileItemResult(viewableFile, busItemId, viewableFilename, FileResultInfoList);
                    }
                }
                else if (item.getType() == _Options.CadDesignTableMainClass)
                {
                    // config_id is the same across generations, so a versioned design table still
                    // maps to its input id.
                    string configId = item.getProperty("config_id");
                    string busItemId;
                    if (DesignTableIdMap.ContainsKey(configId))
                    {
                        busItemId = DesignTableIdMap[configId];
                        if (DesignTableFileDict.ContainsKey(busItemId))
                        {
                            Item designTableFile = DesignTableFileDict[busItemId];
                            string fileName = designTableFile.getProperty("filename");
                            WriteFileItemResult(designTableFile, busItemId, fileName, FileResultInfoList);
                        }
                    }
                }
            }//?for (int index = 0; index < Result.getItemCount(); index++)
        }

        /// <summary>
        /// Gives every group with a native file a NOK holding the checkin error, since an error
        /// result names no single file; groups without a native file get only a log line.
        /// </summary>
        private void ProcessUploadErrorResult(Item Result,
            Dictionary<string, FileUploadInfo> FileUploadInfoHt_CadId,
            List<ResultFileInfo> FileResultInfoList)
        {
            Session.Log("FileClient.ProcessUploadErrorResult -> Checkin result error string: " + Result.getErrorString());

            foreach (var kvp in FileUploadInfoHt_CadId)
            {
                InputFileInfo currentCatFile = kvp.Value.NativeFileInfo;
                if (currentCatFile != null)
                {
                    WriteFileItemResult(Result,
                       currentCatFile.CadItemId,
                       currentCatFile.FilePath,
                       FileResultInfoList);
                }
                else
                {
                    Session.Log("FileClient.ProcessUploadErrorResult -> CurrentCatFile != null for '" + kvp.Value + "'");
                }
            }
        }

        /// <summary>
        /// Reads the first Message element of a result for child elements typed "File", mapping
        /// each id to the text of its first child, taken as the file name; a repeated id makes Add
        /// throw.
        /// </summary>
        private void ProcessCADFilesResultMessages(Item Result, List<ResultFileInfo> FileResultInfoList, Dictionary<string, FileUploadInfo> FileUploadInfoHt_FileName)
        {
            var messageNodeList = Result.dom.GetElementsByTagName("Message");
            Session.Log("FileClient.ProcessUploadErrorResult -> MessageNodeList: Count:'" + messageNodeList.Count + "'");

            Dictionary<string, string> fileIdFileNameHt = new Dictionary<string, string>();

            if (messageNodeList.Count > 0)
            {
                var childNodeList = messageNodeList[0].ChildNodes;
                for (int childNodeIdx = 0; childNodeIdx < childNodeList.Count; childNodeIdx++)
                {
                    var childNode = childNodeList[childNodeIdx] as XmlElement;
                    if (childNode != null && childNode.GetAttribute("type") == "File")
                    {
                        string fileId = childNode.GetAttribute("id");

                        if (!string.IsNullOrEmpty(fileId))
                        {
                            string fileName = "";
                            if (childNode.HasChildNodes)
                            {
                                fileName = childNode.FirstChild.InnerText;
                            }
                            // A File element without children maps to an empty name, which no
                            // group has, so it only produces a log line below.
                            fileIdFileNameHt.Add(fileId, fileName);
                        }
                    }
                }
            }

            foreach (var kvp in fileIdFileNameHt)
            {
                Session.Log("FileClient.ProcessUploadErrorResult -> FileIdFileNameHt entry: '" + kvp.Key + "' -> '" + kvp.Value + "'");

                // Names are matched back to their group; only names that are CADFiles entries of
                // that group are reported OK, and CADFiles absent from the message get no result
                // entry at all.
                if (FileUploadInfoHt_FileName.ContainsKey(kvp.Value))
                {
                    FileUploadInfo fileUploadInfoObj = FileUploadInfoHt_FileName[kvp.Value];
                    bool isCadFiles = fileUploadInfoObj.CadFilesInfos.ContainsKey(kvp.Value);
                    Session.Log("FileClient.ProcessUploadErrorResult -> 'FileUploadInfoHt_FileName' contains '" + kvp.Value +
                        "' -> CadItemId:'" + fileUploadInfoObj.CadItemId +
                        "', IsCadFiles:'" + isCadFiles + "'");
                    if (isCadFiles)
                    {
                        WriteFileUploadSuccess(fileUploadInfoObj.CadItemId, kvp.Value, kvp.Key, FileResultInfoList);
                    }
                }
                else
                {
                    Session.Log("FileClient.ProcessUploadErrorResult -> 'FileUploadInfoHt_FileName' does not contain '" + kvp.Value + "'");
                }
            }
        }

        /// <summary>
        /// Groups the input entries by CadItemId and indexes them by file name. A name already
        /// indexed keeps its first group, a later native entry replaces an earlier one, and a
        /// repeated CADFiles or other name within one group throws on Add.
        /// </summary>
        private void ProcessInputFileInfoList(List<InputFileInfo> FileInfoList, Dictionary<string, FileUploadInfo> FileUploadInfoHt_CadId, Dictionary<string, FileUploadInfo> FileUploadInfoHt_FileName)
        {
            foreach (InputFileInfo FileInfo in FileInfoList)
            {
                Session.Log("FileInfo: '" + FileInfo.CadItemId + "', '" + FileInfo.FileId + "', '" + FileInfo.FilePath + "', '" + FileInfo.FileItemProperty + "', '" + FileInfo.IsNewVersion + "', '" + FileInfo.IsCreateNewVersion + "', '" + FileInfo.CorrespondingCadItemNumber + "'");

                FileUploadInfo currentFileUploadInfoObj;
                if (!FileUploadInfoHt_CadId.ContainsKey(FileInfo.CadItemId))
                {
                    Session.Log("FileClient.ProcessUploadErrorResult -> adding CAD ID '" + FileInfo.CadItemId + "' -> '" + FileInfo.FileName + "'");

                    currentFileUploadInfoObj = new FileUploadInfo(FileInfo.CadItemId);
                    FileUploadInfoHt_CadId.Add(FileInfo.CadItemId, currentFileUploadInfoObj);
                }
                else
                {
                    currentFileUploadInfoObj = FileUploadInfoHt_CadId[FileInfo.CadItemId];
                }

                if (!FileUploadInfoHt_FileName.ContainsKey(FileInfo.FileName))
                {
                    Session.Log("FileClient.ProcessUploadErrorResult -> adding file name '" + FileInfo.FileName + "'");

                    FileUploadInfoHt_FileName.Add(FileInfo.FileName, currentFileUploadInfoObj);
                }

                if (FileInfo.FileItemProperty == "native_file")
                {
                    currentFileUploadInfoObj.NativeFileInfo = FileInfo;
                }
                else if (FileInfo.FileItemProperty == "CADFiles")
                {
                    currentFileUploadInfoObj.CadFilesInfos.Add(FileInfo.FileName, FileInfo);
                    Session.Log("FileClient.ProcessUploadErrorResult -> added CADFiles info:" + FileInfo.ToString());
                }
                else
                {
                    currentFileUploadInfoObj.OtherFileAttrInfos.Add(FileInfo.FileName, FileInfo);
                }

                // Overwritten by every entry, so the group keeps the number of its last entry.
                currentFileUploadInfoObj.CadItemNumber = FileInfo.CorrespondingCadItemNumber;
            }
        }

        /// <summary>
        /// Concatenates the AML of all groups under one &lt;AML&gt; root; each out flag is true
        /// when any group set it, so one group with a native file sends the whole round through
        /// CheckinManager.
        /// </summary>
        private string GetCheckinMgrInputAml(
            Dictionary<string, FileUploadInfo> FileUploadInfoHt_CadId, List<InputFileInfo> FileInfoList,
            List<ResultFileInfo> FileResultInfoList,
            IDictionary<string, string> CadWithNewVersion, IDictionary<string, Item> DesignTableFileDict,
            ref IDictionary<string, string> FilesToDelete,
            out bool ReturnShouldBeFileItemOrError, out bool CreatesNewCadDocGen)
        {
            StringBuilder checkinMgrInputStringBuilder = new StringBuilder();
            checkinMgrInputStringBuilder.Append("<AML>");

            ReturnShouldBeFileItemOrError = false;
            CreatesNewCadDocGen = false;

            foreach (var kvp in FileUploadInfoHt_CadId)
            {
                Session.Log(Environment.NewLine +
                    "FileClient.GetCheckinMgrInputAml -> current FileUploadInfo: " + kvp.Key + " -> " + kvp.Value + Environment.NewLine);

                bool returnsShouldBeFileItem;
                bool createsNewCadDocGen;
                GetCheckinMgrInputAmlForFileUploadInfo(kvp.Value, FileInfoList, FileResultInfoList,
                    CadWithNewVersion,
                    DesignTableFileDict,
                    checkinMgrInputStringBuilder,
                    ref FilesToDelete,
                    out returnsShouldBeFileItem, out createsNewCadDocGen);

                if (returnsShouldBeFileItem)
                {
                    ReturnShouldBeFileItemOrError = true;
                }

                if (createsNewCadDocGen)
                {
                    CreatesNewCadDocGen = true;
                }
            }

            checkinMgrInputStringBuilder.Append("</AML>");
            return checkinMgrInputStringBuilder.ToString();
        }

        /// <summary>
        /// Appends one group's items to the builder. A native file with a design-table extension
        /// turns the group into a design-table checkin and nothing else is added for it; otherwise
        /// the optional lock runs and the CAD document with its files is added.
        /// </summary>
        private void GetCheckinMgrInputAmlForFileUploadInfo(FileUploadInfo FileUploadInfoObj, List<InputFileInfo> FileInfoList,
            List<ResultFileInfo> FileResultInfoList,
            IDictionary<string, string> CadWithNewVersion, IDictionary<string, Item> DesignTableFileDict,
            StringBuilder CheckinMgrInputAmlSb,
            ref IDictionary<string, string> FilesToDelete,
            out bool ContainsFileItems, out bool CreatesNewCadDocGen)
        {
            Session.Log("FileClient.GetCheckinMgrInputAmlForFileUploadInfo -> FileUploadInfoObj:" + FileUploadInfoObj);

            // Starts true, so design-table groups count as carrying files; it turns false only
            // when the CAD path added no file items.
            ContainsFileItems = true;
            CreatesNewCadDocGen = false;

            if (FileUploadInfoObj.NativeFileInfo != null)
            {
                if (FileUploadInfoObj.NativeFileInfo.IsCreateNewVersion)
                {
                    CreatesNewCadDocGen = true;
                }

                // detect file name extension
                string fileNameExtStr = Path.GetExtension(FileUploadInfoObj.NativeFileInfo.FilePath);
                // Substring test: ".xlsx" matches inside ".xls|.xlsx|.xlsm|.txt".
                if (_Options.DesignTableFileTypes.Contains(fileNameExtStr))
                {
                    Session.Log("FileClient.GetCheckinMgrInputAmlForFileUploadInfo -> processing design table:'" + FileUploadInfoObj.NativeFileInfo.FilePath + "'");
                    Item designTableFileItem = BuildDesignTableItem(FileUploadInfoObj.NativeFileInfo, DesignTableFileDict, ref FilesToDelete);
                    if (designTableFileItem != null)
                    {
                        CheckinMgrInputAmlSb.Append(designTableFileItem.node.OuterXml);
                    }
                    // Returning here skips locking and the CAD document path, so a design table's
                    // other file properties are not uploaded in this round.
                    return;
                }
            }

            // Only the exact value "true" enables locking; any other text, such as "TRUE", leaves
            // the item unlocked.
            string checkCadLockEnvVarValue = Environment.GetEnvironmentVariable("NORDELIX_FILECLIENT_CHECK_CAD_LOCK_BEFORE_UPLOAD");
            if (!string.IsNullOrEmpty(checkCadLockEnvVarValue))
            {
                if (checkCadLockEnvVarValue == "true")
                {
                    LockCadItem(FileUploadInfoObj.CadItemId);
                }
            }

            bool isContainsFileItem;
            bool createsNewCadDocGenForCurrentFileUpInfo;

            AddCadDocAndFileItemsToAml(
                FileUploadInfoObj,
                FileInfoList,
                FilesToDelete, CadWithNewVersion,
                CheckinMgrInputAmlSb,
                FileResultInfoList,
                out isContainsFileItem, out createsNewCadDocGenForCurrentFileUpInfo);

            if (!isContainsFileItem)
            {
                ContainsFileItems = false;
            }

            if (createsNewCadDocGenForCurrentFileUpInfo)
            {
                CreatesNewCadDocGen = true;
            }
        }

        /// <summary>
        /// Locks the CAD item unless getLockStatus already returns 1, the value the enum above
        /// labels as locked by this user. A null, error or collection result is skipped, and the
        /// outcome of lockItem is only logged, never checked.
        /// </summary>
        private void LockCadItem(string CadItemId)
        {
            Item currentCadItem = Session.InnovatorObj.getItemById(_Options.CadFileClass, CadItemId);

            if (currentCadItem != null)
            {
                if (!currentCadItem.isError())
                {
                    if (!currentCadItem.isCollection())
                    {
                        int lockStatus = currentCadItem.getLockStatus();
                        Session.Log("FileClient.LockCadItem -> NORDELIX_FILECLIENT_CHECK_CAD_LOCK_BEFORE_UPLOAD -> CurrentCadItem.getLockStatus (before):'" + lockStatus + "'");

                        if (lockStatus != 1)
                        {
                            Session.Log("FileClient.LockCadItem -> trying to lock the item.");
                            currentCadItem = currentCadItem.lockItem();
                            lockStatus = currentCadItem.getLockStatus();
                            Session.Log("FileClient.LockCadItem -> CurrentCadItem.getLockStatus (after):'" + lockStatus + "'");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A group with a native file contributes a CAD item carrying all its non-CADFiles files
        /// plus an optional thumbnail File item; a group with only CADFiles contributes a bare
        /// version item when one of them asks for a new version; other groups contribute nothing.
        /// </summary>
        private void AddCadDocAndFileItemsToAml(FileUploadInfo FileUploadInfoObj, List<InputFileInfo> FileInfoList,
            IDictionary<string, string> FilesToDelete, IDictionary<string, string> CadWithNewVersion, StringBuilder CheckinMgrInputAmlSb,
            List<ResultFileInfo> FileResultInfoList,
            out bool ContainsFileItems, out bool CreatesNewCadDocGen)
        {
            ContainsFileItems = false;
            CreatesNewCadDocGen = false;


            Item cadWithNewVersion = null;
            Item thumbnailFileItem = null;

            if (FileUploadInfoObj.NativeFileInfo != null)
            {
                CreateCadWithNativeAndThumbnailFileItemObjs(
                    FileUploadInfoObj.CadItemId, FileUploadInfoObj.NativeFileInfo,
                    FileInfoList, FilesToDelete, CadWithNewVersion,
                    FileResultInfoList,
                    out cadWithNewVersion, out thumbnailFileItem,
                    out CreatesNewCadDocGen);

                // Other file properties are uploaded only through this native-file path, since the
                // builder picks them from FileInfoList by CAD id.
                ContainsFileItems = true;
            }
            else
            {
                if (FileUploadInfoObj.CadFilesInfos.Count > 0)
                {
                    foreach (var kvp in FileUploadInfoObj.CadFilesInfos)
                    {
                        Session.Log("FileClient.AddCadDocAndFileItemsToAml -> '" + kvp.Key + "' -> '" + kvp.Value + "'");
                        if (kvp.Value.IsCreateNewVersion)
                        {
                            CreatesNewCadDocGen = true;
                        }
                    }

                    if (CreatesNewCadDocGen)
                    {
                        StringBuilder cadItemToVersionSb = new StringBuilder();
                        // E.g. <Item nordelixControl="1" isNew="1" isTemp="1" type="T"
                        // action="version"  id="ID" /> with no properties, just enough to create
                        // the generation the CADFiles round attaches to.
                        cadItemToVersionSb.Append("<Item nordelixControl=\"1\" isNew=\"1\" isTemp=\"1\" type=\"");
                        cadItemToVersionSb.Append(_Options.CadFileClass);
                        cadItemToVersionSb.Append("\" ");
                        cadItemToVersionSb.Append("action=\"version\" ");
                        cadItemToVersionSb.Append(" id=\"");
                        cadItemToVersionSb.Append(FileUploadInfoObj.CadItemId);
                        cadItemToVersionSb.Append("\" />");

                        Session.Log("FileClient.AddCadDocAndFileItemsToAml -> creating a new generation of the CAD item: " + cadItemToVersionSb.ToString());
                        cadWithNewVersion = Session.InnovatorObj.newItem();
                        cadWithNewVersion.loadAML(cadItemToVersionSb.ToString());
                    }
                }
            }

            if (cadWithNewVersion != null)
            {
                string nativeFileIsStaleAttr = "";
                var dictParams = _Options.GetParams();
                if (dictParams.ContainsKey("NordelixNativeFileIsStaleAttr"))
                {
                    nativeFileIsStaleAttr = dictParams["NordelixNativeFileIsStaleAttr"];
                }

                // When NordelixNativeFileIsStaleAttr names a property, it is set to "0" on the
                // versioned or updated CAD item; without the parameter nothing is set.
                if (!string.IsNullOrEmpty(nativeFileIsStaleAttr))
                {
                    cadWithNewVersion.setProperty(nativeFileIsStaleAttr, "0");
                }

                CheckinMgrInputAmlSb.Append(cadWithNewVersion);
            }

            // The thumbnail File item follows the CAD item, whose thumbnail property already holds
            // its vault URL.
            if (thumbnailFileItem != null && thumbnailFileItem.node != null)
            {
                CheckinMgrInputAmlSb.Append(thumbnailFileItem.node.OuterXml);
            }
        }

        /// <summary>
        /// Builds the CAD item AML and a File item for each non-CADFiles entry with the same
        /// CadItemId, setting each as the item property the entry names. A missing local file
        /// throws ApplicationException, which aborts the whole upload with code 5.
        /// </summary>
        private void CreateCadWithNativeAndThumbnailFileItemObjs(string CadItemId,
            InputFileInfo NativeCatFileInfo, List<InputFileInfo> FileInfoList,
            IDictionary<string, string> FilesToDelete,
            IDictionary<string, string> CadWithNewVersion,
            List<ResultFileInfo> FileResultInfoList,
            out Item CadItemWithNativeFile, out Item ThumbnailFileItem,
            out bool CreatesNewCadDocGen)
        {
            CreatesNewCadDocGen = false;
            ThumbnailFileItem = null;

            StringBuilder currentCadItemAmlSb = new StringBuilder();
            currentCadItemAmlSb.Append("<Item nordelixControl=\"1\" isNew=\"1\" isTemp=\"1\" type=\"");
            currentCadItemAmlSb.Append(_Options.CadFileClass);
            currentCadItemAmlSb.Append("\" ");
            // In-place update is the default; versioning replaces it and sets the out flag so
            // callers know a new generation will exist.
            var catType = "action=\"update\" version=\"0\" ";
            if (NativeCatFileInfo.IsCreateNewVersion)
            {
                catType = "action=\"version\" ";
                CreatesNewCadDocGen = true;
            }

            currentCadItemAmlSb.Append(catType);

            currentCadItemAmlSb.Append(" id=\"");
            currentCadItemAmlSb.Append(CadItemId);
            currentCadItemAmlSb.Append("\" />");

            Item currentCadItem = Session.InnovatorObj.newItem();
            CadItemWithNativeFile = currentCadItem;
            currentCadItem.loadAML(currentCadItemAmlSb.ToString());

            currentCadItem.setProperty("authoring_tool_version", _Options.CadVersion);
            currentCadItem.setProperty("authoring_tool", _Options.AuthoringTool);

            bool deleteOrphanFilesAtUpdate = false;
            var dictParams = _Options.GetParams();
            if (dictParams.ContainsKey("DeleteOrphanFilesAtUpdate"))
            {
                // Only text that bool.TryParse accepts, such as "true" or "False", counts;
                // anything else leaves orphan deletion off.
                if (!bool.TryParse(dictParams["DeleteOrphanFilesAtUpdate"], out deleteOrphanFilesAtUpdate))
                {
                    deleteOrphanFilesAtUpdate = false;
                }
            }

            var referencedByReleasedCAD = false;
            if (deleteOrphanFilesAtUpdate)
            {
                // Checked once for the native file id, and the answer gates deletion for every
                // file property of this CAD item.
                referencedByReleasedCAD = Session.IsReferencedByReleasedOrSupersededObj(_Options.CadFileClass, "native_file", NativeCatFileInfo.FileId);
                Session.Log("FileClient.CreateCadWithNativeAndThumbnailFileItemObjs -> IsReferencedByReleasedCAD '" + referencedByReleasedCAD + "'");
            }

            List<InputFileInfo> tmpFileInfoList =
                FileInfoList.FindAll(delegate (InputFileInfo p)
                {
                    // Includes the native entry itself, so it is processed in the loop below
                    // together with the other properties.
                    return p.CadItemId.Equals(NativeCatFileInfo.CadItemId);
                });

            foreach (InputFileInfo tmpInputFileInfo in tmpFileInfoList)
            {
                // CADFiles entries are left to the second round.
                if (tmpInputFileInfo.FileItemProperty == "CADFiles")
                {
                    continue;
                }

                FileInfo fileInfoObj = new FileInfo(tmpInputFileInfo.FilePath);

                if (!fileInfoObj.Exists)
                {
                    throw new ApplicationException("FileClient.CheckinManagerUpload -> File '" + fileInfoObj.FullName + "' not found !");
                }

                /****************** Create file instance ********************/
                //Now create a new file item to receive the given file
                Item file = Session.InnovatorObj.newItem("File", "add");

                //Set the filename property
                file.setProperty("filename", fileInfoObj.Name);

                //This will attach the file as preparation to upload
                file.attachPhysicalFile(fileInfoObj.FullName);

                string nordelixContextProductIdAttr = "NordelixContextProductId";
                if (dictParams.ContainsKey(nordelixContextProductIdAttr))
                {
                    file.setAttribute(nordelixContextProductIdAttr, dictParams[nordelixContextProductIdAttr]);
                }

                currentCadItem.setPropertyItem(tmpInputFileInfo.FileItemProperty, file);

                //See if the existing file needs to be deleted
                if (deleteOrphanFilesAtUpdate
                    && !referencedByReleasedCAD
                    && !tmpInputFileInfo.IsCreateNewVersion
                    && tmpInputFileInfo.FileId.Length > 1)
                {
                    // The preceding length check above 1 rules out "-", so only entries with a
                    // real old id are listed; a repeated file name makes Add throw.
                    FilesToDelete.Add(fileInfoObj.Name, tmpInputFileInfo.FileId);
                }

                if (tmpInputFileInfo.FileItemProperty == "native_file")
                {
                    Session.Log("FileClient.CreateCadWithNativeAndThumbnailFileItemObjs -> adding 'native_file': '" + file.getID() + "' -> '" + tmpInputFileInfo.CadItemId + "'");
                    // Records the new native File id against the CAD id so the checkin result can
                    // be reported per CAD item.
                    CadWithNewVersion.Add(file.getID(), tmpInputFileInfo.CadItemId);

                    ThumbnailFileItem = BuildThumbnailFileItem(fileInfoObj, tmpInputFileInfo.CadItemId, FileResultInfoList);

                    if (ThumbnailFileItem != null)
                    {
                        // The CAD item points at the thumbnail through a vault URL ending in the
                        // new File id; DetectObsoleteThumbnailFile later takes the id back from
                        // after the '='.
                        currentCadItem.setProperty("thumbnail", "vault:///?fileId=" + ThumbnailFileItem.getID());
                    }
                }
            }
        }

        // Optional CADFilesKeepAttrs and CADFilesStateAttr processing
        private void CreateFilesAndUpdateCADFilesRelations(FileUploadInfo FileUploadInfoObj, string CadDocItemId, StringBuilder CheckinMgrInputAmlSb,
            IDictionary<string, string> CadWithNewVersion,
            List<ResultFileInfo> FileResultInfoList)
        {
            // Replaces the CADFiles relationships of one CAD document. For each CADFiles entry,
            // existing relationships whose attached file has the same name are read for state and
            // keep values and then deleted, and a new File and CADFiles relationship are appended
            // to the second-round AML; an entry whose existing relationship is read-only is
            // reported SKIPPED.
            List<XmlElement> cadFileXmlNodes = new List<XmlElement>();
            GetCadFilesXmlElemList(CadDocItemId, cadFileXmlNodes);

            Session.Log("FileClient.CreateFilesAndUpdateCADFilesRelations -> BusinessItem (CAD) ID:" + CadDocItemId);

            // With no CADFilesKeepAttrs the split yields one empty name, which the loop below
            // ignores.
            string cadFileKeepAttrs = "";
            var dictParams = _Options.GetParams();
            if (dictParams.ContainsKey("CADFilesKeepAttrs"))
            {
                cadFileKeepAttrs = dictParams["CADFilesKeepAttrs"];
            }

            // Split comma delimited attr names
            string[] KeepAttrsArray = cadFileKeepAttrs.Split(',');
            string cadFileStateAttrString = "";
            if (dictParams.ContainsKey("CADFilesStateAttr"))
            {
                cadFileStateAttrString += dictParams["CADFilesStateAttr"];
            }

            string cadFileReadOnlyState = "";
            if (dictParams.ContainsKey("CADFilesReadOnlyState"))
            {
                cadFileReadOnlyState = dictParams["CADFilesReadOnlyState"];
            }

            foreach (var kvp in FileUploadInfoObj.CadFilesInfos)
            {
                Session.Log("FileClient.CreateFilesAndUpdateCADFilesRelations -> CadFilesFileInfoObj in loop:" + kvp.Value.ToString());

                Dictionary<string, string> keepAttrValueDict = new Dictionary<string, string>();
                bool isReadOnlyMultishapesFile = false;

                for (int index = 0; index < cadFileXmlNodes.Count; index++)
                {
                    XmlElement CurrentCatNode = cadFileXmlNodes[index];
                    // Compares the attached file's keyed_name with the entry's file name; several
                    // relationships can match, and each match is handled in turn.
                    if (CurrentCatNode.SelectNodes("attached_file").Cast<XmlElement>().Any(attachedFile => attachedFile.GetAttribute("keyed_name") == kvp.Value.FileName))
                    {
                        // Each matching relationship is deleted at once through its own applyAML
                        // call, before the checkin that adds the replacement.
                        string cadFileId = CurrentCatNode.GetAttribute("id");
                        Session.Log("FileClient.CreateFilesAndUpdateCADFilesRelations -> CadFilesIdToDelete (" + (index + 1) + "/" + cadFileXmlNodes.Count + "):'" + kvp.Value.FileName + "' -> '" + cadFileId + "'");

                        //Check if CADFiles state is "read only" (e.g. localized file) then skip removing/adding new CADFiles relationship
                        if (!string.IsNullOrEmpty(cadFileStateAttrString) && !string.IsNullOrEmpty(cadFileReadOnlyState))
                        {
                            XmlNode cadFileStateXmlNode = CurrentCatNode.SelectSingleNode(cadFileStateAttrString);
                            if (cadFileStateXmlNode != null)
                            {
                                if (!string.IsNullOrEmpty(cadFileReadOnlyState) &&
                                    cadFileReadOnlyState == cadFileStateXmlNode.InnerText)
                                {
                                    isReadOnlyMultishapesFile = true;
                                    // break stops at the first read-only match, so later matching
                                    // relationships are neither read nor deleted, while earlier
                                    // matches were deleted already.
                                    break;
                                }

                                // The state value is kept like a keep attribute, unless it is
                                // empty or was already taken from an earlier match.
                                if (!keepAttrValueDict.ContainsKey(cadFileStateAttrString) && !string.IsNullOrEmpty(cadFileStateXmlNode.InnerText))
                                {
                                    keepAttrValueDict.Add(cadFileStateAttrString, cadFileStateXmlNode.InnerText);
                                }
                            }
                        }

                        //Get keep attribute's value
                        foreach (string attr in KeepAttrsArray)
                        {
                            if (!string.IsNullOrEmpty(attr))
                            {
                                XmlNode currentNode = CurrentCatNode.SelectSingleNode(attr);
                                // The first non-empty value per name wins across all matching
                                // relationships.
                                if (currentNode != null && !keepAttrValueDict.ContainsKey(attr) && !string.IsNullOrEmpty(currentNode.InnerText))
                                {
                                    keepAttrValueDict.Add(attr, currentNode.InnerText);
                                }
                            }
                        }

                        //Remove old CADFiles relationship
                        DeleteCadFilesRelation(cadFileId);
                    }//?if (CurrentCatNode.SelectNodes("attached_file").Cast<XmlElement>().Any(attachedFile => attachedFile.GetAttribute("keyed_name") == kvp.Value.FileName))
                }

                if (isReadOnlyMultishapesFile)
                {
                    // A SKIPPED entry has empty ids and no File item is built for it, so the file
                    // is not uploaded.
                    ResultFileInfo tmpFileResultInfoMultiShapeFile = new ResultFileInfo();
                    tmpFileResultInfoMultiShapeFile.FileId = "";
                    tmpFileResultInfoMultiShapeFile.BusinessItemId = "";
                    tmpFileResultInfoMultiShapeFile.ResultString = "SKIPPED";
                    tmpFileResultInfoMultiShapeFile.FileName = kvp.Value.FileName;
                    tmpFileResultInfoMultiShapeFile.Message = "ProcessUploadResult.FileUploadSkippedReadOnlyMultishape";
                    if (FileResultInfoList != null)
                    {
                        FileResultInfoList.Add(tmpFileResultInfoMultiShapeFile);
                    }
                    continue;
                }

                System.IO.FileInfo fileInfoObj;
                Item cadFileItem;
                CreateFileItemAndAttachFile(kvp.Value, out fileInfoObj, out cadFileItem);

                Session.Log("FileClient.CreateFilesAndUpdateCADFilesRelations -> adding 'CADFiles': '" + cadFileItem.getID() + "' -> '" + kvp.Value.CadItemId + "'");
                CadWithNewVersion.Add(cadFileItem.getID(), kvp.Value.CadItemId);

                /****** Create CADFiles relationship ************/
                Item newRelationship = Session.InnovatorObj.newItem("CADFiles", "add");
                // source_id is the new generation id when the first round versioned the CAD item.
                newRelationship.setProperty("source_id", CadDocItemId);
                newRelationship.setPropertyItem("attached_file", cadFileItem);

                // Parameters from the input line take precedence; kept values are applied only
                // when the input gives none at all, not merged name by name.
                IDictionary<string, string> parametersForMultishape = kvp.Value.GetParametersForMultishape();

                foreach (var kvp2 in parametersForMultishape)
                {
                    newRelationship.setProperty(kvp2.Key, kvp2.Value);
                }

                // Keep old values if not defined by service parameters
                if (parametersForMultishape.Count == 0)
                {
                    foreach (var kvp2 in keepAttrValueDict)
                    {
                        newRelationship.setProperty(kvp2.Key, kvp2.Value);
                    }
                }

                CheckinMgrInputAmlSb.Append(newRelationship);
            }//?foreach (var kvp in FileUploadInfoObj.CadFilesInfos)
        }

        /// <summary>
        /// Reads every CADFiles relationship of the CAD document, selecting the keep and state
        /// properties plus the full attached file, and adds their nodes to the list; an empty or
        /// error result adds nothing.
        /// </summary>
        private void GetCadFilesXmlElemList(string CadDocItemId, List<XmlElement> CadFileXmlNodes)
        {
            var dictParams = _Options.GetParams();
            string cadFileKeepAttrs = "";
            if (dictParams.ContainsKey("CADFilesKeepAttrs"))
            {
                cadFileKeepAttrs = dictParams["CADFilesKeepAttrs"];
                cadFileKeepAttrs += ",";
            }
            if (dictParams.ContainsKey("CADFilesStateAttr"))
            {
                cadFileKeepAttrs += dictParams["CADFilesStateAttr"];
                cadFileKeepAttrs += ",";
            }
            // E.g. CADFilesKeepAttrs "x,y" and CADFilesStateAttr "s" give the select
            // "x,y,s,attached_file(*)"; with neither set it is just "attached_file(*)".
            cadFileKeepAttrs += "attached_file(*)";

            Item query = Session.InnovatorObj.newItem("CADFiles", "get");
            query.setAttribute("select", cadFileKeepAttrs);
            query.setProperty("source_id", CadDocItemId);
            Item rels = query.apply();
            if ((!rels.isEmpty()) && (!rels.isError()))
            {
                if (!rels.isCollection())
                {
                    CadFileXmlNodes.Add(rels.node);
                }
                else
                {
                    for (int index = 0; index < rels.getItemCount(); index++)
                    {
                        Item relItem = rels.getItemByIndex(index);
                        CadFileXmlNodes.Add(relItem.node);
                    }
                }
            }//?if ((!rels.isEmpty()) && (!rels.isError()))
        }

        /// <summary>
        /// Deletes one CADFiles relationship by id in its own request, logs the response and passes
        /// the result to Session.CheckItem.
        /// </summary>
        private void DeleteCadFilesRelation(string RelationId)
        {
            string RelType = "CADFiles";
            string amlStr = string.Format(@"<AML><Item id='{0}' type='{1}' action='delete' /></AML>", RelationId, RelType);
            Session.Log("FileClient.DeleteCadFilesRelation -> AmlString:");
            Session.Log(amlStr);
            Item result = Session.InnovatorObj.applyAML(amlStr);
            if ((result != null) && (result.node != null))
            {
                Session.Log("FileClient.DeleteCadFilesRelation -> Response:'" + result.node.OuterXml + "'");
            }

            Session.CheckItem(result, "DeleteCadFilesRelation");
        }

        /// <summary>
        /// Builds a File add item for an entry's local file; a missing file throws before any item
        /// is created.
        /// </summary>
        private void CreateFileItemAndAttachFile(InputFileInfo NativeCatFile, out FileInfo FileInfoObj, out Item FileItem)
        {
            Session.Log("FileClient.CreateFileItemAndAttachFile -> InputFileInfo NativeCatFile:" + NativeCatFile);

            FileInfoObj = new System.IO.FileInfo(NativeCatFile.FilePath);

            if (!FileInfoObj.Exists)
            {
                throw new NordelixArasCommon.NordelixClientSessionException("FileClient.CreateFileItemAndAttachFile -> File '" + FileInfoObj.FullName + "' not found !", null, null);
            }

            /****************** Create file instance ********************/
            //Now create a new file item to receive the given file
            FileItem = Session.InnovatorObj.newItem("File", "add");

            var dictParams = _Options.GetParams();
            string nordelixContextProductIdAttr = "NordelixContextProductId";
            if (dictParams.ContainsKey(nordelixContextProductIdAttr))
            {
                FileItem.setAttribute(nordelixContextProductIdAttr, dictParams[nordelixContextProductIdAttr]);
            }

            //Set the filename property
            FileItem.setProperty("filename", FileInfoObj.Name);

            //This will attach the file as preparation to upload
            FileItem.attachPhysicalFile(FileInfoObj.FullName);
        }

        /// <summary>
        /// Reads the list file line by line as UTF-8. Lines for which FromInputFileInfoLine returns
        /// null are skipped, and the first incomplete entry throws with its entry number, leaving
        /// the earlier entries in the list.
        /// </summary>
        private void GetFileInformation(string ExMapDir, string FileListFile, List<InputFileInfo> FileInfoList)
        {
            string inputFile = Path.Combine(ExMapDir, FileListFile);

            Session.Log("FileClient.GetFileInformation-> FilePath:'" + inputFile + "'");

            using (StreamReader rdrInputFile = new StreamReader(inputFile, System.Text.Encoding.UTF8))
            {
                string currentLine;
                while ((currentLine = rdrInputFile.ReadLine()) != null)
                {
                    InputFileInfo currentFileInfo = InputFileInfo.FromInputFileInfoLine(currentLine);
                    if (currentFileInfo != null)
                    {
                        if (currentFileInfo.IsComplete())
                        {
                            FileInfoList.Add(currentFileInfo);
                        }
                        else
                        {
                            throw new NordelixArasCommon.NordelixClientSessionException("FileClient.GetFileInformation-> Failed to parse input file on entry '" + currentFileInfo.EntryNumber + "' !", null, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records OK with the item's id when the item is not an error, otherwise NOK with its
        /// error string under the same file name.
        /// </summary>
        private void WriteFileItemResult(Item ResultFileItem, string BusinessItemId, string FileName, List<ResultFileInfo> FileResultInfoList)
        {
            if (!ResultFileItem.isError())
            {
                //Writing success to file result
                string currentResultFileId = ResultFileItem.getID();

                WriteFileUploadSuccess(BusinessItemId, FileName, currentResultFileId, FileResultInfoList);
            }
            else
            {
                WriteFileItemError(BusinessItemId, FileName, ResultFileItem.getErrorString(), FileResultInfoList);
            }
        }

        /// <summary>
        /// An OK entry has an empty message; with a null list the entry is dropped.
        /// </summary>
        private void WriteFileUploadSuccess(string BusinessItemId, string FileName, string ResultFileItemId, List<ResultFileInfo> FileResultInfoList)
        {
            ResultFileInfo tmpFileResultInfo = new ResultFileInfo();
            tmpFileResultInfo.FileId = ResultFileItemId;
            tmpFileResultInfo.BusinessItemId = BusinessItemId;
            tmpFileResultInfo.ResultString = "OK";
            tmpFileResultInfo.FileName = FileName;
            tmpFileResultInfo.Message = "";

            if (FileResultInfoList != null)
            {
                FileResultInfoList.Add(tmpFileResultInfo);
            }
        }

        /// <summary>
        /// The first argument is stored as BusinessItemId and callers pass the CAD item id; FileId
        /// stays unset on a NOK entry.
        /// </summary>
        private void WriteFileItemError(string FileId, string FileName, string ErrorString, List<ResultFileInfo> FileResultInfoList)
        {
            ResultFileInfo tmpFileResultInfo = new ResultFileInfo();
            tmpFileResultInfo.BusinessItemId = FileId;
            tmpFileResultInfo.ResultString = "NOK";
            tmpFileResultInfo.FileName = FileName;
            tmpFileResultInfo.Message = ErrorString;

            if (FileResultInfoList != null)
            {
                FileResultInfoList.Add(tmpFileResultInfo);
            }
        }

        /// <summary>
        /// Writes &lt;Function&gt;Result.xml, e.g. uploadResult.xml, into ExMapDir with one message
        /// element per result and a filesToDelete element. Every result is checked for completeness
        /// first, so an incomplete entry throws before the file is opened.
        /// </summary>
        private void WriteFileServiceResultToExMap(string ExMapDir, string Function, List<ResultFileInfo> FileResultInfoList, IDictionary<string, string> FilesToDeleteDict)
        {
            foreach (ResultFileInfo FileResultInfo in FileResultInfoList)
            {
                if (!FileResultInfo.IsComplete())
                {
                    throw new NordelixArasCommon.NordelixClientSessionException("FileClient.WriteFileServiceResultToExMap-> Entry '" + FileResultInfo.EntryNumber + "' not complete !", null, null);
                }
            }

            using (XmlTextWriter writer = new XmlTextWriter(Path.Combine(ExMapDir, Function + "Result.xml"), System.Text.Encoding.UTF8))
            {
                writer.WriteRaw("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                writer.WriteStartElement("fileServiceResult");
                writer.WriteAttributeString("operation", Function);

                writer.WriteStartElement("messages");
                writer.WriteAttributeString("containsLists", "message");
                foreach (ResultFileInfo FileResultInfo in FileResultInfoList)
                {
                    writer.WriteStartElement("message");
                    writer.WriteAttributeString("id", FileResultInfo.BusinessItemId);
                    writer.WriteAttributeString("result", FileResultInfo.ResultString);
                    writer.WriteAttributeString("fileName", FileResultInfo.FileName);
                    writer.WriteAttributeString("message", FileResultInfo.Message);

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                // The element is written even for an empty dictionary, then with empty attributes.
                if (FilesToDeleteDict != null)
                {
                    writer.WriteStartElement("filesToDelete");
                    // Values and Keys of a Dictionary enumerate in matching order, so ids and
                    // names line up: {a.CATPart: ID1, b.CATPart: ID2} gives keys "ID1','ID2" and
                    // fileNames "a.CATPart','b.CATPart".
                    string keysStr = (string.Join("','", FilesToDeleteDict.Values));
                    string fileNamesStr = (string.Join("','", FilesToDeleteDict.Keys));
                    writer.WriteAttributeString("keys", keysStr);
                    writer.WriteAttributeString("fileNames", fileNamesStr);

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Loads server data for the native entries before checkin: design-table ids by config_id
        /// into DesignTableIdMap, the CAD items themselves into _CadMap, and for each CAD item the
        /// item of the same config_id found by a second query into LatestGenerationOfCadMap.
        /// </summary>
        private void GetLatestGenerationsOfCadItems(List<InputFileInfo> CatTypeFileInfoList)
        {
            List<string> cadTypeItemIds = new List<string>();
            List<string> designTableItemIds = new List<string>();

            foreach (InputFileInfo CurrentCatTypeFileInfo in CatTypeFileInfoList)
            {
                // detect file name extension
                string fileNameExtStr = Path.GetExtension(CurrentCatTypeFileInfo.FilePath);
                // The same substring test as the upload path, so a native entry counts as a design
                // table here exactly when it does there.
                if (_Options.DesignTableFileTypes.Contains(fileNameExtStr))
                {
                    designTableItemIds.Add(CurrentCatTypeFileInfo.CadItemId);
                }
                else
                {
                    cadTypeItemIds.Add(CurrentCatTypeFileInfo.CadItemId);
                }
            }

            if (designTableItemIds.Count > 0)
            {
                // idlist takes the comma-joined ids, e.g. "A,B".
                string amlStr = @"<AML><Item type='{0}' action='get' idlist=""{1}"" select='config_id'></Item></AML>";
                string inputItemsFromCatParcels = string.Join(",", designTableItemIds.ToArray());
                Item designTableItems = Session.InnovatorObj.applyAML(string.Format(amlStr, _Options.CadDesignTableMainClass, inputItemsFromCatParcels));

                Session.CheckItem(designTableItems, "FileClient.GetLatestGenerationsOfCadItems -> Error getting list of DesignTable input items");

                for (int index = 0; index < designTableItems.getItemCount(); index++)
                {
                    Item tmpItem = designTableItems.getItemByIndex(index);
                    DesignTableIdMap.Add(tmpItem.getProperty("config_id"), tmpItem.getID());
                }
            }

            if (cadTypeItemIds.Count > 0)
            {
                string amlStr = @"<AML><Item type='{0}' action='get' idlist=""{1}"" select='config_id,native_file,item_number'></Item></AML>";
                string inputItemsFromCatParcels = string.Join(",", cadTypeItemIds.ToArray());
                Item CadItems = Session.InnovatorObj.applyAML(string.Format(amlStr, _Options.CadFileClass, inputItemsFromCatParcels));

                Session.CheckItem(CadItems, "FileClient.GetLatestGenerationsOfCadItems -> Error getting list of input items");

                IDictionary<string, string> CurrGenCadItemIdMap = new Dictionary<string, string>();
                for (int index = 0; index < CadItems.getItemCount(); index++)
                {
                    Item tmpItem = CadItems.getItemByIndex(index);
                    // config_id links the given item to its other generations; two input items
                    // with the same config_id make Add throw.
                    CurrGenCadItemIdMap.Add(tmpItem.getProperty("config_id"), tmpItem.getID());
                    _CadMap.Add(tmpItem.getID(), tmpItem);
                }

                // No generation condition here, unlike DetectObsoleteThumbnailFile's query; e.g.
                // config_ids C1 and C2 give the condition [T].config_id in ('C1','C2').
                amlStr = @"<AML><Item type='{0}' action='get' select='id,config_id,thumbnail' where=""[{0}].config_id in ('{1}')""></Item></AML>";
                inputItemsFromCatParcels = string.Join("','", CurrGenCadItemIdMap.Keys.ToArray());
                CadItems = Session.InnovatorObj.applyAML(string.Format(amlStr, _Options.CadFileClass, inputItemsFromCatParcels));

                Session.CheckItem(CadItems, "FileClient.GetLatestGenerationsOfCadItems -> Error getting latest generation of items");

                for (int index = 0; index < CadItems.getItemCount(); index++)
                {
                    Item tmpItem = CadItems.getItemByIndex(index);
                    string configId = tmpItem.getProperty("config_id");
                    // Items whose config_id was not asked for are ignored.
                    if (CurrGenCadItemIdMap.ContainsKey(configId))
                    {
                        LatestGenerationOfCadMap.Add(CurrGenCadItemIdMap[configId], tmpItem);
                    }
                }
            }
        }

        /**
         * Fix native file ids in file list because file id are has initial value filled with '-' if not found from
         * native file list result set.
         */
        private void VerifyDerivedFileIds(List<InputFileInfo> FileInfoList)
        {
            List<string> cadIdsList = new List<string>();
            List<string> derivedAttrsList = new List<string>();

            foreach (InputFileInfo fileInfo in FileInfoList)
            {
                // Derived entries are every entry that is neither native_file nor CADFiles; their
                // input FileId is always replaced.
                if (!string.Equals(fileInfo.FileItemProperty, "native_file") && !string.Equals(fileInfo.FileItemProperty, "CADFiles"))
                {
                    //Do not need to download existing derived attribute file because it already exist
                    fileInfo.FileId = "-";

                    // Only derived entries of existing files, not new versions, are looked up;
                    // new-version entries keep "-".
                    if (!fileInfo.IsNewVersion)
                    {
                        // Ids are quoted for the in condition, e.g. 'A','B'.
                        cadIdsList.Add("'" + fileInfo.CadItemId + "'");

                        if (!derivedAttrsList.Contains(fileInfo.FileItemProperty))
                        {
                            derivedAttrsList.Add(fileInfo.FileItemProperty);
                        }
                    }
                }
            }

            if ((0 < cadIdsList.Count) && (0 < derivedAttrsList.Count))
            {
                string cadIdsStr = string.Join(",", cadIdsList.ToArray());
                string derivedAttrsStr = string.Join(",", derivedAttrsList.ToArray());

                string amlStr = "<AML>" +
                    "<Item type='" + _Options.CadFileClass + "' action='get'";

                // The select lists each distinct derived property once, e.g. viewable_file.
                amlStr += " select='" + derivedAttrsStr + "'>";
                amlStr += "<id condition='in'>" + cadIdsStr + "</id>" +
                    "</Item></AML>";

                Item cadDocItems = Session.InnovatorObj.applyAML(amlStr);

                Session.CheckItem(cadDocItems, "FileClient.VerifyDerivedFileIds -> Error getting derived file ids");

                //Update derived attribute's file Id
                foreach (InputFileInfo currentFileInfo in FileInfoList)
                {
                    if (!string.Equals(currentFileInfo.FileItemProperty, "native_file")
                        && !string.Equals(currentFileInfo.FileItemProperty, "CADFiles")
                        && !currentFileInfo.IsNewVersion)
                    {
                        string attrValueStr = cadDocItems.getItemsByXPath("//Item[@id='" + currentFileInfo.CadItemId + "']")
                            .getProperty(currentFileInfo.FileItemProperty, "");
                        // An empty property value gives "-", so the download leaves that entry out
                        // of its request.
                        currentFileInfo.FileId = string.IsNullOrEmpty(attrValueStr) ? "-" : attrValueStr;
                    }
                }
            }
        }
    }
}
