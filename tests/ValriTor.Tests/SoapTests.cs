/*
 * Runs SoapClient and FileClient calls through the helper via the fixture. The tests check the
 * response files left in an xmap folder, the exit codes, and the server log lines the calls cause.
 * Response parses the file named NORDELIX, the action, Response, the info suffix and .xml after
 * checking its XML header. ServerLogCount taken before a call, with ServerLog(mark) after it,
 * limits a log check to the lines that call added. The tests cover answered requests, fault
 * responses, boxed exceptions, async markers, parallel requests, heartbeats, the kinds of login,
 * connection settings, the database list, and how fault XML is built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Aras.IOM;
using NordelixArasCommon;
using ValriTor.NordelixArasSoapClient;
using Xunit;

namespace ValriTor.Tests
{
    [Collection("Aras")]
    public class SoapTests
    {
        /// <summary>
        /// Two gets in one AML, the item numbers of two CAD items and the login name of one user,
        /// so a full answer holds three Item elements, which several tests count.
        /// </summary>
        private const string Request = "<AML><Item type='CAD' action='get' select='item_number' idlist='C0000000000000000000000000000001,C0000000000000000000000000000002'/><Item type='User' action='get' select='login_name' id='B0000000000000000000000000000001'/></AML>";
        private readonly ArasFixture _Aras;

        public SoapTests(ArasFixture aras)
        {
            _Aras = aras;
        }

        /// <summary>
        /// Parallel tests pass a numbered request file name instead of the default.
        /// </summary>
        private string NewXmapWithRequest(string name, string requestFile = "NordelixRequest.xml")
        {
            string xmap = _Aras.NewXmap(name);
            File.WriteAllText(Path.Combine(xmap, requestFile), Request);
            return xmap;
        }

        /// <summary>
        /// info is the suffix from AdditionalInfo or the request number; the default empty suffix
        /// gives, for example, NORDELIXQueryResponse.xml.
        /// </summary>
        private static XmlDocument Response(string xmap, string action, string info = "")
        {
            string text = File.ReadAllText(Path.Combine(xmap, "NORDELIX" + action + "Response" + info + ".xml"));
            Assert.StartsWith(NordelixSession.XML_HEADER, text);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);
            return doc;
        }

        [Fact]
        public void ARequestIsAnsweredByTheServerMethodIntoItsResponseFile()
        {
            string xmap = NewXmapWithRequest("request");
            SoapClient.SoapClientCallState state = _Aras.Soap(xmap, "Query");
            // AdditionalInfo becomes the response file's suffix, and a null ParamsStr must still
            // give a result of 0.
            state.AdditionalInfo = "_A";
            state.ParamsStr = null;
            int mark = _Aras.ServerLogCount;

            Assert.Equal(0, _Aras.Run(state));

            XmlDocument answer = Response(xmap, "Query", "_A");
            Assert.Equal(new[] { "P-1", "P-2", "admin" }, answer.SelectNodes("/Result/Item/*").Cast<XmlNode>().Select(n => n.InnerText));
            // The trailing space after admin keeps the check from matching a longer user name.
            Assert.Contains(_Aras.ServerLog(mark), l => l.Contains("NordelixCallServerAddin") && l.Contains("user=admin "));
        }

        [Fact]
        public void FailedLoginsAndMissingFilesGiveAFaultResponseAndTheirCode()
        {
            string xmap = NewXmapWithRequest("faults");
            // A bad password gives the CheckItemException code, and the fault string carries the
            // server's authentication message.
            Assert.Equal((int)CommonClientExitCode.CheckItemException, _Aras.Run(_Aras.Soap(xmap, "Wrong", password: "bad")));
            Assert.Equal("Authentication failed for 'admin'.", Response(xmap, "Wrong").SelectSingleNode("/error/soapFault/soapFaultString").InnerText);

            SoapClient.SoapClientCallState dead = _Aras.Soap(xmap, "Dead");
            // A port reported free has no listener, so the connection is refused and the code is
            // Error rather than CheckItemException.
            dead.SoapTargetUrl = "http://127.0.0.1:" + ArasFixture.FreePort();
            Assert.Equal((int)CommonClientExitCode.Error, _Aras.Run(dead));
            Assert.Contains("Connection refused", Response(xmap, "Dead").SelectSingleNode("/error/soapFault/soapFaultString").InnerText);

            SoapClient.SoapClientCallState missing = _Aras.Soap(xmap, "Missing");
            missing.RequestFileName = "NoSuchRequest.xml";
            Assert.Equal((int)CommonClientExitCode.Error, _Aras.Run(missing));
            // A missing request file also gives Error, and its name appears in the fault string.
            Assert.Contains("NoSuchRequest.xml", Response(xmap, "Missing").SelectSingleNode("/error/soapFault/soapFaultString").InnerText);

            // Post-processed, a fault gives the text that the server wrapped in CDATA markers in its fault string.
            File.WriteAllText(Path.Combine(xmap, "Wrapped.xml"), "<AML><Item type='CAD' action='&lt;![CDATA[inner text]]&gt;'/></AML>");
            SoapClient.SoapClientCallState wrapped = _Aras.Soap(xmap, "Wrapped");
            wrapped.RequestFileName = "Wrapped.xml";
            wrapped.ParamsStr = "PostProcessClientSoapErrors=true";
            Assert.Equal((int)CommonClientExitCode.CheckItemException, _Aras.Run(wrapped));
            // Unlike the plain faults above, the post-processed response has an empty
            // soapFaultCode and no detail, so it is compared as whole XML.
            Assert.Equal("<error><soapFault><soapFaultCode /><soapFaultString>inner text</soapFaultString></soapFault></error>", Response(xmap, "Wrapped").DocumentElement.OuterXml);

            // A failed custom token login: the URL check adds its finding as the fault's detail.
            SoapClient.SoapClientCallState token = _Aras.Soap(xmap, "Token", "", "");
            token.SoapTargetUrl = dead.SoapTargetUrl;
            token.ParamsStr = "CustomLoginTokenUrl=" + dead.SoapTargetUrl + "/token";
            Assert.Equal((int)CommonClientExitCode.CheckItemException, _Aras.Run(token));
            Assert.StartsWith("Could not test url", Response(xmap, "Token").SelectSingleNode("/error/soapFault/soapFaultDetail").InnerText);
        }

        [Fact]
        public void ExceptionsOfTheClientsAreBoxedAndGiveTheirCode()
        {
            string xmap = NewXmapWithRequest("boxes");
            SoapClient.SoapClientCallState state = _Aras.Soap(xmap, "Query");
            state.LogDirectory = Path.Combine(_Aras.Root, "no-such-folder");
            // A log folder that does not exist gives the IOException code, and no response file is
            // written.
            Assert.Equal((int)CommonClientExitCode.IOException, _Aras.Run(state));
            Assert.False(File.Exists(Path.Combine(xmap, "NORDELIXQueryResponse.xml")));

            // FileClient boxes the same exception and keeps the Result it had.
            ValriTor.NordelixArasFileClient.FileClient.FileClientCallState files = _Aras.Files(xmap, "download", "1|C0000000000000000000000000000001|P-1|native_file|F0000000000000000000000000000001|1|0|" + Path.Combine(xmap, "part.CATPart"));
            files.LogDirectory = state.LogDirectory;
            files.Result = 7;
            Assert.Equal(7, _Aras.Run(files));
            // The target path is the record's last field; nothing may be created there when the
            // client fails.
            Assert.False(File.Exists(Path.Combine(xmap, "part.CATPart")));
        }

        [Fact]
        public async Task AnAsyncCallRemovesItsRequestAndItsMarker()
        {
            string xmap = NewXmapWithRequest("async");
            // The marker file must be removed together with the request file once the async call
            // ends, while the response is still written.
            File.WriteAllText(Path.Combine(xmap, "AsyncPdmRequestRunning"), "");
            SoapClient.SoapClientCallState state = _Aras.Soap(xmap, "Query");
            state.AsyncCall = "true";

            Assert.Equal(0, _Aras.Run(state));
            Assert.False(File.Exists(Path.Combine(xmap, "NordelixRequest.xml")));
            Assert.False(File.Exists(Path.Combine(xmap, "AsyncPdmRequestRunning")));
            Assert.Equal(3, Response(xmap, "Query").SelectNodes("/Result/Item").Count);

            // Of parallel requests the last to end removes the marker: the second one waits until
            // its request file, a FIFO, is written.
            string parallel = NewXmapWithRequest("async-parallel", "NordelixRequest_1.xml");
            string second = Path.Combine(parallel, "NordelixRequest_2.xml");
            // mkfifo makes request 2 a named pipe; opening it for reading blocks until a writer
            // opens it, which holds the second request back.
            Process.Start("mkfifo", "\"" + second + "\"").WaitForExit();
            File.WriteAllText(Path.Combine(parallel, "AsyncPdmRequestRunning"), "");
            state = _Aras.Soap(parallel, "Query");
            state.AsyncCall = "true";
            state.NumberOfParallelRequests = 2;
            // Task.Run keeps the test thread free to check the marker while the call is held.
            Task<int> run = Task.Run(() => _Aras.Run(state));
            // Up to 20 seconds for request 1 to answer, then 500 ms for it to finish; the marker
            // must still exist because request 2 has not ended.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(parallel, "NORDELIXQueryResponse_1.xml")), 20000));
            Thread.Sleep(500);
            try
            {
                Assert.True(File.Exists(Path.Combine(parallel, "AsyncPdmRequestRunning")));
            }
            finally
            {
                // Writing the FIFO in finally releases request 2 even when the assert fails;
                // otherwise the awaited run would never complete.
                File.WriteAllText(second, Request);
            }
            Assert.Equal(0, await run);
            Assert.False(File.Exists(Path.Combine(parallel, "AsyncPdmRequestRunning")));
        }

        [Fact]
        public void ParallelRequestsEachRunOnTheirOwnSession()
        {
            string xmap = _Aras.NewXmap("parallel");
            for (int i = 1; i <= 3; i++)
            {
                // Appending i to the fixed prefix gives each file its own id, so response i must
                // hold P-i.
                File.WriteAllText(Path.Combine(xmap, "NordelixRequest_" + i + ".xml"), "<AML><Item type='CAD' action='get' select='item_number' id='C000000000000000000000000000000" + i + "'/></AML>");
            }
            SoapClient.SoapClientCallState state = _Aras.Soap(xmap, "Query");
            state.NumberOfParallelRequests = 3;
            // Debug "true" gives each request its own log, NordelixSoapClient_i.log, checked
            // below.
            state.Debug = "true";
            int mark = _Aras.ServerLogCount;

            Assert.Equal(0, _Aras.Run(state));

            for (int i = 1; i <= 3; i++)
            {
                Assert.Equal("P-" + i, Response(xmap, "Query", "_" + i).SelectSingleNode("/Result/Item/item_number").InnerText);
                Assert.True(File.Exists(Path.Combine(xmap, "NordelixSoapClient_" + i + ".log")));
            }
            // Three ValidateUser lines show one login for each parallel request, so each request
            // has its own session.
            Assert.Equal(3, _Aras.ServerLog(mark).Count(l => l.Contains("action=ValidateUser")));
        }

        [Fact]
        public void HeartBeatsReachTheServerWithTheSessionsUser()
        {
            string xmap = NewXmapWithRequest("heartbeat");
            // The query signs in first, so the heartbeat after it runs on a session and reaches
            // the server as admin with a select of config_id.
            Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "Query")));
            int mark = _Aras.ServerLogCount;
            Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "ArasHeartBeat")));
            Assert.Contains(_Aras.ServerLog(mark), l => l.Contains("user=admin") && l.Contains("select='config_id'"));
            Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "Logout")));

            // The helper's own timer beats while the helper is idle.
            string timed = NewXmapWithRequest("heartbeat-timer");
            // Set only for the first call on the new xmap and cleared in finally, so later calls
            // and tests do not get a one-second heartbeat.
            Environment.SetEnvironmentVariable("NORDELIX_CLIENTPROCESS_HEARTBEATTIMEOUT", "1");
            try
            {
                Assert.Equal(0, _Aras.Run(_Aras.Soap(timed, "Query")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("NORDELIX_CLIENTPROCESS_HEARTBEATTIMEOUT", null);
            }
            mark = _Aras.ServerLogCount;
            // No client call runs during these 2.5 seconds, so any heartbeat in the log comes from
            // the helper's timer.
            Thread.Sleep(2500);
            Assert.Contains(_Aras.ServerLog(mark), l => l.Contains("user=admin") && l.Contains("select='config_id'"));
        }

        [Fact]
        public void LoginsByPasswordWindowsSignInAndTokenUrlAndSessionReuse()
        {
            string xmap = NewXmapWithRequest("logins");
            int mark = _Aras.ServerLogCount;
            Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "Query")));
            Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "Query")));
            // A second query on the same xmap reuses the session, so only one ValidateUser
            // appears.
            Assert.Single(_Aras.ServerLog(mark), l => l.Contains("action=ValidateUser"));

            mark = _Aras.ServerLogCount;
            Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "Query", "other", "pw2")));
            Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "Query", "other", "pw2", "Other")));
            // Another user causes a new login, and the same user with a fifth argument of "Other"
            // causes another one, giving two.
            Assert.Equal(2, _Aras.ServerLog(mark).Count(l => l.Contains("action=ValidateUser user=other")));

            mark = _Aras.ServerLogCount;
            // Empty user and password lead to a sign-in with grant_type=windows for the operating
            // system user, and the server method then runs as that user.
            Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "Query", "", "")));
            Assert.Contains(_Aras.ServerLog(mark), l => l.Contains("grant_type=windows") && l.Contains("username=" + Environment.UserName));
            Assert.Contains(_Aras.ServerLog(mark), l => l.Contains("NordelixCallServerAddin") && l.Contains("user=" + Environment.UserName + " "));

            string tokenXmap = NewXmapWithRequest("token");
            SoapClient.SoapClientCallState token = _Aras.Soap(tokenXmap, "Query", "", "");
            // The token URL is built from the fixture URL, the database and the user name; the
            // client first fetches it with a GET, as the log check below shows.
            token.ParamsStr = "CustomLoginTokenUrl=" + _Aras.Url + "/customtoken/" + ArasFixture.Db + "/" + Environment.UserName;
            mark = _Aras.ServerLogCount;
            Assert.Equal(0, _Aras.Run(token));
            Assert.Contains(_Aras.ServerLog(mark), l => l.StartsWith("GET /customtoken/"));
            Assert.Equal(3, Response(tokenXmap, "Query").SelectNodes("/Result/Item").Count);
        }

        [Fact]
        public void TimeoutAndCompressionSettingsReachTheConnection()
        {
            string xmap = NewXmapWithRequest("settings");
            SoapClient.SoapClientCallState state = _Aras.Soap(xmap, "Query");
            // The log goes into the xmap folder so that NordelixSoapClient.log can be read there.
            state.LogDirectory = xmap;
            // Both variables are cleared in finally so other tests in the process do not inherit
            // them.
            Environment.SetEnvironmentVariable("NORDELIX_SOAP_RECV_TIMEOUT", "7");
            Environment.SetEnvironmentVariable("NORDELIX_HTTP_COMPRESSION", "gzip");
            int mark = _Aras.ServerLogCount;
            try
            {
                Assert.Equal(0, _Aras.Run(state));
            }
            finally
            {
                Environment.SetEnvironmentVariable("NORDELIX_SOAP_RECV_TIMEOUT", null);
                Environment.SetEnvironmentVariable("NORDELIX_HTTP_COMPRESSION", null);
            }
            Assert.Contains("_Connection.Timeout: '7'", File.ReadAllText(Path.Combine(xmap, "NordelixSoapClient.log")));
            Assert.Contains(_Aras.ServerLog(mark), l => l.Contains("NordelixCallServerAddin") && l.Contains("encoding=gzip"));
            Assert.Equal(3, Response(xmap, "Query").SelectNodes("/Result/Item").Count);
        }

        [Fact]
        public void TheDatabaseListIsAnsweredByTheClient()
        {
            string xmap = _Aras.NewXmap("databases");
            SoapClient.SoapClientCallState state = _Aras.Soap(xmap, "GetDatabaseFromServer");
            // The return value is not checked; success or failure is read from the status
            // attribute of the response file.
            _Aras.Run(state);
            XmlDocument list = new XmlDocument();
            list.Load(Path.Combine(xmap, "NordelixGetDatabaseFromServerResponse.xml"));
            Assert.Equal("true", list.SelectSingleNode("/GetDatabase/status/@success").Value);
            Assert.Equal(new[] { ArasFixture.Db, "Other" }, list.SelectNodes("/GetDatabase/database").Cast<XmlNode>().Select(n => n.InnerText));

            // A refused port overwrites the same file with success "false" and no database
            // elements.
            state.SoapTargetUrl = "http://127.0.0.1:" + ArasFixture.FreePort();
            _Aras.Run(state);
            list.Load(Path.Combine(xmap, "NordelixGetDatabaseFromServerResponse.xml"));
            Assert.Equal("false", list.SelectSingleNode("/GetDatabase/status/@success").Value);
            Assert.Null(list.SelectSingleNode("/GetDatabase/database"));
        }

        [Fact]
        public void SoapFaultResponsesFromExceptionsAndServerItems()
        {
            XmlDocument fault = new XmlDocument();
            // The fault string is the outer message, the detail holds the inner exception, and the
            // code contains the exception type.
            fault.LoadXml(NordelixCommonClient.AddSoapFaultResponse(new InvalidOperationException("outer", new ArgumentException("inner")), ""));
            Assert.Equal("outer", fault.SelectSingleNode("/error/soapFault/soapFaultString").InnerText);
            Assert.Contains("inner", fault.SelectSingleNode("/error/soapFault/soapFaultDetail").InnerText);
            Assert.Contains("InvalidOperationException", fault.SelectSingleNode("/error/soapFault/soapFaultCode").InnerText);

            // With no inner exception there is no detail element, and the second argument is kept
            // in front of the fault.
            Assert.Equal("<before/><error><soapFault><soapFaultCode>System.Exception: plain</soapFaultCode><soapFaultString>plain</soapFaultString></soapFault></error>",
                NordelixCommonClient.AddSoapFaultResponse(new Exception("plain"), "<before/>"));
            // With false and a replacement text, the prefix is dropped, the code is empty, and the
            // replacement becomes the fault string even though there is an inner exception.
            Assert.Equal("<error><soapFault><soapFaultCode /><soapFaultString>instead</soapFaultString></soapFault></error>",
                NordelixCommonClient.AddSoapFaultResponse(new Exception("plain", new Exception("inner")), "<before/>", false, "instead"));

            Item failed = _Aras.Apply("<AML><Item type='CAD' action='update' id='C00000000000000000000000000000FF'><name>x</name></Item></AML>");
            // For a failed server item, the fault string is the server's error text, and a
            // responseFromServer element inside error carries the id and where clause.
            fault.LoadXml("<r>" + NordelixCommonClient.AddSoapFaultResponse(failed, "") + "</r>");
            Assert.Equal("No CAD to update.", fault.SelectSingleNode("/r/error/soapFault/soapFaultString").InnerText);
            Assert.Equal("id 'C00000000000000000000000000000FF', where ''", fault.SelectSingleNode("/r/error/responseFromServer").InnerText);

            // A null Item gives a fault with a fixed text and no code element.
            Assert.Equal("<error><soapFault><soapFaultString>Response is NULL !</soapFaultString></soapFault></error>", NordelixCommonClient.AddSoapFaultResponse((Item)null, ""));
        }
    }
}
