/*
 * Keeps one authenticated Aras Innovator session per instance and wraps the server calls around
 * it, with optional logging to a text file. LoginInternal is the core: it decides from hashed
 * credentials and the requested database whether the current connection can be reused, and
 * otherwise builds a new connection through GetConnection, logs in, creates the Innovator object
 * and caches the user's default vault. Logout clears the connection, the stored hashes and the
 * cached vault, so the next login starts fresh. The item helpers (CheckItem,
 * GetNewestGenerationOfItem, IsReferencedByReleasedOrSupersededObj,
 * FindCorrectItemByExternalOwner) all go through InnovatorObj, so they need a successful Login
 * first. An interactive browser login is run on a dedicated STA thread through RunInStaThread, and
 * CustomTokenProvider fetches tokens from a configured URL.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.XPath;
using System.Collections.Generic;

using Aras.IOM;
using Aras.IOM.OAuth;

using NordelixArasCommon;

using System.Net.Http;
using System.Windows.Threading;

namespace ValriTor
{
    /// <summary>
    ///     Common stuff for all kinds of SCCP clients
    /// </summary>
    public class NordelixSession
    {
        /// <summary>
        /// Prepended by WriteResponseFile to every response it writes.
        /// </summary>
        public const string XML_HEADER = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

        /// <summary>
        /// Default for the one-argument Log overload, so log lines carry a time stamp unless a
        /// caller asks otherwise.
        /// </summary>
        private const bool SHOW_LOG_TIME = true;

        /// <summary>
        /// Set only by LoginInternal and cleared by Logout; a non-null value together with
        /// _InnovatorObj marks a live session.
        /// </summary>
        private HttpServerConnection _Connection;
        private Innovator _InnovatorObj;

        /// <summary>
        /// Result of the last Connection.Login call; returned as is when a session is reused.
        /// </summary>
        private Item _LoginResultItem;
        /// <summary>
        /// Id of the current user's default vault, filled lazily by GetDefaultVault; null means not
        /// looked up yet.
        /// </summary>
        private string _DefaultVault;

        /// <summary>
        /// Hash codes of the credentials from the last successful login; 0 means no session has
        /// been recorded. String hash codes are only stable within one process, which is enough
        /// because these values never leave this instance.
        /// </summary>
        private int _UserH;
        private int _PasswordH;

        /// <summary>
        /// 
        /// https://stackoverflow.com/questions/461270/how-to-start-a-wpf-main-window-on-a-background-thread
        /// 
        /// Overview of the threading rules 
        /// Threads that pump Windows messages – these threads can directly use DispatcherObject-derived classes (most notably controls and windows)
        /// The Shell, Dispatcher, Window and Control are the user interface primitives in WPF. 
        /// Threads – WPF is built on the Windows notion of threads:
        /// Each thread has one or more root visuals (control trees).
        /// Each root visual is bound to a single dispatcher.
        /// Many dispatchers per thread; only a single instance per thread is permitted.
        /// </summary>
        public static T RunInStaThread<T>(Func<T> func)
        {
            // Filled by the worker thread; safe to read after Join because Join waits for the
            // thread to finish.
            T result = default(T);
            Exception exception = null;
            // The new thread gets its own dispatcher, queues func on it and then runs the
            // dispatcher loop. Windows the function opens can therefore process messages until the
            // function returns.
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    // Reading CurrentDispatcher creates the dispatcher for this new thread.
                    var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                    // BeginInvoke only queues the call; it runs once Dispatcher.Run below starts
                    // pumping.
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            result = func();
                        }
                        catch (Exception ex)
                        {
                            exception = ex;
                        }
                        finally
                        {
                            // Shutting down the dispatcher makes Dispatcher.Run return, which lets
                            // the thread end and Join unblock. This happens whether func succeeded
                            // or threw.
                            dispatcher.InvokeShutdown();
                        }
                    }));

                    System.Windows.Threading.Dispatcher.Run();
                }
                catch (Exception ex)
                {
                    // Catches failures of the dispatcher set-up itself, as opposed to failures
                    // inside func.
                    exception = ex;
                }
            });

            // The apartment state has to be set before Start; WPF windows need an STA thread.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            thread.Join();

            if (exception != null)
            {
                // An exception from the worker thread is rethrown on the calling thread, so
                // callers see it as if func had run in place.
                throw exception;
            }

            return result;
        }

        // ---------------------------------------------------------------------------------------
        //
        // ---------------------------------------------------------------------------------------
        private string ExternalOwner
        {
            get
            {
                // Reads the value of the NordelixSetting named ExternalOwner through the
                // configuration's relationship. The property sends this query to the server again
                // on every read, including each loop pass in FindCorrectItemByExternalOwner.
                string amlquery = @"<AML>
<Item type='NordelixConfiguration' action='get'>
	<Relationships>
		<Item type='NordelixConfigurationToSetting'>
			<related_id>
				<Item type='NordelixSetting' action='get'>
					<nordelix_name condition='eq'>ExternalOwner</nordelix_name>
				</Item>
			</related_id>
		</Item>
	</Relationships>
</Item>
</AML>";

                var xml = _InnovatorObj.applyAML(amlquery).dom.CreateNavigator();
                string xpath = @"//Item/Relationships/Item/related_id/Item/nordelix_value";
                // SelectSingleNode takes the first match, so if several settings come back, only
                // the first value counts.
                var xpathnav = xml.SelectSingleNode(xpath);
                if (xpathnav != null)
                {
                    return xpathnav.Value;
                }
                // Fixed fallback used when the setting is missing or has no value node.
                return "T-Systems.Mechanical.CATIA";
            }
        }

        // ---------------------------------------------------------------------------------------
        //
        // ---------------------------------------------------------------------------------------
        /// <summary>
        ///     Constructor
        /// </summary>
        public NordelixSession(string LogPath, string LogFileName)
        {
            // Only the log file is set up here; the object has no connection until Login succeeds.
            SetLogFile(LogPath, LogFileName);
        }

        // -----------------------------------------------------------------------------------------------------
        //
        //           D e b u g g i n g ,    L o g g i n g     S p e c i f i c   C o d e
        //
        // -----------------------------------------------------------------------------------------------------


        public bool DebugIsOn
        {
            get
            {
                // False while no writer exists, so Log stays silent until SetLogFile has created
                // one.
                return DebugWriter != null && DebugWriter.DebugIsOn;
            }
        }

        /// ------------------------------------------------------------------------
        /// DebugWriter is used to set text file for debugging
        /// ------------------------------------------------------------------------
        internal TempFileWriter DebugWriter { get; set; }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="LogPath"></param>
        /// <param name="LogFileName"></param>
        public void SetLogFile(string LogPath, string LogFileName)
        {
            // Stays null unless both parts are non-empty, for example LogPath "C:\\logs" and
            // LogFileName "x.log" give "C:\\logs\\x.log".
            string WriteLogText = null;

            if (!string.IsNullOrEmpty(LogPath) && !string.IsNullOrEmpty(LogFileName))
            {
                WriteLogText = Path.Combine(LogPath, LogFileName);
            }

            // The writer is replaced only when the target file changes, so calling this again with
            // the same path keeps the open writer and its appended content.
            if (DebugWriter == null || DebugWriter.GetFile() != WriteLogText)
            {
                // The old writer is disposed before the new one takes its place, so its file is
                // released.
                if (DebugWriter != null) DebugWriter.Dispose();

                // With a null name the writer is still created; whether anything is logged then
                // depends on its own DebugIsOn.
                DebugWriter = new TempFileWriter(WriteLogText, FileMode.Append , false, false);
            }

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="text"></param>
        public void Log(string text)
        {
            Log(text, NordelixSession.SHOW_LOG_TIME);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Text"></param>
        /// <param name="ShowLogTime"></param>
        public void Log(string Text, bool ShowLogTime)
        {
            // Logging is a no-op when there is no writer or when its debug flag is off; callers
            // never need to check first.
            if (!DebugIsOn)
            {
                return; // DebugFileWriter Is Not Set
            }

            DebugWriter.WriteLine(Text, ShowLogTime);
        }

        /// <summary>
        /// 
        /// </summary>
        protected HttpServerConnection Connection
        {
            get
            {
                return _Connection;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public Innovator InnovatorObj
        {
            get
            {
                return _InnovatorObj;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string GetDefaultVault()
        {
            // The vault id is looked up once and then cached until Logout.
            if (_DefaultVault == null)
            {
                // Asks for the current user together with the nested default_vault item, so the
                // vault's id, name and URL come back in one round trip. It requires a logged-in
                // InnovatorObj.
                string amlquery = @"<AML>
<Item type=""User"" action=""get"" select=""login_name,keyed_name,default_vault"">
<id>" + InnovatorObj.getUserID() + @"</id>
<default_vault>
	<Item type=""Vault"" action=""get"" select=""id,name,vault_url"" />
</default_vault>
</Item>
</AML>";

                var userResult = _InnovatorObj.applyAML(amlquery);

                // A user without a default vault is treated the same as a failed query: file
                // transfer cannot work, so this throws instead of returning null.
                if (userResult == null || userResult.isError() || userResult.getPropertyItem("default_vault") == null)
                {
                    throw new NordelixClientSessionException("No Vault Server configured for current user. Can not up-/download files.");
                }

                var vaultItem = userResult.getPropertyItem("default_vault");

                var id = vaultItem.getID();
                var name = vaultItem.getProperty("name");
                var url = vaultItem.getProperty("vault_url");

                Log("NordelixSession.DefaultVault-> Using Vault Server '" + name + "' (" + id + ") at '" + url + "'");

                // Only the id is cached; the name and URL are used just for the log line above.
                _DefaultVault = id;
            }

            return _DefaultVault;
        }

        /// <summary>
        /// Find the correct instance based on the external owner
        /// Prevents the use of wrong (deleted) items
        /// </summary>
        /// <param name="CadDocumentItem"></param>
        /// <returns></returns>
        /// <exception cref="NordelixClientSessionException"></exception>
        public Item FindCorrectItemByExternalOwner(Item CadDocumentItem)
        {
            bool Found = false;

            // Every item in the collection is checked; without a break, the last item whose
            // external_owner matches wins. For example, if items 0 and 2 match in a three-item
            // result, item 2 is returned.
            for (int i = 0; i < CadDocumentItem.getItemCount(); i++)
            {
                var Item = CadDocumentItem.getItemByIndex(i);

                var Type = Item.getType();
                var classification = Item.getProperty("classification");
                var external_owner = Item.getProperty("external_owner");

                Log("NordelixSession.FindCorrectItemByExternalOwner -> '" + Type + "' / '" + classification + "' / '" + external_owner + "'");

                // ExternalOwner is a property that queries the server, so this comparison costs
                // one request per item.
                if (external_owner == ExternalOwner)
                {
                    CadDocumentItem = Item;
                    Found = true;
                }
            }

            // When no item matches, the method throws instead of returning the input collection
            // unchanged.
            if (!Found)
            {
                throw new NordelixClientSessionException("NordelixSession.FindCorrectItemByExternalOwner -> did not find correct item in collection !");
            }

            return CadDocumentItem;
        }

        /// <summary>
        /// Login with the default OAuth client and session reuse allowed.
        /// </summary>
        public Item Login(string User, string Password, string AdditionalLoginArgumentsXml, string ConnectionString, string CustomLoginTokenUrl)
        {
            // Passes null for both OAuth values so GetConnection applies its defaults, and allows
            // reuse of an existing session.
            return Login(User, Password, AdditionalLoginArgumentsXml, ConnectionString, CustomLoginTokenUrl, null, null, true);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="User"></param>
        /// <param name="Password"></param>
        /// <param name="AdditionalLoginArgumentsXml"></param>
        /// <param name="ConnectionString"></param>
        /// <param name="CustomLoginTokenUrl"></param>
        /// <param name="OAuthClientId"></param>
        /// <param name="OAuthRedirectUri"></param>
        /// <param name="AllowSessionReuse"></param>
        /// <returns></returns>
        public Item Login(string User, string Password, string AdditionalLoginArgumentsXml, string ConnectionString, string CustomLoginTokenUrl, string OAuthClientId, string OAuthRedirectUri, bool AllowSessionReuse)
        {
            // The interactive browser login (empty user and password plus the "Dialog" token URL)
            // has to run on an STA thread with a dispatcher, because it opens a WPF window. Every
            // other login runs on the caller's thread.
            if (User == Password && User == string.Empty && CustomLoginTokenUrl == "Dialog")
            {
                return RunInStaThread<Item>(() => LoginInternal(User, Password, AdditionalLoginArgumentsXml, ConnectionString, CustomLoginTokenUrl, OAuthClientId, OAuthRedirectUri, AllowSessionReuse));
            }
            else
            {
                return LoginInternal(User, Password, AdditionalLoginArgumentsXml, ConnectionString, CustomLoginTokenUrl, OAuthClientId, OAuthRedirectUri, AllowSessionReuse);
            }
        }

        /// <summary>
        /// Login to the server and create the Innovator object
        /// </summary>
        /// <param name="User"></param>
        /// <param name="Password"></param>
        /// <param name="ConnectionString"></param>
        /// <param name="AdditionalLoginArgumentsXml"></param>
        /// <param name="CustomLoginTokenUrl"></param>
        /// <param name="OAuthClientId"></param>
        /// <param name="OAuthRedirectUri"></param>
        /// <param name="AllowSessionReuse">true if a parser session or an export/import session is indirectly triggered by
        /// a CAD System session - means: same user and User == Password
        /// </param>
        /// <returns>Item, login result</returns>
        public Item LoginInternal(string User, string Password, string AdditionalLoginArgumentsXml, string ConnectionString, string CustomLoginTokenUrl, string OAuthClientId, string OAuthRedirectUri, bool AllowSessionReuse)
        {
            // Hashes stand in for the credentials when checking whether the caller is the same
            // user as the stored session.
            int SessionUserHash = 0;

            if (!string.IsNullOrEmpty(User))
            {
                SessionUserHash = User.GetHashCode();
            }

            int SessionPasswordHash = 0;

            if (!string.IsNullOrEmpty(Password))
            {
                SessionPasswordHash = Password.GetHashCode();
            }

            // Assume Aras-Login, assume CAD System proxy login
            if (SessionUserHash == 0 && SessionPasswordHash == 0)
            {
                // With no user name and no password (token login), the Windows account name is
                // what identifies the session. Note that a missing user with a non-empty password
                // keeps the user hash at 0.
                SessionUserHash = System.Environment.UserName.GetHashCode();
            }

            // A different user or password ends the old session first. Logout nulls InnovatorObj,
            // so the database check below is skipped and the session is never reused.
            if (_UserH != 0)
            {
                if (_UserH != SessionUserHash || _PasswordH != SessionPasswordHash)
                {
                    // Logout if Session user is different from last session user
                    Logout();
                }
            }

            bool LoginDatabaseIsSame = false;

            // The database name comes from the LoginDatabase attribute of
            // AdditionalLoginArgumentsXml; if it is missing, GetXmlAttributeValue throws before
            // any connection work.
            string LoginDatabase = GetLoginDatabaseName(AdditionalLoginArgumentsXml);

            try
            {
                if (InnovatorObj != null && Connection != null)
                {
                    // Only an existing session can match; asking for a different database logs out
                    // and forces a new login.
                    LoginDatabaseIsSame = Connection.GetDatabaseName() == LoginDatabase;

                    if (!LoginDatabaseIsSame)
                    {
                        Log("NordelixSession.Login -> Use different LoginDatabase:");
                        Log("NordelixSession.Login -> Database name in Session: '" + Connection.GetDatabaseName() + "'");
                        Log("NordelixSession.Login -> Database name to be used: '" + LoginDatabase + "'");
                        Log("NordelixSession.Login -> ==> Logout and Login");

                        Logout();
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while reading the session's database name counts as a mismatch, so a
                // new connection is built.
                LoginDatabaseIsSame = false;
            }

            // Reuse needs both the caller's consent and a live session on the same database for
            // the same user. In that case the earlier login result is returned without contacting
            // the server.
            if (AllowSessionReuse && LoginDatabaseIsSame)
            {
                Log("NordelixSession.Login -> LoginDatabase:'" + LoginDatabase + "' reusing session");
                return _LoginResultItem;
            }
            else
            {
                Log("NordelixSession.Login -> LoginDatabase:'" + LoginDatabase + "'");

                // A session that is not reused is logged out before it is replaced.
                if (LoginDatabaseIsSame)
                {
                    // Reaching here with LoginDatabaseIsSame true means reuse was not allowed, so
                    // the live session is closed before being replaced.
                    Logout();
                }

                // GetConnection is async but is awaited synchronously here; callers of Login stay
                // fully synchronous.
                _Connection = GetConnection(User, Password, ConnectionString, LoginDatabase, CustomLoginTokenUrl, OAuthClientId, OAuthRedirectUri).GetAwaiter().GetResult();
                
                if (Connection == null)
                {
                    throw new NordelixClientSessionException("NordelixSession.Login -> Connection creation failed !");
                }

                string _NORDELIX_SOAP_RECV_TIMEOUT = System.Environment.GetEnvironmentVariable("NORDELIX_SOAP_RECV_TIMEOUT");

                if (!string.IsNullOrEmpty(_NORDELIX_SOAP_RECV_TIMEOUT))
                {
                    Log("NordelixSession.Login -> NORDELIX_SOAP_RECV_TIMEOUT: '" + _NORDELIX_SOAP_RECV_TIMEOUT + "'");
                }
                else
                {
                    Log("NordelixSession.Login -> NORDELIX_SOAP_RECV_TIMEOUT not set");
                }

                // The variable is in seconds and the connection wants milliseconds, for example
                // "120" gives 120000. When it is unset, Convert.ToInt32(null) returns 0, and the
                // default branch below applies.
                int NORDELIX_SOAP_RECV_TIMEOUT = Convert.ToInt32(_NORDELIX_SOAP_RECV_TIMEOUT) * 1000;

                // Zero or negative values fall back to one hour for both the request and the
                // read/write timeout.
                if (NORDELIX_SOAP_RECV_TIMEOUT > 0)
                {
                    _Connection.Timeout = NORDELIX_SOAP_RECV_TIMEOUT;
                    _Connection.ReadWriteTimeout = NORDELIX_SOAP_RECV_TIMEOUT;
                }
                else
                {
                    _Connection.Timeout = 1000 * 3600; // 1 hour - DefaultValue
                    _Connection.ReadWriteTimeout = 1000 * 3600; // 1 hour - DefaultValue
                }

                Log("NordelixSession.Login -> _Connection.Timeout: '" + (_Connection.Timeout / 1000).ToString() + "'");
                Log("NordelixSession.Login -> _Connection.ReadWriteTimeout: '" + (_Connection.ReadWriteTimeout / 1000).ToString() + "'");

                string _NORDELIX_HTTP_COMPRESSION = System.Environment.GetEnvironmentVariable("NORDELIX_HTTP_COMPRESSION");

                // Compression type no compression, gzip, deflate
                if (_NORDELIX_HTTP_COMPRESSION == "gzip")
                {
                    _Connection.Compression = Aras.Common.Compression.CompressionType.Gzip;
                }
                else if (_NORDELIX_HTTP_COMPRESSION == "deflate")
                {
                    _Connection.Compression = Aras.Common.Compression.CompressionType.Deflate;
                }

                // This is the actual authentication; the Innovator object is created only when it
                // succeeded.
                _LoginResultItem = Connection.Login();

                if (_LoginResultItem != null && !_LoginResultItem.isError())
                {
                    _InnovatorObj = IomFactory.CreateInnovator(Connection);

                    if (_InnovatorObj == null)
                    {
                        throw new NordelixClientSessionException("NordelixSession.CreateInnovator -> InnovatorObj creation failed !");
                    }

                    // Called here so a missing default vault surfaces as an exception at login
                    // time rather than at the first file transfer.
                    GetDefaultVault();
                }

                // On failure the connection URL is probed, and a readable reason is attached to
                // the error item for the caller; an empty probe result adds nothing.
                if (_LoginResultItem.isError())
                {
                    var url_status = CheckSoapUrl(ConnectionString);
                    if (!string.IsNullOrEmpty(url_status))
                    {
                        _LoginResultItem.setErrorDetail(url_status);
                    }
                }
                else
                {
                    // Credentials are recorded only after success, so a failed attempt never makes
                    // a later login look like a reuse.
                    _UserH = SessionUserHash;
                    _PasswordH = SessionPasswordHash;
                }

                return _LoginResultItem;
            }
        }

        /// <summary>
        /// GetConnection
        /// </summary>
        /// <param name="User"></param>
        /// <param name="Password"></param>
        /// <param name="ConnectionString"></param>
        /// <param name="LoginDatabase"></param>
        /// <param name="CustomLoginTokenUrl"></param>
        /// <param name="OAuthClientId"></param>
        /// <param name="OAuthRedirectUri"></param>
        /// <returns></returns>
        private async Task<HttpServerConnection> GetConnection(string User, string Password, string ConnectionString, string LoginDatabase, string CustomLoginTokenUrl, string OAuthClientId, string OAuthRedirectUri)
        {
            // Picks a token provider from the credentials and CustomLoginTokenUrl, then builds the
            // HTTP connection around it. No login happens here; LoginInternal calls Login on the
            // returned connection.
            Log("NordelixSession.GetConnection -> GetConnection start");

            HttpServerConnection connection = null;

            // Empty user and password select one of the token-based flows below; anything else
            // uses the password flow.
            if (User == Password && User == string.Empty)
            {
                if (string.IsNullOrEmpty(OAuthClientId))
                {
                    OAuthClientId = "IOMApp";
                }

                if (string.IsNullOrEmpty(OAuthRedirectUri))
                {
                    OAuthRedirectUri = "iomapp://token/";
                }

                Log("NordelixSession.GetConnection -> GetConnection Use WinAuth with Token");

                // In the token-based flows, the discovery and connection calls use the server
                // endpoint under the given base URL; the password flow uses ConnectionString
                // unchanged.
                ConnectionString += @"/Server/InnovatorServer.aspx";

                if (string.IsNullOrEmpty(CustomLoginTokenUrl))
                {
                    // No custom URL: the token comes from Windows authentication, with protocol
                    // details taken from the server's discovery document.
                    var discoveryDocumentRequest = new DiscoveryDocumentProvider(ConnectionString);
                    var discoveryDocument = await discoveryDocumentRequest.GetDiscoveryDocumentAsync();

                    var tokenProvider = new WindowsTokenProvider(
                        new WindowsTokenProviderOptions()
                        {
                            DiscoveryDocument = discoveryDocument,
                            ClientId = OAuthClientId,
                            RedirectUri = OAuthRedirectUri,
                            Scope = "Innovator",
                            Database = LoginDatabase
                        });

                    connection = IomFactory.CreateHttpServerConnection(ConnectionString, tokenProvider, discoveryDocument.ProtocolType);
                }
                else if (CustomLoginTokenUrl == "Dialog")
                {
                    // Blocking here instead of awaiting keeps this branch on the calling STA
                    // thread; an await would try to resume through that thread's dispatcher, which
                    // LoginInternal is blocking.
                    var discoveryDocumentRequest = new DiscoveryDocumentProvider(ConnectionString);
                    var discoveryDocument = discoveryDocumentRequest.GetDiscoveryDocumentAsync().GetAwaiter().GetResult();

                    // The title set here is what the timer below looks for to bring the login
                    // window to the front.
                    var wpfBrowserNavigator = new WpfBrowserNavigator()
                    {
                        Title = "Login to Aras Innovator"
                    };

                    // Authorization-code flow in an embedded WPF browser, with the response posted
                    // back as a form. The window appears only once the connection asks for a token
                    // during Login.
                    var tokenProvider = new AuthorizationFlowTokenProvider(
                        new AuthorizationFlowTokenProviderOptions()
                        {
                            DiscoveryDocument = discoveryDocument,
                            ClientId = OAuthClientId,
                            RedirectUri = OAuthRedirectUri,
                            Scope = "openid Innovator offline_access",
                            Database = LoginDatabase,
                            ResponseMode = ResponseMode.FormPost,
                            Navigator = wpfBrowserNavigator
                        });

                    connection = IomFactory.CreateHttpServerConnection(ConnectionString, tokenProvider, ProtocolType.Identity_4_0);

                    // Ensure Application exists
                    if (System.Windows.Application.Current == null)
                    {
                        // This instance automatically registers itself as Application.Current
                        new System.Windows.Application();
                    }

                    DateTime startTime = DateTime.UtcNow;

                    // Using Application-wide timer
                    DispatcherTimer timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromMilliseconds(200);
                    // Every 200 ms the timer looks for the login window and brings it to the front
                    // once; Topmost is set and reset so it only jumps forward without staying on
                    // top. It stops after the first hit or after 30 seconds.
                    timer.Tick += (s, e) =>
                    {
                        if ((DateTime.UtcNow - startTime).TotalSeconds > 30)
                        {
                            timer.Stop();
                            return;
                        }

                        foreach (System.Windows.Window win in System.Windows.Application.Current.Windows)
                        {
                            if (win.Title.Contains("Login to Aras Innovator"))
                            {
                                win.Topmost = true;
                                win.Activate();
                                win.Topmost = false;
                                timer.Stop();
                                break;
                            }
                        }
                    };
                    // The timer ticks on this thread's dispatcher, so it runs while the login
                    // waits for the window.
                    timer.Start();
                }
                else
                {
                    // Any other CustomLoginTokenUrl is treated as a URL from which
                    // CustomTokenProvider fetches the token on each request.
                    CustomTokenProvider tokenProvider = new CustomTokenProvider(CustomLoginTokenUrl);
                    connection = IomFactory.CreateHttpServerConnection(ConnectionString, tokenProvider, ProtocolType.Identity_4_0);
                }
            }
            else
            {
                Log("NordelixSession.GetConnection -> GetConnection CreateHttpServerConnection with Token");

                var discoveryDocumentRequest = new DiscoveryDocumentProvider(ConnectionString);
                var discoveryDocument = await discoveryDocumentRequest.GetDiscoveryDocumentAsync();

                // Password flow: the credentials are sent to the token endpoint from the discovery
                // document, for the database chosen in LoginInternal.
                var tokenProvider = new PasswordTokenProvider(new PasswordTokenProviderOptions()
                {
                    TokenEndpoint = discoveryDocument.TokenEndpoint,
                    ClientId = "IOMApp",
                    Scope = "Innovator",
                    Database = LoginDatabase,
                    UserName = User,
                    Password = Password
                });

                connection = IomFactory.CreateHttpServerConnection(ConnectionString, tokenProvider, discoveryDocument.ProtocolType);
            }

            return connection;
        }

        /// <summary>
        /// 
        /// </summary>
        public void Logout()
        {
            Log("NordelixSession.Logout");

            if (InnovatorObj != null && Connection != null)
            {
                // The server logout runs on a pool thread and is given 2 seconds; after that the
                // references are dropped anyway, so Logout never blocks longer, even if the server
                // does not answer.
                bool success = System.Threading.Tasks.Task.Run(() => { Connection.Logout(); }).Wait(TimeSpan.FromSeconds(2));

                if (!success)
                {
                    Log("NordelixSession.Logout does not return afer 2 seconds --> force logout");
                }

                // Clearing both references is what makes InnovatorObj-based checks in
                // LoginInternal treat the session as gone.
                _InnovatorObj = null;
                _Connection = null;
            }

            // The hashes are reset even when there was no connection, so the next login is never
            // treated as a reuse. The next login looks up its own user's vault.
            _UserH = 0;
            _PasswordH = 0;
            _DefaultVault = null;
        }

        /// <summary>
        /// 
        /// </summary>
        public Item GetNewestGenerationOfItem(string ItemType, string ItemId)
        {
            // The given id can be any generation; its config_id links all generations of the same
            // item.
            var BaseItem = InnovatorObj.getItemById(ItemType, ItemId);
            CheckItem(BaseItem, "Object of type '" + ItemType + "' does not exist.");

            // A get filtered only by config_id; the server decides which generation or generations
            // the result contains.
            Item NewestItem = InnovatorObj.newItem(ItemType, "get");
            NewestItem.setProperty("config_id", BaseItem.getProperty("config_id"));
            Item result = NewestItem.apply();

            // A null or error result throws, so callers always get a usable item or an exception.
            CheckItem(result, "NordelixSession.GetNewestGenerationOfItem-> ItemWithNewestGeneration");

            return result;
        }

        /// <summary>
        /// 
        /// </summary>
        public bool CheckItemSoft(Item Item, string Text)
        {
            // Turns CheckItem's exception into false; the failure is logged twice, once by
            // CheckItem and once here.
            try
            {
                CheckItem(Item, Text);
            }
            catch
            {
                Log("NordelixSession.CheckItemSoft-> Check failed: " + Text);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        public void CheckItem(Item Item, string Text, bool PostProcessClientSoapErrors = false)
        {
            // A null item is reported with the given text plus " == null !" and then thrown.
            if (Item == null)
            {
                string Message = Text + " == null !";
                Log(Message);
                throw new NordelixClientSessionException(Message);
            }

            if (Item.isError())
            {
                // For example, Text "Load" gives "Load Item.isError:'<error string>' (<code>) /
                // '<detail>'".
                string Message = string.Format("{0} Item.isError:'{1}' ({2}) / '{3}'", Text, Item.getErrorString(), Item.getErrorCode(), Item.getErrorDetail());
                Log(Message);
                // Check if backend returned a soap-fault error?
                if (PostProcessClientSoapErrors)
                {
                    // The SOAP faultstring is extracted only on request. When nothing matches,
                    // faultText stays empty and the exception is still thrown.
                    XmlUtil util = new XmlUtil();

                    // Reads the text of the faultstring element under the SOAP body's Fault
                    // element of the error response.
                    string faultstring = util.GetFirstXmlNodeValue(Item.dom.DocumentElement, new List<string>() { "SOAP-ENV:Body", "SOAP-ENV:Fault", "faultstring" });

                    string faultstringStart = "<!\\[CDATA\\[";
                    string faultstringEnd = "\\]\\]>";

                    // The faultstring's text holds the server's own fault text wrapped once more
                    // in CDATA markers: the text between them.
                    string regex = faultstringStart + "(.*)" + faultstringEnd;

                    string faultText = "";

                    // The pattern is greedy and has no single-line option, so it matches within
                    // one line only, from the first opening marker to the last closing one on that
                    // line; only the first match is used.
                    foreach (Match m in Regex.Matches(faultstring, regex))
                    {
                        if (m.Success && m.Groups.Count > 0)
                        {
                            faultText = m.Groups[1].Value;
                            break;
                        }
                    }

                    Log("NordelixSession.CheckItem -> FaultString:'" + faultText + "'");

                    // The extracted fault text travels as an extra value of the exception, next to
                    // the formatted message.
                    throw new NordelixClientSessionException(Message, null, faultText);
                }
                throw new NordelixClientSessionException(Message);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool IsReferencedByReleasedOrSupersededObj(string RefererType, string FileItemProperty, string TargetID)
        {
            // Builds one query that finds any item of RefererType pointing at TargetID and being
            // either released or not current.
            var Referer = InnovatorObj.newItem(RefererType, "get");

            // For Document the link is a relationship of type FileItemProperty whose related_id is
            // the target; for other types FileItemProperty is a property holding the target id
            // directly.
            if (RefererType.Equals("Document"))
            {
                // this is the requires TargetID
                var ReferingItem = InnovatorObj.newItem(FileItemProperty, "get");
                ReferingItem.setProperty("related_id", TargetID);

                Referer.addRelationship(ReferingItem);
            }
            else
            {
                // this is the requires TargetID
                Referer.setProperty(FileItemProperty, TargetID);
            }

            // newOR groups the two conditions as alternatives: is_released equal to 1, or
            // is_current equal to 0.
            var OrItem = Referer.newOR();
            // gegenannahme=kopie
            OrItem.setProperty("is_released", "1");
            // gegenannahme=kopie
            OrItem.setProperty("is_current", "0");

            // obige bedingungen und version nicht gleich null
            Referer.setProperty("generation", "0");
            // Adds the condition "is not" to generation with the value "0" as a further filter on
            // the main item.
            Referer.setPropertyCondition("generation", "is not");
            var result = Referer.apply();

            // && binds tighter than ||, so this reads: null result, or an error whose code is "0".
            // Only those count as not referenced; any other error returns true.
            if (result == null || result.isError() && result.getErrorCode() == "0")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        public void WriteResponseFile(string Action, string ExMapDir, string ResponseString)
        {
            // Delegates with an empty suffix, so the file name carries no extra info part.
            WriteResponseFile(Action, ExMapDir, ResponseString, "");
        }

        /// <summary>
        /// 
        /// </summary>
        public void WriteResponseFile(string Action, string ExMapDir, string ResponseString, string InfoStr)
        {
            // For example, Action "Save" with an empty InfoStr gives NORDELIXSaveResponse.xml in
            // ExMapDir. FileMode.Create overwrites an existing file.
            string ResponseFileName = Path.Combine(ExMapDir, "NORDELIX" + Action + "Response" + InfoStr + ".xml");

            try
            {
                // The file is written with StreamWriter's default UTF-8 encoding, which writes no
                // byte-order mark; the declaration header is the first text in the file.
                using (FileStream fs = new FileStream(ResponseFileName, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        // https://github.com/dotnet/runtime/issues/26107 -> 2019
                        // https://stackoverflow.com/questions/69749759/invalid-xml-declaration-not-well-formed-invalid-token-line-1-position-38 - 2021
                        // The <?xml version="1.0" encoding="UTF-8"?> Header must be UTF-8
                        // To avoid this the write operation BOM should be disabled to allow setting the UTF8 correctly.
                        sw.Write(NordelixSession.XML_HEADER + ResponseString);
                        fs.Flush();
                        sw.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                // Write failures are only logged; the caller is not told that the response file is
                // missing.
                Log("Writing response file '" + ResponseFileName + " failed with error '" + ex.Message + "'!");
            }
        }

        private string GetLoginDatabaseName(string XmlRequest)
        {
            // The attribute is mandatory, so a request without LoginDatabase throws here instead
            // of returning null.
            return GetXmlAttributeValue(XmlRequest, "LoginDatabase", true);
        }

        private string GetXmlAttributeValue(string XmlRequest, string AttrName, bool AttributeIsMandatory)
        {
            XmlUtil util = new XmlUtil();
            // Looks for a child a of o under any function element, with the requested name
            // attribute; AttrName is inserted as is into the XPath.
            var Values = util.GetXmlNodeValuesXPath(XmlRequest, "//function/o/a[@name='" + AttrName + "']");

            if (Values.Count == 0)
            {
                if (AttributeIsMandatory)
                    throw new NordelixClientSessionException("ClientUtil.GetLoginDatabaseName -> No " + AttrName);
                else
                    return null;
            }
            // When several attributes match, only the first value is used.
            return Values[0];
        }

        /// <summary>
        /// Helper to Check if a given URL simmilar to soapurl is valid in the sense of it responding
        /// at all and answering by an soap header or raising some internal error 50x fitting into the general
        /// false error handling of the soap wrapper.
        /// </summary>
        /// <param name="url">url to be tested</param>
        /// <returns>needed to match sign of other helpers</returns>
        private string CheckSoapUrl(string url)
        {
            // Returns an error text for LoginInternal to attach to a failed login, or an empty
            // string when the URL answered without a 5xx status.
            Log("NordelixSession.CheckSoapUrl -> Checking URL if valid: '" + url + "'");

            try
            {
                string _NORDELIX_SOAP_RECV_TIMEOUT = System.Environment.GetEnvironmentVariable("NORDELIX_SOAP_RECV_TIMEOUT");

                if (!string.IsNullOrEmpty(_NORDELIX_SOAP_RECV_TIMEOUT))
                {
                    Log("NordelixSession.CheckSoapUrl -> NORDELIX_SOAP_RECV_TIMEOUT: '" + _NORDELIX_SOAP_RECV_TIMEOUT + "'");
                }
                else
                {
                    Log("NordelixSession.CheckSoapUrl -> NORDELIX_SOAP_RECV_TIMEOUT not set");
                }

                // Same seconds-to-milliseconds rule as in LoginInternal; here only exactly 0
                // triggers the one-hour default.
                int NORDELIX_SOAP_RECV_TIMEOUT = Convert.ToInt32(_NORDELIX_SOAP_RECV_TIMEOUT) * 1000;

                if (NORDELIX_SOAP_RECV_TIMEOUT == 0)
                {
                    NORDELIX_SOAP_RECV_TIMEOUT = 1000 * 3600; // 1 hour - DefaultValue
                }
                Log("NordelixSession.CheckSoapUrl -> Timeout: " + (NORDELIX_SOAP_RECV_TIMEOUT / 1000).ToString());

                using HttpClient client = new HttpClient();
                // A negative value makes this setter throw, and the last catch turns that into a
                // message.
                client.Timeout = TimeSpan.FromMilliseconds(NORDELIX_SOAP_RECV_TIMEOUT);

                // A HEAD request only checks that the server answers, without downloading a body;
                // Send blocks until the response or the timeout.
                using var actionResponse = client.Send(new HttpRequestMessage(HttpMethod.Head, url));

                int code = (int)actionResponse.StatusCode;

                // Only status codes 500 to 510 count as a server-side problem; any other status,
                // including 404, returns an empty string.
                if (code >= 500 && code <= 510)
                {
                    return string.Format("The remote server has thrown an internal error. Url is not valid: {0}", url);
                }
            }
            catch (System.Net.WebException webExc)
            {
                //if the remote server returns an error, you will get a protocol error here.
                //but if you need to get the body of the error, you need to catch it here.

                if (webExc.Status == System.Net.WebExceptionStatus.ProtocolError)
                {
                    return string.Format("The request to the specified URL '{0}' was not successful.{1}{2}", url, System.Environment.NewLine, webExc.Message);
                }

                // Generic WebException Error
                return webExc.Message;
            }
            catch (System.Exception exc)
            {
                // Any other failure (timeout, DNS, refused connection) is reported as text and
                // never thrown, because the caller only wants a detail string.
                return string.Format("Could not test url '{0}': {1}", url, exc.Message);
            }

            return "";
        }

        /// <summary>
        /// Target type for the JSON returned by the token URL; only the access_token value is read,
        /// and the property name matches the JSON key.
        /// </summary>
        private class TokenResponse
        {
            public string access_token { get; set; }
        }

        /// <summary>
        /// Token provider reading the access token from a custom URL
        /// </summary>
        private class CustomTokenProvider : ITokenProvider
        {
            /// <summary>
            /// The URL given as CustomLoginTokenUrl; fetched again on every token request.
            /// </summary>
            private string tokenUrl;

            private System.Reflection.Assembly jsonAssembly;
            private Type JsonConvertType;
            private System.Reflection.MethodInfo mi;

            public CustomTokenProvider(string CustomLoginTokenUrl)
            {
                tokenUrl = CustomLoginTokenUrl;

                // Newtonsoft.Json is bound at run time, so this class does not need a compile-time
                // reference to it. All lookups happen once here, and a missing part fails in the
                // constructor, before any login.
                jsonAssembly = System.Reflection.Assembly.Load("Newtonsoft.Json");

                if (jsonAssembly == null)
                {
                    throw new Exception("Cannot load Newtonsoft.Json.dll");
                }

                JsonConvertType = jsonAssembly.GetType("Newtonsoft.Json.JsonConvert");

                if (JsonConvertType == null)
                {
                    throw new Exception("Cannot get Type Newtonsoft.Json.JsonConvert");
                }

                // Chooses the DeserializeObject overload that takes the JSON text and a target
                // Type.
                mi = JsonConvertType.GetMethod("DeserializeObject",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null, System.Reflection.CallingConventions.Any, new Type[] { typeof(string), typeof(Type) }, null);

                if (mi == null)
                {
                    throw new Exception("Cannot get method DeserializeObject");
                }
            }

            /// <summary>
            /// 
            /// </summary>
            /// <param name="cancellationToken"></param>
            /// <returns></returns>
            public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
            {
                using (var client = new HttpClient())
                {
                    // Seconds, unlike the millisecond values in LoginInternal; unset gives 0,
                    // which is replaced by 3600, one hour.
                    var _NORDELIX_SOAP_RECV_TIMEOUT = Convert.ToInt32(System.Environment.GetEnvironmentVariable("NORDELIX_SOAP_RECV_TIMEOUT"));

                    if (_NORDELIX_SOAP_RECV_TIMEOUT == 0)
                    {
                        _NORDELIX_SOAP_RECV_TIMEOUT = 3600;
                    }

                    client.Timeout = TimeSpan.FromSeconds(_NORDELIX_SOAP_RECV_TIMEOUT);

                    // Blocks on the request through .Result, so an HTTP failure surfaces as an
                    // exception wrapped in an AggregateException rather than a faulted task.
                    string tokenString = client.GetStringAsync(tokenUrl, cancellationToken).Result;

                    // Equivalent to JsonConvert.DeserializeObject(tokenString,
                    // typeof(TokenResponse)), called through the cached MethodInfo.
                    var result = mi.Invoke(null, new object[] { tokenString, typeof(TokenResponse) });

                    // The token is already available, so a completed task is returned; every call
                    // performs a new HTTP request.
                    return Task.FromResult(((TokenResponse)result).access_token);
                }
            }
        }

    }

}
