using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using static ValriTor.NordelixArasFileClient.FileClient;
using static ValriTor.NordelixArasSoapClient.SoapClient;

namespace ValriTor.IPC
{
    /// <summary>
    /// Shared framing for both ends. Each pipe message holds one JSON state. While waiting, a
    /// reader skips two-byte keep-alive messages.
    /// </summary>
    public abstract class IpcComponent : IDisposable
    {
        /// <summary>
        /// A reader treats any two-byte read whose first byte is 'g' as a keep-alive.
        /// </summary>
        protected static readonly byte[] PIPE_KEEP_ALIVE = { (byte)'g', (byte)'\r' };

        /// <summary>
        /// While a request runs, the server sends a keep-alive every 2000 ms.
        /// </summary>
        protected const int PIPE_KEEP_ALIVE_INTERVAL = 2000;
        private const int BUFFER_SIZE = 4096;

        protected bool IsDisposing = false;

        protected NamedPipeServerStream GetServerStream(string pipeName)
        {
            // Only one server instance is allowed per pipe name. A second helper creating the same
            // name fails with IOException, and IpcServer shuts down on that. Message mode exists
            // on Windows only; elsewhere the pipe carries bytes.
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                OperatingSystem.IsWindows() ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, BUFFER_SIZE, BUFFER_SIZE);
        }

        public NamedPipeClientStream GetClientStream(string pipeName)
        {
            return new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public void SendMessage(PipeStream Stream, NordelixState State)
        {
            try
            {
                MemoryStream StateJSONStream = new MemoryStream();

                JsonSerializerOptions options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                // The runtime type is serialized so that subclass members are written.
                // ReceiveMessage reads the ClassName member to pick the type back.
                string JsonResult = JsonSerializer.Serialize(State, State.GetType(), options);

                StreamWriter StateJSONstreamWriter = new StreamWriter(StateJSONStream);
                StateJSONstreamWriter.Write(JsonResult);
                StateJSONstreamWriter.Flush();
                StateJSONStream.Position = 0;
                // The whole JSON goes out in one write, so in message mode it arrives as a single
                // message. In byte mode the reader ends it where the JSON document ends.
                StateJSONStream.WriteTo(Stream);
            }
            catch (ObjectDisposedException e)
            {
                // A closed pipe marks the state FAILED, keeps the exception in Tag and rethrows it
                // as NotConnectedException.
                State.State = "FAILED";
                State.Tag = e;
                throw new NotConnectedException();
            }
        }


        public NordelixState ReceiveMessage(PipeStream Stream)
        {
            MemoryStream ms = new MemoryStream();
            byte[] BUFFER = new byte[BUFFER_SIZE];
            long Position;
            bool isKeepAliveMessage = true;
            // Reading goes on while keep-alives arrive and until a real message is complete: in
            // message mode at the message's end, in byte mode when the bytes read so far hold one
            // whole JSON document. If the pipe closes (in byte mode a read returns 0), the loop
            // stops with whatever has been read.
            while ((isKeepAliveMessage || !IsMessageComplete(Stream, ms)) && Stream.IsConnected)
            {
                Position = ms.Position;

                int ByteCount = Stream.Read(BUFFER, 0, BUFFER.Length);
                if (ByteCount == 0 && !OperatingSystem.IsWindows())
                {
                    break;
                }

                // In byte mode keep-alives may arrive in the same read as the reply that follows
                // them: those before the reply's first byte are skipped.
                int Start = 0;
                while (!OperatingSystem.IsWindows() && ms.Position == 0 && Start + 1 < ByteCount
                    && BUFFER[Start] == PIPE_KEEP_ALIVE[0] && BUFFER[Start + 1] == PIPE_KEEP_ALIVE[1])
                {
                    Start += PIPE_KEEP_ALIVE.Length;
                }
                ms.Write(BUFFER, Start, ByteCount - Start);
                if ((ByteCount == PIPE_KEEP_ALIVE.Length) && (BUFFER[0] == PIPE_KEEP_ALIVE[0]))
                {
                    // Rewinding makes the next data overwrite the keep-alive bytes, so they never
                    // reach the JSON.
                    ms.Position = Position; // Position is position _before_ keep-alive was read
                    isKeepAliveMessage = true;
                }
                else
                {
                    isKeepAliveMessage = false;
                }
            }
            // Nothing read, for example because the pipe closed, gives null.
            if (ms.Length > 0)
            {
                ms.Position = 0; // move pointer to the start of stream
                StreamReader Reader = new StreamReader(ms);
                string ActualJSONResult = Reader.ReadToEnd();
                var jsonNodeResult = JsonNode.Parse(ActualJSONResult);
                string ClassName = jsonNodeResult["ClassName"].ToString();
                NordelixState ReturnState;
                switch (ClassName)
                {
                    case "NordelixState":
                        ReturnState = JsonSerializer.Deserialize<NordelixState>(ActualJSONResult);
                        break;
                   case "SoapClientCallState":
                        ReturnState = JsonSerializer.Deserialize<SoapClientCallState>(ActualJSONResult);
                        break;
                    case "FileClientCallState":
                        ReturnState = JsonSerializer.Deserialize<FileClientCallState>(ActualJSONResult);
                        break;
                    case "NordelixIpcServerShutdown":
                        ReturnState = JsonSerializer.Deserialize<NordelixIpcServerShutdown>(ActualJSONResult);
                        break;
                    case "NordelixIpcPing":
                        ReturnState = JsonSerializer.Deserialize<NordelixIpcPing>(ActualJSONResult);
                        break;
                    // An unknown ClassName gives null, and the server answers that with COM_ERROR.
                    default:
                        ReturnState = null;
                        break;
                }
                return ReturnState;
            }
            else
            {
                return null;
            }
        }
        private static bool IsMessageComplete(PipeStream Stream, MemoryStream ms)
        {
            if (OperatingSystem.IsWindows())
            {
                return Stream.IsMessageComplete;
            }
            Utf8JsonReader Reader = new Utf8JsonReader(new ReadOnlySpan<byte>(ms.GetBuffer(), 0, (int)ms.Position), false, default);
            return Reader.Read() && Reader.TrySkip();
        }

        public virtual void Dispose()
        {
            IsDisposing = true;
        }
    }
}
