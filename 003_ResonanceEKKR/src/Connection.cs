/*
 * Drives a serial link to a device that speaks framed text messages. Open retries _open_once,
 * which opens the port, waits for the CTS handshake, syncs with UU and applies the CRC mode.
 * Command holds one shared lock, probes the link with a SYNC echo after a timeout and reopens it
 * if needed. _command then clears the buffers, sends the request and collects replies from WAIT
 * through READY, framed byte by byte into one reused buffer. Events report each request, each
 * reply and each finished command.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Text;
using System.Threading;
using NLog;
using Helpers;


namespace Resonance.EKKR
{
    public class Connection : IDisposable
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        static readonly TimeSpan ctsHandshakeTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The reconnect delay is measured from last_disconnect, which every _disconnect stamps.
        /// </summary>
        static readonly TimeSpan wait_before_reconnect = TimeSpan.FromSeconds(3);
        static readonly TimeSpan wait_after_cts_handshake = TimeSpan.FromSeconds(1);
        static readonly TimeSpan ekkr_link_lost_timeout = TimeSpan.FromSeconds(6);
        /// <summary>
        /// Passed to receive_response as the port ReadTimeout, so it limits each byte read, not the
        /// whole reply.
        /// </summary>
        private const int ekkr_response_timeout = 3000;

        /// <summary>
        /// One shared instance of the CP866 variant defined alongside.
        /// </summary>
        public static readonly Encoding Encoding = new Resonance_CP866Encoding();

        public struct Counters
        {
            public int Sent { get; internal set; }
            public int Received { get; internal set; }
        }
        /// <summary>
        /// A field, not a property, so Stats.Sent += n updates this struct in place; the internal
        /// setters keep outside code from changing the counts.
        /// </summary>
        public Counters Stats = new Counters();

        public event Action<RequestMessage> SendRequest;
        public event Action<RequestMessage, ResponseMessage> ReceiveResponse;
        public event Action<RequestMessage, ResponseMessageList> CommandExecuted;
        public event Action IsConnectedChanged;
        public event Action Connecting;

        public string Port { get; set; }
        private int _rate = 115200;
        /// <summary>
        /// A zero or negative rate falls back to 115200.
        /// </summary>
        public  int Rate { get { return _rate <= 0 ? 115200 : _rate; } set { _rate = value; } }

        SerialPort com1;
        bool crc;
        BinaryReader br;
        DateTime last_disconnect = DateTime.MinValue;
        bool _connected;
        protected object @lock = new object();
        /// <summary>
        /// Holds one frame: the read loop stops by 255 bytes and CRC mode adds two, so at most 257
        /// bytes are written.
        /// </summary>
        byte[] read_buffer = new byte[260];

        public Connection()
        {
            // Logging to Log is subscribed here, before any user handler, so it runs first.
            SendRequest += logRequest;
            ReceiveResponse += logResponse;
        }


        private readonly Random random = new Random();
        public bool IsConnected
        {
            get { return _connected; }
            // Raises IsConnectedChanged only when the value actually changes; a throwing handler
            // is logged and swallowed, and the new state still stands.
            private set
            {
                lock (@lock)
                {
                    if (_connected != value)
                    {
                        _connected = value;
                        var d = IsConnectedChanged;
                        if (d != null)
                        {
                            try
                            {
                                d();
                            }
                            catch (Exception e)
                            {
                                debug("Connected={0} exception: {1}", value, e);
                            }
                        }
                    }
                }
            }
        }
        public bool CRC
        {
            get
            {
                return crc;
            }

            // With the port open the device is told first through SetCRC, which also stores the
            // flag; with it closed the flag is only stored, and UU applies it after the next
            // connect.
            set
            {
                debug("CRC={0}", value);
                if (IsOpen)
                    SetCRC(value);
                crc = value;
            }
        }
        #region Open & Close
        public bool IsOpen
        {
            get
            {
                try
                {
                    // Any exception from the port reads as closed.
                    return com1 != null && com1.IsOpen;
                }
                catch
                {
                    return false;
                }
            }
        }
        public void Open()
        {
            Open(TimeSpan.Zero);
        }

        /// <summary>
        /// True between Open and Close; Reconnect and Command reopen the port only while it is set.
        /// </summary>
        bool connection_state_logical;
        public virtual void Open(TimeSpan timeout)
        {
			connection_state_logical = true;
			_open(timeout);
        }
        void _open()
        {
            _open(TimeSpan.FromMilliseconds(1));
        }
        /// <summary>
        /// Retries _open_once until the deadline passes and then rethrows the last failure. Each
        /// failure runs _disconnect, which stamps last_disconnect, so every retry first sleeps
        /// about 3 s. A zero or 1 ms timeout therefore gives one attempt in practice.
        /// </summary>
        void _open(TimeSpan timeout)
        {
            lock (@lock)
            {
                var end = DateTime.UtcNow + timeout;
                while (true)
                {
                    try
                    {
                        _open_once();
                        return;
                    }
                    catch (Exception)
                    {
                        if (DateTime.UtcNow > end)
                            throw;
                    }
                }

            }
        }
        /// <summary>
        /// Skips the 1 s pause after the CTS handshake.
        /// </summary>
        public bool FastOpen { get; set; }
        void _open_once()
        {
            try
            {
                debug("connecting...");
                // Example: if the last disconnect was 1.2 s ago, this sleeps the remaining 1.8 s
                // before opening.
                var d = DateTime.UtcNow - last_disconnect;
                if (d < wait_before_reconnect)
                {
                    var w = wait_before_reconnect.Subtract(d);
                    debug("Ожидание: {0:N1}с", w.TotalSeconds);
                    Thread.Sleep(w);
                }
                // Lets Command see an open in progress so it does not start another one.
                IsConnecting = true;
                // 8 data bits, even parity and two stop bits. The 5000 ms ReadTimeout is replaced
                // by each receive_response.
                com1 = new SerialPort(Port, Rate, Parity.Even, 8, StopBits.Two)
                {
                    ReadTimeout = 5000,
                    WriteTimeout = 2000,
                };
                debug("Открытие порта {0}, {1}", Port, Rate);
                com1.Open();
                debug("Порт {0} открыт", Port);
                // All reads go through this reader on the base stream, one byte at a time in
                // read_byte.
                br = new BinaryReader(com1.BaseStream);
                com1.TurboMode(SerialPortMode.Disable_DataReceived_Event);
                com1.ErrorReceived += (o, e) =>
                {
                    logger.Error("{0} event: {1}", Port, e.EventType);
                };
                // Order matters: handshake, optional settle pause, then the UU sync that sets CRC.
                // Only after that are Connecting and IsConnected raised, so handlers see a synced
                // link.
                wait_for_handshake();
                if (!FastOpen)
                    Thread.Sleep(wait_after_cts_handshake);
                UU();
                Connecting.InvokeIfNotNull();
                IsConnected = true;
                logger.Info("Соединение с ЭККР установлено");
            }
            catch (UnauthorizedAccessException e)
            {
                // Port access and I/O failures are wrapped as EkkrConnectionException. Every
                // failure path closes the port, so the next attempt starts from a closed port and
                // waits the reconnect delay.
                debug("Connect failed: {0}", e.GetType().Name);
                _disconnect();
                throw new EkkrConnectionException("Ошибка открытия соединения: " + e.Message, e);
            }
            catch (IOException e)
            {
                debug("Connect failed: {0}", e.GetType().Name);
                _disconnect();
                throw new EkkrConnectionException("Ошибка открытия соединения: " + e.Message, e);
            }
            catch (EkkrConnectionException e)
            {
                debug("Connect failed: {0}", e.GetType().Name);
                _disconnect();
                throw;
            }
            catch (Exception e)
            {
                debug("Connect failed: {0}", e.GetType().Name);
                _disconnect();
                throw;
            }
            finally
            {
                // Cleared on success and on failure alike.
                IsConnecting = false;
            }
        }
        /// <summary>
        /// Writes 'U' up to five times, 5 ms apart. From the second write on, it waits up to 800 ms
        /// for a reply ending in READY, read without a leading WAIT and without CRC. On READY it
        /// re-applies the stored CRC mode; a timeout just moves on to the next write, and after the
        /// fifth write the link counts as not established.
        /// </summary>
        void UU()
        {
            debug("UU");
            // Clears the request, so response handlers get null for these sync replies.
            current_request = null;
            for (int i = 1; i <= 5; ++i)
            {
                com1.Write("U");
                Thread.Sleep(5);
                if (i >= 2)
                {
                    try
                    {
                        var resp = receive_response(true, false, 800);
                        if (resp.ContainsMessage("READY"))
                        {
                            SetCRC(CRC);
                            return;
                        }
                    }
                    catch (EkkrOperationTimeoutException)
                    { }
                }
            }
            throw new EkkrOperationTimeoutException("Связь не уставновлена");
        }

        public void Close()
        {
            connection_state_logical = false;
            _disconnect();
        }
        /// <summary>
        /// Close errors are logged and ignored; the port reference is dropped either way.
        /// </summary>
        void _disconnect()
        {
            debug("Disconnect");
            if (com1 != null)
            {
                try
                {
                    debug("Закрытие {0}", this.com1.PortName);
                    if (this.com1.IsOpen)
                        this.com1.Close();
                }
                catch (Exception e)
                {
                    debug("Connection.Close: {0}", e.Message);
                }
                com1 = null;
            }
            // Feeds the reconnect delay in _open_once; clearing the timeout flag keeps a new link
            // from starting with a nop or SYNC probe.
            last_disconnect = DateTime.UtcNow;
            prev_command_timedout = false;
            IsConnected = false;
        }
        #endregion

        /// <summary>
        /// Does nothing after Close; otherwise closes and reopens under the lock with a single
        /// attempt.
        /// </summary>
        public void Reconnect()
        {
            if (connection_state_logical)
            {
                lock (@lock)
                {
                    _disconnect();
                    _open();
                }
            }
        }
        /// <summary>
        /// CSIN is sent framed without CRC, and the flag switches only after it succeeds. nop then
        /// exchanges an empty packet in the new mode.
        /// </summary>
        void SetCRC(bool b)
        {
            debug("SetCRC({0})", b);
            var msg = new RequestMessage { Text = b ? "CSIN1" : "CSIN0" };
            _command(msg, false, ekkr_response_timeout);
            crc = b;
            nop();
        }
        /// <summary>
        /// Raises DTR and polls CTS every 25 ms for up to 5 s; if CTS never comes up, the open
        /// still goes on.
        /// </summary>
        void wait_for_handshake()
        {
            var com = com1;
            com.DtrEnable = true; // enable handshake

            debug("Ожидание handshake...");
            var j = DateTime.Now + ctsHandshakeTimeout;
            while (DateTime.Now < j)
            {
                if (com.CtsHolding)
                    break;
                else
                    Thread.Sleep(25);
            }
            if (!com.CtsHolding)
            {
                debug("CTS так и не было установлено... Попытка продолжить без подтверждения установки связи");
            }
        }
        /// <summary>
        /// Drops unread and unsent bytes so leftovers from an earlier exchange are not read as part
        /// of the next reply.
        /// </summary>
        void wipe_buffers()
        {
            try
            {
                com1.DiscardInBuffer();
                com1.DiscardOutBuffer();
                var x = com1.BytesToRead;
            }
            catch (InvalidOperationException e)
            {
                throw new EkkrConnectionException(null, e);
            }
        }

        void send_request(RequestMessage request, bool with_crc)
        {
            try
            {
                OnSendCommand(request);
                var bytes = request.GetBytes(with_crc);
                send_packet(bytes);
            }
            catch (InvalidOperationException e)
            {
                // Carries the request text so the caller can tell which command failed.
                throw new EkkrConnectionException(null, e)
                {
                    EkkrCommand = request.Text,
                };
            }
        }
        void send_packet(byte[] pkt)
        {
            lock (@lock)
            {
                try
                {
                    // A closed or null port raises EkkrConnectionLostException rather than a null
                    // reference.
                    if (!IsOpen)
                        throw new EkkrConnectionLostException();
                    com1.Write(pkt, 0, pkt.Length);
                    Stats.Sent += pkt.Length;
                }
                catch (InvalidOperationException e)
                {
                    throw new EkkrConnectionException(null, e);
                }
            }
        }
        byte read_byte()
        {
            // Each call blocks for up to com1.ReadTimeout; on timeout the elapsed milliseconds are
            // logged.
            var moment = DateTime.UtcNow;
            try
            {
                var b = br.ReadByte();
                Stats.Received += 1;
                return b;
            }
            catch (TimeoutException e)
            {
                var d = DateTime.UtcNow - moment;
                debug("Превышено время ожидания ответа от ЭККР ({0:N0}ms)".Format(d.TotalMilliseconds));
                throw new EkkrOperationTimeoutException("Превышено время ожидания ответа от ЭККР", e);
            }
        }
        void wait_start_byte()
        {
            // Skips any bytes before the start marker; each read still obeys the port read
            // timeout.
            for (var b = read_byte(); b != Message.StartByte; b = read_byte())
            {
                logger.Trace("Неожиданный байт: {0:X2}", b);
            }
        }
        /// <summary>
        /// A frame is a start byte, the payload and a stop byte, followed by two CRC bytes in CRC
        /// mode. The returned segment points into read_buffer, which the next call overwrites.
        /// </summary>
        ArraySegment<byte> receive_packet(bool crcmode)
        {
            lock (@lock)
            {
                try
                {
                    wait_start_byte();
                    // The start byte is kept as part of the frame.
                    read_buffer[0] = Message.StartByte;
                    int wp = 1;
                    byte b;

                    do
                    {
                        b = read_byte();
                        read_buffer[wp++] = b;
                        // Stops a frame with no end marker from running past the buffer.
                        if (wp > 255) // ограничим если что-то не так
                            throw new EkkrConnectionException("Получен некорректный пакет");
                    } while (b != Message.StopByte);
                    // The two trailing bytes are read after the stop byte and their values are not
                    // checked here.
                    if (crcmode) // читаем CRC
                    {
                        read_buffer[wp++] = read_byte();
                        read_buffer[wp++] = read_byte();
                    }
                    return new ArraySegment<byte>(read_buffer, 0, wp);
                }
                catch (InvalidOperationException)
                {
                    throw new EkkrConnectionException();
                }
            }
        }
        /// <summary>
        /// Reads and drops every message until one whose text is exactly WAIT; none of these reach
        /// ReceiveResponse.
        /// </summary>
        ResponseMessage wait_WAIT(bool crcmode)
        {
            ResponseMessage m;
            do
            {
                m = receive_message(crcmode);
            }
            while (m.Text != "WAIT");
            return m;
        }
        /// <summary>
        /// With nowait false the reply must open with WAIT, and earlier messages are skipped. After
        /// that, every message up to and including READY is collected and reported. The timeout is
        /// written into com1.ReadTimeout, so it bounds each byte rather than the whole reply and
        /// stays in force for later reads.
        /// </summary>
        ResponseMessageList receive_response(bool nowait, bool crcmode, int timeout)
        {
            try
            {
                lock (@lock)
                {
                    var ans = new ResponseMessageList();
                    com1.ReadTimeout = timeout;

                    if (!nowait)
                    {
                        var m1 = wait_WAIT(crcmode);
                        // The WAIT message goes into the list but is not reported through
                        // ReceiveResponse.
                        ans.Add(m1);
                    }

                    ResponseMessage m;
                    do
                    {
                        m = receive_message(crcmode);
                        OnReceiveResponse(m);
                        ans.Add(m);
                    } while (!m.Text.In("READY"));
                    return ans;
                }
            }
            catch (InvalidOperationException)
            {
                throw new EkkrConnectionException();
            }
        }
        ResponseMessage receive_message(bool crcmode)
        {
            return new ResponseMessage(receive_packet(crcmode), crcmode);
        }
        void OnSendCommand(RequestMessage request)
        {
            // Remembered so OnReceiveResponse can pair each reply with its request.
            current_request = request;
            var d = SendRequest;
            if (d != null)
                try { d(request); }
                catch (DebugException e)
                {
                    if (e.InnerException != null)
                        throw e.InnerException;
                    else
                        throw;
                }
                catch { }
        }
        void OnReceiveResponse(ResponseMessage response_message)
        {
            var d = ReceiveResponse;
            if (d != null)
                try {
                    d(current_request, response_message); 
                }
                catch (DebugException e)
                {
                    if (e.InnerException != null)
                        throw e.InnerException;
                    else
                        throw;
                }
                catch { }
        }
        /// <summary>
        /// Sends an empty packet and waits up to 1 s for READY in the current CRC mode, wiping the
        /// buffers before and after. Timeouts reach the caller; other Ekkr errors are ignored.
        /// </summary>
        void nop()
        {
            try
            {
                lock (@lock)
                {
                    wipe_buffers();
                    current_request = null;
                    send_packet(Message.EmptyPacket);
                    receive_response(true, CRC, 1000);
                    wipe_buffers();
                }
            }
            catch (EkkrOperationTimeoutException)
            {
                throw;
            }
            catch (EkkrException)
            {
            }
        }

        /// <summary>
        /// Only disposes the port; unlike Close, it clears neither IsConnected nor the logical open
        /// state.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (com1 != null)
                    com1.Dispose();
            }
            catch (Exception e)
            {
                debug("Connection.Dispose error: {0}", e);
            }
        }



        RequestMessage current_request;
        void logResponse(RequestMessage msg, ResponseMessage obj)
        {
            log("> " + obj.Text);
        }
        void logRequest(RequestMessage obj)
        {
            log("< " + obj.Text);
        }
        void log(string msg)
        {
            if (Log != null)
                Log.WriteLine(msg);
        }
        void debug(string p, params object[] parameters)
        {
            logger.Debug(p, parameters);
        }
        void debug(string p)
        {
            logger.Debug(p);
        }


        /// <summary>
        /// After a timed-out command, the link is first checked with a SYNC echo, which disconnects
        /// on a mismatch. A dropped link is then reopened with one attempt, but only if Open was
        /// called and Close was not.
        /// </summary>
        public virtual ResponseMessageList Command(RequestMessage request)
        {
            lock (@lock)
            {
                if (prev_command_timedout)
                {
                    check_link();
                }
                if (!IsConnected && !IsConnecting)
                {
                    if (!connection_state_logical)
                        throw new EkkrDisconnectedException("Невозможно выполнить команду: нет соединения с ЭККР")
                        {
                            EkkrCommand = request.Text,
                        };
                    _open();
                }
                return _command(request, CRC, ekkr_response_timeout);
            }
        }

        /// <summary>
        /// 12 random bytes give 16 Base64 characters, so the request is 'SYNC ' plus 16 characters.
        /// The reply line starting with SYNC must match it exactly. A mismatch or any exception
        /// closes the port, and Command reopens it right after.
        /// </summary>
        void check_link()
        {
            var buf = new byte[12];
            random.NextBytes(buf);
            var syncdata = " " + Convert.ToBase64String(buf);
            var sync = "SYNC" + syncdata;
            try
            {
                var resp = _command(new RequestMessage { Text = sync }, CRC, ekkr_response_timeout);
                var tick = resp.GetMessageStartsWith("SYNC");
                if (tick.Text == sync)
                    return;
                _disconnect();
            }
            catch
            {
                _disconnect();
            }
        }
        /// <summary>
        /// The monitor is reentrant, so the nested locks in nop, send_packet and receive_response
        /// do not block. Steps: nop if the last command timed out, wipe the buffers, send, pause 2
        /// ms and collect WAIT through READY. It then raises CommandExecuted and clears the timeout
        /// flag, and fails on SOFTBLOCK or on an unsuccessful reply.
        /// </summary>
        ResponseMessageList _command(RequestMessage request, bool crcmode, int timeout)
        {
            try
            {
                lock (@lock)
                {
                    if (this.prev_command_timedout)
                    {
                        nop();
                    }
                    wipe_buffers();
                    send_request(request, crcmode);
                    Thread.Sleep(2);
                    var resp = receive_response(false, crcmode, timeout);
                    CommandExecuted.InvokeIfNotNull(request, resp);
                    // Reached whenever a full reply arrived, so even the error replies below clear
                    // the flag.
                    prev_command_timedout = false;
                    if (resp.ContainsMessage("SOFTBLOCK"))
                        throw new EkkrConnectionException("Ошибка связи (SOFTBLOCK)");
                    if (resp.IsSuccessful)
                        return resp;
                    else
                        throw new EkkrOperationErrorException(request, resp);
                }
            }
            catch (EkkrOperationTimeoutException)
            {
                // Marks the link as suspect: the next Command runs check_link, and _command runs
                // nop first.
                prev_command_timedout = true;
                throw;
            }
            catch (System.TimeoutException e)
            {
                prev_command_timedout = true;
                throw new EkkrOperationTimeoutException("Таймаут выполнения команды", e);
            }
        }
        public ResponseMessageList Command(string cmd_format, params object[] parameters)
        {
            return Command(string.Format(cmd_format, parameters));
        }
        public ResponseMessageList Command(string cmd)
        {
            return Command(new RequestMessage { Text = cmd });
        }
        /// <summary>
        /// The first four characters of cmd pick the reply, and the text after those four
        /// characters is returned. For example, cmd 'ABCD1' with reply 'ABCD42' returns '42'. A cmd
        /// shorter than four characters throws from Substring.
        /// </summary>
        public string GetValue(string cmd)
        {
            var ans = Command(cmd);
            var r = ans.GetMessageStartsWith(cmd.Substring(0, 4));
            return r.Text.Substring(4);
        }



        /// <summary>
        /// Formats the command, then returns the value part of its reply as GetValue does.
        /// </summary>
        public string GenericCommand(string cmdfmt, params object[] parameters)
        {
            return GetValue(string.Format(cmdfmt, parameters));
        }
        protected bool IsConnecting { get; set; }

        private bool prev_command_timedout;

        public TextWriter Log { get; set; }
    }
}
