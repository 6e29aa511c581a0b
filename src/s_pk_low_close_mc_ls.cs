/*
 * A two-long packet: key then remote_key, written in that order and read back in the same order.
 */
using System.Collections;
using tortenia;

public class s_pk_low_close_mc_ls : pk_encoder
{
    public s_pk_low_close_mc_ls()
    {
        set((ushort)tortenia._e_pk_identity.ID_LOWEVENT, packet.HSD_PK_RELAY_CLOSE, 0, false, tortenia._e_packet_type.None);
    }

    /// <summary>
    /// Sets both keys for sending; the parameterless constructor leaves them at 0 to be filled by
    /// ReadContent.
    /// </summary>
    public s_pk_low_close_mc_ls(long key_, long remote_key_)
    {
        set((ushort)tortenia._e_pk_identity.ID_LOWEVENT, packet.HSD_PK_RELAY_CLOSE, 0, false, tortenia._e_packet_type.None);

        key = key_;
        remote_key = remote_key_;
    }

    /// <summary>
    /// Returns true only when the two longs end exactly at the end of the buffer, so a body with
    /// extra trailing bytes fails.
    /// </summary>
    public override bool ReadContent(byte[] buf_, ref int idx_)
    {
        if (read_long(ref key, buf_, ref idx_) == false) return false;

        if (read_long(ref remote_key, buf_, ref idx_) == false) return false;

        return buf_.Length == idx_;
    }

    public override bool WriteContent(ArrayList buffer)
    {
        if (write_long(buffer, key, is_relay_pk()) == false) return false;

        if (write_long(buffer, remote_key, is_relay_pk()) == false) return false;

        return true;
    }

    public long key = 0;
    public long remote_key = 0;
};
