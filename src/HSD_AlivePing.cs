/*
 * A packet with no body: the constructor passes its identity and packet constants to set, and both
 * reading and writing succeed without touching bytes.
 */
using tortenia;
using System.Collections;

public class HSD_AlivePing : pk_encoder
{
    public HSD_AlivePing()
    {
        set((ushort)tortenia._e_pk_identity.ID_FIRST_PACKET, packet.HSD_PK_ALIVE_PING, 0, false, tortenia._e_packet_type.None);
    }

    public override bool ReadContent(byte[] buff, ref int index) { return true; }

    public override bool WriteContent(ArrayList buffer) { return true; }
};
