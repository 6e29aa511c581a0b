/*
 * A packet that decodes two longs, _key then _remote_key, and writes no body bytes.
 */
using System.Collections;
using tortenia;

public class s_pk_low_connect_res : pk_encoder
{
    public long _key = 0;
    public long _remote_key = 0;

    public s_pk_low_connect_res()
    {
        set((ushort)tortenia._e_pk_identity.ID_LOWEVENT, packet.HSD_PK_RELAY_CONNECT_RES, 0, false, tortenia._e_packet_type.None);
    }

    /// <summary>
    /// Fails unless the two longs use the whole buffer, so trailing bytes make it return false.
    /// </summary>
    public override bool ReadContent(byte[] buf_, ref int idx_)
    {
        if (read_long(ref _key, buf_, ref idx_) == false) return false;

        if (read_long(ref _remote_key, buf_, ref idx_) == false) return false;

        return buf_.Length == idx_;
    }

    public override bool WriteContent(ArrayList buffer)
    {
        return true;
    }
};
