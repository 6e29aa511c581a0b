/*
 * Keeps one TCP connection to a server and moves packets between it and the application. Connect
 * resolves the address and starts an asynchronous connect. Socket callbacks then send a
 * secret-number request, decode received bytes through _hs_recv, and queue each decoded packet or
 * event on _just_received. The application thread drains that queue with PopPacket, which
 * dispatches to the callback_app and callback_net objects given to init and finishes the handshake
 * when the secret-number response arrives. Outgoing packets are scrambled through _hs_send into
 * _send_buf and written by a chain of SendAsync calls, while UpdatePingCheck sends alive pings and
 * disconnects on silence; init must run before Connect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using static System.Net.WebRequestMethods;
using System.Threading;
using System.Linq;

namespace tortenia
{
    //
    // login server를 연결하기 위한 class.
    //
    class ls_handler
    {
        /// <summary>
        /// Receives the application-facing callbacks from process_packet, and the packet log lines
        /// from SendData.
        /// </summary>
        private callback_app   _app;
        private callback_net   _net;
        /// <summary>
        /// The current socket. Every completion handler compares its sender against this field and
        /// ignores any other socket, and reset sets it to null, so completions from a closed socket
        /// are dropped.
        /// </summary>
        protected Socket         _socket;
        private HSSendBuffer    _hs_send;
        /// <summary>
        /// True while a SendAsync is outstanding. Send returns early while it is set, so at most
        /// one send is in flight, and OnSend clears it before starting the next; it is read and
        /// written under the _send_buf lock.
        /// </summary>
        protected bool _sending;
        private HSRecvBuffer    _hs_recv;
        /// <summary>
        /// Count of raw bytes left in _recv_buf that have not yet formed a whole packet; Receive
        /// shrinks the next receive window by this amount.
        /// </summary>
        protected int _remian_recv_size;

        /// <summary>
        /// Taken by Disconnect so that concurrent teardowns from different callback threads run one
        /// at a time.
        /// </summary>
        public object           _cs = new object();
        private sv_info         _sv_info = new sv_info();
        private state           _state = new state();

        /// <summary>
        /// Scratch output of the scrambler, reused for every outgoing packet and only touched under
        /// the _send_buf lock.
        /// </summary>
        protected byte[]        _send_encripted = new byte[option.Init_Buffer_Size];
        /// <summary>
        /// Scrambled bytes waiting for the socket, in send order; OnSend removes sent bytes from
        /// the front.
        /// </summary>
        protected ArrayList     _send_buf = new ArrayList();

        /// <summary>
        /// Receives each decoded packet from recv_EndReadWaiting and is overwritten for every
        /// packet.
        /// </summary>
        protected byte[]        _recv_decripted = new byte[option.Init_Buffer_Size];
        /// <summary>
        /// Landing buffer for ReceiveAsync; its length bounds the pending bytes plus the newly
        /// received ones.
        /// </summary>
        protected byte[]        _recv_unit = new byte[option.Init_Buffer_Size];
        /// <summary>
        /// Raw received bytes that have not yet been consumed as whole packets.
        /// </summary>
        protected ArrayList     _recv_buf = new ArrayList();

        /// <summary>
        /// Time the last alive ping was sent; UpdatePingCheck measures the send interval from it.
        /// </summary>
        private DateTime        _real_send_last_ping_time = DateTime.Now;
        /// <summary>
        /// Time data was last received; UpdatePingCheck measures the silence timeout from it.
        /// </summary>
        private DateTime        _real_recv_last_ping_time = DateTime.Now;
        protected bool          _check_alive = true;
        protected bool          _is_mobile = true;

        /// <summary>
        /// Managed id of the thread that called init.
        /// </summary>
        private int             _thread_id = 0;

        //===========================================================================
        protected Queue<PacketObject>   _just_received = new Queue<PacketObject>(64);

        //===========================================================================
        // adapter layer connecting log
        public object _log_cs = new object();
        /// <summary>
        /// Per-stage connection timings filled in by add_connecting_log and summed on success.
        /// </summary>
        private _s_connecting_log _connecting_log = new _s_connecting_log();
        /// <summary>
        /// Time of the previous connecting-log entry; each new entry stores the milliseconds since
        /// this moment.
        /// </summary>
        private DateTime _last_connecting_log_time = DateTime.Now;
        //===========================================================================

        public bool check_alive()
        {
            return _check_alive;
        }

        /// <summary>
        /// Stores the address and port for the next Connect. When is_dns_ is true, get_ip_address
        /// resolves the name instead of parsing it as a literal address.
        /// </summary>
        public void set_sv_info(string ip_, int port_, bool is_dns_ = false)
        {
            _sv_info.set(ip_, port_, is_dns_);
        }

        /// <summary>
        /// Resolves the host name and picks one address by family preference. A DNS exception is
        /// logged rather than thrown; ipAddr then stays null and the method returns
        /// except_domain_to_ip_fail.
        /// </summary>
        private _e_error get_ip_address_for_dns(ref IPAddress ipaddr)
        {
            IPAddress[] ipAddr = null;
            try
            {
                ipAddr = Dns.GetHostAddresses(_sv_info._ip);
            }
            catch (Exception ex)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "GetHostAddresses func error. domain:" + _sv_info._ip + " err:" + ex.ToString()));
            }

            // An empty or failed lookup fails here, before any family is checked.
            if (ipAddr == null || ipAddr.Count() == 0) { return _e_error.except_domain_to_ip_fail; }

            // With IPv4 preferred, the first IPv4 address wins and IPv6 is used only when there is
            // none. The chosen address text is also stored in _sv_info._ip_addr, which OnSend and
            // OnReceive include in their error messages.
            if (option.is_use_ip4_first())
            {
                foreach (var x in ipAddr)
                {
                    if (x.AddressFamily == AddressFamily.InterNetwork) { ipaddr = x; _sv_info._ip_addr = x.ToString(); return _e_error.no_error; }
                }

                foreach (var x in ipAddr)
                {
                    if (x.AddressFamily == AddressFamily.InterNetworkV6) { ipaddr = x; _sv_info._ip_addr = x.ToString(); return _e_error.no_error; }
                }
            }
            else
            {
                // Otherwise the order is reversed: the first IPv6 address wins, and IPv4 is used
                // only when there is none.
                foreach (var x in ipAddr)
                {
                    if (x.AddressFamily == AddressFamily.InterNetworkV6) { ipaddr = x; return _e_error.no_error; }
                }

                foreach (var x in ipAddr)
                {
                    if (x.AddressFamily == AddressFamily.InterNetwork) { ipaddr = x; return _e_error.no_error; }
                }
            }

            {
                // Reached only when no returned address is IPv4 or IPv6. Each address is logged
                // with its index and family before the method fails.
                int i = 0;
                foreach (var x in ipAddr)
                {
                    push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "dns:" + _sv_info._ip + " ip:" + i.ToString() + " ip:" + x.ToString() + " type:" + x.AddressFamily.ToString()));
                    i++;
                }
            }

            return _e_error.except_domain_to_ip_fail;
        }

        /// <summary>
        /// Yields the address to connect to, through DNS when _is_dns is set and otherwise by
        /// parsing _ip as a literal. A parse failure is logged, leaves ipaddr null and returns
        /// except_get_ip_address_func.
        /// </summary>
        private _e_error get_ip_address(ref IPAddress ipaddr)
        {
            if (_sv_info._is_dns)
            {
                return get_ip_address_for_dns(ref ipaddr);
            }

            try
            {
                // For a literal, the text itself serves as the address shown in later error
                // messages.
                _sv_info._ip_addr = _sv_info._ip;
                ipaddr = IPAddress.Parse(_sv_info._ip);
            }
            catch (Exception ex)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "get_ip_address IPAddress.Parse func error. ip:" + _sv_info._ip + " err:" + ex.ToString()));
            }

            if (ipaddr == null)
            {
                return _e_error.except_get_ip_address_func;
            }

            return _e_error.no_error;
        }

        //
        // LSConnect call 전에 한번 호출 해야합니다.
        //
        public void init(callback_app app_, callback_net net_, bool is_mobile_, bool check_alive_)
        {
            this._app = app_;
            this._net = net_;
            this._is_mobile = is_mobile_;
            this._check_alive = check_alive_;

            // Both scrambler buffers are created here, so reset, Connect and every send depend on
            // init having run first.
            _hs_recv = new HSRecvBuffer();
            _hs_recv.InitBuf();

            _hs_send = new HSSendBuffer();
            _hs_send.InitBuf();

            _thread_id = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Returns the handler to idle after a disconnect. It drops the socket reference,
        /// reinitialises both scrambler buffers, and empties the raw receive bytes and the send
        /// queue together with their counters under their own locks. It then restarts both ping
        /// clocks and clears _state. _just_received is left untouched, so queued events, including
        /// the disconnect pushed next, still reach the application.
        /// </summary>
        private void reset()
        {
            this._socket = null;
            _hs_recv.InitBuf();
            lock (_recv_buf)
            {
                _recv_buf.Clear();
                _remian_recv_size = 0;
            }
            _hs_send.InitBuf();
            lock (_send_buf)
            {
                _send_buf.Clear();
                _sending = false;
            }

            this._real_send_last_ping_time = DateTime.Now;
            this._real_recv_last_ping_time = DateTime.Now;

            this._state.clear();
        }

        protected int get_received_cnt()
        {
            lock (_just_received)
            {
                return _just_received.Count;
            }
        }

        /// <summary>
        /// Returns null when the queue is empty, which can happen if clearReceived ran after
        /// PopPacket took its count.
        /// </summary>
        protected PacketObject pop_received()
        {
            lock (_just_received)
            {
                if (_just_received.Count > 0)
                {
                    return _just_received.Dequeue();
                }
            }
            return null;
        }

        /// <summary>
        /// Callable from any thread. _just_received is locked on itself for every access, and this
        /// is the only path by which socket callbacks, errors and relay events reach the
        /// application thread.
        /// </summary>
        public void push_received(PacketObject obj_)
        {
            lock (_just_received)
            {
                _just_received.Enqueue(obj_);
            }
        }

        public void clearReceived()
        {
            lock (_just_received)
            {
                _just_received.Clear();
            }
        }

        //===========================================================================

        public bool is_connected()
        {
            return _state.is_connected();
        }

        //
        //  LSConnect는 AppThread에서만 호출해야 합니다. 그래서, 소켓 콜백 함수에서는 호출하지 않습니다.
        //
        public _e_error Connect()
        {
            // A second Connect while a connection is being made or is already up is refused and
            // only logged.
            if (_state.get_state() != _e_state.closed)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "already connect call."));
                return _e_error.ER_ALREADY_CONNECT;
            }

            // Timing restarts here, so the stage times summed on success cover this attempt only.
            this.reset_connecting_log();

            this.add_connecting_log(_e_connecting_log.connecting_start);

            // The state is set before the try because Disconnect does nothing in the closed state.
            // This way a failure in any step below is torn down and reported as an ls_disconnect
            // event.
            _state.set_state(_e_state.connecting);

            try
            {
                IPAddress ipaddr = null;


                var result = this.get_ip_address(ref ipaddr);

                if (result != _e_error.no_error)
                {
                    throw new CustomException("get_ip_address error. err:" + result.ToString() + ", server:" + this._sv_info._ip);
                }

                this.add_connecting_log(_e_connecting_log.change_dns_to_ip, ipaddr.ToString() + ":" + this._sv_info._port);

                // The socket's address family must match the resolved address, so an IPv6 result
                // gets an IPv6 socket.
                _socket = new Socket(ipaddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                SocketAsyncEventArgs connectEventArgs = new SocketAsyncEventArgs();
                connectEventArgs.RemoteEndPoint = new IPEndPoint(ipaddr, _sv_info._port);
                connectEventArgs.Completed += OnConnect;
                // A false return means the connect finished synchronously and Completed will not
                // fire. On success the result is handed to OnConnect directly; a failure is
                // thrown.
                if (!_socket.ConnectAsync(connectEventArgs))
                {
                    if (connectEventArgs.SocketError == SocketError.Success)
                    {
                        this.OnConnect(_socket, connectEventArgs);
                    }
                    else
                    {
                        throw new CustomException("Socket ConnectAsync return false., server:" + _sv_info._ip + ", IP:" + ipaddr.ToString() + ", ipAddrFamily:" + ipaddr.AddressFamily.ToString() + ", ex:" + connectEventArgs.SocketError.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged, turned into an ls_disconnect event by Disconnect, and
                // also returned to the caller.
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "Connect exception ex:" + e.Message));

                this.Disconnect(_e_error.except_Connect_func, e.Message);
                return _e_error.except_Connect_func;
            }


            return _e_error.no_error;
        }


        /// <summary>
        /// Tears the connection down once. A handler that is already closed returns false and
        /// pushes nothing, so several failing callbacks produce a single ls_disconnect event.
        /// Shutdown errors are only logged, because Close and reset must still run. The event
        /// carries disconnectedType as param and lasterror as log text, which process_packet later
        /// passes to OnDisconnected, while _net is told directly inside the lock.
        /// </summary>
        public bool Disconnect(_e_error disconnectedType, string lasterror = "")
        {
            lock (_cs)
            {
                if (_state.get_state() == _e_state.closed) return false;

                if (_socket != null)
                {
                    try
                    {
                        _socket.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception ex)
                    {
                        push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "Network::Disconnect(disconnectedType:" + disconnectedType.ToString() + ", lasterror:" + lasterror + ") shutdown exception : " + ex.ToString()));
                    }
                    _socket.Close();
                }

                // reset runs before the event is pushed, so any completion that fires afterwards
                // sees a null socket and returns.
                reset();
                push_received(new PacketObject(_e_pk_event.ls_disconnect, 0, (int)disconnectedType, lasterror));

                _net.OnLSDisconnected();
            }

            return true;
        }

        /// <summary>
        /// Loads the four receive-direction values; it is called only from OnSecretNumRes, as is
        /// send_SetState below.
        /// </summary>
        void recv_SetState(uint dwState1, uint dwState2, uint dwState3, uint dwState4)
        {
            _hs_recv.SetState(dwState1, dwState2, dwState3, dwState4);
        }

        void send_SetState(uint dwState1, uint dwState2, uint dwState3, uint dwState4)
        {
            _hs_send.SetState(dwState1, dwState2, dwState3, dwState4);
        }

        /// <summary>
        /// Called periodically with the current time. It returns at once unless _state.is_state
        /// accepts the socket_connected and encrypted mask, and while the app is paused. When fully
        /// connected, it sends HSD_AlivePing once the send interval from option has passed. If
        /// alive checking is on, it then disconnects with ls_disconnect_by_ping after too long
        /// without received data.
        /// </summary>
        public void UpdatePingCheck(DateTime cur_date_, bool app_pause_)
        {
            if (!_state.is_state(_e_state.socket_connected | _e_state.encrypted)) return;

            if (app_pause_) return;

            double elapsed;

            if (_state.is_connected())
            {
                elapsed = (cur_date_ - _real_send_last_ping_time).TotalMilliseconds;
                // A negative elapsed time means the clock moved back, and it also triggers an
                // immediate ping that restarts the send timer.
                if (0 > elapsed || option.get_real_send_ping_time(_is_mobile) <= elapsed)
                {
                    _real_send_last_ping_time = cur_date_;
                    if (option.is_save_log_send_alive_ping())
                    {
                        push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "HSD_AlivePing " + elapsed.ToString() + "/" + option.get_real_send_ping_time(_is_mobile).ToString()));
                    }
                    HSD_AlivePing ping = new HSD_AlivePing();
                    send(ping);
                }
            }

            if (this.check_alive() == false)
            {
                return;
            }

            elapsed = (cur_date_ - _real_recv_last_ping_time).TotalMilliseconds;
            // For the receive timer, a negative gap restarts the timer instead of disconnecting.
            if (0 > elapsed)
            {
                this.ResetRecvPingTime();
                return;
            }

            // Until the handshake finishes, the allowed silence is doubled. If the expire time
            // were 10000 ms, up to 20000 ms could pass while still connecting.
            var interval = option.get_real_expire_ping_time(_is_mobile) * ((_state.is_connected()) ? 1 : 2);

            if (interval < elapsed)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "disconnected by alive ping(elapsedMs/maxMs: " + elapsed.ToString() + "/" + interval.ToString() + "), isMobile:" + _is_mobile.ToString() + ", state:" + _state.get_state().ToString()));

                // Disconnect queues the ls_disconnect event, so the application learns of it on
                // its next PopPacket.
                this.Disconnect(_e_error.ls_disconnect_by_ping);
            }
        }

        //
        // _send_buf lock을 걸고 호출해야 합니다.
        //
        _e_error Send()
        {
            // Sending is allowed in the connecting state so that handshake packets can go out
            // before the connection counts as connected.
            if (!_state.is_state(_e_state.connecting | _e_state.socket_connected)) return _e_error.not_connected;

            if (0 < _send_buf.Count)
            {
                // Only one SendAsync runs at a time. Bytes queued meanwhile are picked up by the
                // OnSend that ends the current send.
                if (_sending)
                {
                    return _e_error.no_error;
                }

                try
                {
                    this._sending = true;

                    // Each call sends at most Init_Buffer_Size bytes. If that limit were 4096 and
                    // 10000 bytes were queued, 4096 would go now, and OnSend would send the rest
                    // over later rounds after removing what was transferred.
                    int sendUnitSize = Math.Min(_send_buf.Count, option.Init_Buffer_Size);
                    SocketAsyncEventArgs sendEventArgs = new SocketAsyncEventArgs();
                    // The buffer is a snapshot of the whole queue, so later appends to _send_buf
                    // do not change the bytes in flight; only the first sendUnitSize bytes are
                    // sent.
                    sendEventArgs.SetBuffer((byte[])_send_buf.ToArray(typeof(byte)), 0, sendUnitSize);
                    sendEventArgs.UserToken = _socket;
                    sendEventArgs.Completed += OnSend;
                    // A synchronous completion raises no Completed event, so OnSend runs inline.
                    // The _send_buf lock it takes is already held by this thread, and C# locks
                    // allow re-entry.
                    if (!_socket.SendAsync(sendEventArgs))
                    {
                        if (sendEventArgs.SocketError == SocketError.Success)
                        {
                            this.OnSend(_socket, sendEventArgs);
                        }
                        else
                        {
                            throw new CustomException("Socket SendAsync Error:" + sendEventArgs.SocketError.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    // Clearing the flag lets a later Send try again; the caller decides whether to
                    // disconnect.
                    this._sending = false;
                    push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "Send func error. err:" + e.ToString()));
                    return _e_error.except_Send_func;
                }
            }
            return _e_error.no_error;
        }

        /// <summary>
        /// Handles completion of the connect. Callbacks for a socket other than the current one, or
        /// arriving after the state has left connecting, are dropped. On success it adds
        /// socket_connected to the state, restarts the receive clock and calls Receive with
        /// is_first set, which sends the secret-number request and starts the receive loop. Any
        /// failure disconnects with except_OnConnect_func.
        /// </summary>
        private void OnConnect(object sender, SocketAsyncEventArgs e)
        {
            Socket ls_socket = (Socket)sender;
            if (_socket != ls_socket)
            {
                this.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "[OnConnect] not match socket !! this:" + (_socket == null ? "null" : _socket.Handle.ToString()) + ", other:" + ls_socket.Handle.ToString()));
                return;
            }

            //
            // 연결 상태가 아니면(지연 처리된 콜백 무시)
            //
            if (_state.is_state(_e_state.connecting) == false) { return; }

            try
            {
                System.Net.EndPoint ep = e.RemoteEndPoint;

                if (_socket.Connected)
                {
                    this.ResetRecvPingTime();

                    // The OR keeps the connecting flag set alongside socket_connected, which the
                    // handshake checks in OnReceive still test.
                    this._state.set_state(this._state.get_state() | _e_state.socket_connected);
                    this.add_connecting_log(_e_connecting_log.socket_connected);

                    SocketAsyncEventArgs receiveEventArgs = new SocketAsyncEventArgs();
                    receiveEventArgs.UserToken = _socket;
                    receiveEventArgs.Completed += OnReceive;
                    var result = Receive(_socket, receiveEventArgs, true);
                    if (result != _e_error.no_error)
                    {
                        throw new CustomException("OnConnect Receive func Error. err:" + result.ToString() + ", IP:" + ep.ToString() + ", ipAddrFamily:" + ep.AddressFamily.ToString());
                    }
                }
                else
                {
                    throw new CustomException("Networker::OnConnect Error(Error:" + e.SocketError.ToString() + "), IP:" + ep.ToString() + ", ipAddrFamily:" + ep.AddressFamily.ToString());
                }
            }
            catch (CustomException ex)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, ex.Message == null ? "OnConnect throw" : ex.Message));

                this.Disconnect(_e_error.except_OnConnect_func, ex.Message == null ? "OnConnect throw" : ex.Message);
            }
        }

        /// <summary>
        /// Handles completion of one SendAsync. When bytes were sent, it clears _sending, removes
        /// that many bytes from the front of _send_buf and calls Send for the remainder, all under
        /// the _send_buf lock that Send requires. A closed socket or zero bytes counts as a
        /// failure, and while connecting the message adds the server and address. Any error
        /// disconnects with except_OnSend_func.
        /// </summary>
        private void OnSend(object sender, SocketAsyncEventArgs e)
        {
            Socket socket = (Socket)sender;
            // Completions from a socket that is no longer current are ignored.
            if (_socket != socket)
            {
                return;
            }

            try
            {
                if (socket.Connected && 0 < e.BytesTransferred)
                {
                    lock (_send_buf)
                    {
                        _sending = false;

                        // More bytes sent than are queued cannot be removed from the queue, so
                        // this is reported as an error and the connection is dropped.
                        if (e.BytesTransferred > _send_buf.Count)
                        {
                            throw new CustomException(string.Format("OnSend Error: BytesTransferred({0}), SendBufCnt:{1}).", e.BytesTransferred, _send_buf.Count));
                        }

                        _send_buf.RemoveRange(0, e.BytesTransferred);

                        _e_error result = _e_error.no_error;
                        if ((result = Send()) != _e_error.no_error)
                        {
                            throw new CustomException("OnSend Send func Error. err:" + result.ToString());
                        }
                    }
                }
                else
                {
                    if (_state.is_state(_e_state.connecting))
                    {
                        throw new CustomException("OnSend Error(Error:" + e.SocketError.ToString() + ", SentBytes:" + e.BytesTransferred + ", state:" + _state.get_state().ToString() + " sv:" + this._sv_info._ip + " ip:port:" + this._sv_info._ip_addr + ":" + this._sv_info._port + ")");
                    }
                    else
                    {
                        throw new CustomException("OnSend Error(Error:" + e.SocketError.ToString() + ", SentBytes:" + e.BytesTransferred + ", state:" + _state.get_state().ToString() + ")");
                    }
                }
            }
            catch (CustomException ex)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, ex.Message == null ? "OnSend throw" : ex.Message));

                this.Disconnect(_e_error.except_OnSend_func);
            }
        }

        /// <summary>
        /// Handles completion of one ReceiveAsync. New bytes are appended to _recv_buf and handed
        /// to _hs_recv. Each whole packet it can decode is copied out, wrapped in a recv_packet
        /// PacketObject and queued for the application thread. The count of leftover bytes is
        /// saved, and the next receive is posted with the same event args. Zero bytes, which is how
        /// a peer close is reported, or a socket error disconnects with except_OnRecv_func.
        /// </summary>
        private void OnReceive(object sender, SocketAsyncEventArgs e)
        {
            Socket socket = (Socket)sender;
            if (_socket != socket)
            {
                return;
            }

            try
            {
                if (socket.Connected && 0 < e.BytesTransferred)
                {
                    //=========================================
                    // add buffer.
                    recv_AddReadSize(_recv_unit, (uint)e.BytesTransferred);
                    //=========================================

                    //=========================================
                    // ping check.
                    ResetRecvPingTime();
                    // recv_EndReadWaiting returns 0 when no further complete packet is buffered,
                    // which ends the loop.
                    int len_message = 0;
                    while (0 < (len_message = recv_EndReadWaiting(_recv_decripted)))
                    {
                        // The decoded header holds the body size in bytes 0-1, the high id in
                        // bytes 2-3 and the low id in bytes 4-5; process_packet reads the same
                        // offsets.
                        ushort usBodySize = System.BitConverter.ToUInt16(_recv_decripted, 0);
                        ushort usHeaderHigh = System.BitConverter.ToUInt16(_recv_decripted, 2);
                        ushort usHeaderLow = System.BitConverter.ToUInt16(_recv_decripted, 4);

                        // 패킷 오브젝트를 만든 후 큐에 push.
                        PacketObject recvd_packet = new PacketObject(_e_pk_event.recv_packet, 0, 0, "");
                        recvd_packet.SetBytes(_recv_decripted, usBodySize);

                        // 시크릿 넘버가 날라 온 패킷이 있으면 체크.
                        if (_state.is_state(_e_state.connecting) && (packet.HSD_PK_SYSTEM == usHeaderHigh) && (packet.HSD_PK_RES_SECRET_NUM == usHeaderLow))
                        {
                            // The secret-number response is only timed here. It is applied later,
                            // on the application thread, by process_packet.
                            this.add_connecting_log(_e_connecting_log.recv_SecretNumRes);
                        }

                        // main thread에서 처리하게 메시지 큐에 넣는다.
                        push_received(recvd_packet);
                    }

                    // Leftover bytes belong to a packet that is not yet complete, and their count
                    // limits the next receive window.
                    lock (_recv_buf)
                    {
                        if (0 == _recv_buf.Count)
                        {
                            _remian_recv_size = 0;
                        }
                        else
                        {
                            _remian_recv_size = _recv_buf.Count;
                        }
                    }
                    //=========================================

                    if (0 > len_message)
                    {
                        throw new CustomException("recv_EndReadWaiting Error(Code:" + len_message.ToString() + ")");
                    }

                    // Reposting with the same event args keeps exactly one receive outstanding for
                    // this socket.
                    var result = Receive(socket, e, false);

                    if (result != _e_error.no_error)
                    {
                        throw new CustomException("OnReceive Receive func Error. err:" + result.ToString());
                    }
                }
                else
                {
                    if (_state.is_state(_e_state.connecting))
                    {
                        throw new CustomException("OnReceive Error(Error:" + e.SocketError.ToString() + ", RecvBytes:" + e.BytesTransferred + ", state:" + _state.get_state().ToString() + " sv:" + this._sv_info._ip + " ip:port:" + this._sv_info._ip_addr + ":" + this._sv_info._port + ")");
                    }
                    else
                    {
                        throw new CustomException("OnReceive Error(Error:" + e.SocketError.ToString() + ", RecvBytes:" + e.BytesTransferred + ", state:" + _state.get_state().ToString() + ")");
                    }
                }
            }
            catch (CustomException ex)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, ex.Message == null ? "OnReceive throw" : ex.Message));

                this.Disconnect(_e_error.except_OnRecv_func);
            }
        }

        /// <summary>
        /// Called on the application thread to deliver queued events and packets. It takes the
        /// count first and processes only that many, so items pushed while handlers run, such as
        /// the disconnect from a failed send, wait for the next call. It returns false when nothing
        /// was queued or the queue emptied early, and true otherwise.
        /// </summary>
        public bool PopPacket()
        {
            int len = get_received_cnt();

            if (len == 0)
            {
                return false;
            }

            for (int i = 0; i < len; i++)
            {
                PacketObject po = pop_received();
                if (po == null)
                {
                    return false;
                }

                process_packet(po);
            }

            return true;
        }

        ///////////////////////////////////////////////////////////////////////////////////////
        bool process_packet(PacketObject po)
        {
            // Events come first. Connect, disconnect, relay session changes, error logs and pause
            // end each map onto one callback_app method; anything else is a received packet.
            if (_e_pk_event.ls_connect == po._event_type)
            {
                this._app.OnConnected(po._param1);
            }
            else if (_e_pk_event.ls_disconnect == po._event_type)
            {
                this._app.OnDisconnected((_e_error)po._param1, po._log);
            }
            else if (_e_pk_event.session_connect == po._event_type)
            {
                this._app.OnRelayConnected(po._gc_key);
            }
            else if (_e_pk_event.session_disconnect == po._event_type)
            {
                this._app.OnRelayDisconnected(po._gc_key, po._param1 != 0 ? true : false);
            }
            else if (_e_pk_event.error_log == po._event_type)
            {
                this._app.OnErrorLog(po._log);
            }
            else if (_e_pk_event.pause_end == po._event_type)
            {
                this._app.OnPauseEnd(po._param1);
            }
            else
            {
                // 버퍼 정보를 읽고.
                byte[] bytes = po.GetBytes();
                // Layout read here: a 2-byte size, a 2-byte high id, a 2-byte low id, 2 skipped
                // bytes, a relay flag byte at offset 8, a close flag byte at offset 9 and, for
                // relayed packets, an 8-byte key at offset 10.
                int read_offset = 0;

                read_offset += sizeof(System.UInt16);
                ushort usHeaderHigh = System.BitConverter.ToUInt16(bytes, read_offset);
                read_offset += sizeof(System.UInt16);
                ushort usHeaderLow = System.BitConverter.ToUInt16(bytes, read_offset);
                read_offset += sizeof(System.UInt16);
                read_offset += sizeof(System.UInt16);
                byte byIsRelaySend = bytes[read_offset]; read_offset += sizeof(System.Byte);
                bool bIsClose = System.Convert.ToBoolean(bytes[read_offset]); read_offset += sizeof(System.Byte);

                // A zero relay flag marks a packet sent directly by the server. System packets
                // other than the alive ping and the secret-number response fall through to
                // _app.OnRecved, like ordinary packets.
                if (byIsRelaySend == 0)
                {
                    // 내부에서 사용하는 패킷인 경우.
                    if (packet.HSD_PK_SYSTEM == usHeaderHigh)
                    {
                        // The alive ping is consumed here and never reaches the app.
                        if (packet.HSD_PK_ALIVE_PING == usHeaderLow)
                        {
                            return true;
                        }
                        else if (packet.HSD_PK_RES_SECRET_NUM == usHeaderLow)
                        {
                            // The handshake completes on this thread: OnSecretNumRes installs the
                            // received values and sends the confirmation.
                            MPSC_SecretNumRes res = new MPSC_SecretNumRes();
                            res.read(po);

                            OnSecretNumRes(res.dwSecretNum);

                            return true;
                        }
                    }
                    // 중계에 실패한 패킷 정보를 송신한 패킷인 경우.
                    else if (packet.HSD_PK_ERROR == usHeaderHigh)
                    {
                        this._app.OnRecvedError(usHeaderLow, po);
                        return true;
                    }
                    else if (packet.HSD_PK_RELAY == usHeaderHigh)
                    {
                        // Relay-category packets without the relay flag go to _net with key 0.
                        return this._net.OnRelayRecv(0, bIsClose, usHeaderHigh, usHeaderLow, po);
                    }

                    // app 객체에 메시지를 보낸다.
                    return this._app.OnRecved(usHeaderHigh, usHeaderLow, po);
                }
                else
                {
                    // With the relay flag set, the sender's key follows the two flag bytes, at the
                    // offset SendData(PacketObject) uses when writing a relay key.
                    long gc_key_ = System.BitConverter.ToInt64(bytes, read_offset); read_offset += sizeof(System.Int64);

                    return this._net.OnRelayRecv(gc_key_, bIsClose, usHeaderHigh, usHeaderLow, po);
                }
            }

            return true;
        }
        ///////////////////////////////////////////////////////////////////////////////////////
        public _e_error send(pk_encoder packet_)
        {
            // All four public send methods share one rule: they refuse until the handshake
            // completes, and any SendData failure is logged and closes the connection. A failed
            // send therefore also produces an ls_disconnect event.
            if (_state.is_connected() == false)
            {
                return _e_error.not_connected;
            }

            var result = SendData(false, 0, packet_);

            if (result != _e_error.no_error)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "ls_handler::send1 err"));

                this.Disconnect(result);
            }

            return result;
        }

        public _e_error send(PacketObject pk_obj_)
        {
            if (_state.is_connected() == false)
            {
                return _e_error.not_connected;
            }

            var result = SendData(false, 0, pk_obj_);

            if (result != _e_error.no_error)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "ls_handler::send2 err"));

                this.Disconnect(result);
            }

            return result;
        }

        public _e_error send_relay(long key_, pk_encoder packet_)
        {
            if (_state.is_connected() == false)
            {
                return _e_error.not_connected;
            }

            // key_ is written into the packet by relay_write inside SendData.
            var result = SendData(true, key_, packet_);

            if (result != _e_error.no_error)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "ls_handler::send3 err"));

                this.Disconnect(result);
            }

            return result;
        }

        public _e_error send_relay(long key_, PacketObject pk_obj_)
        {
            if (_state.is_connected() == false)
            {
                return _e_error.not_connected;
            }

            var result = SendData(true, key_, pk_obj_);

            if (result != _e_error.no_error)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "ls_handler::send4 err"));

                this.Disconnect(result);
            }

            return result;
        }

        /// <summary>
        /// Serialises packet_ with write, or with relay_write when relaying, then scrambles the
        /// bytes and queues them for Send. It skips the public is_connected check, which is why the
        /// handshake packets in Receive and OnSecretNumRes call it directly. A failure returns
        /// send_make or the scrambler's error without disconnecting.
        /// </summary>
        private _e_error SendData(bool relay_, long key_, pk_encoder packet_)
        {
            // System and relay packets are kept out of the packet log.
            if (packet.HSD_PK_SYSTEM != packet_.high &&
                packet.HSD_PK_RELAY != packet_.high)
            {
                _app.OnPacketLog("SendPacket H:" + packet_.high + " L:" + packet_.low);
            }

            PacketObject po = new PacketObject(_e_pk_event.send_packet);

            ArrayList writebuf = po.GetWriteBuffer();

            if (relay_)
            {
                if (packet_.relay_write(key_, writebuf) == false) { return _e_error.send_make; }
            }
            else
            {
                if (packet_.write(writebuf) == false) { return _e_error.send_make; }
            }

            byte[] send_buf_ = (byte[])writebuf.ToArray(typeof(byte));

            _e_error err = _e_error.no_error;

            // Scrambling and appending share one lock, so concurrent senders cannot interleave
            // their use of _hs_send and _send_encripted. Packets therefore enter the queue in the
            // order they were scrambled.
            lock (this._send_buf)
            {
                uint size_ = 0;

                if ((err = send_ScramblePacket(send_buf_, (uint)po.GetWriteBuffer().Count, _send_encripted, ref size_)) == _e_error.no_error)
                {
                    // The stream over the reused buffer is cut to size_, so only this packet's
                    // scrambled bytes are queued.
                    MemoryStream streamResult = new MemoryStream(_send_encripted, 0, _send_encripted.Length);
                    streamResult.Position = 0;
                    streamResult.SetLength(size_);
                    _send_buf.AddRange(streamResult.ToArray());

                    err = Send();
                }
            }

            return err;
        }

        /// <summary>
        /// Sends a packet that is already built; missing or empty bytes return send_make. When
        /// relaying, the 8 key bytes are passed to ConvertBytes with offset 10, the offset at which
        /// process_packet reads relay keys. The rest matches the other overload.
        /// </summary>
        private _e_error SendData(bool relay_, long key_, PacketObject pk_obj_)
        {
            if (pk_obj_.GetBytes() == null || pk_obj_.GetBytes().Length <= 0) { return _e_error.send_make; }

            //
            // 리레이로 정보를 송신하는 경우.
            //
            if (relay_)
            {
                PacketObject new_packet = new PacketObject(_e_pk_event.send_packet);

                ArrayList writebuf = new_packet.GetWriteBuffer();

                // 중계 클라이언트 정보를 저장.
                writebuf.AddRange(BitConverter.GetBytes(key_));

                byte[] wb_ = (byte[])writebuf.ToArray(typeof(byte));

                pk_obj_.ConvertBytes(wb_, 10, new_packet.GetWriteBuffer().Count);
            }

            _e_error err = _e_error.no_error;

            lock (this._send_buf)
            {
                uint size_ = 0;

                if ((err = send_ScramblePacket(pk_obj_.GetBytes(), (uint)pk_obj_.GetBytes().Length, _send_encripted, ref size_)) == _e_error.no_error)
                {
                    MemoryStream streamResult = new MemoryStream(_send_encripted, 0, _send_encripted.Length);
                    streamResult.Position = 0;
                    streamResult.SetLength(size_);
                    _send_buf.AddRange(streamResult.ToArray());

                    err = Send();
                }
            }

            return err;
        }

        // thread unsafe
        private _e_error send_ScramblePacket(byte[] pMemory, uint dwSize, byte[] pResultMemory, ref uint size_)
        {
            // Runs ScramblePacket on _hs_send and copies its output into pResultMemory, setting
            // size_. It returns send_scramble_fail when scrambling fails and
            // send_scramble_critical when scrambling succeeds but yields no bytes; callers hold
            // the _send_buf lock.
            if (_hs_send.ScramblePacket(pMemory, dwSize))
            {
                Buffer.BlockCopy((byte[])_hs_send.lpPacket.ToArray(typeof(byte)), 0, pResultMemory, 0, _hs_send.lpPacket.Count);
                size_ = (uint)_hs_send.lpPacket.Count;

                if (0 == size_) return _e_error.send_scramble_critical;

                return _e_error.no_error;
            }

            return _e_error.send_scramble_fail;
        }

        //////////////////////////////////////////////////////////////////////////
        protected void OnSecretNumRes(uint[] secret_num)
        {
            //
            // 받은 메시지에 들어있는 배열은 서버에겐 recv, send가 반대인 순서가 됨.
            //
            // recv state
            recv_SetState(secret_num[0], secret_num[1], secret_num[2], secret_num[7]);

            // send state
            send_SetState(secret_num[3], secret_num[4], secret_num[5], secret_num[6]);

            // The values for both directions are installed before the confirmation below goes out
            // through _hs_send.
            this.add_connecting_log(_e_connecting_log.proc_SecretNumRes);

            //
            // 서버에 완료 응답을 보낸다.
            MPCS_SecretCLRPT ptr_req = new MPCS_SecretCLRPT();
            // SendData is called directly because the state is not yet connected, and the public
            // send would refuse.
            _e_error result = this.SendData(false, 0, ptr_req);
            if (result != _e_error.no_error)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "ls_handler::OnSecretNumRes err"));

                this.Disconnect(result);
                return;
            }

            this.add_connecting_log(_e_connecting_log.connected);

            // This is the sum of the stage times from reset_connecting_log until now, in
            // milliseconds. It reaches OnConnected as the ls_connect event's param.
            long total_intv = this.get_total_connectiong_interval();

            // The state is replaced with connected, which the public send methods and the ping
            // sender require.
            this._state.set_state(_e_state.connected);
            push_received(new PacketObject(_e_pk_event.ls_connect, 0, total_intv));

            // Both ping clocks restart, so the first alive ping and the silence timeout count from
            // the moment of connection.
            this._real_send_last_ping_time = DateTime.Now;

            this.ResetRecvPingTime();
        }

        //
        // thread unsafe
        //
        int recv_EndReadWaiting(byte[] lpResultMemory)
        {
            // EndReadWaiting gives the raw length of the next complete packet, or 0 or less when
            // there is none. That raw length is removed from _recv_buf, while the return value is
            // the decoded length taken from recvPacketData.
            int len = this._hs_recv.EndReadWaiting();
            if (0 >= len)
            {
                return 0;
            }

            //
            // 받은 패킷을 해석, 버퍼 데이터를 삭제
            //
            lock (_recv_buf)
            {
                // A length above the packet maximum or above the buffered count is rejected. The
                // exception reaches OnReceive, which disconnects.
                if (HSSendBuffer.HSD_RPK_MAX_SIZE < len || _recv_buf.Count < len)
                {
                    throw new CustomException("[recv_EndReadWaiting] len_message overflow !! len_message:" + len + " _recv_buf.Count:" + _recv_buf.Count);
                }

                Buffer.BlockCopy((byte[])_hs_recv.recvPacketData.ToArray(typeof(byte)), 0, lpResultMemory, 0, _hs_recv.recvPacketData.Count);
                _recv_buf.RemoveRange(0, len);
            }

            return _hs_recv.recvPacketData.Count;
        }

        //
        // thread unsafe
        //
        void recv_AddReadSize(byte[] pMemory, uint dwSize)
        {
            lock (_recv_buf)
            {
                // Appends the dwSize new bytes, then hands _hs_recv a fresh copy of everything
                // pending, so it always sees the whole unconsumed stream from its start.
                MemoryStream streamResult = new MemoryStream(pMemory, 0, (int)dwSize);
                streamResult.Position = 0;
                streamResult.SetLength(dwSize);
                _recv_buf.AddRange(streamResult.ToArray());

                _hs_recv.ClearRecvData();
                _hs_recv.AddRecvData((byte[])_recv_buf.ToArray(typeof(byte)));
            }
        }

        /// <summary>
        /// Posts one ReceiveAsync into _recv_unit. On the first call after connecting, it first
        /// sends the secret-number request and records its time, returning that send error if it
        /// fails. A synchronous completion is processed inline by OnReceive; any other failure is
        /// logged and returned as except_Receive_func.
        /// </summary>
        private _e_error Receive(Socket socket_, SocketAsyncEventArgs e_, bool is_first_)
        {
            if (is_first_)
            {
                MPCS_SecretNumReq ptr_req = new MPCS_SecretNumReq();
                _e_error send_result = SendData(false, 0, ptr_req);
                if (send_result != _e_error.no_error)
                {
                    return send_result;
                }
                this.add_connecting_log(_e_connecting_log.send_SecretNumReq);
            }

            try
            {
                lock (_recv_buf)
                {
                    // The window shrinks by the pending count, so pending plus new bytes never
                    // exceed _recv_unit's length. If that length were 4096 with 100 bytes pending,
                    // at most 3996 would be read.
                    e_.SetBuffer(_recv_unit, 0, _recv_unit.Length - _remian_recv_size);
                }
                if (!socket_.ReceiveAsync(e_))
                {
                    if (e_.SocketError == SocketError.Success)
                    {
                        this.OnReceive(socket_, e_);
                    }
                    else
                    {
                        throw new CustomException("Socket ReceiveAsync Error:" + e_.SocketError.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "Receive Exception! err:" + e.ToString()));
                return _e_error.except_Receive_func;
            }

            return _e_error.no_error;
        }

        //////////////////////////////////////////////////////////////////////////
        //
        // relay server를 통한 연결 관련 함수.
        //
        public bool OnRelayConnected(long gc_key_)
        {
            // Relay session changes are queued like other events, so the application sees them on
            // its own thread. The close flag travels as 1 or 0 in param1, and process_packet turns
            // it back into a bool.
            push_received(new PacketObject(_e_pk_event.session_connect, gc_key_));
            return true;
        }

        public bool OnRelayDisconnected(long gc_key_, bool is_close_socket_)
        {
            push_received(new PacketObject(_e_pk_event.session_disconnect, gc_key_, (is_close_socket_ == false ? 0 : 1)));
            return true;
        }

        //
        // 레이턴시 스파이크 대책
        public void ResetRecvPingTime()
        {
            // Called on connect, on every receive, after the handshake and when the clock moves
            // back, so the timeout in UpdatePingCheck counts from the latest sign of life.
            this._real_recv_last_ping_time = DateTime.Now;
        }

        //
        // 주기적으로 백그라운드 상태 정보를 보낸다.
        public _e_error send_app_background(bool is_background_)
        {
            // Goes through send, so before the handshake completes it only returns not_connected.
            HSD_APP_BACKGROUND_REQ ptr_req = new HSD_APP_BACKGROUND_REQ(is_background_);
            return this.send(ptr_req);
        }

        //===========================================================================
        // safe.
        //
        void reset_connecting_log()
        {
            // All connecting-log access locks _log_cs, because stages are recorded from both
            // socket callbacks and the application thread.
            lock (_log_cs)
            {
                _connecting_log.reset();
                _last_connecting_log_time = DateTime.Now;
            }
        }

        void add_connecting_log(_e_connecting_log log_ty_, string param_ = "")
        {
            lock (_log_cs)
            {
                // Each stage stores the milliseconds since the previous entry, not since the
                // start. Entries at 0, 30 and 250 ms after the reset store 0, 30 and 220.
                DateTime current = DateTime.Now;
                TimeSpan ts = current - _last_connecting_log_time;
                long millisec_ = (long)ts.TotalMilliseconds;

                switch (log_ty_)
                {
                    case _e_connecting_log.connecting_start: _connecting_log._10_connecting_start_times = millisec_; break;
                    case _e_connecting_log.change_dns_to_ip: _connecting_log._20_change_dns_to_ip_times = millisec_; _connecting_log._20_change_dns_to_ip_times_param = param_; break;
                    case _e_connecting_log.socket_connected: _connecting_log._30_socket_connected_times = millisec_; break;
                    case _e_connecting_log.send_SecretNumReq: _connecting_log._40_send_SecretNumReq_times = millisec_; break;
                    case _e_connecting_log.recv_SecretNumRes: _connecting_log._50_recv_SecretNumRes_times = millisec_; break;
                    case _e_connecting_log.proc_SecretNumRes: _connecting_log._60_proc_SecretNumRes_times = millisec_; break;
                    case _e_connecting_log.connected: _connecting_log._90_connected_times = millisec_; break;
                }

                _last_connecting_log_time = current;
            }
        }

        long get_total_connectiong_interval()
        {
            lock (_log_cs)
            {
                // Adding the gaps gives the elapsed time from reset_connecting_log to the latest
                // stage: 0 + 30 + 220 = 250 ms for the example above.
                return ((long)0
                    + _connecting_log._10_connecting_start_times
                    + _connecting_log._20_change_dns_to_ip_times
                    + _connecting_log._30_socket_connected_times
                    + _connecting_log._40_send_SecretNumReq_times
                    + _connecting_log._50_recv_SecretNumRes_times
                    + _connecting_log._60_proc_SecretNumRes_times
                    + _connecting_log._90_connected_times
                    );
            }
        }

        public _s_connecting_log get_connecting_log()
        {
            lock (_log_cs)
            {
                // A new _s_connecting_log is built from the current one while the lock is held, so
                // the caller does not read the fields while another thread updates them.
                return new _s_connecting_log(_connecting_log);
            }
        }
        //===========================================================================
    }
}
