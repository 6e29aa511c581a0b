/*
 * A packet carrying three longs, _key, _server_address and _remote_idx. The constructor sets them,
 * and they are written and read in that fixed order.
 */
using System.Collections;
using tortenia;

public class s_pk_low_connect_to_ls : pk_encoder
{
    private long _key = 0;
    private long _server_address = 0;
    private long _remote_idx = 0;

    public s_pk_low_connect_to_ls(long key_, long server_address_, long remote_idx_)
    {
        set((ushort)tortenia._e_pk_identity.ID_LOWEVENT, packet.HSD_PK_RELAY_CONNECT_TO_LS, 0, false, tortenia._e_packet_type.None);

        _key = key_;
        _server_address = server_address_;
        _remote_idx = remote_idx_;
    }

    /// <summary>
    /// Each read advances idx_ past the field it decoded, and a failed read stops early. The call
    /// returns true only if idx_ then equals the buffer length.
    /// </summary>
    public override bool ReadContent(byte[] buf_, ref int idx_)
    {
        if (read_long(ref _key, buf_, ref idx_) == false) return false;

        if (read_long(ref _server_address, buf_, ref idx_) == false) return false;

        if (read_long(ref _remote_idx, buf_, ref idx_) == false) return false;

        return buf_.Length == idx_;
    }

    /// <summary>
    /// The order here mirrors ReadContent; changing one without the other misreads every field
    /// after the change.
    /// </summary>
    public override bool WriteContent(ArrayList buffer)
    {
        if (write_long(buffer, _key, is_relay_pk()) == false) return false;

        if (write_long(buffer, _server_address, is_relay_pk()) == false) return false;

        if (write_long(buffer, _remote_idx, is_relay_pk()) == false) return false;

        return true;
    }
};
