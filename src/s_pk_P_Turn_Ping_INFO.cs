/*
 * A ping packet under the ID_NAT_STUN identity. Its body is the single byte nothing, which is read
 * and written at the same position.
 */
using tortenia;
using System.Collections;

public class s_pk_P_Turn_Ping_INFO : pk_encoder
{
    /// <summary>
    /// Stays 0 unless a caller changes it or a read fills it.
    /// </summary>
    public byte nothing = 0;

    public s_pk_P_Turn_Ping_INFO()
    {
        set((ushort)_packet_id.ID_NAT_STUN, (ushort)tortenia._e_pk_naturalturn_pt.P_Turn_Ping_INFO, 0, false, tortenia._e_packet_type.None);
    }

    public override bool ReadContent(byte[] buf_, ref int idx_)
    {
        if (read_byte(ref this.nothing, buf_, ref idx_) == false) return false;
        return true;
    }

    public override bool WriteContent(ArrayList buffer)
    {
        if (write_byte(buffer, this.nothing, is_relay_pk()) == false) return false;
        return true;
    }
};
