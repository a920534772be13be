/*
 * Runs a UDP client that negotiates a session with a server and then exchanges named parameter
 * values with it over two data ports. StartDataClient stores the bindings and picks a local
 * address; StartConnect calls Disconnect and starts ConnectThread, which sends "REQ", reads a
 * 32-bit port pair through TryConnect, starts the receive, optional send and keep-alive threads,
 * and answers "ACK". DataRecvThread decodes datagrams from serverAddress into
 * ServerToClientParameters, and SendData packs changed ClientToServerParameters into fixed-size
 * datagrams with InitialValues last. Workers are stopped through shared ThreadStatus fields that
 * KillThread sets to Abort and then watches. serverAddress and both parameter sets must be
 * assigned before StartConnect.
 */
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using BindingProperties;
using NamedParametersManager;

namespace DataClient
{
    /// <summary>
    /// Shared between a worker and KillThread: the worker sets Running on entry and Dying when its
    /// loop sees Abort, KillThread writes Abort and waits. Dead, the initial value of every status
    /// field, means no worker of that kind is active.
    /// </summary>
    public enum ThreadStatus { Starting, Running, Abort, Dying, Dead };

    /// <summary>
    /// Raised with true when ConnectThread completes a handshake, and with false from Disconnect
    /// and when the keep-alive check gives up.
    /// </summary>
    public delegate void GUIEventHandler(object sender, GUIEventArgs e);
    public delegate void RecvEventHandler(object sender, RecvEventArgs e);
    public delegate void SendEventHandler(object sender, SendEventArgs e);
    /// <summary>
    /// Raised by the keep-alive thread on each 500 ms check: true when KeepAlive messages arrived
    /// since the previous check, false when none did.
    /// </summary>
    public delegate void PBEventHandler(object sender, PBEventArgs e);

    /*=================================================*/
    public class RecvEventArgs : EventArgs
    {
        public string parameterName = "";
        public BindingProperties.Bindings bindingProps;
        
        /// <summary>
        /// Carries the name of a parameter just stored in ServerToClientParameters, plus the
        /// bindings given to StartDataClient.
        /// </summary>
        public RecvEventArgs(string paramName, BindingProperties.Bindings bp)
        {
            parameterName = paramName;
            bindingProps = bp;
        }
    }

    /*=================================================*/
    public class SendEventArgs : EventArgs
    {
        public string parameterName = "";
        public BindingProperties.Bindings bindingProps;
        
        /// <summary>
        /// Carries the name of a parameter just packed into an outgoing buffer by SendData, plus
        /// the bindings given to StartDataClient.
        /// </summary>
        public SendEventArgs(string paramName, BindingProperties.Bindings bp)
        {
            parameterName = paramName;
            bindingProps = bp;
        }
    }

    /*=================================================*/
    public class GUIEventArgs : EventArgs
    {
        public bool doUpdate;

        /// <summary>
        /// doUpdate is true once a handshake finishes and false after a disconnect or keep-alive
        /// timeout.
        /// </summary>
        public GUIEventArgs(bool update)
        {
            doUpdate = update;
        }
    }

    /*=================================================*/
    public class PBEventArgs : EventArgs
    {
        public bool IsConnected;
        public PBEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }

    }
    
    /*=================================================*/
    public class CDataClient
    {
        /// <summary>
        /// Handles for the worker threads; ConnectThread replaces the receive, send and keep-alive
        /// handles on each successful handshake.
        /// </summary>
        public Thread tConnectThread = null;
        public Thread tConnectRecvThread = null;
        public Thread tDataSendThread = null;
        public Thread tDataRecvThread = null;
        public Thread tKeepAliveThread = null;

        /// <summary>
        /// Written from several threads without locks; each worker and KillThread coordinate only
        /// through these values.
        /// </summary>
        public ThreadStatus ConnectThreadStatus = ThreadStatus.Dead;
        public ThreadStatus RecvThreadStatus = ThreadStatus.Dead;
        public ThreadStatus SendThreadStatus = ThreadStatus.Dead;
        public ThreadStatus KeepAliveThreadStatus = ThreadStatus.Dead;

        /// <summary>
        /// UDP port on serverAddress that receives the REQ and ACK handshake messages.
        /// </summary>
        public int connectToPort = 38003;
        /// <summary>
        /// Raw 32-bit handshake reply: the low 16 bits yield dataPortRecv and the high 16 bits
        /// yield dataPortSend after ConnectThread swaps their bytes.
        /// </summary>
        public int dataConnectRecvPorts = 0;

        /// <summary>
        /// Nothing in this class creates these sets; the owner must assign them before connecting.
        /// ClientToServerParameters is read by SendData and also holds the KeepAlive flag, and
        /// ServerToClientParameters is filled by DataRecvThread.
        /// </summary>
        public NamedParameters ClientToServerParameters = null;
        public NamedParameters ServerToClientParameters = null;

        public UInt16 dataPortSend = 0;
        public UInt16 dataPortRecv = 0;

        /// <summary>
        /// serverAddress is the handshake target, the send destination, and the only sender whose
        /// datagrams DataRecvThread accepts.
        /// </summary>
        public IPAddress serverAddress = null;
        public IPAddress sendAddress = null;
        public IPAddress clientAddress = null;

        /// <summary>
        /// When UseSendThread is true, DataSendThread calls SendData every SendThreadDelay ms; when
        /// false, the owner has to call SendData itself.
        /// </summary>
        public bool UseSendThread = false;
        public bool IsRunning = false;
        public int SendThreadDelay = 100; // milis
        public bool UseLoopBack = false;

        private UdpClient sendClient = null;
        /// <summary>
        /// Every datagram is sent as the whole 4096-byte buffer regardless of how many bytes were
        /// written, with at most 89 parameters packed into one.
        /// </summary>
        private int kBufferSize = 4096;
        private int numParamsPerBuffer = 89;
        /// <summary>
        /// Set after a handshake so the next SendData writes every parameter, not only changed
        /// ones; SendData clears it afterwards.
        /// </summary>
        private bool IsNewConnection = false;
        /// <summary>
        /// Set when an "InitialValues" parameter is received and cleared by ShutdownConnection.
        /// </summary>
        private bool GotInitialValues = false;
        /// <summary>
        /// When false, the keep-alive thread still tracks the KeepAlive flag but no longer ends the
        /// connection on timeout.
        /// </summary>
        private bool KeepAliveEnabled = true;
        private string ClientName = null;
        private BindingProperties.Bindings m_Bindings;

        public event RecvEventHandler OnRecvEvent;
        public event SendEventHandler OnSendEvent;
        public event GUIEventHandler OnGUIEvent;
        public event PBEventHandler  OnPBEvent;

        /*=================================================*/
        public CDataClient(bool useSendThread)
        {
            // SendThreadDelay defaults to 100 ms here.
            UseSendThread = useSendThread;
            SendThreadDelay = 100;
            IsRunning = false;
            IsNewConnection = false;
            UseLoopBack = false;
        }
        
        /*=================================================*/
        public CDataClient(bool useSendThread, int sendThreadDelay)
        {
            // sendThreadDelay is the minimum interval in milliseconds between SendData calls made
            // by DataSendThread.
            UseSendThread = useSendThread;
            SendThreadDelay = sendThreadDelay;
            IsRunning = false;
            IsNewConnection = false;
            UseLoopBack = false;
        }

        /*=================================================*/
        public void SetClientName(string name)
        {
            ClientName = name;   
        }

        /*=================================================*/
        public string GetClientName()
        {
            return ClientName;
        }
        
        /*=================================================*/
        public void StartDataClient(BindingProperties.Bindings bp)
        {
            // Only records the bindings and the local address; connecting is done separately
            // through StartConnect. Any exception is shown in a message box.
            try
            {
                m_Bindings = bp;
                IsRunning = false;

                // Empty when no Ethernet interface is up, in which case clientAddress keeps its
                // previous value unless loopback is requested.
                string networkAddr = GetLocalIPv4(NetworkInterfaceType.Ethernet);
                if (UseLoopBack)
                    networkAddr = "127.0.0.1";

                if (networkAddr != "")
                    clientAddress = System.Net.IPAddress.Parse(networkAddr);

            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }

        }

        /*=================================================*/
        public string GetLocalIPv4(NetworkInterfaceType _type)
        {
            // Keeps overwriting output, so the result is the last IPv4 unicast address of the last
            // matching interface that is up; with two such adapters the second one enumerated
            // wins, and with none the result is an empty string.
            string output = "";
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == _type && item.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            output = ip.Address.ToString();
                        }
                    }
                }
            }
            return output;
        }

        /*=================================================*/
        public bool StartConnect()
        {
            // Stopping any previous workers and closing the send client first lets StartConnect be
            // called repeatedly; it returns true at once, before the handshake has any outcome.
            Disconnect();
            Thread.Sleep(1);

            tConnectThread = new Thread(this.ConnectThread);
            tConnectThread.Name = "ConnectThread";
            tConnectThread.Start();
            return true;
        }

        /*=================================================*/
        public bool Disconnect()
        {
            try
            {
                // Workers are stopped in the order connect, receive, send, keep-alive, each
                // KillThread call blocking until that worker reports Dying or Dead. When the
                // keep-alive thread itself calls Disconnect its status is already Dying, so its
                // own entry is skipped rather than waited on.
                KillThread(tConnectThread, ref ConnectThreadStatus, "Connect");
                KillThread(tDataRecvThread, ref RecvThreadStatus, "Recv");
                KillThread(tDataSendThread, ref SendThreadStatus, "Send");
                KillThread(tKeepAliveThread, ref KeepAliveThreadStatus, "Keep Alive");
                ShutdownConnection();

                // Exceptions from stopping or closing are swallowed, and the method returns true
                // in every case.
                if (OnGUIEvent != null)
                {
                    OnGUIEvent(this, new GUIEventArgs(false));
                }

            }
            catch (Exception e)
            {
                e.ToString();
            }
            return true;
        }
        
        /*=================================================*/
        public void ShutdownConnection()
        {
            if (sendClient != null)
                sendClient.Close();

            // Clearing the flag makes GetInitialValuesReceived report false until a new
            // InitialValues parameter arrives.
            SetInitialValuesReceived(false);
        }

        /*=================================================*/
        public bool IsAlive()
        {
            // Reads the KeepAlive flag the keep-alive thread writes; ClientToServerParameters must
            // be assigned.
            return ClientToServerParameters.GetValue<bool>("KeepAlive");
        }
        
        /*=================================================*/
        public void Kill()
        {
            // Stops the same workers as Disconnect but leaves the send client open and raises no
            // GUI event.
            KillThread(tConnectThread, ref ConnectThreadStatus, "Connect");
            KillThread(tDataRecvThread, ref RecvThreadStatus, "Recv");
            KillThread(tDataSendThread, ref SendThreadStatus, "Send");
            KillThread(tKeepAliveThread, ref KeepAliveThreadStatus, "Keep Alive");
        }

        /*=================================================*/
        public void KillThread(Thread thread, ref ThreadStatus threadStatus, string threadName)
        {
            if (thread != null)
            {
                // Only a live thread whose status is Running is signalled; one still Starting or
                // already Dying is left alone. The wait below has no timeout, so a worker that
                // never reaches its loop check blocks the caller.
                if (thread.IsAlive)
                {
                    if (threadStatus == ThreadStatus.Running)
                    {
                        threadStatus = ThreadStatus.Abort;
                        while (threadStatus != ThreadStatus.Dying && threadStatus != ThreadStatus.Dead)
                        {
                            Thread.Sleep(1);
                        }
                        threadStatus = ThreadStatus.Dead;
                    }
                }
                thread = null;
            }
        }

        /*=================================================*/
        private void ConnectThread()
        {
            int tryCount = 0;
            try
            {
                // serverAddress must be non-null; otherwise the endpoint constructor throws and
                // the exception ends up in the message box.
                ConnectThreadStatus = ThreadStatus.Running;

                IPEndPoint endPoint = new IPEndPoint(serverAddress, connectToPort);
                Socket bSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                bool connected = false;
                // tryCount++ < 3 admits tryCount values 0, 1 and 2, so at most three REQ messages
                // are sent; the loop also ends once connected or when aborted.
                while (!connected && ConnectThreadStatus != ThreadStatus.Abort && tryCount++ < 3)
                {
                    // UDP request that client wants to connect
                    byte[] send_buffer = System.Text.Encoding.ASCII.GetBytes("REQ" + '\0');
                    // The request is the ASCII text REQ followed by a NUL byte, four bytes in all.
                    bSocket.SendTo(send_buffer, send_buffer.Length, SocketFlags.None, endPoint);

                    // Wait for connection to be accepted
                    if (!TryConnect(bSocket, endPoint))
                    {
                        // TryConnect already waited up to 3 s, so each failed attempt takes about
                        // 3.1 s before the next REQ.
                        Thread.Sleep(100);
                        continue;
                    }

                    Thread.Sleep(100);

                    // Configure data ports
                    dataPortRecv = (UInt16)(System.Net.IPAddress.HostToNetworkOrder((Int16)(dataConnectRecvPorts & 0xffff)));
                    // Casting through Int16 keeps the bit pattern while HostToNetworkOrder swaps
                    // the two bytes on a little-endian host; for a reply of 0x1234ABCD,
                    // dataPortRecv becomes 0xCDAB and dataPortSend becomes 0x3412.
                    dataPortSend = (UInt16)(System.Net.IPAddress.HostToNetworkOrder((Int16)((dataConnectRecvPorts >> 16) & 0xffff)));

                    // Start receiving thread that receive data in this port
                    tDataRecvThread = new Thread(this.DataRecvThread);
                    // The receive thread starts now but spins until IsRunning turns true at the
                    // end of the handshake.
                    tDataRecvThread.Name = "DataRecvThread";
                    tDataRecvThread.Start();

                    connected = true;
                    // Makes the first SendData of this session resend every parameter.
                    IsNewConnection = true;
                    // Configure UDP sending
                    sendClient = new UdpClient(dataPortSend);
                    // Binds the local port dataPortSend and connects to the same port number on
                    // the server, so SendData can call Send without an endpoint.
                    sendClient.Connect(serverAddress, dataPortSend);

                    // Configure sending thread
                    if (UseSendThread)
                    {
                        // Starting is set before the thread runs, so KillThread will not wait on
                        // it until DataSendThread itself reports Running.
                        SendThreadStatus = ThreadStatus.Starting;
                        tDataSendThread = new Thread(this.DataSendThread);
                        tDataSendThread.Name = "DataSendThread";
                        tDataSendThread.Start();
                    }

                    // Wait until any previous keep alive thread has finished
                    while (KeepAliveThreadStatus != ThreadStatus.Dead)
                    {
                        // A keep-alive thread from an earlier session sets Dead only after its own
                        // Disconnect call has finished; there is no timeout on this wait.
                        Thread.Sleep(1);
                    }

                    // Setting Starting here makes the wait above block a later handshake until
                    // this new keep-alive thread has ended.
                    KeepAliveThreadStatus = ThreadStatus.Starting;
                    tKeepAliveThread = new Thread(this.KeepAliveThread);
                    tKeepAliveThread.Name = "KeepAliveThread";
                    tKeepAliveThread.Start();

                    // Acknowledge connection will not listen
                    send_buffer = System.Text.Encoding.ASCII.GetBytes("ACK" + '\0');
                    // ACK is sent only after all workers have been started.
                    bSocket.SendTo(send_buffer, send_buffer.Length, SocketFlags.None, endPoint);

                    // IsRunning releases DataRecvThread from its wait and lets DataSendThread and
                    // the keep-alive checks act.
                    IsRunning = true;
                    if (OnGUIEvent != null)
                    {
                        OnGUIEvent(this, new GUIEventArgs(true));
                    }
                }
                // The handshake socket is closed whether the handshake succeeded or all three
                // attempts failed; on failure IsRunning stays false and no GUI event is raised.
                bSocket.Close();

                ConnectThreadStatus = ThreadStatus.Dead;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        
        /*=================================================*/
        private void KeepAliveThread()
        {
            // Checks run every 500 ms; deadCounter counts consecutive checks in which the
            // KeepAlive receive count did not move.
            int checkTime = 500;
            int deadCounter = 0;
            int prevRecvCounter = 0;
            int recvCounter = 0;
            Stopwatch stopWatch = new Stopwatch();
            ParameterObject param = new ParameterObject();

            stopWatch.Reset();
            stopWatch.Start();

            try
            {
                KeepAliveThreadStatus = ThreadStatus.Running;

                while (KeepAliveThreadStatus != ThreadStatus.Abort)
                {
                    if (stopWatch.ElapsedMilliseconds >= checkTime && IsRunning)
                    {
                        // Every 500 miliseconds, check if KeepAlive messages are still being received.
                        ServerToClientParameters.GetParameterObject("KeepAlive", ref param);
                        // recvCount is compared with the value seen at the previous check; any
                        // change means KeepAlive messages arrived in between.
                        recvCounter = param.recvCount;

                        if (prevRecvCounter == recvCounter)
                        {
                            deadCounter++;
                            if (OnPBEvent != null)
                            {
                                OnPBEvent(this, new PBEventArgs(false));
                            }

                            // More than 10 means 11 silent checks, roughly 5.5 s without a change.
                            // KeepAlive is then set false; if keep-alive is enabled the loop is
                            // aborted, otherwise counting restarts from zero.
                            if (deadCounter > 10)
                            {
                                deadCounter = 0;
                                ClientToServerParameters.SetValue<bool>("KeepAlive", false);
                                if (IsKeepAliveEnabled())
                                {
                                    // connection is not alive
                                    if (OnGUIEvent != null)
                                    {
                                        OnGUIEvent(this, new GUIEventArgs(false));
                                    }
                                    KeepAliveThreadStatus = ThreadStatus.Abort;
                                }
                                // Skipping the stopwatch reset means the next pass checks again at
                                // once instead of waiting another 500 ms.
                                continue;
                            }
                        }
                        else
                        {
                            // Any change restarts the silent count and marks the connection alive.
                            prevRecvCounter = recvCounter;
                            deadCounter = 0;
                            ClientToServerParameters.SetValue<bool>("KeepAlive", true);
                            if (OnPBEvent != null)
                            {
                                OnPBEvent(this, new PBEventArgs(true));
                            }
                        }
                        stopWatch.Reset();
                        stopWatch.Start();
                    }

                    Thread.Sleep(1);
                }
                // Dying lets a KillThread call waiting on this thread return.
                KeepAliveThreadStatus = ThreadStatus.Dying;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }

            // Runs after abort, timeout or an exception, stopping the other workers and closing
            // the send client; Dead is set only afterwards, which releases a ConnectThread waiting
            // to start a new keep-alive thread.
            Disconnect();
            KeepAliveThreadStatus = ThreadStatus.Dead;
        }

        /*=================================================*/
        private void DataSendThread()
        {
            Stopwatch sendTimer = new Stopwatch();
            sendTimer.Reset();
            sendTimer.Start();

            try
            {
                // Polls every 1 ms and calls SendData at most once per SendThreadDelay ms, and
                // only while IsRunning is true.
                SendThreadStatus = ThreadStatus.Running;

                while (SendThreadStatus != ThreadStatus.Abort)
                {
                    if (sendTimer.ElapsedMilliseconds >= SendThreadDelay)
                    {
                        if (UseSendThread && IsRunning)
                        {
                            SendData();
                        }
                        sendTimer.Reset();
                        sendTimer.Start();
                    }

                    Thread.Sleep(1);
                }

                // Dying lets a KillThread call waiting on this thread return.
                SendThreadStatus = ThreadStatus.Dying;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }
        
        /*=================================================*/
        private void DataRecvThread()
        {
            UdpClient listenClient = null;
            try
            {
                // RecvThreadStatus is not Running during this wait, so KillThread does not wait on
                // this thread while it sits here.
                while (!IsRunning)
                {
                    Thread.Sleep(1);
                }

                // Listens on dataPortRecv on every local address.
                listenClient = new UdpClient(dataPortRecv);
                RecvThreadStatus = ThreadStatus.Running;
                while (RecvThreadStatus != ThreadStatus.Abort)
                {
                    Thread.Sleep(1);

                    // Checking Available first keeps Receive from blocking, so the Abort check
                    // runs about every millisecond.
                    if (listenClient.Available > 0)
                    {
                        IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
                        byte[] recv_buffer = listenClient.Receive(ref endpoint);

                        // process packet
                        if (endpoint.Address.Equals(serverAddress))
                        {
                            bool moreBuff = true;
                            int indexBuffRecv = 0;
                            int nBytesRecv = 0;
                            int paramCount = 0;
                            int groupCount = 0;

                            while (moreBuff)
                            {
                                ParameterObject param = new ParameterObject();
                                // BufferToParameter decodes one parameter at indexBuffRecv and
                                // returns its byte length; moreBuff false marks the end of the
                                // packet, and that final decode is not stored.
                                nBytesRecv = param.BufferToParameter(recv_buffer, indexBuffRecv, out moreBuff);
                                paramCount++;
                                indexBuffRecv += nBytesRecv;

                                if (moreBuff)
                                {
                                    // Counting, the InitialValues flag and the receive event only
                                    // happen when the set accepts the parameter.
                                    if (ServerToClientParameters.SetParameterObject(param))
                                    {
                                        ServerToClientParameters.IncrementCounter(param.paramName, CounterType.COUNTER_RECV);

                                        if (param.paramName == "InitialValues")
                                        {
                                            SetInitialValuesReceived(true);
                                        }

                                        if (OnRecvEvent != null)
                                        {
                                            // The handler runs on this receive thread, not on the
                                            // UI thread.
                                            OnRecvEvent(this, new RecvEventArgs(param.paramName, m_Bindings));
                                        }
                                    }
                                }
                                else
                                {
                                    groupCount++;
                                }
                            }
                        }
                    }
                }

                listenClient.Close();
                // Dying lets a KillThread call waiting on this thread return.
                RecvThreadStatus = ThreadStatus.Dying;
            }
            catch (ThreadAbortException e)
            {
                e.ToString();
            }
            catch (Exception e)
            {
                // Other errors close the listener and are written to the console, which ends the
                // receive thread.
                if (listenClient != null)
                    listenClient.Close();
                Console.WriteLine(e.ToString());
            }

        }
        
        /*=================================================*/
        private bool TryConnect(Socket socket, IPEndPoint endPoint)
        {
            byte[] buffer = new byte[1024];
            EndPoint bTempServer = endPoint;
            try
            {
                // Both lines set the same 3000 ms timeout on the handshake socket.
                socket.ReceiveTimeout = 3000;
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);
                // The reply may come from any sender; only its first four bytes are used.
                socket.ReceiveFrom(buffer, ref bTempServer);
            }
            catch (SocketException e)
            {
                e.ToString();
                // A timeout or socket error returns false so ConnectThread can resend REQ.
                return false;
            }
            catch (Exception e)
            {
                e.ToString();
                return false;
            }

            // BitConverter reads the four bytes in host order to form dataConnectRecvPorts.
            dataConnectRecvPorts = BitConverter.ToInt32(buffer, 0);
            return true;
        }

        /*=================================================*/
        public bool GetInitialValuesReceived()
        {
            return GotInitialValues;
        }

        /*=================================================*/
        public void SetInitialValuesReceived(bool initialValues)
        {
            GotInitialValues = initialValues;
        }

        /*=================================================*/
        public void DisableKeepAlive()
        {
            // The keep-alive thread keeps writing the KeepAlive flag but stops ending the
            // connection after a timeout.
            KeepAliveEnabled = false;
        }

        /*=================================================*/
        public void EnableKeepAlive()
        {
            KeepAliveEnabled = true;
        }


        /*=================================================*/
        public bool IsKeepAliveEnabled()
        {
            return KeepAliveEnabled;
        }

        /*=================================================*/
        public void SendData()
        {
            // Walks ClientToServerParameters in order, packing changed parameters, or all of them
            // on a new connection, into buff, and sends a full buffer each time 89 are packed. It
            // then appends InitialValues and sends one final datagram. Nothing is sent while the
            // set reports that it is collecting.
            ParameterObject param = new ParameterObject();
            int lenParam = param.Length();
            byte[] buff = new byte[kBufferSize];

            try
            {
                // If ClientToServerParameters are not being modified.
                if (!ClientToServerParameters.IsCollecting())
                {
                    bool cnt;

                    // Collection is paused during the walk and turned back on after it, in the
                    // catch as well.
                    ClientToServerParameters.IsOkToCollect(false);
                    ClientToServerParameters.GetFirstParameterObject(ref param);

                    bool doSend = true;
                    int nBytesInBuff = 0;
                    int nBytesParam = 0, nParamsInBuff = 0, indexBuffU = 0;

                    while (doSend)
                    {
                        string paramName = param.paramName;
                        // cnt records whether this parameter goes out this round.
                        cnt = false;

                        // write after the bytes already in the buffer
                        indexBuffU = nBytesInBuff;

                        // InitialValues is skipped in the walk so it can be appended last.
                        if (paramName != "InitialValues")
                        {
                            // If parameter has new data or new connection
                            // has be detected.
                            if (ClientToServerParameters.IsNewData(paramName) || IsNewConnection)
                            {
                                ClientToServerParameters.IncrementCounter(paramName, CounterType.COUNTER_SEND);
                                cnt = true;
                            }

                            ClientToServerParameters.GetParameterObject(paramName, ref param);

                            if (IsNewConnection)
                            {
                                // HasChanged is forced true while the parameter is re-read and
                                // written, then put back; since cnt is true, the block below
                                // clears it anyway.
                                bool orgValueHasChanged = ClientToServerParameters.GetParameterHasChanged(paramName); 
                                ClientToServerParameters.SetParameterHasChanged(paramName, true);
                                ClientToServerParameters.GetParameterObject(paramName, ref param);
                                nBytesParam = param.ParameterToBuffer(buff, indexBuffU);
                                nBytesInBuff += nBytesParam;
                                nParamsInBuff++;
                                ClientToServerParameters.SetParameterHasChanged(paramName, orgValueHasChanged);
                                cnt = true;
                            }
                            else if (cnt)
                            {
                                nBytesParam = param.ParameterToBuffer(buff, indexBuffU);
                                nBytesInBuff += nBytesParam;
                                nParamsInBuff++;
                            }

                            if (cnt)
                            {
                                ClientToServerParameters.SetParameterHasChanged(paramName, false);
                                // Calling this function make certain that it will not be
                                // send next round (if not changed)
                                ClientToServerParameters.UpdatePreviousParameter(paramName);
                                if (OnSendEvent != null) {
                                    OnSendEvent(this, new SendEventArgs(paramName, m_Bindings));
                                }
                            }

                            // With 89 parameters packed the whole buffer is sent and writing
                            // restarts at offset 0.
                            if (nParamsInBuff == numParamsPerBuffer)
                            {
                                sendClient.Send(buff, kBufferSize);

                                // reset cache for buff array
                                nBytesInBuff = 0;
                                nBytesParam = 0;
                                nParamsInBuff = 0;
                                indexBuffU = 0;
                            }
                        }

                        // Returns false after the last parameter, which ends the walk.
                        doSend = ClientToServerParameters.GetNextParameterObject(ref param);
                    }

                    // wrap up initial values to gurantee that it is send last
                    indexBuffU=nBytesInBuff;
                    // The final datagram goes out on each call that gets past the collecting
                    // check, even when no parameter changed.
                    ClientToServerParameters.GetParameterObject("InitialValues", ref param);
                    lenParam = param.ParameterToBuffer(buff, indexBuffU);
                    sendClient.Send(buff, kBufferSize);
                    // After the first full resend, later calls only send changed parameters.
                    IsNewConnection = false;
                }
                ClientToServerParameters.IsOkToCollect(true);
            }
            catch (Exception e)
            {
                ClientToServerParameters.IsOkToCollect(true);
                // The message adds the send client, buffer size and last parameter length to the
                // exception text.
                MessageBox.Show(e.ToString() + "\n\nsendClient: " + sendClient.ToString() + "\nbuffer size: " + buff.Length + "\nbufferLen: " + lenParam);
            }
        }
    }

    namespace Properties {
        /// <summary>
        /// Strongly typed access to the DataClient.Properties.Resources resource set.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
        internal class Resources {
            
            private static global::System.Resources.ResourceManager resourceMan;
            
            private static global::System.Globalization.CultureInfo resourceCulture;
            
            [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
            internal Resources() {
            }

            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
            internal static global::System.Resources.ResourceManager ResourceManager {
                get {
                    // The ResourceManager is created on first access and cached in resourceMan.
                    if (object.ReferenceEquals(resourceMan, null)) {
                        global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DataClient.Properties.Resources", typeof(Resources).Assembly);
                        resourceMan = temp;
                    }
                    return resourceMan;
                }
            }

            [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
            internal static global::System.Globalization.CultureInfo Culture {
                get {
                    // resourceCulture stays null until a value is assigned through this property.
                    return resourceCulture;
                }
                set {
                    resourceCulture = value;
                }
            }
        }
    }
}
