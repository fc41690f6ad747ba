/*
 * Sends method-call states over a named pipe to a separate ValriTor.exe server, starting that
 * server on demand. A SoapClientCallState whose Action is "GetDatabaseFromServer" is answered
 * in-process and writes an XML file. Every other call goes through one IpcClient, created on the
 * first call and reused afterwards. The log writer exists only with the LogDir constructor, and
 * Dispose closes the pipe client and then the log.
 */
using Aras.IOM;
using ValriTor.IPC;
using NordelixArasCommon;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace ValriTor
{
  public class NordelixClient : IDisposable
  {
    /// <summary>
    /// Created lazily on the first IPC call and kept for the object's lifetime, so only that first
    /// call picks the pipe and may start the server.
    /// </summary>
    private IpcClient _Client;

    /// <summary>
    /// Null unless the LogDir constructor got a non-empty path; every use checks for null.
    /// </summary>
    private readonly TempFileWriter _LogInformationWriter;

    /// <summary>
    /// Reset by each Execute from CallState.LogDirectory and false before the first call, so
    /// earlier Log calls write nothing.
    /// </summary>
    private bool _DebugIsOn;

    public NordelixClient()
    {
    }

    public NordelixClient(string LogDir)
    { 
      if (LogDir != null && LogDir.CompareTo("") != 0)
      {
        _LogInformationWriter = new TempFileWriter(path: LogDir, filename: "NordelixClientLog.txt", System.IO.FileMode.Append, rotate:false);
      }
    }
    
    public int Execute(NordelixMethodCallState CallState, string pipeName = null)
    {
      int result = 0;

      _DebugIsOn = !string.IsNullOrEmpty(CallState.LogDirectory);

      if (CallState.ClassName.Equals("SoapClientCallState"))
      {
        // Assumes ClassName "SoapClientCallState" is set only by that type; any other state
        // carrying that name would throw InvalidCastException here.
        if (((NordelixArasSoapClient.SoapClient.SoapClientCallState)CallState).Action.Equals("GetDatabaseFromServer"))
        {
          GetDatabaseFromServer(CallState);
        }
        else
        { // the generic way
          if (_Client == null)
          {
            _Client = new IpcClient(this._LogInformationWriter);

            // With an explicit pipe name only that pipe is connected; no server is started.
            if (string.IsNullOrEmpty(pipeName))
            {
              pipeName = _Client.GeneratePipeName(CallState);
              // A 50 ms probe for a server already listening on the generated pipe; a server is
              // launched only when it fails.
              if (!_Client.ConnectServer(pipeName, timeout: 50))
              {
                if (!(CallState is NordelixIpcServerShutdown))
                {
                  Log("Starting IPC server.", IpcClient.DebugLevelInformation);

                  try
                  {
                    string ExecutingDir = Path.GetDirectoryName(GetType().Assembly.Location);
                    // Pipe name and log directory are each quoted so either may contain spaces; a
                    // null LogDirectory becomes an empty quoted argument.
                    string args = string.Format(@"""{0}"" ""{1}""", pipeName, CallState.LogDirectory);
                    Process.Start(new ProcessStartInfo(Path.Combine(ExecutingDir, "ValriTor.exe"), args));
                  }
                  catch (Win32Exception) { Log("ERROR no ValriTor!", IpcClient.DebugLevelError); throw; }

                  Thread.Sleep(5);
                  //Wait to ensure IPC service is started
                  bool found = false;
                  int iDone = 5;
                  // Up to 25 probes, pausing i*25 ms after each failure (0, 25, 50 … 600 ms),
                  // about 7.5 s of sleep plus probe timeouts. iDone counts only the sleeps from
                  // the initial 5 ms, so after three failures it reads 5+0+25+50 = 80.
                  for (int i = 0; i < 25; i++)
                  {
                    if (_Client.ConnectServer(pipeName, timeout: 50))
                    {
                      found = true;
                      Log("Started IPC server in " + iDone.ToString() + " ms.", IpcClient.DebugLevelInformation);
                      break;
                    }
                    else
                    {
                      Log("WARN no server after " + iDone.ToString() + " ms!", IpcClient.DebugLevelWarning);
                      int sleepTime = (i * 25);
                      Thread.Sleep(sleepTime);
                      iDone += sleepTime;
                    }
                  }

                  // When every probe fails the exception leaves _Client set, so a later call skips
                  // startup and goes straight to ExecuteOnIpcServer.
                  if (!found)
                  {
                    Log("ERROR no server!", IpcClient.DebugLevelError);
                    throw new NordelixClientSessionException("No connection to ipc server.");
                  }
                }
              }
            }
            else
            {
              _Client.ConnectServer(pipeName, timeout: 50);
            }
            // Pushes the startup messages to disk before the first call goes out.
            if (_LogInformationWriter != null) _LogInformationWriter.Flush();
          }

          result = _Client.ExecuteOnIpcServer(CallState);
        }
      }
      else
      { // the generic way
        // Same connect-or-start sequence as the branch above, for every call kind other than
        // SoapClientCallState.
        if (_Client == null)
        {
          _Client = new IpcClient(_LogInformationWriter);

          if (string.IsNullOrEmpty(pipeName))
          {
            pipeName = _Client.GeneratePipeName(CallState);
            if (!_Client.ConnectServer(pipeName, timeout: 50))
            {
              if (!(CallState is NordelixIpcServerShutdown))
              {
                Log("Starting IPC server.", IpcClient.DebugLevelInformation);
                
                try
                {
                  string ExecutingDir = Path.GetDirectoryName(GetType().Assembly.Location);
                  string args = string.Format(@"""{0}"" ""{1}""", pipeName, CallState.LogDirectory);
                  Process.Start(new ProcessStartInfo(Path.Combine(ExecutingDir, "ValriTor.exe"), args));
                }
                catch (Win32Exception) { Log("ERROR no ValriTor!", IpcClient.DebugLevelError); throw; }

                Thread.Sleep(5);
                //Wait to ensure IPC service is started
                bool found = false;
                int iDone = 5;
                for (int i = 0; i < 25; i++)
                {
                  if (_Client.ConnectServer(pipeName, timeout: 50))
                  {
                    found = true;
                    Log("Started IPC server in " + iDone.ToString() + " ms.", IpcClient.DebugLevelInformation);
                    break;
                  }
                  else
                  {
                    Log("WARN no server after " + iDone.ToString() + " ms!", IpcClient.DebugLevelWarning);
                    int sleepTime = (i*25);
                    Thread.Sleep(sleepTime);
                    iDone += sleepTime;
                  }
                }

                if (!found)
                {
                  Log("ERROR no server!", IpcClient.DebugLevelError);
                  throw new NordelixClientSessionException("No connection to ipc server.");
                }
              }
            }
          }
          else
          {
            _Client.ConnectServer(pipeName, timeout: 50);
          }
          if (_LogInformationWriter != null) _LogInformationWriter.Flush();
        }

        result = _Client.ExecuteOnIpcServer(CallState);
      }
      return result;
    }
    
    public void Log(string LogMessage, int traceLevel)
    {
      if (!_DebugIsOn) return;

      if (_LogInformationWriter != null)
        _LogInformationWriter.WriteLine(LogMessage, true);
    }

    public void Dispose()
    {
      // The pipe client goes first; the log is flushed before it is closed so buffered lines reach
      // the file.
      if (_Client != null) _Client.Dispose();

      if (_LogInformationWriter != null)
      {
        _LogInformationWriter.Flush();
        _LogInformationWriter.Dispose();
      }
    }

    public void GetDatabaseFromServer(NordelixMethodCallState CallState)
    {
      this.Log("Retrieve available databases", IpcClient.DebugLevelInformation);
      // Throws InvalidCastException for other state types; SoapTargetUrl and ExMapDir are read
      // from this cast.
      var state = (NordelixArasMethodCallState)CallState;

      // Opened before the try block, so a failure to create the file reaches the caller and no XML
      // is written; an existing file is overwritten.
      StreamWriter sw = new StreamWriter(state.ExMapDir + "//NordelixGetDatabaseFromServerResponse.xml");

      XmlDocument doc = new XmlDocument();
      XmlElement rootNode = doc.CreateElement("GetDatabase");
      doc.AppendChild(rootNode);


      try
      {
        var connection = IomFactory.CreateHttpServerConnection(state.SoapTargetUrl);
        // GetDatabases runs before any status element is added, so if it throws the document holds
        // only the false status.
        string[] databaseNames = connection.GetDatabases();

        XmlElement status = doc.CreateElement("status");
        XmlAttribute statusSuccess = doc.CreateAttribute("success");
        statusSuccess.Value = "true";
        status.Attributes.Append(statusSuccess);
        rootNode.AppendChild(status);

        // Result shape: <GetDatabase><status
        // success="true"/><database>name</database>…</GetDatabase>, one database element per
        // returned name, in returned order.
        foreach (var database in databaseNames)
        {
          this.Log("Retrieved available database: " + database, IpcClient.DebugLevelInformation);
          XmlElement dbNode = doc.CreateElement("database");
          dbNode.InnerText = database;
          rootNode.AppendChild(dbNode);
        }
      }
      catch (Exception)
      {
        // The exception text is not recorded; callers see the failure only through
        // success="false".
        XmlElement status = doc.CreateElement("status");
        XmlAttribute statusSuccess = doc.CreateAttribute("success");
        statusSuccess.Value = "false";
        status.Attributes.Append(statusSuccess);
        rootNode.AppendChild(status);
      }

      sw.WriteLine(doc.InnerXml);
      sw.Flush();
      sw.Close();
    }    
  }
}
