/*
 * A packet holding one long key; it decodes that key and writes no body bytes.
 */
using tortenia;
using System.Collections;

public class s_pk_low_connect_to_gs : pk_encoder
{
    private long _key = 0;

    /// <summary>
    /// The constructor is private, so only code inside this class can create an instance.
    /// </summary>
    private s_pk_low_connect_to_gs(long relay_key_)
    {
        set((ushort)tortenia._e_pk_identity.ID_LOWEVENT, packet.HSD_PK_RELAY_CONNECT_TO_GS, 0, false, tortenia._e_packet_type.None);

        _key = relay_key_;
    }

    /// <summary>
    /// Succeeds only if the long ends exactly at the end of the buffer.
    /// </summary>
    public override bool ReadContent(byte[] buf_, ref int idx_)
    {
        if (read_long(ref _key, buf_, ref idx_) == false) return false;

        return buf_.Length == idx_;
    }

    public override bool WriteContent(ArrayList buffer)
    {
        return true;
    }
};
