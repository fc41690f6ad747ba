using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ValriTor.IPC
{
	/// <summary>
	/// Common class for IPC clients and servers. This class defines default 
	/// transmission methods for sending and receiving the messages via native pipes.
	/// </summary>	
	public abstract class IpcComponent : IDisposable
	{
		/// <summary>
		/// A two-byte chunk starting with 'g' is treated as a keep-alive by ReceiveMessage, so no
		/// real message may be exactly two bytes starting with 'g'.
		/// </summary>
		protected static readonly byte[] PIPE_KEEP_ALIVE = new byte[] { (byte)'g', (byte)'\r' };

		const int BUFFER_SIZE = 4096;
		/// <summary>
		/// Keep-alive period in milliseconds.
		/// </summary>
		protected const int PIPE_KEEP_ALIVE_INTERVAL = 2000;

		protected bool IsDisposing;

		/// <summary>
		/// Create pipe stream for the pipe server.
		/// </summary>
		/// <param name="pipeName">Name of the pipe</param>
		/// <returns>Returns <see cref="NamedPipeServerStream"/></returns>
		protected NamedPipeServerStream GetServerStream(String pipeName)
		{
			// Only one server instance may exist for a given pipe name.
			return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
				PipeTransmissionMode.Message, PipeOptions.Asynchronous, BUFFER_SIZE, BUFFER_SIZE);
		}

		/// <summary>
		/// Create pipe stream for the pipe client.
		/// </summary>
		/// <param name="pipeName">Name of the pipe</param>
		/// <returns>Returns <see cref="NamedPipeClientStream"/></returns>
		public NamedPipeClientStream GetClientStream(String pipeName)
		{
			return new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
		}

		/// <summary>
		/// Serialize object to stream.
		/// </summary>
		/// <param name="Stream"></param>
		/// <param name="State"></param>
		public void SendMessage(PipeStream Stream, NordelixState State)
		{
			try
			{
				MemoryStream ms = new MemoryStream();
				JsonSerializerOptions options = new JsonSerializerOptions
				{
					WriteIndented = true
				};
				// Serialising with the runtime type keeps the derived members; the receiver picks
				// the target type from the ClassName property.
				String dumpMsg = JsonSerializer.Serialize(State, State.GetType(), options);
				StreamWriter sw = new StreamWriter(ms);
				sw.Write(dumpMsg);
				sw.Flush();
				ms.Position = 0;
				ms.WriteTo(Stream);
			}
			catch (ObjectDisposedException e)
			{
				State.State = "FAILED";
				State.Tag = e;
				throw new NotConnectedException();
			}
		}

		/// <summary>
		/// Receive and deserialize message from stream.
		/// </summary>
		/// <param name="Stream">Incoming <see cref="PipeStream"/></param>
		/// <returns>Deserialized <see cref="NordelixState"/></returns>
		public NordelixState ReceiveMessage(PipeStream Stream)
		{
			MemoryStream mstream = new MemoryStream();
			byte[] buffer = new byte[BUFFER_SIZE];
			bool Keepalive = true;
			long oldPos = 0;

			// Reading continues while the last chunk was a keep-alive or the current message is
			// unfinished, and stops if the pipe disconnects.
			while ((Keepalive || !Stream.IsMessageComplete) && Stream.IsConnected)
			{
				oldPos = mstream.Position;
				int read = Stream.Read(buffer, 0, buffer.Length);
				mstream.Write(buffer, 0, read);
				if (read == PIPE_KEEP_ALIVE.Length && buffer[0] == PIPE_KEEP_ALIVE[0])
				{
					// Rewinding to the position before the read lets the next chunk overwrite the
					// keep-alive bytes, so they never reach the JSON.
					mstream.Position = oldPos;
					Keepalive = true;
				}
				else
				{
					Keepalive = false;
				}
			}
			if (mstream.Length > 0)
			{
				mstream.Position = 0;
				StreamReader sr = new StreamReader(mstream);
				string json = sr.ReadToEnd();
				var jNode = JsonNode.Parse(json);
				var className = jNode["ClassName"].ToString();

				// An unknown ClassName yields null, which the server answers with a COM_ERROR
				// state.
				return className switch
				{
					"NordelixState" => JsonSerializer.Deserialize<NordelixState>(json),
					"SoapClientCallState" => JsonSerializer.Deserialize<ValriTor.NordelixArasSoapClient.SoapClient.SoapClientCallState>(json),
					"FileClientCallState" => JsonSerializer.Deserialize<ValriTor.NordelixArasFileClient.FileClient.FileClientCallState>(json),
					"NordelixIpcServerShutdown" => JsonSerializer.Deserialize<NordelixIpcServerShutdown>(json),
					"NordelixIpcPing" => JsonSerializer.Deserialize<NordelixIpcPing>(json),
					_ => null,
				};
			}

			return null;
		}

		public virtual void Dispose()
		{
			IsDisposing = true;
		}
	}
}
