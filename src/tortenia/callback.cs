using System;

namespace tortenia
{
    /// <summary>
    /// What ls_handler hands up to Networker: relay control and relayed packets, and the loss of
    /// the login server.
    /// </summary>
    public interface callback_net
    {
        bool OnRelayRecv(long gc_key_, bool add_dealy_, UInt16 hv_, UInt16 lv_, PacketObject data_);
        void OnLSDisconnected();
    }

    /// <summary>
    /// Implemented by the library's caller and handed in through Networker.Initialize. Every call
    /// comes from PopPacket, on the caller's thread.
    /// </summary>
    public interface callback_app
    {
        void OnConnected(long total_connecting_ms_);
        void OnDisconnected(_e_error error_, string log_);
        void OnRelayConnected(long gc_key_);
        void OnRelayDisconnected(long gc_key_, bool is_close_socket_);
        void OnErrorLog(string log_);
        void OnPauseEnd(long index_);
        void OnRecvedError(UInt16 lv_, PacketObject data_);
        bool OnRecved(UInt16 hv_, UInt16 lv_, PacketObject data_);
        bool OnRelayRecved(long gc_key_, UInt16 hv_, UInt16 lv_, PacketObject data_);
        void OnPacketLog(string log_);
    }
}
