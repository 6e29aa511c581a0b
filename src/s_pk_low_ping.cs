/*
 * A ping packet with no body: the constructor passes its identity and packet constants to set, and
 * reading and writing succeed without touching bytes.
 */
using System.Collections;
using tortenia;

public class s_pk_low_ping : pk_encoder
{
    public s_pk_low_ping()
    {
        set((ushort)tortenia._e_pk_identity.ID_LOWEVENT, packet.HSD_PK_RELAY_PING, 0, false, tortenia._e_packet_type.None);
    }

    public override bool ReadContent(byte[] buf_, ref int idx_)
    {
        return true;
    }

    public override bool WriteContent(ArrayList buffer)
    {
        return true;
    }
};
