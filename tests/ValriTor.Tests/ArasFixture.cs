/*
 * Shared xUnit collection fixture that starts the ArasServer process on a free loopback port,
 * seeded with AML item data and a vault folder of file contents. It also gives tests helpers to
 * build call states, run them through NordelixClient and inspect or change server items. Every
 * class in the "Aras" collection gets this one instance, so the server, the temp Root folder and
 * the admin session are shared. NewXmap records each folder's pipe name so that Dispose can send a
 * shutdown on it. Dispose then waits for or kills any remaining helper processes, kills the server
 * and deletes Root. ServerLog and ServerLogCount first send a marker request, so the captured
 * output is complete up to that point.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Aras.IOM;
using ValriTor;
using ValriTor.IPC;
using FileClientCallState = ValriTor.NordelixArasFileClient.FileClient.FileClientCallState;
using ValriTor.NordelixArasSoapClient;
using Xunit;

namespace ValriTor.Tests
{
    /// <summary>All tests run one after another: helpers inherit this process's environment.</summary>
    [CollectionDefinition("Aras")]
    public class ArasCollection : ICollectionFixture<ArasFixture>
    {
    }

    /// <summary>
    /// Starts the Aras stand-in server with the test data, makes the XMAP folders, and at the end
    /// shuts down every helper the tests started and the server.
    /// </summary>
    public sealed class ArasFixture : IDisposable
    {
        /// <summary>
        /// Database name passed to the server together with a second name, "Other", and placed in
        /// every login XML.
        /// </summary>
        public const string Db = "InnovatorSolutions";
        /// <summary>
        /// Vault and Admin are ids from Data: the vault named Default, and the user whose login is
        /// admin. Tests compare locked_by_id with Admin.
        /// </summary>
        public const string Vault = "A0000000000000000000000000000001";
        public const string Admin = "B0000000000000000000000000000001";

        /// <summary>
        /// Created when the field is initialised, before the constructor body runs. The vault,
        /// items.aml and every xmap folder live under it, and Dispose deletes it recursively.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("valritor-tests").FullName;
        public readonly string Url;
        public readonly string VaultDir;
        private readonly Process _Server;
        /// <summary>
        /// Concurrent because OutputDataReceived fills it on a thread-pool thread while tests read
        /// it.
        /// </summary>
        private readonly ConcurrentQueue<string> _Log = new ConcurrentQueue<string>();
        /// <summary>
        /// Pipe names of the helpers for each xmap folder; only Dispose reads them.
        /// </summary>
        private readonly List<string> _Pipes = new List<string>();
        /// <summary>
        /// Null until the first Apply logs in; reused afterwards.
        /// </summary>
        private NordelixSession _AdminSession;

        // Ids: A vault, B users, C CAD items, D design tables and documents, F files.
        private const string Data = @"<AML>
  <Item type='Vault' id='A0000000000000000000000000000001'><name>Default</name><vault_url>vault</vault_url></Item>
  <Item type='Vault' id='A0000000000000000000000000000002'><name>Second</name><vault_url>vault</vault_url></Item>
  <Item type='User' id='B0000000000000000000000000000001'><login_name>admin</login_name><password>innovator</password><default_vault>A0000000000000000000000000000001</default_vault></Item>
  <Item type='User' id='B0000000000000000000000000000002'><login_name>$OSUSER</login_name><default_vault>A0000000000000000000000000000001</default_vault></Item>
  <Item type='User' id='B0000000000000000000000000000003'><login_name>novault</login_name><password>pw</password></Item>
  <Item type='User' id='B0000000000000000000000000000004'><login_name>other</login_name><password>pw2</password><default_vault>A0000000000000000000000000000002</default_vault></Item>
  <Item type='File' id='F0000000000000000000000000000001'><filename>part.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000002'><filename>part.pdf</filename></Item>
  <Item type='File' id='F0000000000000000000000000000011'><filename>gen.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000021'><filename>place.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000022'><filename>place.pdf</filename></Item>
  <Item type='File' id='F0000000000000000000000000000031'><filename>multi.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000032'><filename>shape_a.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000033'><filename>shape_b.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000034'><filename>shape_a.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000041'><filename>table.xlsx</filename></Item>
  <Item type='File' id='F0000000000000000000000000000051'><filename>server_name.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000061'><filename>lock.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000071'><filename>released.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000072'><filename>working.CATPart</filename></Item>
  <Item type='File' id='F0000000000000000000000000000073'><filename>document.pdf</filename></Item>
  <Item type='CAD' id='C0000000000000000000000000000001'><item_number>P-1</item_number><native_file>F0000000000000000000000000000001</native_file><viewable_file>F0000000000000000000000000000002</viewable_file></Item>
  <Item type='CAD' id='C0000000000000000000000000000002'><item_number>P-2</item_number><native_file>F0000000000000000000000000000011</native_file></Item>
  <Item type='CAD' id='C0000000000000000000000000000003'><item_number>P-3</item_number><native_file>F0000000000000000000000000000021</native_file><viewable_file>F0000000000000000000000000000022</viewable_file></Item>
  <Item type='CAD' id='C0000000000000000000000000000004'><item_number>P-4</item_number><native_file>F0000000000000000000000000000031</native_file>
    <Relationships>
      <Item type='CADFiles'><attached_file>F0000000000000000000000000000032</attached_file><cad_note>keep me</cad_note><cad_state>edited</cad_state></Item>
      <Item type='CADFiles'><attached_file>F0000000000000000000000000000034</attached_file><cad_state>edited</cad_state></Item>
      <Item type='CADFiles'><attached_file>F0000000000000000000000000000033</attached_file><cad_state>localized</cad_state></Item>
    </Relationships></Item>
  <Item type='CAD' id='C0000000000000000000000000000005'><item_number>P-5</item_number><native_file>F0000000000000000000000000000051</native_file></Item>
  <Item type='CAD' id='C0000000000000000000000000000006'><item_number>P-6</item_number><native_file>F0000000000000000000000000000061</native_file></Item>
  <Item type='CAD' id='C0000000000000000000000000000007'><item_number>P-7</item_number><external_owner>Owner.A</external_owner></Item>
  <Item type='CAD' id='C0000000000000000000000000000008'><item_number>P-7</item_number><external_owner>T-Systems.Mechanical.CATIA</external_owner></Item>
  <Item type='CAD' id='C0000000000000000000000000000009'><item_number>P-9</item_number><is_released>1</is_released><native_file>F0000000000000000000000000000071</native_file></Item>
  <Item type='CAD' id='C000000000000000000000000000000A'><item_number>P-10</item_number><native_file>F0000000000000000000000000000072</native_file></Item>
  <Item type='CAD' id='C000000000000000000000000000000B'><item_number>P-11</item_number></Item>
  <Item type='DesignTable' id='D0000000000000000000000000000001'><name>T-1</name>
    <Relationships><Item type='DesignTableFile'><related_id>F0000000000000000000000000000041</related_id></Item></Relationships></Item>
  <Item type='Document' id='D0000000000000000000000000000002'><name>Doc-1</name><is_released>1</is_released>
    <Relationships><Item type='Document File'><related_id>F0000000000000000000000000000073</related_id></Item></Relationships></Item>
</AML>";

        /// <summary>
        /// The order matters: the vault files and items.aml must exist before the server starts.
        /// The constructor blocks until the server prints a line starting with "listening", and
        /// fails after 30 seconds.
        /// </summary>
        public ArasFixture()
        {
            VaultDir = Path.Combine(Root, "vault");
            Directory.CreateDirectory(VaultDir);
            string items = Path.Combine(Root, "items.aml");
            // Only the copy written to disk has $OSUSER replaced, so one user's login_name equals
            // the account running the tests.
            File.WriteAllText(items, Data.Replace("$OSUSER", Environment.UserName));
            // Reads the unreplaced Data. Each File item gets a vault file named by its id, and
            // InnerText is just its filename. For example, F…01 holds "content of part.CATPart",
            // which the download test expects.
            foreach (System.Xml.XmlElement file in LoadData().SelectNodes("//Item[@type='File']"))
            {
                File.WriteAllText(Path.Combine(VaultDir, file.GetAttribute("id")), "content of " + file.InnerText);
            }
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            // The arguments are the port, the quoted items path, the quoted vault folder and the
            // comma-separated database list "InnovatorSolutions,Other".
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ArasServer.exe" : "ArasServer"),
                port + " \"" + items + "\" \"" + VaultDir + "\" " + Db + ",Other")
            {
                // Output is redirected so its lines can feed both _Log and the readiness check;
                // UseShellExecute must be false for that.
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            _Server = Process.Start(start);
            ManualResetEventSlim ready = new ManualResetEventSlim();
            // The handler is attached before BeginOutputReadLine, and nothing is read before that
            // call, so no early line is lost.
            _Server.OutputDataReceived += (sender, e) =>
            {
                // A null Data marks the end of the stream when the server exits.
                if (e.Data != null)
                {
                    _Log.Enqueue(e.Data);
                    if (e.Data.StartsWith("listening"))
                    {
                        ready.Set();
                    }
                }
            };
            _Server.BeginOutputReadLine();
            Assert.True(ready.Wait(30000), "the stand-in server did not start");
        }

        private static System.Xml.XmlDocument LoadData()
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(Data);
            return doc;
        }

        /// <summary>
        /// Binding port 0 on loopback makes the operating system pick an unused port. The port is
        /// read back, then the listener is released so the server can bind it.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The server's request lines from mark on (ServerLogCount before a call). A request of
        /// its own, logged after all earlier ones, shows when they have all come in.
        /// </summary>
        public List<string> ServerLog(int mark = 0)
        {
            // Example: ServerLogCount gives 12 before a call, and ServerLog(12) returns only the
            // lines logged after that. These include the marker request from this call's own sync.
            SyncLog();
            return _Log.Skip(mark).ToList();
        }

        public int ServerLogCount
        {
            get
            {
                // The count includes the marker line of this sync, so a later ServerLog(count)
                // does not return it.
                SyncLog();
                return _Log.Count;
            }
        }

        private void SyncLog()
        {
            // The "N" GUID format gives a path that no other request uses, so finding it in the
            // log proves that all earlier lines have been read.
            string marker = "/logmark/" + Guid.NewGuid().ToString("N");
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
            {
                // Blocks until the response arrives; the status code is ignored.
                client.GetAsync(Url + marker).Wait();
            }
            // Waits up to 10 seconds. SpinUntil's result is not checked, so the method returns
            // after the timeout either way.
            SpinWait.SpinUntil(() => _Log.Any(line => line.Contains(marker)), 10000);
        }

        /// <summary>A new XMAP folder; its helper is shut down at the end.</summary>
        public string NewXmap(string name)
        {
            string dir = Path.Combine(Root, name);
            Directory.CreateDirectory(dir);
            // The name is computed the same way as in PipeName, so Dispose can later reach the
            // helper that serves this folder.
            _Pipes.Add(PipeName(dir));
            return dir;
        }

        public string PipeName(string xmap)
        {
            // The name comes from IpcClient.GeneratePipeName on a call state that carries only
            // ExMapDir.
            return new IpcClient(null).GeneratePipeName(new SoapClient.SoapClientCallState { ExMapDir = xmap });
        }

        /// <summary>
        /// Builds the AdditionalLoginArgumentsXml that selects the database at login.
        /// </summary>
        public string LoginXml(string db = Db)
        {
            return "<function><o><a name='LoginDatabase'>" + db + "</a></o></function>";
        }

        /// <summary>
        /// The default credentials match the admin user in Data. The call is synchronous, with one
        /// parallel request and NordelixRequest.xml as the request file.
        /// </summary>
        public SoapClient.SoapClientCallState Soap(string xmap, string action, string user = "admin", string password = "innovator", string db = Db)
        {
            return new SoapClient.SoapClientCallState
            {
                Action = action, SoapTargetUrl = Url, User = user, Password = password, AdditionalLoginArgumentsXml = LoginXml(db),
                ExMapDir = xmap, RequestFileName = "NordelixRequest.xml", Debug = "false", AsyncCall = "false", AdditionalInfo = "",
                ParamsStr = "", NumberOfParallelRequests = 1
            };
        }

        /// <summary>
        /// Overwrites files.txt in the folder with the given pipe-separated lines. The class and
        /// relation names match the item types in Data.
        /// </summary>
        public FileClientCallState Files(string xmap, string action, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(xmap, "files.txt"), lines);
            return new FileClientCallState
            {
                Action = action, SoapTargetUrl = Url, User = "admin", Password = "innovator", AdditionalLoginArgumentsXml = LoginXml(),
                ExMapDir = xmap, FileListFile = "files.txt", CadFileClass = "CAD", CadDesignTableMainClass = "DesignTable",
                CadDesignTableFileRelation = "DesignTableFile", CreateThumbnailWithWindows = "false", Debug = "false", AsyncCall = "false",
                ParamsStr = ""
            };
        }

        /// <summary>Runs a call state the way a caller does: through NordelixClient and a helper.</summary>
        public int Run(NordelixMethodCallState state, string pipeName = null)
        {
            // A log directory is passed only if it exists; otherwise null is passed.
            using (NordelixClient client = new NordelixClient(Directory.Exists(state.LogDirectory) ? state.LogDirectory : null))
            {
                return client.Execute(state, pipeName);
            }
        }

        public NordelixSession Login(string user = "admin", string password = "innovator")
        {
            NordelixSession session = new NordelixSession(null, null);
            // Fails the test at once if the login returns an error item.
            Item result = session.Login(user, password, LoginXml(), Url, null);
            Assert.False(result.isError(), result.getErrorString());
            return session;
        }

        /// <summary>AML applied as admin, to look at or prepare the server's items.</summary>
        public Item Apply(string aml)
        {
            // Logs in only on the first call; every later Apply reuses the same session.
            _AdminSession ??= Login();
            return _AdminSession.InnovatorObj.applyAML(aml);
        }

        /// <summary>The helper processes started from this folder.</summary>
        public static List<Process> Helpers()
        {
            // Compares against the helper's full path, so only processes started from this test
            // output folder count.
            string helper = Path.Combine(AppContext.BaseDirectory, "ValriTor.exe");
            return Process.GetProcesses().Where(p =>
            {
                try
                {
                    return p.MainModule?.FileName == helper;
                }
                catch (Exception)
                {
                    // Processes whose main module cannot be read, for example ones that have
                    // already exited or lack access, count as no match.
                    return false;
                }
            }).ToList();
        }

        public static Process StartHelper(string arguments, params (string Name, string Value)[] environment)
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ValriTor.exe"), arguments) { UseShellExecute = false };
            foreach ((string name, string value) in environment)
            {
                // These entries override the inherited environment for this child process only.
                start.Environment[name] = value;
            }
            return Process.Start(start);
        }

        /// <summary>Waits until a helper listens on the pipe (Connect retries meanwhile); the helper drops the empty connection.</summary>
        public static void WaitUntilListening(string pipe)
        {
            using System.IO.Pipes.NamedPipeClientStream probe = new System.IO.Pipes.NamedPipeClientStream(pipe);
            // Throws a TimeoutException if no helper accepts within 20 seconds. The probe
            // connection closes when it is disposed.
            probe.Connect(20000);
        }

        public void Dispose()
        {
            // Besides the xmap pipes, also targets the pipe name that GeneratePipeName gives for a
            // NordelixIpcPing.
            foreach (string pipe in _Pipes.Append(new IpcClient(null).GeneratePipeName(new NordelixIpcPing())))
            {
                try
                {
                    // Run throws when no helper listens on the pipe; that case is swallowed so the
                    // other pipes still get a shutdown.
                    Run(new NordelixIpcServerShutdown(), pipe);
                }
                catch (Exception)
                {
                    // No helper on that pipe.
                }
            }
            foreach (Process helper in Helpers())
            {
                // Each helper left gets 5 seconds to exit after the shutdown requests, then is
                // killed.
                if (!helper.WaitForExit(5000))
                {
                    helper.Kill();
                }
            }
            // The server is killed and awaited before Root is deleted, so it no longer holds files
            // under the vault folder.
            _Server.Kill();
            _Server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
