/*
 * Abstract base for a transport connection. Connect or Listen starts two background threads: a
 * receive thread running the overridable Receive, and a processing thread that raises
 * DataReceived. Subclasses queue incoming text into buffer under bufferLock and call
 * InvokeDataReceived, which only bumps a counter. Process then fires the event once per increment,
 * so handlers run on the processing thread rather than on the receiver. Consumers drain the queue
 * with GetData. Disconnect clears the running flag that the Process loop polls, then waits a
 * bounded time for each thread.
 */
using SolvoZo.Betta.Extra;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SolvoZo.Betta.Communication
{
    public abstract class Connection
    {
        /// <summary>
        /// This is only the initial capacity of the queue, which grows beyond it as needed.
        /// </summary>
        const int DEFAULT_BUFFER_SIZE = 10;

        /// <summary>
        /// Holds received text chunks. Subclasses enqueue and GetData dequeues, with both expected
        /// to hold bufferLock.
        /// </summary>
        protected volatile Queue<string> buffer;
        protected string type;
        protected string connectMessage;

        ConnectionInfo connectionInfo;
        int maxReconnectionAttempts;
        volatile bool binaryMode;
        bool enableBufferClear;
        bool running;
        Thread receiveThread;
        /// <summary>
        /// Count of DataReceived notifications not yet raised. InvokeDataReceived and Process
        /// change it only through Interlocked.
        /// </summary>
        protected volatile int dataReceived;
        Thread processingThread;

        protected object bufferLock = new object();

        public delegate void DataReceivedEventHandler(Connection sender);

        public event DataReceivedEventHandler DataReceived;

        public abstract Connection Create(ConnectionInfo connInfo);

        public abstract void Abort();

        public abstract IList<ConnectionInfo> ListDevices();

        public abstract int Send(byte[] data);

        public abstract ConnectionMethod Method { get; }

        public abstract bool SupportsAutoDetect { get; }

        public abstract int Priority { get; }

        public enum ConnectionModeEnum {
            Direct,
            IcsFull,
        }

        public ConnectionModeEnum ConnectionMode { get; set; }

        protected Connection()
        {
            buffer = new Queue<string>(DEFAULT_BUFFER_SIZE);
            type = "";
            maxReconnectionAttempts = 5;
            binaryMode = false;
            enableBufferClear = true;
            running = false;
            dataReceived = 0;
            connectionInfo = new ConnectionInfo();
            connectMessage = "Connecting";
        }

        /// <summary>
        /// Runs the default constructor first so the buffer and defaults exist, then replaces the
        /// default ConnectionInfo with the one supplied.
        /// </summary>
        protected Connection(ConnectionInfo connInfo)
            : this()
        {
            connectionInfo = connInfo;
        }

        public virtual bool Connect()
        {
            StartThreads();
            return true;
        }

        public virtual bool Listen()
        {
            StartThreads();
            return true;
        }

        protected void StartThreads()
        {
            // The running flag keeps repeated Connect or Listen calls from starting a second pair
            // of threads.
            if (!running)
            {
                running = true;

                // Thread names come from Type, which stays empty unless a subclass has set type
                // before this point.
                receiveThread = new Thread(Receive) { Name = Type + " Receive" };
                receiveThread.Start();

                processingThread = new Thread(Process) { Name = Type + " Processing" };
                processingThread.Start();
            }
        }

        /// <summary>
        /// Clearing running ends the Process loop. Join waits at most 5000 ms per thread, and the
        /// references are dropped either way, so a later StartThreads creates fresh threads.
        /// </summary>
        public virtual void Disconnect()
        {
            running = false;

            receiveThread?.Join(5000);
            receiveThread = null;

            processingThread?.Join(5000);
            processingThread = null;
        }

        public ConnectionInfo ConnectionInfo
        {
            get { return connectionInfo; }
        }

        public bool EnableBufferClear
        {
            get { return enableBufferClear; }
            set { enableBufferClear = value; }
        }

        /// <summary>
        /// Converts the text with Converter.StringToBytes and hands the result to the abstract
        /// byte-array Send.
        /// </summary>
        public virtual int Send(string data)
        {
            byte[] bytes = Converter.StringToBytes(data);
            return Send(bytes);
        }

        public int Send(char ch)
        {
            // Encodes the one character with Converter.ENCODING, which can yield more than one
            // byte depending on that encoding.
            return Send(Converter.ENCODING.GetBytes(new char[] { ch }, 0, 1));
        }

        public string ConnectMessage
        {
            get { return Type + ": " + connectMessage; }
        }

        public string Type
        {
            get { return type; }
        }

        public int ReconnectionAttempts
        {
            get { return maxReconnectionAttempts; }
            set { maxReconnectionAttempts = value; }
        }

        /// <summary>
        /// In the base this reports only whether the worker threads were started. Subclasses may
        /// override it with a real link check.
        /// </summary>
        public virtual bool IsConnected
        {
            get { return running; }
        }

        public virtual bool HasData
        {
            get { return buffer.Count > 0; }
        }

        public bool BinaryMode
        {
            get { return binaryMode; }
            set { binaryMode = value; }
        }

        /// <summary>
        /// Returns the oldest queued chunk. It returns "" when the queue is empty or the dequeued
        /// entry is null, so callers cannot tell an empty chunk from no data.
        /// </summary>
        public virtual string GetData()
        {
            if (HasData)
            {
                string data;
                lock (bufferLock)
                {
                    data = buffer.Dequeue();
                }

                if (data != null)
                    return data;
            }

            return "";
        }

        /// <summary>
        /// Empty in the base; it runs on the receive thread created by StartThreads. Subclasses
        /// override it to read from their transport.
        /// </summary>
        protected virtual void Receive()
        {
        }

        /// <summary>
        /// Lets subclasses test for subscribers, since the event's delegate can only be read inside
        /// this class.
        /// </summary>
        protected bool IsDataRecievedNull()
        {
            if (DataReceived == null)
                return true;

            return false;
        }

        /// <summary>
        /// Only records that data arrived; the event is raised later on the processing thread. For
        /// example, three calls before Process wakes leave dataReceived at 3, and three
        /// DataReceived raises follow.
        /// </summary>
        protected virtual void InvokeDataReceived()
        {
            Interlocked.Increment(ref dataReceived);
        }

        /// <summary>
        /// Sleeps 10 ms when idle and 1 ms between raises. The counter is decremented before the
        /// handlers run, so increments that arrive during a handler still produce their own raise.
        /// </summary>
        void Process()
        {
            while (running)
            {
                if (dataReceived > 0)
                {
                    Interlocked.Decrement(ref dataReceived);
                    DataReceived?.Invoke(this);
                    Thread.Sleep(1);
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Suppressed entirely in binary mode. Otherwise it prints only when the connection
        /// settings have Verbose set.
        /// </summary>
        protected void LogComms(string message)
        {
            if (BinaryMode)
                return;

            if (ConnectionInfo.Verbose)
                Console.WriteLine(message);
        }

        /// <summary>
        /// Each byte is appended as the char with the same code, so 0x41 prints as 'A'. The text is
        /// built even when Verbose is off.
        /// </summary>
        protected void LogComms(string message, byte[] content)
        {
            if (BinaryMode)
                return;

            StringBuilder sb = new StringBuilder();
            sb.Append(message);
            foreach (byte b in content)
                sb.Append((char)b);

            if (ConnectionInfo.Verbose)
                Console.WriteLine(sb.ToString());
        }

        public override string ToString()
        {
            return Type;
        }

        /// <summary>
        /// The base just reports IsConnected; subclasses can override it to probe the link.
        /// </summary>
        public virtual bool ForceCheckConnection()
        {
            return IsConnected;
        }
    }
}
