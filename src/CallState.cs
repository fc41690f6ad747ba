/*
 * Defines the serializable state objects exchanged with the IPC server. The base class carries an
 * identifier, free State and Tag payloads and a type name. A method-call layer adds MethodName,
 * Result and LogDirectory, and concrete ping and shutdown calls build on it. ClassName is how the
 * client tells call kinds apart, so each concrete class sets its own name in its constructor. The
 * ping's static Execute answers by rewriting the same object it receives.
 */
using System;
using System.Xml.Serialization;

namespace ValriTor
{
  [Serializable]
  public class NordelixState
  {
    /// <summary>
    /// Backs UID: a fresh GUID string for each instance, replaced through the setter when a
    /// deserializer restores an existing state.
    /// </summary>
    private string _UID;

    public NordelixState()
    {
      _UID = Guid.NewGuid().ToString();
      ClassName = "NordelixState";
    }

    public string UID { get { return _UID; } set { _UID = value; } }    
    public object State { get; set; }
    public object Tag { get; set; }

    public string ClassName { get; protected set; }    
    
    public override string ToString()
    {
      // Tag is appended only when present: UID "a1", State 5 and Tag "x" give "a1 5 x", and with
      // Tag null the result is "a1 5".
      return string.Format("{0} {1}{2}"
                            , UID
                            , State
                            , Tag != null ? " " + Tag.ToString() : "");
    }
  }


  [Serializable]
  public abstract class NordelixMethodCallState : NordelixState
  {
    public string MethodName { get; set; }
    
    /// <summary>
    /// Excluded from XML serialization, so the result code is not carried in the XML form of a
    /// call.
    /// </summary>
    [XmlIgnore]
    public int Result { get; set; }
    
    public string LogDirectory { get; set; }
    
    public override string ToString()
    {
      return MethodName;
    }

    protected NordelixMethodCallState() { }
  }

  [Serializable]
  public sealed class NordelixIpcServerShutdown : NordelixMethodCallState
  {
    public NordelixIpcServerShutdown()
    {
      ClassName = "NordelixIpcServerShutdown";
    }

    public override string ToString()
    {
      return base.ToString() + " IPC SERVER SHUTDOWN";
    }
  }

  [Serializable]
  public sealed class NordelixIpcPing : NordelixMethodCallState
  {
    public NordelixIpcPing()
    {
      MethodName = "ValriTor.NordelixState.NordelixIpcPing.Execute";
      ClassName = "NordelixIpcPing";
    }

    public static void Execute(NordelixSession Session, NordelixMethodCallState callState)
    {
      if (callState != null)
      {
        // Over the pipe a Tag arrives as a JsonElement.
        string tag = callState.Tag is System.Text.Json.JsonElement element ? element.ToString() : callState.Tag as string;
        // Any other tag, or none, marks the call failed with -1 and leaves Tag unchanged; a null
        // callState gets no result at all.
        if (tag != null && tag == "Ping")
        {
          callState.Tag = "Pong";
          callState.Result = 0;
          return;
        }
        callState.Result = -1;
      }
    }

    public override string ToString()
    {
      return base.ToString() + " IPC SERVER PING";
    }
  }

  [Serializable]
  public abstract class NordelixArasMethodCallState : NordelixMethodCallState
  {
    public string SoapTargetUrl { get; set; }
    
    public string User { get; set; }
    
    public string Password { get; set; }
    
    public string AdditionalLoginArgumentsXml { get; set; }
    
    public string ExMapDir { get; set; }
    
    public string Debug { get; set; }
    
    public string Action { get; set; }
    
    public string AsyncCall { get; set; }
    
    public string AdditionalInfo { get; set; }

    public override string ToString()
    {
      return string.Format(" {0} {1} {2} {3}"
                            , base.ToString()
                            , SoapTargetUrl
                            , User
                            , ExMapDir);
    }

    protected NordelixArasMethodCallState() { }

  }
}
