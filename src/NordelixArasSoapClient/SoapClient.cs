/*
 * Runs one requested action against an Aras Innovator server on one or more worker threads and
 * turns the outcome into an integer exit code. The static Execute builds an instance, which logs
 * the options, starts NumberOfParallelRequests PdmCall workers and joins them all. Each worker
 * logs in, reads an AML request file from ExMapDir, sends it through a server method, and writes
 * the result or a SOAP fault into a response file. All workers share one SoapClientCallState,
 * including its cached parameter dictionary and a counter that lets the last async worker remove a
 * marker file. The overall result is the first non-success code in thread order, or success.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Aras.IOM;
using System.Collections.Generic;
using System.Threading;
using NordelixArasCommon;

namespace ValriTor.NordelixArasSoapClient
{
    /// <summary>
    /// Each public entry goes through the static Execute, because the constructor is private and
    /// the instance Execute must run after construction.
    /// </summary>
    public class SoapClient : ValriTor.NordelixCommonClient
    {
        /// <summary>
        /// Carries every option of one call and is shared by all worker threads of that call, so
        /// its mutable parts use a lock or Interlocked.
        /// </summary>
        [Serializable]
        public class SoapClientCallState : NordelixArasMethodCallState
        {
            /// <summary>
            /// The class and method names are fixed here so that any use of them made by the base
            /// state points back to this client's static Execute.
            /// </summary>
            public SoapClientCallState()
            {
                ClassName = "SoapClientCallState";
                MethodName = "ValriTor.NordelixArasSoapClient.SoapClient.Execute";
            }

            public string RequestFileName { get; set; }

            /// <summary>
            /// Prefixes a space and joins the base text with Action, RequestFileName and
            /// AdditionalInfo, for example " base Login NordelixRequest.xml _A".
            /// </summary>
            public override string ToString()
            {
                return string.Format(" {0} {1} {2} {3}", base.ToString(), Action, RequestFileName, AdditionalInfo);
            }

            private int _DebugTraceLevel = 0;
            /// <summary>
            /// Zero and negative values are stored as 0, so a caller cannot tell a set value of -3
            /// from one never set.
            /// </summary>
            public int DebugTraceLevel
            {
                get => _DebugTraceLevel;
                set
                {
                    if (value <= 0)
                    {
                        _DebugTraceLevel = 0;
                    } 
                    else
                    {
                        _DebugTraceLevel = value;
                    }
                }
            }

            private int _MaxNumberOfNodes = 0;
            /// <summary>
            /// Clamped like DebugTraceLevel: anything at or below zero becomes 0.
            /// </summary>
            public int MaxNumberOfNodes
            {
                get => _MaxNumberOfNodes;
                set
                {
                    if (value <= 0)
                    {
                        _MaxNumberOfNodes = 0;
                    } else
                    {
                        _MaxNumberOfNodes = value;
                    }
                }
            }

            private int _NumberOfParallelRequests = 0;
            /// <summary>
            /// Clamped to 0 for values at or below zero, and a stored 0 makes the instance Execute
            /// throw before any thread starts. So at least 1 must be set.
            /// </summary>
            public int NumberOfParallelRequests
            {
                get => _NumberOfParallelRequests;
                set
                {
                    if (value <= 0)
                    {
                        _NumberOfParallelRequests = 0;
                    }
                    else
                    {
                        _NumberOfParallelRequests = value;
                    }
                }
            }

            /// <summary>
            /// Raw parameter text in the form "name=value|name=value". It is read only by
            /// GetParams, and only on its first call.
            /// </summary>
            public string ParamsStr { get; set; }

            /// <summary>
            /// Filled once and then returned by reference to every caller. It also serves as the
            /// lock object, so concurrent workers do not parse it twice.
            /// </summary>
            private readonly IDictionary<string, string> _ParamsDict = new Dictionary<string, string>();
            private bool _ParamsDictCreated = false;
            /// <summary>
            /// Parses ParamsStr once, under the lock, and caches the result. For example "a=1||b=2"
            /// gives {a:1, b:2}, because empty entries are dropped. "a=" or "a=b=c" throws because
            /// the part count is not 2, so a value cannot contain '='. A repeated name also throws.
            /// A null ParamsStr gives no parameters.
            /// </summary>
            public IDictionary<string, string> GetParams()
            {
                // Workers call this from their own threads at about the same time. Without the
                // lock two could add the same names and the second would throw the duplicate
                // error.
                lock (_ParamsDict)
                {
                    if (!_ParamsDictCreated)
                    {
                        foreach (string s in (ParamsStr ?? string.Empty).Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] NameValueArray = s.Split("=".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            if (NameValueArray.Length != 2)
                            {
                                throw new NordelixClientSessionException("SoapClientCallState.GetParams -> NameValueArray.Length == " + NameValueArray.Length + " != 2 !", null, null);
                            }
                            string Name = NameValueArray[0];
                            string Value = NameValueArray[1];
                            if (_ParamsDict.ContainsKey(Name))
                            {
                                throw new NordelixClientSessionException("SoapClientCallState.GetParams -> _ParamsDict already contains '" + Name + "' !", null, null);
                            }
                            _ParamsDict.Add(Name, Value);
                        }
                        // Set only after every entry parsed. If an entry throws, the flag stays
                        // false while earlier names stay in the dictionary, and the next call then
                        // fails on a duplicate name.
                        _ParamsDictCreated = true;
                    }
                }
                return _ParamsDict;
            }

            /// <summary>
            /// The requests of this call that have not ended yet; the last one to end removes the
            /// AsyncPdmRequestRunning marker.
            /// </summary>
            internal int RunningPdmCalls;
        }

        /// <summary>
        /// Maps the listed exception types to exit codes stored in Options.Result, after showing
        /// each message in an error dialog. Any other exception is rethrown to the caller. The cast
        /// throws InvalidCastException, which falls into that last branch, if Options is not a
        /// SoapClientCallState.
        /// </summary>
        public static void Execute(NordelixSession Session, NordelixMethodCallState Options)
        {
            try
            {
                SoapClient SoapClientObj = new SoapClient(Session, (SoapClientCallState)Options);
                Options.Result = SoapClientObj.Execute();
            }
            catch (ObjectDisposedException ode)
            {
                MessageBox.Show(ode.Message, "Soap Client Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Options.Result = (int)CommonClientExitCode.ObjectDisposedException;
            }
            catch (System.Security.SecurityException se)
            {
                MessageBox.Show(se.Message, "Soap Client Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Options.Result = (int)CommonClientExitCode.SecurityException;
            }
            catch (IOException ioe)
            {
                MessageBox.Show(ioe.Message, "Soap Client Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Options.Result = (int)CommonClientExitCode.IOException;
            }
            catch (UnauthorizedAccessException uae)
            {
                MessageBox.Show(uae.Message, "Soap Client Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Options.Result = (int)CommonClientExitCode.UnauthorizedAccessException;
            }
            catch (Exception)
            {
                // Rethrown unchanged so only the four listed types are turned into exit codes
                // here.
                throw;
            }
        }

        private readonly SoapClientCallState _Options;

        private SoapClient(NordelixSession Session, SoapClientCallState Options) : base(Session)
        {
            _Options = Options;
        }

        private int Execute()
        {
            // The log name includes AdditionalInfo, so two calls with different info, such as "_A"
            // and "_B", write to separate files.
            Session.SetLogFile(_Options.LogDirectory, "NordelixSoapClient" + _Options.AdditionalInfo + ".log");

            Session.Log("NordelixCommonClient.NordelixCommonClient -> _Version:" + Version);

            Session.Log("SoapClient.Execute -> Action:'" + _Options.Action + "'");
            Session.Log("SoapClient.Execute -> ConnectionString:'" + _Options.SoapTargetUrl + "'");
            Session.Log("SoapClient.Execute -> User:'" + _Options.User + "'");
            Session.Log("SoapClient.Execute -> RequestFileName:'" + _Options.RequestFileName + "'");
            Session.Log("SoapClient.Execute -> ExMapDir:'" + _Options.ExMapDir + "'");
            Session.Log("SoapClient.Execute -> Debug:'" + _Options.Debug + "'");
            Session.Log("SoapClient.Execute -> DebugTraceLevel:'" + _Options.DebugTraceLevel + "'");
            Session.Log("SoapClient.Execute -> AsyncCall:'" + _Options.AsyncCall + "'");
            Session.Log("SoapClient.Execute -> MaxNumberOfNodes:'" + _Options.MaxNumberOfNodes + "'");
            Session.Log("SoapClient.Execute -> AdditionalInfo:'" + _Options.AdditionalInfo + "'");
            Session.Log("SoapClient.Execute -> NumberOfParallelRequests:'" + _Options.NumberOfParallelRequests + "'");
            Session.Log("SoapClient.Execute -> before -> time:'" + DateTime.Now + "'");

            // The worker count comes from the clamped property, so 0 here means it was unset or
            // non-positive.
            int NumberOfParallelPdmRequests = _Options.NumberOfParallelRequests;
            if (NumberOfParallelPdmRequests <= 0)
            {
                throw new Exception("SoapClient.Execute -> NumberOfParallelPdmRequests is " + NumberOfParallelPdmRequests + ", expected > 0 !");
            }
            // Set before any thread starts, since each async worker decrements it when it ends.
            // The worker that takes it to zero removes the marker file.
            _Options.RunningPdmCalls = NumberOfParallelPdmRequests;
            PdmCall PdmCallObj = null;
            List<PdmCall> PdmCallObjList = new List<PdmCall>();
            // With one request the worker reuses the caller's Session, so its entries share the
            // main log, and gets index 0 and an empty name. That keeps the unsuffixed request and
            // response file names.
            if (NumberOfParallelPdmRequests == 1)
            {
                Session.Log("SoapClient.Execute -> starting single thread");
                PdmCallObj = new PdmCall(_Options, "", Session, 0);
                // A thread is started and joined at once, so the call still blocks until the
                // worker ends.
                Thread t = new Thread(PdmCallObj.Execute);
                t.Start();
                Session.Log("SoapClient.Execute -> waiting for single thread ...");
                t.Join();
                Session.Log("SoapClient.Execute -> main single finished");
            }
            else
            {
                List<Thread> PdmThreadList = new List<Thread>();
                // Indices start at 1, so three requests read NordelixRequest_1.xml to
                // NordelixRequest_3.xml and name their outputs "_1" to "_3".
                for (int PdmThreadIndex = 1; PdmThreadIndex <= NumberOfParallelPdmRequests; PdmThreadIndex++)
                {
                    Session.Log("SoapClient.Execute -> starting thread number " + PdmThreadIndex);
                    // A null session makes each worker open its own NordelixSession, since they
                    // run concurrently.
                    PdmCall ThreadPdmCallObj = new PdmCall(_Options, "_" + PdmThreadIndex, null, PdmThreadIndex);
                    PdmCallObjList.Add(ThreadPdmCallObj);
                    Thread t = new Thread(ThreadPdmCallObj.Execute);
                    t.Start();
                    PdmThreadList.Add(t);
                }
                Session.Log("SoapClient.Execute -> waiting for threads");
                // Joining in start order is enough, because the loop returns only after every
                // thread has ended.
                foreach (Thread t in PdmThreadList)
                {
                    Session.Log("SoapClient.Execute -> waiting for thread ...");
                    t.Join();
                    Session.Log("SoapClient.Execute -> joined thread");
                }
                Session.Log("SoapClient.Execute -> threads have finished");
            }
            Session.Log("SoapClient.Execute -> after -> time:'" + DateTime.Now + "'");

            if (NumberOfParallelPdmRequests == 1)
            {
                if (PdmCallObj == null)
                {
                    throw new Exception("SoapClient.Execute -> PdmCallObj == null !");
                }
                return PdmCallObj.GetResult();
            }
            // Results are checked in thread order and the first failure wins. With results
            // Success, Error, CheckItemException the method returns Error. When all succeed, the
            // last value read, Success, is returned.
            int Result = 0;
            foreach (PdmCall ListPdmCallObj in PdmCallObjList)
            {
                Result = ListPdmCallObj.GetResult();
                if (Result != (int)CommonClientExitCode.Success)
                {
                    return Result;
                }
            }
            return Result;
        }

        /// <summary>
        /// One worker. Exceptions are caught inside its Execute, so they do not escape the thread,
        /// and the outcome is read through GetResult after the join.
        /// </summary>
        private class PdmCall
        {
            private readonly SoapClientCallState _Options;
            private readonly string _Name;
            /// <summary>
            /// Either the caller's session or one made in the constructor. The worker uses it for
            /// login, server calls, logging and response files.
            /// </summary>
            private NordelixSession _NordelixSessionObj;
            private readonly int _Index;
            /// <summary>
            /// Starts as Success and is changed only by the catch paths, so a call that returns
            /// early, such as Logout, reports success.
            /// </summary>
            private int _ReturnValue = (int)CommonClientExitCode.Success;
            /// <summary>
            /// When no session is passed, a new one is created per call. It gets a debug log such
            /// as "NordelixSoapClient_2.log" only if Debug is exactly "true", since the comparison is
            /// case-sensitive.
            /// </summary>
            public PdmCall(SoapClientCallState Options, string Name, NordelixSession NordelixSessionObj, int Index)
            {
                _Options = Options;
                if (_Options == null)
                {
                    throw new Exception("PdmCall.PdmCall -> _Options == null !");
                }
                _Name = Name;
                if (_Name == null)
                {
                    throw new Exception("PdmCall.PdmCall -> _Name == null !");
                }
                _NordelixSessionObj = NordelixSessionObj;
                if (_NordelixSessionObj == null)
                {
                    string DebugLogFileName = null;
                    if (_Options.Debug.Equals("true"))
                    {
                        DebugLogFileName = "NordelixSoapClient" + _Name + ".log";
                    }
                    _NordelixSessionObj = new NordelixSession(_Options.ExMapDir, DebugLogFileName);
                }
                _Index = Index;
            }
            /// <summary>
            /// Thread body. It logs in, sends the request file's AML, writes the response file, and
            /// lets CheckItem judge the response. The finally block flushes the debug log and, for
            /// async calls, counts this worker out.
            /// </summary>
            public void Execute()
            {
                Item Response = null;
                string ResponseString = string.Empty;

                try
                {
                    // Logout does no server work here and writes no response file. The finally
                    // block still runs and counts the worker out.
                    if (_Options.Action == "Logout")
                    {
                        return;
                    }
                    else if (_Options.Action == "ArasHeartBeat")
                    {
                        // Sends a get on the current User item and ignores the result. Only an
                        // exception from these calls, caught below, changes the exit code, to
                        // Error.
                        string userID = _NordelixSessionObj.InnovatorObj.getUserID();
                        _NordelixSessionObj.InnovatorObj.applyAML("<AML> <Item type='User' id ='" + userID + "' action='get' select='config_id' /> </AML>");
                        return;
                    }

                    _NordelixSessionObj.Log("_Options.RequestFileName:'" + _Options.RequestFileName + "'");

                    String RequestFileName = _Options.RequestFileName;
                    // Only the default name is indexed. Index 2 gives "NordelixRequest_2.xml", while
                    // index 0 (the single-thread case) keeps "NordelixRequest.xml". A custom name is
                    // read by every thread unchanged.
                    if (_Options.RequestFileName.Equals("NordelixRequest.xml"))
                    {
                        string IndexStr = "";
                        if (_Index > 0)
                        {
                            IndexStr = IndexStr + "_" + _Index;
                        }
                        RequestFileName = "NordelixRequest" + IndexStr + ".xml";
                    }
                    String RequestFilePath = System.IO.Path.Combine(_Options.ExMapDir, RequestFileName);

                    _NordelixSessionObj.Log(_Options.Action + " RequestFilePath:'" + RequestFilePath + "'");

                    // Each of these three stays null unless its name appears in the parameters.
                    // GetParams throws on malformed text, and the generic catch turns that into
                    // Error.
                    string CustomLoginTokenUrl = null;
                    string OAuthClientId = null;
                    string OAuthRedirectUri = null;
                    IDictionary<string, string> Params = _Options.GetParams();
                    if (Params.ContainsKey("CustomLoginTokenUrl"))
                    {
                        CustomLoginTokenUrl = Params["CustomLoginTokenUrl"];
                    }
                    if (Params.ContainsKey("OAuthClientId"))
                    {
                        OAuthClientId = Params["OAuthClientId"];
                    }
                    if (Params.ContainsKey("OAuthRedirectUri"))
                    {
                        OAuthRedirectUri = Params["OAuthRedirectUri"];
                    }

                    bool CloseFormIfAuthenticationError = false;
                    // This is false only for the Login action when CustomLoginTokenUrl is not
                    // "Dialog". In every other case, including Login with "Dialog", the login is
                    // asked to raise when the user is not logged in.
                    bool RaiseAuthenticationExceptionIfNotLoggedIn = !((_Options.Action == "Login") && (CustomLoginTokenUrl != "Dialog"));
                    Response = _NordelixSessionObj.Login(_Options.User, _Options.Password, 
                        _Options.AdditionalLoginArgumentsXml, _Options.SoapTargetUrl, 
                        CustomLoginTokenUrl, OAuthClientId, OAuthRedirectUri, RaiseAuthenticationExceptionIfNotLoggedIn);
                    // A failed login becomes a fault text and the request file is not read. The
                    // flag makes a dialog-based login end the process further down.
                    if (Response == null || Response.isError())
                    {
                        ResponseString = AddSoapFaultResponse(Response, ResponseString);
                        CloseFormIfAuthenticationError = true;
                    }
                    else
                    {
                        _NordelixSessionObj.Log("SoapClient.Execute -> _Options.ParamsStr:'" + _Options.ParamsStr + "'");
                        _NordelixSessionObj.Log("SoapClient.Execute -> _Options.GetParams():");
                        // Reads the cached dictionary again only to log it. The lookups above
                        // already used the same object.
                        foreach (KeyValuePair<string, string> Param in _Options.GetParams())
                        {
                            _NordelixSessionObj.Log(" -> '" + Param.Key + "' -> '" + Param.Value + "'");
                        }

                        string AMLCommand;
                        // The whole file is read as the request. A missing file throws, and the
                        // generic catch turns that into an Error result with a fault response.
                        using (StreamReader streamReader = new StreamReader(new FileStream(RequestFilePath, FileMode.Open, FileAccess.Read)))
                        {
                            AMLCommand = streamReader.ReadToEnd();
                        }

                        // The request text is not applied directly. It is passed as the Content
                        // property of the NordelixCallServerAddin server method.
                        Item AMLCommandObj = _NordelixSessionObj.InnovatorObj.newItem("Method", "NordelixCallServerAddin");
                        AMLCommandObj.setProperty("Content", AMLCommand);
                        _NordelixSessionObj.Log("SendPdmRequest " + _Options.Action, true);
                        // The two log lines around apply pass true, so the time spent on the
                        // server round trip can be read from the log.
                        Response = AMLCommandObj.apply();
                        _NordelixSessionObj.Log("GotPdmResponse " + _Options.Action, true);

                        if (Response == null || Response.isError())
                        {
                            ResponseString = AddSoapFaultResponse(Response, ResponseString);
                        }
                        else
                        {
                            ResponseString = Response.getResult();
                        }
                    }

                    // The request file is removed only for async, non-debug calls. A debug run
                    // keeps it for inspection. A failed delete is logged and does not stop the
                    // response from being written.
                    if (_Options.AsyncCall.Equals("true") && !_Options.Debug.Equals("true"))
                    {
                        try {
                            if (File.Exists(RequestFilePath))
                            {
                                File.Delete(RequestFilePath);
                                _NordelixSessionObj.Log("Deleted file '" + RequestFilePath + "'");
                            } 
                            else
                            {
                                _NordelixSessionObj.Log("File '" + RequestFilePath + "' does not exist");
                            }
                        } catch (Exception e)
                        {
                            _NordelixSessionObj.Log("Could not delete file '" + RequestFilePath + "' !");
                            _NordelixSessionObj.Log("Error:" + e.Message);
                            _NordelixSessionObj.Log(e.StackTrace);
                        }                    
                    }

                    // The response file suffix is AdditionalInfo plus the worker name, so parallel
                    // workers with "_1" and "_2" do not overwrite each other.
                    _NordelixSessionObj.WriteResponseFile(_Options.Action, _Options.ExMapDir, ResponseString, _Options.AdditionalInfo + _Name);

                    string PostProcessClientSoapErrors_Key = "PostProcessClientSoapErrors";
                    // Unlike the Debug and AsyncCall checks, this value is compared ignoring case,
                    // so "TRUE" also turns it on.
                    bool PostProcessClientSoapErrors = Params.ContainsKey(PostProcessClientSoapErrors_Key)
                        && Params[PostProcessClientSoapErrors_Key].Equals("true", StringComparison.OrdinalIgnoreCase);

                    // A failed dialog-based login ends the whole process with exit code 0 after
                    // its fault response is written, so CheckItem and the later steps are not
                    // reached.
                    if (CloseFormIfAuthenticationError && CustomLoginTokenUrl == "Dialog") 
                    {
                        Environment.Exit(0);
                    }
                    // Runs after the response file is written, so the file holds the response even
                    // if this check fails. An exception of the caught session type thrown here
                    // goes to the first catch below.
                    _NordelixSessionObj.CheckItem(Response, "NordelixSoapClient.Execute -> " + _Options.Action, PostProcessClientSoapErrors);
                }
                catch (NordelixClientSessionException eCS)
                {
                    _NordelixSessionObj.Log("SoapClient.Execute -> caught NordelixClientSessionException:'" + eCS + "' / InternalResponseString:'" + eCS.InternalResponseString + "'");
                    // A server-supplied response text is used as the fault when present. Otherwise
                    // the generic handling builds one. Either way the result becomes
                    // CheckItemException, overriding the Error that ProcessBaseException sets.
                    if (!string.IsNullOrEmpty(eCS.InternalResponseString))
                    {
                        ResponseString = AddSoapFaultResponse(eCS, ResponseString, false, eCS.InternalResponseString);
                    } else
                    {
                        ResponseString = ProcessBaseException(Response, ResponseString, eCS);
                    }
                    _NordelixSessionObj.WriteResponseFile(_Options.Action, _Options.ExMapDir, ResponseString, _Options.AdditionalInfo + _Name);
                    _ReturnValue = (int)CommonClientExitCode.CheckItemException;
                }
                catch (Exception e)
                {
                    _NordelixSessionObj.Log("SoapClient.Execute -> caught Exception:'" + e + "'");
                    // Every other exception, including file and parsing failures, gives an Error
                    // result, set inside ProcessBaseException together with the response file.
                    ResponseString = ProcessBaseException(Response, ResponseString, e);
                }
                finally
                {
                    if (_NordelixSessionObj != null)
                    {
                        // Flushed on every path so debug output reaches the file even when the
                        // call failed.
                        if (_NordelixSessionObj.DebugWriter != null && _NordelixSessionObj.DebugWriter.IsStreamValid())
                        {
                            _NordelixSessionObj.DebugWriter.Flush();
                        }
                    }
                    if (_Options.AsyncCall != null)
                    {
                        // Interlocked makes exactly one worker see zero. With three async workers
                        // the decrements give 2, 1, 0 in whatever order they finish, and only the
                        // one that reaches 0 deletes the marker.
                        if (_Options.AsyncCall.Equals("true") && Interlocked.Decrement(ref _Options.RunningPdmCalls) == 0)
                        {
                            // The marker name has no thread index. With parallel requests the
                            // last thread to reach this point deletes it, once the others have
                            // ended, and it is removed whether the call succeeded or failed.
                            String AsyncPdmRequestRunningFileName = "AsyncPdmRequestRunning";
                            String AsyncPdmRequestRunningFilePath = System.IO.Path.Combine(_Options.ExMapDir, AsyncPdmRequestRunningFileName);
                            // A failed delete is only logged, so errors here do not replace the
                            // worker's result.
                            try
                            {
                                if (File.Exists(AsyncPdmRequestRunningFilePath))
                                {
                                    File.Delete(AsyncPdmRequestRunningFilePath);
                                    _NordelixSessionObj.Log("Deleted file '" + AsyncPdmRequestRunningFilePath + "'");
                                }
                                else
                                {
                                    _NordelixSessionObj.Log("File '" + AsyncPdmRequestRunningFilePath + "' does not exist");
                                }
                            }
                            catch (Exception e)
                            {
                                _NordelixSessionObj.Log("Could not delete file '" + AsyncPdmRequestRunningFilePath + "' !");
                                _NordelixSessionObj.Log("Error:" + e.Message);
                                _NordelixSessionObj.Log(e.StackTrace);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Adds a fault only when the response is non-null and not an error, or when it is
            /// null. An error response keeps the fault text already added from it. In all cases the
            /// response file is written and the result set to Error.
            /// </summary>
            private string ProcessBaseException(Item Response, string ResponseString, Exception  e)
            {
                if (Response != null && !Response.isError())
                {
                    ResponseString = AddSoapFaultResponse(e, ResponseString);
                }
                if (Response == null)
                {
                    ResponseString = AddSoapFaultResponse(e, ResponseString, false, null);
                }

                _NordelixSessionObj.WriteResponseFile(_Options.Action, _Options.ExMapDir, ResponseString, _Options.AdditionalInfo + _Name);
                _ReturnValue = (int)CommonClientExitCode.Error;

                return ResponseString;
            }

            /// <summary>
            /// Meaningful only after the worker thread has been joined, since the thread writes
            /// _ReturnValue.
            /// </summary>
            public int GetResult()
            {
                return _ReturnValue;
            }
        }
    }
}
