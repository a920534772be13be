using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BindingProperties;
using NamedParametersManager;
using Xunit;

namespace DataClient.Tests
{
    /// <summary>
    /// CDataClient against the stand-in server at 127.0.0.2, one test at a time.
    /// </summary>
    public class CDataClientTests : IDisposable
    {
        private static readonly IPAddress ServerAddress = IPAddress.Parse("127.0.0.2");
        private StringWriter serverLog = new StringWriter();
        private TextWriter serverOutput;
        private Stubs.DataServer server;
        private CDataClient client;
        private ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        public CDataClientTests()
        {
            // Server threads and the test thread share this writer. ServerLog locks on it to read
            // a whole snapshot.
            serverOutput = TextWriter.Synchronized(serverLog);
            server = new Stubs.DataServer(ServerAddress, 38004, 38005, serverOutput);
            server.Start();
        }

        public void Dispose()
        {
            // client is null when a test stopped before creating one.
            if (client != null)
            {
                client.Disconnect();
                client.Kill();
            }
            StopServer();
        }

        private void StopServer()
        {
            if (server != null)
                server.Stop();
            // Clearing the field makes a second call harmless when a test has already stopped the
            // server and Dispose runs after it.
            server = null;
        }

        private static NamedParameters Table(params string[] extraNames)
        {
            NamedParameters table = new NamedParameters();
            table.SetValue("KeepAlive", true);
            table.SetValue("InitialValues", true);
            table.SetValue("Count", 1);
            table.SetValue("ByteArrayTest", new byte[] { 9, 8 });
            foreach (string name in extraNames)
                table.SetValue(name, 0.5);
            return table;
        }

        private void Connect(bool useSendThread, params string[] clientOnlyNames)
        {
            client = new CDataClient(useSendThread);
            client.ClientToServerParameters = Table(clientOnlyNames);
            // The server-to-client table holds only the base names, never the extra ones.
            client.ServerToClientParameters = Table();
            client.OnGUIEvent += (sender, e) => events.Enqueue("gui " + e.doUpdate);
            client.OnPBEvent += (sender, e) => events.Enqueue("pb " + e.IsConnected);
            client.OnSendEvent += (sender, e) => events.Enqueue("sent " + e.parameterName);
            client.OnRecvEvent += (sender, e) => events.Enqueue("recv " + e.parameterName);
            client.StartDataClient(new Bindings());
            client.serverAddress = ServerAddress;
            client.StartConnect();
            // The link counts as up once OnGUIEvent has reported doUpdate true.
            WaitFor(() => events.Contains("gui True"), 5000);
        }

        private void WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 10 ms. The final check runs once more after the deadline, so a failure
            // message lists every event seen so far.
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(10);
            Assert.True(condition(), string.Join(",", events));
        }

        private string ServerLog()
        {
            // The synchronized writer locks itself while the server writes.
            lock (serverOutput)
                return serverLog.ToString();
        }

        private string[] ServerLinesFrom(int start)
        {
            // Cuts off everything logged before start and drops empty lines.
            return ServerLog().Substring(start).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void StartConnectConnectsToTheServer()
        {
            Connect(true);
            Assert.True(client.IsRunning);
        }

        [Fact]
        public void StartConnectGivesUpWithNoServer()
        {
            // With the server gone nothing answers, and the connect thread must end by itself
            // within 15 seconds.
            StopServer();
            client = new CDataClient(true);
            client.OnGUIEvent += (sender, e) => events.Enqueue("gui " + e.doUpdate);
            client.serverAddress = ServerAddress;
            client.StartConnect();
            Assert.True(client.tConnectThread.Join(15000));
            Assert.False(client.IsRunning);
            Assert.DoesNotContain("gui True", events);
        }

        [Fact]
        public void SendDataSendsEverythingOnANewConnectionThenOnlyChanges()
        {
            // Without a send thread, each SendData call below is what sends.
            Connect(false);
            client.SendData();
            WaitFor(() => ServerLog().Contains("InitialValues"), 2000);
            // On the first send the test expects every entry, unchanged or not, with InitialValues
            // last. InitialValues raises no sent event, as the next assertion shows.
            Assert.Equal(new[] { "client 127.0.0.1 connected", "KeepAlive = True", "Count = 1", "ByteArrayTest = 09-08", "InitialValues = True" }, ServerLinesFrom(0));
            Assert.Equal(new[] { "sent KeepAlive", "sent Count", "sent ByteArrayTest" }, events.Where(e => e.StartsWith("sent")));

            int start = ServerLog().Length;
            // After the change only Count is expected, which makes four sent events in all.
            client.ClientToServerParameters.SetValue("Count", 2);
            client.SendData();
            WaitFor(() => ServerLinesFrom(start).Contains("InitialValues = True"), 2000);
            Assert.Equal(new[] { "Count = 2", "InitialValues = True" }, ServerLinesFrom(start));
            Assert.Equal(4, events.Count(e => e.StartsWith("sent")));
        }

        [Fact]
        public void TheServersValuesLandInServerToClientParameters()
        {
            // ClientOnly travels to the server and comes back in its echo, but the client's
            // server-to-client table lacks it.
            Connect(true, "ClientOnly");
            client.ClientToServerParameters.SetValue("Count", 5);
            WaitFor(() => client.ServerToClientParameters.GetValue<int>("Count") == 5 && client.GetInitialValuesReceived(), 3000);
            WaitFor(() => ServerLinesFrom(0).Contains("ClientOnly = 0.5"), 1000);
            // Leaves several of the server's 100 ms send rounds in which a recv event for
            // ClientOnly would have appeared.
            Thread.Sleep(300);

            Assert.Equal(new byte[] { 9, 8 }, client.ServerToClientParameters.GetValue<byte[]>("ByteArrayTest"));
            Assert.Contains("recv InitialValues", events);
            Assert.DoesNotContain("recv ClientOnly", events);
        }

        [Fact]
        public void KeepAliveTearsTheLinkDownWhenTheServerStops()
        {
            Connect(false);
            WaitFor(() => events.Contains("pb True") && client.IsAlive(), 3000);
            // A fresh queue keeps earlier pb and gui events from satisfying the waits below.
            events = new ConcurrentQueue<string>();
            StopServer();
            Stopwatch watch = Stopwatch.StartNew();

            WaitFor(() => events.Contains("pb False"), 2000);
            WaitFor(() => events.Contains("gui False"), 10000);
            // The test expects the link to come down between five and eight seconds after the
            // server stops, well after the first "pb False".
            Assert.InRange(watch.ElapsedMilliseconds, 5000, 8000);
            Assert.True(client.tKeepAliveThread.Join(2000));
            Assert.Equal(ThreadStatus.Dead, client.RecvThreadStatus);
            Assert.False(client.GetInitialValuesReceived());
        }

        [Fact]
        public void DisabledKeepAliveKeepsTheLink()
        {
            Connect(false);
            // With keep-alive disabled, the test expects the loss to be reported but not acted on:
            // no "gui False", and both threads still running.
            client.DisableKeepAlive();
            WaitFor(() => events.Contains("pb True"), 3000);
            events = new ConcurrentQueue<string>();
            StopServer();

            WaitFor(() => !client.IsAlive(), 9000);
            Thread.Sleep(500);
            Assert.Contains("pb False", events);
            Assert.DoesNotContain("gui False", events);
            Assert.Equal(ThreadStatus.Running, client.KeepAliveThreadStatus);
            Assert.Equal(ThreadStatus.Running, client.RecvThreadStatus);
        }

        [Fact]
        public void DisconnectAndKillStopTheLinkAndStartConnectConnectsAgain()
        {
            Connect(true);
            WaitFor(() => client.GetInitialValuesReceived(), 3000);

            events = new ConcurrentQueue<string>();
            client.Disconnect();
            // Disconnect is expected to finish its work before returning, so these checks run
            // without waiting.
            Assert.Contains("gui False", events);
            Assert.False(client.GetInitialValuesReceived());
            Assert.All(new[] { client.ConnectThreadStatus, client.RecvThreadStatus, client.SendThreadStatus, client.KeepAliveThreadStatus }, status => Assert.Equal(ThreadStatus.Dead, status));

            // The receive port is free again once the link is down.
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Disposing the socket on leaving the block frees the port again for the
                // StartConnect that follows.
                socket.ExclusiveAddressUse = true;
                socket.Bind(new IPEndPoint(IPAddress.Any, 38004));
            }

            int start = ServerLog().Length;
            client.StartConnect();
            WaitFor(() => events.Contains("gui True") && client.GetInitialValuesReceived(), 5000);
            // A new connection sends the whole set again, unchanged values too.
            WaitFor(() => ServerLinesFrom(start).Contains("ByteArrayTest = 09-08"), 2000);

            client.Kill();
            Assert.True(client.tKeepAliveThread.Join(2000));
            // After Kill, the receive and send threads must already have ended.
            Assert.All(new[] { client.tDataRecvThread, client.tDataSendThread }, thread => Assert.False(thread.IsAlive));
            Assert.False(client.GetInitialValuesReceived());
        }
    }
}
