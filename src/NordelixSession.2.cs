/*
 * Wraps an Aras Innovator server connection for one user at a time. Login reads the login database
 * from a request's XML, builds an OAuth-backed HttpServerConnection through GetConnection, and
 * applies timeout and compression settings taken from environment variables. It then creates the
 * Innovator object that the query helpers below depend on. Login compares hash codes of the
 * credentials and the database name to decide whether to reuse, log out or replace the current
 * session; Logout clears the connection, the Innovator object, the stored hashes and the cached
 * default vault. Logging goes through a TempFileWriter chosen by SetLogFile and stays silent
 * unless its debug mode is on.
 */
using Aras.IOM;
using Aras.IOM.OAuth;
using NordelixArasCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.XPath;

namespace ValriTor
{
	public class NordelixSession
	{
		/// <summary>
		/// Prepended by WriteResponseFile to every response string it writes.
		/// </summary>
		public const string XML_HEADER = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

		/// <summary>
		/// Used by Log(string), so the one-argument overload always asks the writer to stamp the
		/// time.
		/// </summary>
		private const bool SHOW_LOG_TIME = true;

		private Aras.IOM.HttpServerConnection _Connection = null;
		private Aras.IOM.Innovator _InnovatorObj = null;
		private Aras.IOM.Item _LoginResultItem = null;

		private string _DefaultVault = null;

		/// <summary>
		/// Hash codes of the credentials from the last successful login. A value of 0 in _UserH
		/// means no login is recorded, which is how Login decides whether to compare them. Only a
		/// non-error login sets them, and Logout resets them to 0.
		/// </summary>
		private int _UserH = 0;
		private int _PasswordH = 0;

		private string ExternalOwner
		{
			get
			{
				string amlString = "<AML>\r\n<Item type='NordelixConfiguration' action='get'>\r\n\t<Relationships>\r\n\t\t<Item type='NordelixConfigurationToSetting'>\r\n\t\t\t<related_id>\r\n\t\t\t\t<Item type='NordelixSetting' action='get'>\r\n\t\t\t\t\t<nordelix_name condition='eq'>ExternalOwner</nordelix_name>\r\n\t\t\t\t</Item>\r\n\t\t\t</related_id>\r\n\t\t</Item>\r\n\t</Relationships>\r\n</Item>\r\n</AML>";
				// No caching is done here. Each read is a server round-trip. If no NordelixSetting
				// named ExternalOwner exists, the hard-coded fallback value is used.
				XPathNavigator doc = this._InnovatorObj.applyAML(amlString).dom.CreateNavigator();
				// Takes the first nordelix_value in document order, so if several configurations
				// link such a setting, the first one wins.
				string xpathEx = "//Item/Relationships/Item/related_id/Item/nordelix_value";
				XPathNavigator sysProp = doc.SelectSingleNode(xpathEx);

				if (sysProp != null)
				{
					return sysProp.Value;
				}

				//Fallback:
				return "T-Systems.Mechanical.CATIA";
			}

		}

		/// <summary>
		/// Sets up the log writer before any Login, so login steps can be traced.
		/// </summary>
		public NordelixSession(string LogPath, string LogFileName)
		{
			SetLogFile(LogPath, LogFileName);
		}

		public bool DebugIsOn
		{
			get
			{
				// Both conditions are needed: no writer, or a writer with debug off, makes every
				// Log call a no-op.
				return DebugWriter != null && DebugWriter.DebugIsOn;
			}
		}

		internal TempFileWriter DebugWriter { get; set; }

		public void SetLogFile(string LogPath, string LogFileName)
		{
			string LogFile = null;

			if (!string.IsNullOrEmpty(LogPath) && !string.IsNullOrEmpty(LogFileName))
			{
				LogFile = Path.Combine(LogPath, LogFileName);
			}

			// If either argument is null or empty, LogFile stays null and a writer is still
			// created with that null path. The writer is replaced only when the path changes, and
			// the old one is disposed first, so repeated calls with the same path keep the open
			// writer.
			if (DebugWriter == null || DebugWriter.GetFile() != LogFile)
			{
				if (DebugWriter != null)
				{
					DebugWriter.Dispose();
				}

				DebugWriter = new TempFileWriter(LogFile, FileMode.Append, false);
			}
		}

		public void Log(string text)
		{
			this.Log(text, SHOW_LOG_TIME);
		}

		public void Log(string Text, bool ShowLogTime)
		{
			if (!DebugIsOn)
			{
				return;
			}

			DebugWriter.WriteLine(Text, ShowLogTime);
		}

		protected Aras.IOM.HttpServerConnection Connection
		{
			get
			{
				return this._Connection;
			}
		}

		public Aras.IOM.Innovator InnovatorObj
		{
			get
			{
				return this._InnovatorObj;
			}
		}

		public string GetDefaultVault()
		{
			// The vault id is resolved once and cached until Logout, so a login as another user
			// resolves that user's vault.
			if (_DefaultVault == null)
			{
				// Uses InnovatorObj, so it only works after a successful Login. The query selects
				// the user's default_vault and expands it into the Vault item to read its id, name
				// and URL.
				string amlQueryDefaultVaultInfo = "<AML>\r\n<Item type=\"User\" action=\"get\" select=\"login_name,keyed_name,default_vault\">\r\n<id>" + InnovatorObj.getUserID() + "</id>\r\n<default_vault>\r\n\t<Item type=\"Vault\" action=\"get\" select=\"id,name,vault_url\" />\r\n</default_vault>\r\n</Item>\r\n</AML>";
				Item vaultInfo = _InnovatorObj.applyAML(amlQueryDefaultVaultInfo);
				// A missing vault or an error result throws instead of returning null, so callers
				// never receive a null vault id.
				if (vaultInfo == null || vaultInfo.isError() || vaultInfo.getPropertyItem("default_vault") == null)
				{
					throw new NordelixClientSessionException("No Vault Server configured for current user. Can not up-/download files.");
				}

				Aras.IOM.Item vaultPropItem = vaultInfo.getPropertyItem("default_vault");
				string vaultId = vaultPropItem.getID();
				string vaultName = vaultPropItem.getProperty("name");
				string vaultSoapUrl = vaultPropItem.getProperty("vault_url");
				// The name and URL are only logged; only the id is cached in _DefaultVault.
				Log("NordelixSession.DefaultVault-> Using Vault Server '" + vaultName + "' (" + vaultId + ") at '" + vaultSoapUrl + "'");
				_DefaultVault = vaultId;
			}

			return _DefaultVault;
		}

		public Aras.IOM.Item FindCorrectItemByExternalOwner(Aras.IOM.Item CadDocumentItem)
		{
			bool correctItemFound = false;

			// The loop never breaks, so if several items match, the last matching one is returned.
			// ExternalOwner is re-read from the server on every pass, so a collection of n items
			// costs n queries.
			for (int currentItem = 0; currentItem < CadDocumentItem.getItemCount(); currentItem++)
			{
				Item forCad = CadDocumentItem.getItemByIndex(currentItem);
				string currentItemType = forCad.getType();
				string currentItemClassification = forCad.getProperty("classification");
				string currentItemExternalOwner = forCad.getProperty("external_owner");

				Log("NordelixSession.FindCorrectItemByExternalOwner -> '" + currentItemType + "' / '" + currentItemClassification + "' / '" + currentItemExternalOwner + "'");

				if (currentItemExternalOwner == ExternalOwner)
				{
					CadDocumentItem = forCad;
					correctItemFound = true;
				}
			}

			if (!correctItemFound)
			{
				throw new NordelixClientSessionException("NordelixSession.FindCorrectItemByExternalOwner -> did not find correct item in collection !");
			}

			return CadDocumentItem;
		}

		public Aras.IOM.Item Login(string User, string Password, string AdditionalLoginArgumentsXml, string ConnectionString, string CustomLoginTokenUrl)
		{
			// Reuse is allowed by default.
			return this.Login(User, Password, AdditionalLoginArgumentsXml, ConnectionString, CustomLoginTokenUrl, true);
		}

		public Aras.IOM.Item Login(string User, string Password, string AdditionalLoginArgumentsXml, string ConnectionString, string CustomLoginTokenUrl, bool AllowSessionReuse)
		{
			// Credentials are reduced to string hash codes only to compare them with the current
			// session. When both user and password are empty, the Windows user name's hash stands
			// in for the user. For example, User "" and Password "" give userH = hash of
			// Environment.UserName and passwordH = 0, so a session held by a different Windows
			// user is not reused.
			int userH = 0;
			if (string.IsNullOrEmpty(User) == false)
			{
				userH = User.GetHashCode();
			}

			int passwordH = 0;
			if (string.IsNullOrEmpty(Password) == false)
			{
				passwordH = Password.GetHashCode();
			}

			if (userH == 0 && passwordH == 0)
			{
				userH = System.Environment.UserName.GetHashCode();
			}

			if (_UserH != 0)
			{
				// A Logout here nulls InnovatorObj and Connection, so the database check below
				// leaves sameDatabase false and a fresh connection is built.
				if (_UserH != userH || _PasswordH != passwordH)
				{
					//The current session is for a different user
					this.Logout();
				}
			}

			bool sameDatabase = false;
			// Throws when the LoginDatabase attribute is missing, before the current session is
			// touched.
			string LoginDatabase = GetLoginDatabaseName(AdditionalLoginArgumentsXml);
			try
			{
				// Any exception while reading the database name is swallowed below and leaves
				// sameDatabase false, forcing a new connection.
				if (InnovatorObj != null && Connection != null)
				{
					sameDatabase = (Connection.GetDatabaseName() == LoginDatabase);
					if (!sameDatabase)
					{
						Log("NordelixSession.Login -> Use different LoginDatabase:");
						Log("NordelixSession.Login -> Database name in Session: '" + Connection.GetDatabaseName() + "'");
						Log("NordelixSession.Login -> Database name to be used: '" + LoginDatabase + "'");
						Log("NordelixSession.Login -> ==> Logout and Login");
						this.Logout();
					}
				}
			}
			catch (Exception)
			{
				//there is no session object, the user is not logged in
				sameDatabase = false;
			}

			// Reuse needs both the caller's permission and an open connection to the same
			// database; the returned item is then the one stored by the earlier login.
			if (AllowSessionReuse && sameDatabase)
			{
				Log("NordelixSession.Login -> LoginDatabase:'" + LoginDatabase + "' reusing session");
			}
			else
			{
				Log("NordelixSession.Login -> LoginDatabase:'" + LoginDatabase + "'");
				// A session that is not reused is logged out before it is replaced.
				if (sameDatabase)
				{
					this.Logout();
				}
				// GetConnection is async; it runs on a thread-pool task and Login blocks on Result
				// to stay synchronous, so failures inside it surface wrapped in an
				// AggregateException.
				var taskGetConnection = Task.Run(async () => await GetConnection(User, Password, ConnectionString, LoginDatabase, CustomLoginTokenUrl));
				_Connection = taskGetConnection.Result;

				if (Connection == null)
				{
					throw new NordelixClientSessionException("NordelixSession.Login -> Connection creation failed !");
				}

				string timeoutVar = System.Environment.GetEnvironmentVariable("NORDELIX_SOAP_RECV_TIMEOUT");

				if (!string.IsNullOrEmpty(timeoutVar))
				{
					Log("NordelixSession.Login -> NORDELIX_SOAP_RECV_TIMEOUT: '" + timeoutVar + "'");
				}
				else
				{
					Log("NordelixSession.Login -> NORDELIX_SOAP_RECV_TIMEOUT not set");
				}

				// Convert.ToInt32 turns an unset variable (null) into 0, and a non-numeric value
				// throws. For example, "120" gives 120000 ms, while unset or "0" falls through to
				// the one-hour default.
				var timeout = Convert.ToInt32(timeoutVar) * 1000;

				if (timeout > 0)
				{
					_Connection.Timeout = timeout;
					_Connection.ReadWriteTimeout = timeout;
				}
				else
				{
					//Set a default value
					_Connection.Timeout = 3600 * 1000;
					_Connection.ReadWriteTimeout = 3600 * 1000;
				}

				Log("NordelixSession.Login -> _Connection.Timeout: '" + (_Connection.Timeout / 1000).ToString() + "'");
				Log("NordelixSession.Login -> _Connection.ReadWriteTimeout: '" + (_Connection.ReadWriteTimeout / 1000).ToString() + "'");

				var compr = System.Environment.GetEnvironmentVariable("NORDELIX_HTTP_COMPRESSION");
				// Any other value, including unset, leaves the connection's compression as it was
				// created.
				if (compr == "gzip")
				{
					_Connection.Compression = Aras.Common.Compression.CompressionType.GZip;
				}
				else if (compr == "deflate")
				{
					_Connection.Compression = Aras.Common.Compression.CompressionType.Deflate;
				}

				// Authenticates using the token provider chosen in GetConnection.
				_LoginResultItem = this.Connection.Login();

				if (_LoginResultItem != null)
				{
					if (_LoginResultItem.isError() == false)
					{
						_InnovatorObj = IomFactory.CreateInnovator(Connection);
						if (_InnovatorObj == null)
						{
							throw new NordelixClientSessionException("NordelixSession.CreateInnovator -> InnovatorObj creation failed !");
						}

						// Throws if the user has no default vault, so such a login fails with an
						// exception even though the server login succeeded.
						GetDefaultVault(); //just to log, and ensure it runs anyway                
					}
				}

				// On a failed login, a HEAD request to the connection string adds a reachability
				// diagnosis to the error detail. The credential hashes are not stored in this
				// case.
				if (_LoginResultItem.isError())
				{
					//Use the lower level Soap Connection to see, if the web service could be reached
					var webServiceResult = CheckSoapUrl(ConnectionString);

					if (!string.IsNullOrEmpty(webServiceResult))
					{
						_LoginResultItem.setErrorDetail(webServiceResult);
					}
				}
				else
				{
					_UserH = userH;
					_PasswordH = passwordH;
				}

				return _LoginResultItem;
			}

			return _LoginResultItem;
		}

		private async Task<Aras.IOM.HttpServerConnection> GetConnection(string User, string Password, string ConnectionString, string LoginDatabase, string CustomLoginTokenUrl)
		{
			Log("NordelixSession.GetConnection -> GetConnection start");
			Aras.IOM.HttpServerConnection resultConnection = null;

			// Only two empty strings select Windows authentication; a null user or password goes
			// to the password branch. Only this branch appends the server page path to
			// ConnectionString.
			if (User == Password && User == string.Empty)
			{
				Log("NordelixSession.GetConnection -> GetConnection Use WinAuth with Token");
				ConnectionString += @"/Server/InnovatorServer.aspx";

				if (string.IsNullOrEmpty(CustomLoginTokenUrl))
				{
					// The discovery document, read from the extended URL, supplies the OAuth
					// endpoints and the protocol type used for the connection.
					var provider = new DiscoveryDocumentProvider(ConnectionString);
					DiscoveryDocument discoDoc = await provider.GetDiscoveryDocumentAsync();
					var tokenProvider = new WindowsTokenProvider(new WindowsTokenProviderOptions
					{
						DiscoveryDocument = discoDoc,
						ClientId = "IOMApp",
						RedirectUri = "iomapp://token/",
						Scope = "Innovator",
						Database = LoginDatabase
					});
					resultConnection = Aras.IOM.IomFactory.CreateHttpServerConnection(ConnectionString, tokenProvider, discoDoc.ProtocolType);
				}
				else
				{
					// With a custom token URL, discovery is skipped and the protocol is fixed to
					// CustomToken.
					CustomTokenProvider customTokenProvider = new CustomTokenProvider(CustomLoginTokenUrl);
					resultConnection = Aras.IOM.IomFactory.CreateHttpServerConnection(ConnectionString, customTokenProvider, ProtocolType.CustomToken);
				}
			}
			else
			{
				Log("NordelixSession.GetConnection -> GetConnection CreateHttpServerConnection with Token");
				// This branch uses ConnectionString unchanged for both discovery and the
				// connection.
				var provider = new DiscoveryDocumentProvider(ConnectionString);
				DiscoveryDocument discoDoc = await provider.GetDiscoveryDocumentAsync();
				var tokenOpts = new PasswordTokenProviderOptions();
				tokenOpts.TokenEndpoint = discoDoc.TokenEndpoint;
				tokenOpts.ClientId = "IOMApp";
				tokenOpts.Scope = "Innovator";
				tokenOpts.Database = LoginDatabase;
				tokenOpts.UserName = User;
				tokenOpts.Password = Password;

				var tokenProvider = new PasswordTokenProvider(tokenOpts);
				resultConnection = IomFactory.CreateHttpServerConnection(ConnectionString, tokenProvider, discoDoc.ProtocolType);
			}

			return resultConnection;
		}

		public void Logout()
		{
			Log("NordelixSession.Logout");

			// The server logout runs only when both objects exist, but the hashes and vault cache
			// are cleared in every case, so calling Logout without a session is harmless.
			if (InnovatorObj != null && Connection != null)
			{
				Connection.Logout();
				_InnovatorObj = null;
				_Connection = null;
			}

			this._UserH = 0;
			this._PasswordH = 0;
			this._DefaultVault = null;
		}

		public Aras.IOM.Item GetNewestGenerationOfItem(string ItemType, string ItemId)
		{
			// The first item is only used for its config_id, which all generations of an item
			// share. The second query gets by that config_id, and whatever apply returns is
			// checked before it is returned.
			Item OldFileItem = InnovatorObj.getItemById(ItemType, ItemId);
			CheckItem(OldFileItem, "Object of type '" + ItemType + "' does not exist.");

			Item aml = InnovatorObj.newItem(ItemType, "get");
			aml.setProperty("config_id", OldFileItem.getProperty("config_id"));
			Item FileItem = aml.apply();
			CheckItem(FileItem, "NordelixSession.GetNewestGenerationOfItem-> ItemWithNewestGeneration");
			return FileItem;
		}

		public bool CheckItemSoft(Aras.IOM.Item Item, string Text)
		{
			// Turns any exception from CheckItem into a logged false, for callers that may
			// continue after a failed check.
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

		//If the method does not find the Item, no other steps should be executed and we throw exception
		public void CheckItem(Aras.IOM.Item Item, string Text, bool PostProcessClientSoapErrors = false)
		{
			// Null or error items always end in an exception, so code after CheckItem can assume a
			// valid item.
			if (Item == null)
			{
				string errorText = Text + " == null !";
				Log(errorText);
				throw new NordelixClientSessionException(errorText);
			}

			if (Item.isError())
			{
				string errorText = string.Format("{0} Item.isError:'{1}' ({2}) / '{3}'", Text, Item.getErrorString(), Item.getErrorCode(), Item.getErrorDetail());
				Log(errorText);

				// Without post-processing, only the composed error text is thrown.
				if (PostProcessClientSoapErrors == false)
				{
					throw new NordelixClientSessionException(errorText);
				}

				//Handle currentrly just unknown field (faultstring)
				XmlUtil util = new XmlUtil();
				// Reads the faultstring at SOAP-ENV:Body/SOAP-ENV:Fault/faultstring in the item's
				// DOM.
				string faultstring = util.GetFirstXmlNodeValue(Item.dom.DocumentElement, new string[] { "SOAP-ENV:Body", "SOAP-ENV:Fault", "faultstring" });

				//The SoapClient transforms e.g. the file path transfered in the error messages and thus sometimes peforms a post processing
				//This is extremly unlucky as the client relies on error messages and this post processing can yield bugs
				//<faultstring><![CDATA[<![CDATA[The remote server returned an error: (500) Internal Server Error.]]]]><![CDATA[>
				//<faultstring><![CDATA[<![CDATA[The remote server returned an error: (500) Internal Server Error.]]]]>

				string faultstringStart = @"<!\[CDATA\[";
				string faultstringEnd = @"\]\]>";
				// The greedy .* matches from the first CDATA opener to the last closer on a single
				// line, since . does not match a newline. Only the first match is used.
				string regex = faultstringStart + @".*" + faultstringEnd;
				string faultText = "";

				MatchCollection matches = Regex.Matches(faultstring, regex);
				foreach (Match match in matches)
				{
					if (match.Success && match.Groups.Count > 0)
					{
						faultText = match.Value;
						break;
					}
				}

				if (!string.IsNullOrEmpty(faultText))
				{
					// Strips one leading opener and one trailing closer. For example,
					// "<![CDATA[X]]>" becomes "X"; when nothing matched, faultText stays empty.
					faultText = Regex.Replace(faultText, "^" + faultstringStart, "");
					faultText = Regex.Replace(faultText, faultstringEnd + "$", "");
				}

				Log("NordelixSession.CheckItem -> FaultString:'" + faultText + "'");

				// The cleaned fault text goes to the exception as a separate third argument, next
				// to the full error text.
				throw new NordelixClientSessionException(errorText, null, faultText);
			}
		}

		public bool IsReferencedByReleasedOrSupersededObj(string RefererType, string FileItemProperty, string TargetID)
		{
			Item refItem = InnovatorObj.newItem(RefererType, "get");

			// For Document, FileItemProperty is taken as a relationship type whose related_id is
			// the target. For any other type, it is a property on the referer that holds the
			// target id.
			if (RefererType.Equals("Document"))
			{
				Item relItem = InnovatorObj.newItem(FileItemProperty, "get");
				relItem.setProperty("related_id", TargetID);

				refItem.addRelationship(relItem);
			}
			else
			{
				refItem.setProperty(FileItemProperty, TargetID);
			}

			// newOR adds the alternatives is_released = 1 or is_current = 0, while generation is
			// given the condition "is not" with value "0".
			Item OrItem = refItem.newOR();
			OrItem.setProperty("is_released", "1");
			OrItem.setProperty("is_current", "0");
			refItem.setProperty("generation", "0");
			refItem.setPropertyCondition("generation", "is not");

			Item res = refItem.apply();

			// Returns false only for a null result or an error with code "0", the code Aras uses
			// for an empty result. Any other error also counts as referenced.
			return !(res == null || (res.isError() && res.getErrorCode() == "0"));
		}

		public void WriteResponseFile(string Action, string ExMapDir, string ResponseString)
		{
			this.WriteResponseFile(Action, ExMapDir, ResponseString, "");
		}

		public void WriteResponseFile(string Action, string ExMapDir, string ResponseString, string InfoStr)
		{
			// For example, Action "Checkin" with an empty InfoStr gives "NORDELIXCheckinResponse.xml".
			// FileMode.Create overwrites an existing file.
			string ResponseFile = Path.Combine(ExMapDir, "NORDELIX" + Action + "Response" + InfoStr + ".xml");

			try
			{
				// FileMode.Create truncates an existing file. Any failure is only logged, so the
				// caller never learns that the write failed.
				using (FileStream fs = new FileStream(ResponseFile, FileMode.Create, FileAccess.Write))
				using (StreamWriter sw = new StreamWriter(fs))
				{
					sw.Write(XML_HEADER + ResponseString);
					fs.Flush();
					sw.Flush();
				}
			}
			catch (Exception ex)
			{
				this.Log("Writing response file '" + ResponseFile + " failed with error '" + ex.Message + "'!");
			}
		}

		private string GetLoginDatabaseName(string XmlRequest)
		{
			// LoginDatabase is mandatory here, so a request without it throws.
			return GetXmlAttributeValue(XmlRequest, "LoginDatabase", true);
		}

		private string GetXmlAttributeValue(string XmlRequest, string AttrName, bool AttributeIsMandatory)
		{
			XmlUtil util = new XmlUtil();

			// Only the first value found is returned; further matches are ignored.
			IList<string> rootNodeAttributes = util.GetXmlNodeValuesXPath(XmlRequest, "//function/o/a[@name='" + AttrName + "']");
			if (rootNodeAttributes.Count == 0)
			{
				if (AttributeIsMandatory)
				{
					throw new NordelixClientSessionException("ClientUtil.GetLoginDatabaseName -> No " + AttrName);
				}

				return null;
			}

			string retVal = rootNodeAttributes[0];

			return retVal;
		}

		//Check if the url is valid
		private string CheckSoapUrl(string url)
		{
			// Returns an empty string when the URL answers with a status outside 500–510,
			// otherwise a readable message for the login error detail.
			Log("NordelixSession.CheckSoapUrl -> Checking URL if valid: '" + url + "'");

			try
			{
				string timeoutVar = System.Environment.GetEnvironmentVariable("NORDELIX_SOAP_RECV_TIMEOUT");
				if (!string.IsNullOrEmpty(timeoutVar))
				{
					Log("NordelixSession.CheckSoapUrl -> NORDELIX_SOAP_RECV_TIMEOUT: '" + timeoutVar + "'");
				}
				else
				{
					Log("NordelixSession.CheckSoapUrl -> NORDELIX_SOAP_RECV_TIMEOUT not set");
				}

				// Same variable and default as in Login, but only a result of exactly 0 is
				// replaced here.
				int timeout = Convert.ToInt32(timeoutVar) * 1000;
				if (timeout == 0)
				{
					timeout = 3600 * 1000;
				}
				Log("NordelixSession.CheckSoapUrl -> Timeout: " + (timeout / 1000).ToString());

				var requestUri = url;
				using var httpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) };
				// A synchronous HEAD request; 4xx and other non-5xx statuses count as reachable.
				using var response = httpClient.Send(new HttpRequestMessage(HttpMethod.Head, requestUri));
				var statusCode = (int)response.StatusCode; // statusCode=500 --> An error has occurred.
				if (statusCode >= 500 && statusCode <= 510)
				{
					// 500 -> Internal Server Error
					return string.Format("The remote server has thrown an internal error. Url is not valid: {0}", url);
				}
			}
			catch (WebException webEx)
			{
				// A protocol error gets the URL plus the message; any other failure returns the
				// exception message alone.
				if (webEx.Status == WebExceptionStatus.ProtocolError)
					return string.Format("The request to the specified URL '{0}' was not successful.{1}{2}", url, Environment.NewLine, webEx.Message);

				// Occurs when the host is not found or not reachable
				return webEx.Message;
			}
			catch (Exception e)
			{
				// Any other exception is returned as a message rather than thrown, so the login
				// error is never replaced by this check.
				return string.Format("Could not test url '{0}': {1}", url, e.Message);
			}

			return "";
		}


		/// <summary>
		/// Target type for the token response JSON; only access_token is read.
		/// </summary>
		class TokenResponse
		{
			public string access_token { get; set; }
		}

		/// <summary>
		/// Newtonsoft.Json is loaded by reflection in the constructor, so a missing assembly or
		/// method fails as soon as GetConnection builds the provider, not at token time.
		/// </summary>
		class CustomTokenProvider : ITokenProvider
		{
			string tokenUrl;
			Assembly jsonAssembly;
			Type JsonConvertType;
			MethodInfo mi;

			public CustomTokenProvider(string CustomLoginTokenUrl)
			{
				tokenUrl = CustomLoginTokenUrl;

				jsonAssembly = Assembly.Load("Newtonsoft.Json");
				if (jsonAssembly == null)
				{
					throw new Exception("Cannot load Newtonsoft.Json.dll");
				}

				JsonConvertType = jsonAssembly.GetType("Newtonsoft.Json.JsonConvert");
				if (JsonConvertType == null)
				{
					throw new Exception("Cannot get Type Newtonsoft.Json.JsonConvert");
				}

				// Selects exactly the public static DeserializeObject(string, Type) overload.
				mi = JsonConvertType.GetMethod("DeserializeObject", BindingFlags.Public | BindingFlags.Static, null, CallingConventions.Any, new Type[] { typeof(string), typeof(Type) }, null);
				if (mi == null)
				{
					throw new Exception("Cannot get method DeserializeObject");
				}
			}

			public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
			{
				using (HttpClient httpClient = new HttpClient())
				{
					// Here the variable is read as seconds directly; unset or 0 gives 3600
					// seconds.
					int timeout = Convert.ToInt32(System.Environment.GetEnvironmentVariable("NORDELIX_SOAP_RECV_TIMEOUT"));
					if (timeout == 0)
					{
						timeout = 3600;
					}
					httpClient.Timeout = TimeSpan.FromSeconds(timeout);

					// Every call blocks on a fresh GET to the token URL; no token is cached. The
					// body is deserialized into TokenResponse, and its access_token is returned as
					// an already completed task.
					string responseBody = httpClient.GetStringAsync(tokenUrl, cancellationToken).Result;

					object DeserializedObj = mi.Invoke(null, new Object[] { responseBody, typeof(TokenResponse) });

					string AccessToken = (DeserializedObj as TokenResponse).access_token;
					return Task.FromResult<string>(AccessToken);
				}
			}
		}

	}

}
