/*
 * Runs one round trip against a data server from the command line. It reads the server address and
 * optional count, ratio and hex bytes, builds two tables with the same names, prints every client
 * event, and connects. It then writes the three values into the client-to-server table and polls
 * the server-to-client table until all three match. Finally it prints what came back, disconnects,
 * and exits with 0 when all three matched, 1 when they did not or no server answered, and 2 for
 * missing arguments.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using BindingProperties;
using DataClient;
using NamedParametersManager;

namespace Example
{
    /// <summary>
    /// Connects to the server at the first argument, sends an int, a double and "ByteArrayTest"
    /// (from the next arguments), prints what the server sends back, then disconnects.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Example SERVER_ADDRESS [COUNT] [RATIO] [BYTES, e.g. 01-02-03]");
                return 2;
            }
            // int.Parse uses the current culture and throws FormatException on text that is not a
            // number.
            int count = args.Length > 1 ? int.Parse(args[1]) : 42;
            // The invariant culture makes "3.5" parse the same whatever the machine's locale.
            double ratio = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 3.5;
            // Each dash-separated piece is read as hex, so "0a-ff" gives { 0x0A, 0xFF }. The array
            // must stay under 12 bytes, or SetValue further down throws ArgumentException.
            byte[] bytes = (args.Length > 3 ? args[3] : "01-02-03").Split('-').Select(b => Convert.ToByte(b, 16)).ToArray();

            CDataClient client = new CDataClient(true);
            client.SetClientName("Example");
            client.ClientToServerParameters = NewTable(true);
            client.ServerToClientParameters = NewTable(false);
            client.OnGUIEvent += (sender, e) => Console.WriteLine("connected: " + e.doUpdate);
            client.OnPBEvent += (sender, e) => Console.WriteLine("server alive: " + e.IsConnected);
            client.OnSendEvent += (sender, e) => Console.WriteLine("sent " + e.parameterName);
            client.OnRecvEvent += (sender, e) => Console.WriteLine("received " + e.parameterName);
            client.StartDataClient(new Bindings());
            client.serverAddress = IPAddress.Parse(args[0]);
            client.StartConnect();
            // Blocks until the connect attempt has ended, so IsRunning below reflects its outcome.
            client.tConnectThread.Join();
            if (!client.IsRunning)
            {
                Console.WriteLine("No server answered at " + args[0] + ".");
                client.Kill();
                return 1;
            }

            client.ClientToServerParameters.SetValue("Count", count);
            client.ClientToServerParameters.SetValue("Ratio", ratio);
            client.ClientToServerParameters.SetValue("ByteArrayTest", bytes);
            NamedParameters back = client.ServerToClientParameters;
            bool allBack = false;
            // At most 50 rounds of 100 ms, so about five seconds. The double can be compared with
            // == because its eight bytes travel unchanged through BitConverter.
            for (int i = 0; i < 50 && !allBack; i++)
            {
                Thread.Sleep(100);
                allBack = back.GetValue<int>("Count") == count && back.GetValue<double>("Ratio") == ratio
                    && back.GetValue<byte[]>("ByteArrayTest").SequenceEqual(bytes) && client.IsAlive();
            }

            Console.WriteLine(client.GetClientName() + " holds from the server:");
            ParameterObject param = null;
            for (bool more = back.GetFirstParameterObject(ref param); more; more = back.GetNextParameterObject(ref param))
                Console.WriteLine("  " + param.paramName + " = " + (param.baValue != null ? BitConverter.ToString(param.baValue) : param.value));
            Console.WriteLine("IsAlive: " + client.IsAlive() + ", initial values received: " + client.GetInitialValuesReceived());

            client.Disconnect();
            client.Kill();
            if (!allBack)
                Console.WriteLine("The values did not come back in time.");
            return allBack ? 0 : 1;
        }

        /// <summary>
        /// Each name is entered once with a value of the kind it will carry. GetValue unboxes to
        /// the exact type, so Count must stay an int and Ratio a double.
        /// </summary>
        private static NamedParameters NewTable(bool initialValues)
        {
            NamedParameters table = new NamedParameters();
            table.SetValue("KeepAlive", false);
            table.SetValue("InitialValues", initialValues);
            table.SetValue("Count", 0);
            table.SetValue("Ratio", 0.0);
            table.SetValue("ByteArrayTest", new byte[0]);
            return table;
        }
    }
}
