using System;
using System.Collections.Generic;
using System.Threading;

namespace tortenia
{
    /// <summary>
    /// Keeps the relay sessions (tunnels), keyed by gc key, on top of one ls_handler. Every access
    /// to the session list here takes _ls._cs, except OnLSDisconnected.
    /// </summary>
    public class Networker : callback_net
    {
        private List<tunnel> _gc_lists = new List<tunnel>();
        private callback_app _app;
        private ls_handler _ls;
        private bool _is_mobile;
        private Thread _alive_thread = null;
        private bool _app_pause = false;

        /// <summary>
        /// _ls must be set up before the thread starts, because proc_alive calls _ls at once. If
        /// the thread cannot start, the error is queued as an error_log packet and no ping checks
        /// or turning pings run.
        /// </summary>
        public void Initialize(callback_app app_, bool is_mobile_, bool check_alive_)
        {
            _is_mobile = is_mobile_;
            _app = app_;
            _ls = new ls_handler();
            _ls.init(app_, this, is_mobile_, check_alive_);

            try
            {
                _alive_thread = new Thread(proc_alive);
                _alive_thread.IsBackground = true;
                _alive_thread.Start();
            }
            catch (System.Exception e)
            {
                _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "Networker::Initialize() err:" + e.Message));
                _alive_thread = null;
            }
        }

        /// <summary>
        /// Abort raises ThreadAbortException inside proc_alive, whose catch queues an error_log
        /// entry. Join waits for the thread to end, and the null makes a second call do nothing.
        /// </summary>
        public void Terminate()
        {
            if (_alive_thread != null)
            {
                _alive_thread.Abort();
                _alive_thread.Join();
                _alive_thread = null;
            }
        }

        /// <summary>
        /// Only stores the server info and always returns true; ls_connect opens the connection.
        /// </summary>
        public bool ls_create(string ip_, int port_, bool is_dns_ = false)
        {
            _ls.set_sv_info(ip_, port_, is_dns_);
            return true;
        }
        public _e_error ls_connect()
        {
            // Packets still queued from an earlier connection are dropped so they are not handled
            // after reconnecting.
            _ls.clearReceived();
            return _ls.Connect();
        }
        public _e_error ls_send(pk_encoder packet_)
        {
            return _ls.send(packet_);
        }
        public _e_error ls_send(PacketObject pk_obj_)
        {
            return _ls.send(pk_obj_);
        }
        public bool ls_disconnect()
        {
            _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "network::ls_disconnect err"));
            return _ls.Disconnect(_e_error.no_error, "");
        }
        public void ls_erase()
        {
        }
        /// <summary>
        /// The notice is sent first, then turn flags are cleared whatever the send result, so the
        /// alive thread stops turning pings for every connected session.
        /// </summary>
        public _e_error ls_send_app_background(bool is_background_)
        {
            var result = _ls.send_app_background(is_background_);
            if (is_background_)
            {
                session_all_turn_off();
            }
            return result;
        }
        public void ls_set_ping_time(bool is_mobile_, int send_time_ms_, int expire_time_ms_)
        {
            option.set_real_ping_time(is_mobile_, send_time_ms_, expire_time_ms_);
        }
        public void ls_set_turning_ping_time(bool turning_send_, int send_time_ms_)
        {
            option.set_turning_ping_time(turning_send_, send_time_ms_);
        }

        public void ls_set_use_ip4_first(bool flag_)
        {
            option.set_use_ip4_first(flag_);
        }
        public _s_connecting_log ls_get_connecting_log()
        {
            return _ls.get_connecting_log();
        }
        public void ls_set_save_log_send_alive_ping(bool flag_)
        {
            option._save_log_send_alive_ping = flag_;
        }
        public void ls_set_save_log_send_turn_ping(bool flag_)
        {
            option._save_log_send_turn_ping = flag_;
        }
        public bool PopPacket()
        {
            return _ls.PopPacket();
        }

        /// <summary>
        /// proc_alive hands this flag to UpdatePingCheck every 100 ms.
        /// </summary>
        public void set_pause_start()
        {
            _app_pause = true;
        }
        /// <summary>
        /// The receive ping time is reset before the flag clears, so no check runs unpaused against
        /// the receive time from before the pause.
        /// </summary>
        public void set_pause_end(long index_)
        {
            _ls.ResetRecvPingTime();
            _app_pause = false;

            _ls.push_received(new PacketObject(_e_pk_event.pause_end, 0, index_, ""));
        }

        /// <summary>
        /// The caller holds _ls._cs. A duplicate gc key is rejected and the first entry kept.
        /// </summary>
        private _e_error add_gc(tunnel gc_)
        {
            if (-1 != find_gc(gc_._gc_key))
            {
                return _e_error.relay_already_created;
            }
            _gc_lists.Add(gc_);
            return _e_error.no_error;
        }
        /// <summary>
        /// Linear search that returns a list index or -1. Hold the lock while the index is used,
        /// since session_erase shifts later entries.
        /// </summary>
        private int find_gc(long gc_key_)
        {
            int index = 0;
            foreach (var info in _gc_lists)
            {
                if (gc_key_ == info._gc_key)
                {
                    return index;
                }
                ++index;
            }
            return -1;
        }

        /// <summary>
        /// Runs on the alive thread. Only connected sessions with _is_turn set get a ping.
        /// </summary>
        private void send_relay_turning_ping_info()
        {
            lock (_ls._cs)
            {
                foreach(var session in _gc_lists)
                {
                    if (_e_state.connected == session._state && session._is_turn)
                    {
                        if (option.is_save_log_send_turn_ping())
                        {
                            _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "send P_Turn_Ping_INFO gckey:" + session._gc_key + " remote_key:" + session._remote_key));
                        }
                        _ls.send_relay(session._remote_key, new s_pk_P_Turn_Ping_INFO());
                    }
                }
            }
        }
        private void session_all_turn_off()
        {
            lock (_ls._cs)
            {
                foreach (var session in _gc_lists)
                {
                    if (_e_state.connected == session._state)
                    {
                        session._is_turn = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only registers the session; nothing is sent until session_connect.
        /// </summary>
        public _e_error session_create(long gc_key_, string ip_, int port_)
        {
            lock (_ls._cs)
            {
                var info = new tunnel(gc_key_, _e_key_type.make_key(ip_, port_));
                return add_gc(info);
            }
        }
        /// <summary>
        /// Allowed only from state none. The state is set to connecting before the send, because
        /// on_session_connected accepts a reply only in that state. A failed send is rolled back
        /// through session_disconnect, which re-enters the same lock (Monitor locks are reentrant).
        /// </summary>
        public _e_error session_connect(long gc_key_, long gc_idx_)
        {
            int index = -1;
            lock (_ls._cs)
            {
                if (-1 == (index = find_gc(gc_key_)))
                {
                    return _e_error.relay_no_gc;
                }
                else if (_e_state.none != _gc_lists[index]._state)
                {
                    return _e_error.relay_already_connected;
                }
                _gc_lists[index]._state = _e_state.connecting;


                _e_error result = _e_error.no_error;
                var pk_send = new s_pk_low_connect_to_ls(gc_key_, _gc_lists[index]._server_address, gc_idx_);
                if (_e_error.no_error != (result = _ls.send(pk_send)))
                {
                    _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "session_connect send() faild"));
                    session_disconnect(gc_key_, result);
                }
                return result;
            }
        }
        /// <summary>
        /// Requires state connected; the packet is addressed by the remote key, not the gc key.
        /// </summary>
        public _e_error session_send(long gc_key_, pk_encoder packet_)
        {
            lock (_ls._cs)
            {
                int index = -1;
                if (-1 == (index = find_gc(gc_key_)))
                {
                    return _e_error.relay_no_gc;
                }
                else if (_e_state.connected != _gc_lists[index]._state)
                {
                    return _e_error.relay_no_connected;
                }

                return _ls.send_relay(_gc_lists[index]._remote_key, packet_);
            }
        }
        public _e_error session_send(long gc_key_, PacketObject pk_obj_)
        {
            lock (_ls._cs)
            {
                int index = -1;
                if (-1 == (index = find_gc(gc_key_)))
                {
                    return _e_error.relay_no_gc;
                }
                else if (_e_state.connected != _gc_lists[index]._state)
                {
                    return _e_error.relay_no_connected;
                }

                return _ls.send_relay(_gc_lists[index]._remote_key, pk_obj_);
            }
        }
        /// <summary>
        /// Returns true when there is nothing to close (unknown key or state none). Returns false
        /// after a close packet was sent and the session reset. The entry stays in the list until
        /// session_erase.
        /// </summary>
        public bool session_disconnect(long gc_key_, _e_error err_ = _e_error.no_error)
        {
            lock (_ls._cs)
            {
                int index = -1;
                if (-1 == (index = find_gc(gc_key_)))
                {
                    return true;
                }
                else if (_e_state.none == _gc_lists[index]._state)
                {
                    return true;
                }

                _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "session_disconnect request gc_key_:" + gc_key_ + " e_code:" + err_));
                var pk_send = new s_pk_low_close_mc_ls(_gc_lists[index]._remote_key, gc_key_);
                _ls.send(pk_send);

                _gc_lists[index].unset();
                _ls.OnRelayDisconnected(gc_key_, false);
            }
            return false;
        }
        /// <summary>
        /// Removes the entry without sending a close; call session_disconnect first for a live
        /// session.
        /// </summary>
        public bool session_erase(long gc_key_)
        {
            lock (_ls._cs)
            {
                int index = -1;
                if (-1 != (index = find_gc(gc_key_)))
                {
                    _gc_lists.RemoveAt(index);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts the reply only while connecting; the remote key is stored under the lock.
        /// OnRelayConnected runs after the lock is released.
        /// </summary>
        private bool on_session_connected(long gc_key_, long remote_key_)
        {
            lock (_ls._cs)
            {
                int index = -1;
                if (-1 == (index = find_gc(gc_key_)))
                {
                    _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "OnRelayRecv::on_session_connected find_gc fail !! gc_key:" + gc_key_));
                    return false;
                }
                else if (_e_state.connecting != _gc_lists[index]._state)
                {
                    _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "OnRelayRecv::on_session_connected not connecting !! gc_key:" + gc_key_ + ", state:" + _gc_lists[index]._state));
                    return false;
                }
                _gc_lists[index].set(remote_key_);
            }

            return _ls.OnRelayConnected(gc_key_);
        }
        private void on_session_disconnected(long gc_key_)
        {
            _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "on_session_disconnected()"));
            session_disconnect(gc_key_, _e_error.relay_disconnect_by_ls);
        }

        /// <summary>
        /// Wakes about every 100 ms. sendTime starts at thread start, so the first turning ping
        /// waits one full interval. A negative elapsed time (clock set back) forces a send and
        /// restarts the count. Example: an interval of 1000 ms with 100 ms ticks sends roughly
        /// every 1000–1100 ms. The loop ends only through an exception, Abort included.
        /// </summary>
        private void proc_alive()
        {
            DateTime sendTime = DateTime.Now;
            try
            {
                while (true)
                {
                    var now = DateTime.Now;
                    _ls.UpdatePingCheck(now, _app_pause);

                    if (_ls.is_connected() && option.get_turning_send())
                    {
                        var elapsed = (now - sendTime).TotalMilliseconds;
                        if (0 > elapsed || elapsed >= option.get_turning_send_time())
                        {
                            send_relay_turning_ping_info();
                            sendTime = now;
                        }
                    }
                    Thread.Sleep(100);
                }
            }
            catch (System.Exception e)
            {
                _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "proc_alive() err:" + e.Message));
            }
        }

        /// <summary>
        /// hv 0xFF01 carries relay control packets (lv 2 connect reply, lv 3 close). They are
        /// handled here and never reach the app. Every other packet goes to the app only when its
        /// gc key is known. An unreadable control packet returns false.
        /// </summary>
        public bool OnRelayRecv(long gc_key_, bool add_dealy_, UInt16 hv_, UInt16 lv_, PacketObject data_)
        {
            if (packet.HSD_PK_RELAY == hv_)
            {
                if (packet.HSD_PK_RELAY_CONNECT_RES == lv_)
                {
                    s_pk_low_connect_res pk = new s_pk_low_connect_res();
                    if (false == pk.read(data_))
                    {
                        return false;
                    }

                    // A reply that is not accepted gets a close sent back, so the far end does not
                    // keep the relay open.
                    if(false == on_session_connected(pk._key, pk._remote_key))
                    {
                        _ls.send(new s_pk_low_close_mc_ls(pk._remote_key, pk._key));
                        _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "OnRelayRecv::on_session_connected fail !! pk._key:" + pk._key + ", pk._remote_key:" + pk._remote_key));
                    }
                    return true;
                }
                else if (packet.HSD_PK_RELAY_CLOSE == lv_)
                {
                    s_pk_low_close_mc_ls pk = new s_pk_low_close_mc_ls();
                    if (false == pk.read(data_))
                    {
                        return false;
                    }
                    _ls.push_received(new PacketObject(_e_pk_event.error_log, 0, 0, "OnRelayRecv::HSD_PK_RELAY_CLOSE recv"));
                    on_session_disconnected(pk.remote_key);
                    return true;
                }
                return false;
            }

            lock (_ls._cs)
            {
                int index = -1;
                if (-1 == (index = find_gc(gc_key_)))
                {
                    return false;
                }

                // 최우선 : mobile에서 turn값 셋팅
                if (packet.HSD_PK_CO == hv_)
                {
                    // lv 1401 turns the flag on and 1421 turns it off; other lv values leave it.
                    // The flag is set before the app sees the packet.
                    if (packet.HSD_PK_CO_Select_CMD == lv_ || packet.HSD_PK_CO_Select_RES == lv_)
                    {
                        var is_turn = packet.HSD_PK_CO_Select_CMD == lv_ ? true : false;
                        _gc_lists[index]._is_turn = is_turn;
                    }
                }

                return _app.OnRelayRecved(gc_key_, hv_, lv_, data_);
            }
        }
        /// <summary>
        /// Each session's turn flag is cleared and the session is reported as disconnected, then
        /// all sessions are dropped. They must be created again with session_create.
        /// </summary>
        public void OnLSDisconnected()
        {
            foreach (var session in _gc_lists)
            {
                session._is_turn = false;
                _ls.OnRelayDisconnected(session._gc_key, true);
            }
            _gc_lists.Clear();
        }
        public _s_connecting_log get_connecting_log()
        {
            return _ls.get_connecting_log();
        }
    }
}

namespace tortenia
{
    /// <summary>
    /// Holds _e_state as a bit set. set_state replaces all bits, while add_state and sub_state
    /// change only the given ones.
    /// </summary>
    public class state
    {
        private _e_state _state = _e_state.none;

        /// <summary>
        /// True if any bit is shared. Checking against none (0) is always false.
        /// </summary>
        public bool is_state(_e_state check_state_)
        {
            return 0 != (_state & check_state_);
        }
        public void set_state(_e_state state_)
        {
            _state = state_;
        }
        public _e_state get_state()
        {
            return _state;
        }
        public void add_state(_e_state state_)
        {
            _state |= state_;
        }
        public void sub_state(_e_state state_)
        {
            state_ = ~state_;
            _state &= state_;
        }
        /// <summary>
        /// Needs exact equality, so connected combined with any other bit reports false.
        /// </summary>
        public bool is_connected()
        {
            return _e_state.connected == _state;
        }

        public void clear()
        {
            _state = _e_state.none;
        }
    }
}

namespace tortenia
{
    using System;
    using System.Linq.Expressions;

    class util
    {
        /// <summary>
        /// Gives "name:value"; for example () =&gt; count with count = 3 gives "count:3", and a
        /// null value prints "null". A lambda that is not a plain member access throws
        /// ArgumentException. The expression is compiled on every call.
        /// </summary>
        public static string VTS<T>(Expression<Func<T>> expression_)
        {
            var body = expression_.Body as MemberExpression;
            if (body != null)
            {
                string n = body.Member.Name;
                T v = expression_.Compile().Invoke();
                string value = ((null != v) ? v.ToString() : null) ?? "null";
                return n + ":" + value;
            }
            else
            {
                throw new ArgumentException("Expression must be a variable reference.");
            }
        }
    }
}
