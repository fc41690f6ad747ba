/*
 * Tests the out-of-process helper through the shared ArasFixture. They cover starting it on
 * demand, shutting it down and starting it again, explicit pipes, exiting when idle or past its
 * lifetime, surviving a request that throws, the client log, and reading a reply split across
 * reads. Helper processes are found by matching the pipe name against each process command line
 * read from /proc, so the tests need a Linux host. Each test uses a fresh xmap folder or a
 * GUID-suffixed pipe name. That way a helper started by one test is never matched by another test
 * that shares the collection's fixture.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ValriTor.IPC;
using Xunit;

namespace ValriTor.Tests
{
    /// <summary>
    /// The "Aras" collection puts this class with the other test classes that share one ArasFixture
    /// instance, and xUnit does not run tests of the same collection in parallel.
    /// </summary>
    [Collection("Aras")]
    public class HelperTests
    {
        private readonly ArasFixture _Aras;

        public HelperTests(ArasFixture aras)
        {
            _Aras = aras;
        }

        /// <summary>
        /// A state whose class name the helper has no handler for; run against an explicit pipe,
        /// the test expects -10 for it.
        /// </summary>
        private class UnknownState : NordelixMethodCallState
        {
            public UnknownState()
            {
                ClassName = "UnknownState";
            }
        }

        [Fact]
        public void PingStartsTheHelperAndAnswersPong()
        {
            NordelixIpcPing ping = new NordelixIpcPing { Tag = "Ping" };
            // With no pipe argument the fixture chooses the helper itself; a result of 0 comes
            // with the tag rewritten to Pong and the state set to EXECUTED.
            Assert.Equal(0, _Aras.Run(ping));
            Assert.Equal("Pong", ping.Tag.ToString());
            Assert.Equal("EXECUTED", ping.State.ToString());

            NordelixIpcPing other = new NordelixIpcPing { Tag = "Hello" };
            // Any other tag is refused with -1 and comes back unchanged, so the Pong reply is tied
            // to the Ping tag.
            Assert.Equal(-1, _Aras.Run(other));
            Assert.Equal("Hello", other.Tag.ToString());
        }

        [Fact]
        public void ShutdownEndsTheHelperAndTheNextClientStartsANewOne()
        {
            string xmap = _Aras.NewXmap("shutdown");
            Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "Logout")));
            // Assert.Single fails if no helper, or more than one, has this xmap's pipe name on its
            // command line; the process found is kept so its Id can be compared after the restart.
            Process helper = Assert.Single(ArasFixture.Helpers(), p => Cmdline(p).Contains(_Aras.PipeName(xmap)));

            // The result of the shutdown call is not checked; only the process ending within 10
            // seconds is.
            _Aras.Run(new NordelixIpcServerShutdown(), _Aras.PipeName(xmap));
            Assert.True(helper.WaitForExit(10000));

            Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "Logout")));
            // A different process Id shows that the call after shutdown started a second helper
            // instead of reaching the old one.
            Process next = Assert.Single(ArasFixture.Helpers(), p => Cmdline(p).Contains(_Aras.PipeName(xmap)));
            Assert.NotEqual(helper.Id, next.Id);
        }

        [Fact]
        public void AStateMeetsTheHelperOfItsXmapFolderAndAnExplicitPipeItsHelper()
        {
            string xmap = _Aras.NewXmap("meet");
            // StartHelper takes a raw argument string, so the pipe name is quoted here; a helper
            // started by hand for the xmap's pipe must then be the only one the call below uses.
            using (Process started = ArasFixture.StartHelper("\"" + _Aras.PipeName(xmap) + "\""))
            {
                // Waiting until the pipe listens keeps the call below from running before the
                // hand-started helper is ready.
                ArasFixture.WaitUntilListening(_Aras.PipeName(xmap));
                Assert.Equal(0, _Aras.Run(_Aras.Soap(xmap, "Logout")));
                Assert.Single(ArasFixture.Helpers(), p => Cmdline(p).Contains(_Aras.PipeName(xmap)));
            }

            string pipe = "VALRITOR_TEST_" + Guid.NewGuid().ToString("N");
            using (Process helper = ArasFixture.StartHelper(pipe))
            {
                ArasFixture.WaitUntilListening(pipe);
                NordelixIpcPing ping = new NordelixIpcPing { Tag = "Ping" };
                Assert.Equal(0, _Aras.Run(ping, pipe));
                Assert.Equal("Pong", ping.Tag.ToString());
                // -10 is the expected result for UnknownState, and the helper keeps serving
                // afterwards because the shutdown that follows still ends it.
                Assert.Equal(-10, _Aras.Run(new UnknownState(), pipe));
                _Aras.Run(new NordelixIpcServerShutdown(), pipe);
                Assert.True(helper.WaitForExit(10000));
            }
            // Once the helper on an explicit pipe has exited, a call to that pipe throws
            // NotConnectedException; no new helper answers it.
            Assert.Throws<NotConnectedException>(() => _Aras.Run(new NordelixIpcPing { Tag = "Ping" }, pipe));
        }

        [Fact]
        public void TheHelperNeedsAPipeWritesItsTraceAndEndsWhenIdleOrOld()
        {
            using (Process bare = ArasFixture.StartHelper(""))
            {
                // With an empty argument string the helper gets no pipe name and must exit by
                // itself with code 3.
                Assert.True(bare.WaitForExit(10000));
                Assert.Equal(3, bare.ExitCode);
            }

            string logDir = Directory.CreateDirectory(Path.Combine(_Aras.Root, "trace")).FullName;
            Stopwatch watch = Stopwatch.StartNew();
            // The trace folder is passed in quotes as a second argument; a timeout of 1 shows up
            // as 1000 in the trace line checked below, and the exit must come between 0.9 and 9
            // seconds after the start.
            using (Process idle = ArasFixture.StartHelper("IDLE_" + Guid.NewGuid().ToString("N") + " \"" + logDir + "\"", ("NORDELIX_CLIENTPROCESS_TIMEOUT", "1")))
            {
                Assert.True(idle.WaitForExit(10000));
            }
            Assert.InRange(watch.ElapsedMilliseconds, 900, 9000);
            Assert.Contains("Shutdown timeout (1000) reached.", File.ReadAllText(Path.Combine(logDir, "NordelixTraceLog.csv")));

            // A client that connects and stays silent does not keep the helper past its idle time.
            string silent = "SILENT_" + Guid.NewGuid().ToString("N");
            using (Process idle = ArasFixture.StartHelper(silent, ("NORDELIX_CLIENTPROCESS_TIMEOUT", "1")))
            using (System.IO.Pipes.NamedPipeClientStream client = new System.IO.Pipes.NamedPipeClientStream(silent))
            {
                // The 20 second connect timeout covers the helper's start; after connecting, the
                // client never writes anything.
                client.Connect(20000);
                Assert.True(idle.WaitForExit(10000));
            }

            string pipe = "OLD_" + Guid.NewGuid().ToString("N");
            watch.Restart();
            // A maximum time of 2 is expected to end the helper after about 2 seconds; the lower
            // bound of 1900 ms below shows that it did not end earlier for being idle.
            using (Process old = ArasFixture.StartHelper(pipe, ("NORDELIX_CLIENTPROCESS_MAXTIME", "2")))
            {
                // Gives the helper time to open its pipe; a ping that still fails is swallowed by
                // the catch.
                Thread.Sleep(300);
                // Kept busy: each ping restarts the idle time, the lifetime runs on.
                while (!old.HasExited && watch.ElapsedMilliseconds < 10000)
                {
                    try
                    {
                        _Aras.Run(new NordelixIpcPing { Tag = "Ping" }, pipe);
                    }
                    catch (Exception)
                    {
                        // The helper has just ended.
                    }
                    Thread.Sleep(200);
                }
                Assert.True(old.WaitForExit(5000));
            }
            Assert.InRange(watch.ElapsedMilliseconds, 1900, 10000);
        }

        [Fact]
        public void TheHelperOutlivesARequestThatThrowsAndHeartBeatsWithoutALogin()
        {
            string pipe = "THROWS_" + Guid.NewGuid().ToString("N");
            // A heartbeat timeout of 1 lets the helper's timer fire several times within the 2.5
            // second sleep below.
            using (Process helper = ArasFixture.StartHelper(pipe, ("NORDELIX_CLIENTPROCESS_HEARTBEATTIMEOUT", "1")))
            {
                ArasFixture.WaitUntilListening(pipe);
                // Without a number of parallel requests SoapClient throws, and no reply comes.
                ValriTor.NordelixArasSoapClient.SoapClient.SoapClientCallState state = _Aras.Soap(_Aras.NewXmap("throws"), "Query");
                state.NumberOfParallelRequests = 0;
                // -10 shows the helper returned a failure instead of a reply, and the ping after
                // the sleep shows it kept serving.
                Assert.Equal(-10, _Aras.Run(state, pipe));

                // Past a keep-alive interval and a heartbeat of the session that never logged in.
                Thread.Sleep(2500);
                Assert.False(helper.HasExited);
                NordelixIpcPing ping = new NordelixIpcPing { Tag = "Ping" };
                Assert.Equal(0, _Aras.Run(ping, pipe));
                _Aras.Run(new NordelixIpcServerShutdown(), pipe);
                Assert.True(helper.WaitForExit(10000));
            }
        }

        [Fact]
        public void TheClientLogIsWrittenIntoTheFolderGivenToTheClient()
        {
            string logDir = Directory.CreateDirectory(Path.Combine(_Aras.Root, "clientlog")).FullName;
            // LogDirectory on the message sends the client's log file to that folder; the line
            // checked there is written after the helper's reply arrives.
            _Aras.Run(new NordelixIpcPing { Tag = "Ping", LogDirectory = logDir });
            Assert.Contains("Received message from IPC server.", File.ReadAllText(Path.Combine(logDir, "NordelixClientLog.txt")));
        }

        [Fact]
        public void AReplyIsReadWholeWithTheKeepAlivesBeforeItSkipped()
        {
            string pipe = "FRAMING_" + Guid.NewGuid().ToString("N");
            // The test plays the server side with a raw NamedPipeServerStream, so it decides how
            // the reply's bytes are split, while IpcClient supplies only the client stream and
            // ReceiveMessage.
            using (IpcClient reader = new IpcClient(null))
            using (System.IO.Pipes.NamedPipeServerStream server = new System.IO.Pipes.NamedPipeServerStream(pipe, System.IO.Pipes.PipeDirection.InOut, 1,
                System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous))
            using (System.IO.Pipes.NamedPipeClientStream client = reader.GetClientStream(pipe))
            {
                client.Connect(5000);
                server.WaitForConnection();
                byte[] reply = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new NordelixIpcPing { Tag = "Pong", UID = "u1" }));
                // The keep-alive is the two bytes 'g' and carriage return; ReceiveMessage must
                // drop them rather than read them as part of the JSON.
                byte[] keepAlive = { (byte)'g', (byte)'\r' };
                server.Write(keepAlive);
                server.Flush();
                // The short sleeps make the writes likely to arrive as separate reads, so the
                // reader must join a reply that spans reads and must strip a keep-alive that
                // shares a read with the reply's first 10 bytes.
                Thread.Sleep(100);
                // A keep-alive and the first part of the reply in one read, the rest later.
                server.Write(keepAlive.Concat(reply.Take(10)).ToArray());
                server.Flush();
                Thread.Sleep(100);
                server.Write(reply.Skip(10).ToArray());

                // The joined bytes must deserialize into a NordelixIpcPing that keeps both its UID
                // and its tag.
                NordelixIpcPing received = Assert.IsType<NordelixIpcPing>(reader.ReceiveMessage(client));
                Assert.Equal("u1", received.UID);
                Assert.Equal("Pong", received.Tag.ToString());

                server.Disconnect();
                // After the server disconnects, ReceiveMessage returns null instead of a message.
                Assert.Null(reader.ReceiveMessage(client));
            }
        }

        /// <summary>
        /// Reads /proc/&lt;pid&gt;/cmdline, where arguments are separated by NUL bytes; a substring
        /// check on the pipe name still matches. A process that exits before its file is read
        /// throws an IOException, which gives an empty string that never matches.
        /// </summary>
        private static string Cmdline(Process process)
        {
            try
            {
                return File.ReadAllText("/proc/" + process.Id + "/cmdline");
            }
            catch (IOException)
            {
                return "";
            }
        }
    }
}
