// STAND-IN for the real data server, which is outside code and can't be had here. It answers the
// REQ/ACK handshake on the connect port, prints every entry a client sends, and every 100 ms sends
// that client KeepAlive, each value it has received back under the same name, and InitialValues
// last, so that CDataClient can run against it on one machine.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NamedParametersManager;

namespace Stubs
{
    /*=================================================*/
    public class DataServer
    {
        public const int ConnectPort = 38003;

        private IPAddress address;
        private UInt16 clientRecvPort;
        private UInt16 clientSendPort;
        private TextWriter output;
        private UdpClient connectClient;
        private Socket dataSocket;
        private volatile IPEndPoint client = null;
        private NamedParameters received = new NamedParameters();
        private Thread[] threads;
        private volatile bool running = false;

        /*=================================================*/
        public DataServer(IPAddress address, UInt16 clientRecvPort, UInt16 clientSendPort, TextWriter output)
        {
            this.address = address;
            this.clientRecvPort = clientRecvPort;
            this.clientSendPort = clientSendPort;
            this.output = output;
        }

        /*=================================================*/
        public void Start()
        {
            connectClient = new UdpClient(new IPEndPoint(address, ConnectPort));
            // The client binds the same port number on all addresses, so both ends need ReuseAddress.
            dataSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            dataSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            dataSocket.Bind(new IPEndPoint(address, clientSendPort));

            running = true;
            threads = new Thread[] { new Thread(ConnectLoop), new Thread(RecvLoop), new Thread(SendLoop) };
            foreach (Thread thread in threads)
                thread.Start();
        }

        /*=================================================*/
        public void Stop()
        {
            running = false;
            foreach (Thread thread in threads)
                thread.Join();
            connectClient.Close();
            dataSocket.Close();
        }

        /*=================================================*/
        private void ConnectLoop()
        {
            while (running)
            {
                if (!connectClient.Client.Poll(100000, SelectMode.SelectRead))
                    continue;

                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                string message = Encoding.ASCII.GetString(connectClient.Receive(ref from)).TrimEnd('\0');
                if (message == "REQ")
                {
                    // Sending stops until the ACK. The reply is the client's receive port, then its
                    // send port, each in network byte order.
                    client = null;
                    byte[] reply = { (byte)(clientRecvPort >> 8), (byte)clientRecvPort, (byte)(clientSendPort >> 8), (byte)clientSendPort };
                    connectClient.Send(reply, reply.Length, from);
                }
                else if (message == "ACK")
                {
                    client = new IPEndPoint(from.Address, clientRecvPort);
                    output.WriteLine("client " + from.Address + " connected");
                }
            }
        }

        /*=================================================*/
        private void RecvLoop()
        {
            while (running)
            {
                if (!dataSocket.Poll(100000, SelectMode.SelectRead))
                    continue;

                byte[] buff = new byte[4096];
                dataSocket.Receive(buff);
                bool moreBuff = true;
                int index = 0;
                while (moreBuff)
                {
                    ParameterObject param = new ParameterObject();
                    index += param.BufferToParameter(buff, index, out moreBuff);
                    if (moreBuff)
                    {
                        output.WriteLine(param.paramName + " = " + (param.baValue != null ? BitConverter.ToString(param.baValue) : param.value));
                        received.SetValue(param.paramName, param.value);
                    }
                }
            }
        }

        /*=================================================*/
        private void SendLoop()
        {
            ParameterObject keepAlive = new ParameterObject();
            keepAlive.paramName = "KeepAlive";
            keepAlive.value = true;
            ParameterObject initialValues = new ParameterObject();
            initialValues.paramName = "InitialValues";
            initialValues.value = true;

            while (running)
            {
                Thread.Sleep(100);
                IPEndPoint to = client;
                if (to == null)
                    continue;

                byte[] buff = new byte[4096];
                int index = keepAlive.ParameterToBuffer(buff, 0);
                ParameterObject param = null;
                for (bool more = received.GetFirstParameterObject(ref param); more; more = received.GetNextParameterObject(ref param))
                {
                    if (param.paramName != "KeepAlive" && param.paramName != "InitialValues")
                        index += param.ParameterToBuffer(buff, index);
                }
                initialValues.ParameterToBuffer(buff, index);
                dataSocket.SendTo(buff, to);
            }
        }
    }

    /*=================================================*/
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: DataServer ADDRESS [CLIENT_RECV_PORT] [CLIENT_SEND_PORT]");
                return 2;
            }

            UInt16 recvPort = args.Length > 1 ? UInt16.Parse(args[1]) : (UInt16)38004;
            UInt16 sendPort = args.Length > 2 ? UInt16.Parse(args[2]) : (UInt16)38005;
            DataServer server = new DataServer(IPAddress.Parse(args[0]), recvPort, sendPort, Console.Out);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };

            server.Start();
            Console.WriteLine("stand-in server listening on " + args[0] + ":" + DataServer.ConnectPort + ", Ctrl+C stops it");
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
