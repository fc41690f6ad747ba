/*
 * Runs one or more requests against an Aras Innovator server from request files in an exchange
 * directory, and writes each server answer or fault to a response file. The static Execute builds
 * a private instance and turns four exception types into a message box and an exit code. The
 * instance Execute logs the options, checks the parallel count, sets the shared running counter,
 * and starts one PdmCall thread per request. It joins all threads before it reads their results.
 * Each PdmCall logs in, reads its request file, sends the file content through a Method item,
 * writes the response file and calls CheckItem. All threads share one SoapClientCallState, whose
 * parameter dictionary is parsed once under a lock and whose RunningPdmCalls counter is
 * decremented atomically.
 */
using NordelixArasCommon;
using NordelixArasCommon.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace ValriTor.NordelixArasSoapClient
{
    /// <summary>
    /// Only the static Execute can create an instance, because the constructor is private, and each
    /// instance serves exactly one call state.
    /// </summary>
    public class SoapClient:NordelixCommonClient
    {

        #region static methods

        /// <summary>
        /// Options must be a SoapClientCallState, because the cast happens before the instance is
        /// built. Only the four caught exception types become exit codes. Any other type, such as
        /// the System.Exception thrown for a parallel count of zero, goes on to the caller and
        /// leaves Result unchanged.
        /// </summary>
        public static void Execute(
            NordelixSession Session
            , NordelixMethodCallState Options)
        {

            try
            {

                SoapClient SoapClientObj = new SoapClient(Session
                    , (SoapClientCallState)Options);
                // On the normal path Result is the code from the instance Execute: the single
                // call's code, or the first non-success code among the parallel calls.
                Options.Result = SoapClientObj.Execute();
            }
            catch (ObjectDisposedException e)
            {
                // The message box is modal, so the calling thread waits here until the user closes
                // it. Only then is the matching exit code stored.
                MessageBox.Show(e.Message, "Soap Client Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Options.Result = (int)CommonClientExitCode.ObjectDisposedException;
            }
            catch (System.Security.SecurityException e)
            {
                MessageBox.Show(e.Message, "Soap Client Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Options.Result = (int)CommonClientExitCode.SecurityException;
            }
            catch (IOException e)
            {
                MessageBox.Show(e.Message, "Soap Client Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Options.Result = (int)CommonClientExitCode.IOException;
            }
            catch (UnauthorizedAccessException e)
            {
                MessageBox.Show(e.Message, "Soap Client Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Options.Result = (int)CommonClientExitCode.UnauthorizedAccessException;
            }

        }

        #endregion

        /// <summary>
        /// Every PdmCall thread gets this same instance, so changes to its counter or its parsed
        /// parameters are seen by all requests.
        /// </summary>
        private readonly SoapClientCallState _Options;

        private SoapClient(NordelixSession Session
            , SoapClientCallState Options) : base(Session)
        {
            this._Options = Options;
        }

        /// <summary>
        /// Runs a single server request on its own thread. _ReturnValue keeps its default of 0
        /// unless a failure path sets it to Error.
        /// </summary>
        private class PdmCall
        {


            #region attributes

            private SoapClientCallState _Options;

            /// <summary>
            /// An empty string for the single call and "_N" for parallel call N. It is appended to
            /// the debug log name and to the AdditionalInfo passed to WriteResponseFile.
            /// </summary>
            private string _Name;
            private NordelixSession _NordelixSessionObj;
            /// <summary>
            /// Chooses the request file when the default request name is used: 0 means no suffix, N
            /// means "_N".
            /// </summary>
            private int _Index;
            private int _ReturnValue;


            #endregion

            #region constructors

            /// <summary>
            /// Options and Name must not be null, or a plain Exception is thrown. A null session is
            /// replaced with a new session for this thread only.
            /// </summary>
            public PdmCall(SoapClientCallState Options
                , string Name
                , NordelixSession NordelixSessionObj
                , int Index)
            {
                this._Options = Options;
                if (this._Options == null)
                {
                    throw new System.Exception("PdmCall.PdmCall -> _Options == null !");
                }
                this._Name = Name;
                if (this._Name == null)
                {
                    throw new System.Exception("PdmCall.PdmCall -> _Name == null !");
                }
                this._NordelixSessionObj = NordelixSessionObj;
                if (this._NordelixSessionObj == null)
                {
                    string debugFileName = null;
                    // A debug log name is set only when Debug is exactly "true". For example, Name
                    // "_2" gives "NordelixSoapClient_2.log". Otherwise the new session gets a null
                    // file name.
                    if (_Options.Debug.Equals("true"))
                    {
                        debugFileName = "NordelixSoapClient" + this._Name + ".log";
                    }
                    this._NordelixSessionObj = new NordelixSession(_Options.ExMapDir, debugFileName);
                }
                this._Index = Index;
            }

            #endregion

            #region worker method

            /// <summary>
            /// Response starts as null and ResponseString starts empty. The fault helpers build on
            /// ResponseString, so a fault created after the login or the apply is kept in the text
            /// that a later catch writes. Each path ends in the finally block, which decrements the
            /// counter.
            /// </summary>
            public void Execute()
            {

                Aras.IOM.Item Response = null;
                string ResponseString = string.Empty;

                try
                {

                    this._NordelixSessionObj.Log("_Options.RequestFileName:'" + this._Options.RequestFileName + "'");
                    string BaseRequestFileName = this._Options.RequestFileName;
                    if (BaseRequestFileName.Equals("NordelixRequest.xml"))
                    {
                        string AdditionalPart = "";
                        // The suffix is added only for index > 0. For example, index 3 gives
                        // "NordelixRequest_3.xml" and index 0 gives "NordelixRequest.xml". Any other request
                        // file name is used unchanged for every thread.
                        if (this._Index > 0)
                        {
                            AdditionalPart = AdditionalPart + "_" + this._Index;
                        }
                        BaseRequestFileName = "NordelixRequest" + AdditionalPart + ".xml";
                    }
                    // The file name is resolved against ExMapDir. Under Path.Combine, an absolute
                    // RequestFileName replaces ExMapDir.
                    string RequestFilePath = Path.Combine(_Options.ExMapDir, BaseRequestFileName);
                    this._NordelixSessionObj.Log(this._Options.Action + " RequestFilePath:'" + RequestFilePath + "'");


                    string CustomLoginTokenUrlStr = null;
                    // GetParams can throw NordelixClientSessionException for a malformed
                    // ParamsStr. That is caught by the first catch below, which writes a fault
                    // response.
                    var Params = this._Options.GetParams();
                    if (Params.ContainsKey("CustomLoginTokenUrl"))
                    {
                        CustomLoginTokenUrlStr = Params["CustomLoginTokenUrl"];
                    }


                    bool IsLoginAction = (this._Options.Action == "Login");
                    // The last argument is true for every action except "Login". The Login action
                    // still goes on to send its request file once the login succeeds.
                    Response = this._NordelixSessionObj.Login(this._Options.User
                        , this._Options.Password
                        , this._Options.AdditionalLoginArgumentsXml
                        , this._Options.SoapTargetUrl
                        , CustomLoginTokenUrlStr
                        , !IsLoginAction);
                    // When the login fails, the request file is not read or sent. The code still
                    // deletes it for async calls, writes the fault as the response file and passes
                    // the failed Response to CheckItem.
                    if (Response == null || Response.isError())
                    {
                        ResponseString = NordelixCommonClient.AddSoapFaultResponse(Response, ResponseString);
                    }
                    else
                    {
                        this._NordelixSessionObj.Log("SoapClient.Execute -> _Options.ParamsStr:'" + this._Options.ParamsStr + "'");
                        this._NordelixSessionObj.Log("SoapClient.Execute -> _Options.GetParams():");
                        foreach (var entry in this._Options.GetParams())
                        {
                            this._NordelixSessionObj.Log(" -> '" + entry.Key + "' -> '" + entry.Value + "'");
                        }

                        string FileContent = null;
                        // FileMode.Open throws FileNotFoundException, an IOException, when the
                        // file is missing. The general catch handles it, and since the login
                        // Response is valid at that point, ProcessBaseException builds a fault
                        // from the exception.
                        using (StreamReader Sr = new StreamReader(new FileStream(RequestFilePath, FileMode.Open, FileAccess.Read)))
                        {
                            FileContent = Sr.ReadToEnd();
                        }


                        // The whole request file text becomes the Content property of a Method
                        // item named NordelixCallServerAddin. apply() then runs it on the server
                        // and returns the result item.
                        Aras.IOM.Item MethodToCall = this._NordelixSessionObj.InnovatorObj.newItem("Method", "NordelixCallServerAddin");
                        MethodToCall.setProperty("Content", FileContent);

                        // The two timing log lines bracket the server round trip, so their gap is
                        // the request duration.
                        this._NordelixSessionObj.Log("SendPdmRequest " + this._Options.Action, timing: true);
                        Response = MethodToCall.apply();
                        this._NordelixSessionObj.Log("GotPdmResponse " + this._Options.Action, timing: true);

                        if (Response == null || Response.isError())
                        {
                            ResponseString = NordelixCommonClient.AddSoapFaultResponse(Response, ResponseString);
                        }
                        else
                        {
                            // On success the response file holds the result text of the returned
                            // item, not its full envelope.
                            ResponseString = Response.getResult();
                        }
                    }
                    // The request file is removed only for async calls that are not in debug mode.
                    // A failed delete is only logged, so it never changes the exit code.
                    if (this._Options.AsyncCall.Equals("true")
                        && !this._Options.Debug.Equals("true"))
                    {
                        try
                        {
                            if (File.Exists(RequestFilePath))
                            {
                                File.Delete(RequestFilePath);
                                this._NordelixSessionObj.Log("Deleted file '" + RequestFilePath + "'");
                            }
                            else
                            {
                                this._NordelixSessionObj.Log("File '" + RequestFilePath + "' does not exist");
                            }
                        }
                        catch (Exception ex)
                        {
                            this._NordelixSessionObj.Log("Could not delete file '" + RequestFilePath + "' !");
                            this._NordelixSessionObj.Log("Error:" + ex.Message);
                            this._NordelixSessionObj.Log(ex.StackTrace);
                        }
                    }
                    // Parallel calls pass different AdditionalInfo plus _Name values, for example
                    // "_1" and "_2", to WriteResponseFile.
                    _NordelixSessionObj.WriteResponseFile(this._Options.Action, _Options.ExMapDir, ResponseString, _Options.AdditionalInfo + this._Name);

                    const string OptionsKeyStr = "PostProcessClientSoapErrors";
                    // The flag is on only when the parameter exists and its value equals "true" in
                    // any letter case, for example "TRUE". A missing key means false.
                    var IsPostProcessSoapMessage = Params.ContainsKey(OptionsKeyStr) && Params[OptionsKeyStr].Equals("true", StringComparison.OrdinalIgnoreCase);
                    // CheckItem runs after the response file is written. Any
                    // NordelixClientSessionException it raises is caught below and writes the response
                    // file a second time with fault content.
                    this._NordelixSessionObj.CheckItem(Response, "NordelixSoapClient.Execute -> " + _Options.Action, IsPostProcessSoapMessage);
                }
                catch (NordelixClientSessionException ex)
                {
                    // This catch sees exceptions from GetParams, from the login or send steps if
                    // they raise this type, and from CheckItem.
                    this._NordelixSessionObj.Log("SoapClient.Execute -> caught NordelixClientSessionException:'" + ex.ToString() + "' / InternalResponseString:'" + ex.InternalResponseString + "'");
                    // Server text carried by the exception is preferred over a fault built from
                    // the exception. When it is absent, ProcessBaseException already writes the
                    // response file and sets Error, and the write below the if/else then writes
                    // the same text again.
                    if (!string.IsNullOrEmpty(ex.InternalResponseString))
                    {
                        ResponseString = NordelixCommonClient.AddSoapFaultResponse(ex, ResponseString, false, ex.InternalResponseString);
                    }
                    else
                    {
                        ResponseString = ProcessBaseException(Response, ResponseString, ex);
                    }
                    _NordelixSessionObj.WriteResponseFile(this._Options.Action, _Options.ExMapDir, ResponseString, _Options.AdditionalInfo + this._Name);
                    this._ReturnValue = (int)CommonClientExitCode.Error;
                }
                catch (Exception ex)
                {
                    // The return still runs the finally block, so the debug flush and the counter
                    // decrement happen on this path too. The exit code is set to Error inside
                    // ProcessBaseException.
                    this._NordelixSessionObj.Log("SoapClient.Execute -> caught Exception:'" + ex.ToString() + "'");

                    ResponseString = ProcessBaseException(Response, ResponseString, ex);

                    return;
                }
                finally
                {
                    // The debug writer is flushed only when it exists and its stream is still
                    // valid.
                    if (this._NordelixSessionObj != null && this._NordelixSessionObj.DebugWriter != null
                        && this._NordelixSessionObj.DebugWriter.IsStreamValid())
                    {
                        //avoid closing Debug Trace, because other threads might still use it
                        this._NordelixSessionObj.DebugWriter.Flush();
                    }
                    // AsyncCall is null-checked here, but the comparison in the try block above is
                    // not. Of parallel requests, the last one to end removes the shared marker.
                    if (this._Options.AsyncCall != null && this._Options.AsyncCall.Equals("true")
                        && System.Threading.Interlocked.Decrement(ref this._Options.RunningPdmCalls) == 0)
                    {
                        //delete the AsyncPdmRequestRunning if it exists...
                        string AsyncPdmRequestRunningFileName = "AsyncPdmRequestRunning";
                        // Example: with three parallel async calls, Execute sets the counter to 3.
                        // The calls see 2, 1 and 0 as they finish, and only the one that reaches 0
                        // builds this path and deletes the marker. A failed delete is only logged.
                        string AsyncPdmRequestRunningFilePath = Path.Combine(_Options.ExMapDir, AsyncPdmRequestRunningFileName);
                        try
                        {

                            if (File.Exists(AsyncPdmRequestRunningFilePath))
                            {
                                File.Delete(AsyncPdmRequestRunningFilePath);
                                this._NordelixSessionObj.Log("Deleted file '" + AsyncPdmRequestRunningFilePath + "'");
                            }
                            else
                            {
                                this._NordelixSessionObj.Log("File '" + AsyncPdmRequestRunningFilePath + "' does not exist");
                            }

                        }
                        catch (Exception ex)
                        {
                            this._NordelixSessionObj.Log("Could not delete file '" + AsyncPdmRequestRunningFilePath + "' !");
                            this._NordelixSessionObj.Log("Error:" + ex.Message);
                            this._NordelixSessionObj.Log(ex.StackTrace);
                        }
                    }
                }
            }

            #region private methods
            /// <summary>
            /// Handles three cases. If Response is valid, the fault is built from the exception. If
            /// Response is null, it is built from the exception with the extra false argument. If
            /// Response is an error item, ResponseString is kept as the fault built earlier from
            /// that item. Each case then writes the response file and sets Error.
            /// </summary>
            private string ProcessBaseException(Aras.IOM.Item Response, string ResponseString, Exception e)
            {
                if (Response != null && !Response.isError())
                {
                    ResponseString = NordelixCommonClient.AddSoapFaultResponse(e, ResponseString);
                }
                if (Response == null)
                {
                    ResponseString = NordelixCommonClient.AddSoapFaultResponse(e, ResponseString, false);
                }
                _NordelixSessionObj.WriteResponseFile(this._Options.Action, _Options.ExMapDir, ResponseString, _Options.AdditionalInfo + this._Name);
                this._ReturnValue = (int)CommonClientExitCode.Error;
                return ResponseString;
            }
            #endregion

            #endregion

            #region getters/setters

            /// <summary>
            /// The caller reads this only after Thread.Join, and Join makes the thread's writes to
            /// _ReturnValue visible.
            /// </summary>
            public int GetResult()
            {
                return this._ReturnValue;
            }


            #endregion
        }

        /// <summary>
        /// Sets up the client log, runs the request threads and combines their exit codes. The log
        /// file name depends on AdditionalInfo, for example "NordelixSoapClientX.log" for
        /// AdditionalInfo "X".
        /// </summary>
        private int Execute()
        {

            this.Session.SetLogFile(this._Options.LogDirectory, "NordelixSoapClient" + this._Options.AdditionalInfo + ".log");

            this.Session.Log("SoapClient.Execute -> Action:'" + this._Options.Action + "'");
            this.Session.Log("SoapClient.Execute -> ConnectionString:'" + this._Options.SoapTargetUrl + "'");
            this.Session.Log("SoapClient.Execute -> User:'" + this._Options.User + "'");
            this.Session.Log("SoapClient.Execute -> RequestFileName:'" + this._Options.RequestFileName + "'");
            this.Session.Log("SoapClient.Execute -> ExMapDir:'" + this._Options.ExMapDir + "'");
            this.Session.Log("SoapClient.Execute -> Debug:'" + this._Options.Debug + "'");
            this.Session.Log("SoapClient.Execute -> DebugTraceLevel:'" + this._Options.DebugTraceLevel + "'");
            this.Session.Log("SoapClient.Execute -> AsyncCall:'" + this._Options.AsyncCall + "'");
            this.Session.Log("SoapClient.Execute -> MaxNumberOfNodes:'" + this._Options.MaxNumberOfNodes + "'");
            this.Session.Log("SoapClient.Execute -> AdditionalInfo:'" + this._Options.AdditionalInfo + "'");
            this.Session.Log("SoapClient.Execute -> NumberOfParallelRequests:'" + this._Options.NumberOfParallelRequests + "'");

            this.Session.Log("SoapClient.Execute -> before -> time:'" + System.DateTime.Now + "'");

            int NumberOfParallelPdmRequests = this._Options.NumberOfParallelRequests;
            // The setter turns any non-positive value into 0, so an unset or negative count
            // reaches this check as 0 and throws.
            if (NumberOfParallelPdmRequests <= 0)
            {
                throw new System.Exception("SoapClient.Execute -> NumberOfParallelPdmRequests is " + NumberOfParallelPdmRequests + ", expected > 0 !");
            }
            // The counter is set before any thread starts, so no thread can decrement it before it
            // holds the full count.
            this._Options.RunningPdmCalls = NumberOfParallelPdmRequests;

            PdmCall PdmCallObj = null;
            List<PdmCall> PdmCallList = new List<PdmCall>();

            // Even the single request runs on its own thread, and the code waits for it at once
            // with Join. The caller therefore blocks until the request ends.
            if (NumberOfParallelPdmRequests == 1)
            {
                this.Session.Log("SoapClient.Execute -> starting single thread");
                // The single call reuses the caller's session and index 0, so the default request
                // name stays NordelixRequest.xml with no suffix.
                PdmCallObj = new PdmCall(_Options, "", Session, 0);
                System.Threading.Thread ThreadObj = new System.Threading.Thread(PdmCallObj.Execute);
                ThreadObj.Start();
                this.Session.Log("SoapClient.Execute -> waiting for single thread ...");
                ThreadObj.Join();
                this.Session.Log("SoapClient.Execute -> main single finished");
            }
            else
            {
                List<System.Threading.Thread> ThreadList = new List<System.Threading.Thread>();
                // All threads are started before any is joined, so the requests run at the same
                // time. The loop uses indexes 1..N, never 0.
                for (var CurrIndex =
                         1;
                     CurrIndex <= NumberOfParallelPdmRequests;
                     CurrIndex++)
                {
                    this.Session.Log("SoapClient.Execute -> starting thread number " + CurrIndex);
                    // Each parallel call passes a null session, so PdmCall creates its own
                    // NordelixSession with its own debug log name. Index 1..N selects request files
                    // NordelixRequest_1.xml .. NordelixRequest_N.xml when the default request name is used.
                    PdmCall ThreadPdmCallObj = new PdmCall(_Options, "_" + CurrIndex, null, CurrIndex);
                    PdmCallList.Add(ThreadPdmCallObj);
                    System.Threading.Thread ThreadObj = new System.Threading.Thread(ThreadPdmCallObj.Execute);
                    ThreadObj.Start();
                    ThreadList.Add(ThreadObj);
                }
                this.Session.Log("SoapClient.Execute -> waiting for threads");
                foreach (System.Threading.Thread t in ThreadList)
                {
                    this.Session.Log("SoapClient.Execute -> waiting for thread ...");
                    t.Join();
                    this.Session.Log("SoapClient.Execute -> joined thread");
                }
                this.Session.Log("SoapClient.Execute -> threads have finished");
            }
            this.Session.Log("SoapClient.Execute -> after -> time:'" + System.DateTime.Now + "'");

            // The single-call path returns that call's code directly. PdmCallList is used only on
            // the parallel path.
            if (NumberOfParallelPdmRequests == 1)
            {
                if (PdmCallObj == null)
                {
                    throw new System.Exception("SoapClient.Execute -> PdmCallObj == null !");
                }
                return PdmCallObj.GetResult();
            }
            // Results are checked in start order and the first non-success code wins. For example,
            // Success, Error, Error returns the second call's Error. The list has at least two
            // entries here, so Result is always set by the loop.
            int Result = 0;
            foreach (PdmCall PdmCall in PdmCallList)
            {
                Result = PdmCall.GetResult();
                if (Result != (int)CommonClientExitCode.Success)
                {
                    return Result;
                }
            }
            return Result;
        }

        #region nested classes

        /// <summary>
        /// Holds the options for one call. Its fields are written by the caller, and the same
        /// instance is read by all PdmCall threads.
        /// </summary>
        [Serializable()]
        public class SoapClientCallState : NordelixArasMethodCallState
        {

            #region attributes

            /// <summary>
            /// Each of the three numeric properties below stores non-positive input as 0.
            /// </summary>
            private int _DebugTraceLevel;
            private int _MaxNumberOfNodes;
            private int _NumberOfParallelRequests;

            /// <summary>
            /// Set once parsing succeeds. Later changes to ParamsStr are not seen after that point.
            /// </summary>
            private bool _ParamsDictCreated;
            /// <summary>
            /// The dictionary is also the lock object for GetParams, and it is readonly so that the
            /// lock target never changes.
            /// </summary>
            private readonly IDictionary<string, string> _ParamsDict = new Dictionary<string, string>();

            #endregion

            #region constructors

            public SoapClientCallState(
                )
            {
                this.ClassName = nameof(SoapClientCallState);
            }

            #endregion

            #region getters/setters

            public string RequestFileName { get; set; }

            public override string ToString()
            {
                // The result starts with a space and joins the base text, Action, RequestFileName
                // and AdditionalInfo with single spaces.
                return (string.Format(" {0} {1} {2} {3}", base.ToString(), this.Action, this.RequestFileName, this.AdditionalInfo));
            }

            /// <summary>
            /// For example, -5 is stored as 0 and 3 is stored as 3.
            /// </summary>
            public int DebugTraceLevel
            {
                get => this._DebugTraceLevel;
                set
                {
                    if (value <= 0)
                    {
                        this._DebugTraceLevel = 0;
                        return;
                    }
                    else
                    {
                        this._DebugTraceLevel = value;
                    }
                }
            }

            public int MaxNumberOfNodes
            {
                get => this._MaxNumberOfNodes;
                set
                {
                    if (value <= 0)
                    {
                        this._MaxNumberOfNodes = 0;
                        return;
                    }
                    else
                    {
                        this._MaxNumberOfNodes = value;
                    }
                }
            }

            /// <summary>
            /// A stored 0 makes the instance Execute throw, so at least 1 must be set before a
            /// call.
            /// </summary>
            public int NumberOfParallelRequests
            {
                get => this._NumberOfParallelRequests;
                set
                {
                    if (value <= 0)
                    {
                        this._NumberOfParallelRequests = 0;
                        return;
                    }
                    else
                    {
                        this._NumberOfParallelRequests = value;
                    }
                }
            }
            /// <summary>
            /// Expected in the form "Name=Value|Name=Value" and parsed by GetParams on its first
            /// call.
            /// </summary>
            public string ParamsStr { get; set; }
            /// <summary>
            /// The lock means concurrent threads parse only once. Every caller gets the same
            /// dictionary instance back. If parsing throws partway, the entries added so far stay
            /// and the flag stays false. For example, "A=1|B" adds A and then throws, and a second
            /// call throws for the duplicate 'A'.
            /// </summary>
            public IDictionary<string, string> GetParams()
            {
                lock (this._ParamsDict)
                {
                    if (!this._ParamsDictCreated)
                    {
                        // The separator is '|' and empty entries are skipped, so "A=1||B=2" and a
                        // trailing '|' are accepted. A null ParamsStr gives no parameters.
                        var Params = (this.ParamsStr ?? string.Empty).Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        foreach (var ParamStr in Params)
                        {
                            // Empty pieces are dropped, so "A==1" is accepted as A → 1. "A=", "=1"
                            // and "A=1=2" give one, one and three pieces and throw.
                            var NameValueArray = ParamStr.Split("=".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                            if (NameValueArray.Length != 2)
                            {
                                throw new NordelixClientSessionException(nameof(SoapClientCallState) + "." + nameof(GetParams) + " -> NameValueArray.Length == " + NameValueArray.Length + " != 2 !", null, null);
                            }
                            string ParamName = NameValueArray[0];
                            string ParamValue = NameValueArray[1];
                            // Names are compared by the dictionary's default comparer, which is
                            // case-sensitive for strings. So "a" and "A" are different keys, and a
                            // repeated name throws.
                            if (this._ParamsDict.ContainsKey(ParamName))
                            {
                                throw new NordelixClientSessionException(nameof(SoapClientCallState) + "." + nameof(GetParams) + " -> _ParamsDict already contains '" + ParamName + "' !", null, null);
                            }
                            this._ParamsDict.Add(ParamName, ParamValue);
                        }
                        this._ParamsDictCreated = true;
                    }
                }
                return this._ParamsDict;
            }

            // The requests of this call that have not ended yet; the last one to end removes the
            // AsyncPdmRequestRunning marker.
            internal int RunningPdmCalls;


            #endregion

        }

        #endregion

    }
}
