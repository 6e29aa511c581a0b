using System;

namespace tortenia
{
    /// <summary>
    /// What a PacketObject in the receive queue stands for; PopPacket hands each kind to its
    /// callback_app call.
    /// </summary>
    public enum _e_pk_event
    {
        recv_packet,
        send_packet,
        ls_connect,
        ls_disconnect,
        session_connect,
        session_disconnect,
        error_log,
        pause_end,
    }

    public enum _e_error
    {
        no_error,
        not_connected,
        ER_ALREADY_CONNECT,
        ls_disconnect_by_ping,

        send_make,
        send_scramble_fail,
        send_scramble_critical,

        except_domain_to_ip_fail,
        except_get_ip_address_func,
        except_Connect_func,
        except_OnConnect_func,
        except_OnSend_func,
        except_OnRecv_func,
        except_Send_func,
        except_Receive_func,

        relay_no_gc,
        relay_already_created,
        relay_already_connected,
        relay_no_connected,
        relay_disconnect_by_ls,
    }

    /// <summary>
    /// A bit set: none and closed are both 0, and connected is socket_connected | encrypted.
    /// </summary>
    [Flags]
    public enum _e_state
    {
        none = 0,
        closed = 0,
        connecting = 1,
        socket_connected = 2,
        encrypted = 4,
        connected = socket_connected | encrypted,
    }

    public enum _e_packet_type
    {
        None = 0,
    }

    /// <summary>
    /// Header high values of the packets the library makes itself (packet.HSD_PK_SYSTEM and
    /// packet.HSD_PK_RELAY).
    /// </summary>
    public enum _e_pk_identity
    {
        ID_FIRST_PACKET = packet.HSD_PK_SYSTEM,
        ID_LOWEVENT = packet.HSD_PK_RELAY,
    }

    public enum _packet_id
    {
        ID_NAT_STUN = packet.HSD_PK_CONN,
    }

    public enum _e_pk_naturalturn_pt
    {
        P_Turn_Ping_INFO = packet.HSD_PK_Turn_Ping_INFO,
    }

    /// <summary>
    /// The stages of one connect, in the order ls_handler records them in _s_connecting_log.
    /// </summary>
    public enum _e_connecting_log
    {
        connecting_start,
        change_dns_to_ip,
        socket_connected,
        send_SecretNumReq,
        recv_SecretNumRes,
        proc_SecretNumRes,
        connected,
    }
}
