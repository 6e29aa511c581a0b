/*
 * Three packet classes built on pk_encoder. MPCS_SecretNumReq and MPCS_SecretCLRPT have no body in
 * either direction, while MPSC_SecretNumRes decodes eight uints and writes nothing.
 */
using tortenia;
using System.Collections;

public class MPCS_SecretNumReq : pk_encoder
{
    public MPCS_SecretNumReq()
    {
        set((ushort)tortenia._e_pk_identity.ID_FIRST_PACKET, packet.HSD_PK_REQ_SECRET_NUM, 0, false, tortenia._e_packet_type.None);
    }

    public override bool ReadContent(byte[] buff, ref int index)
    {
        return true;
    }

    public override bool WriteContent(ArrayList buffer)
    {
        return true;
    }
}

public class MPSC_SecretNumRes : pk_encoder
{
    public MPSC_SecretNumRes() : base()
    {
        set((ushort)tortenia._e_pk_identity.ID_FIRST_PACKET, packet.HSD_PK_RES_SECRET_NUM, 0, false, tortenia._e_packet_type.None);
    }

    public uint[] dwSecretNum = new uint[8];

    /// <summary>
    /// Reads eight uints in order and returns false at the first failed read_uint, which leaves the
    /// later entries of dwSecretNum as they were. Nothing checks for bytes after the eighth value.
    /// </summary>
    public override bool ReadContent(byte[] buff, ref int index)
    {
        for (int i = 0; i < 8; ++i)
            if (read_uint(ref dwSecretNum[i], buff, ref index) == false) return false;

        return true;
    }

    /// <summary>
    /// Writes no body bytes.
    /// </summary>
    public override bool WriteContent(ArrayList buffer) { return true; }

};

public class MPCS_SecretCLRPT : pk_encoder
{
    public MPCS_SecretCLRPT()
    {
        set((ushort)tortenia._e_pk_identity.ID_FIRST_PACKET, packet.HSD_PK_RPT_CL_SECRET, 0, false, tortenia._e_packet_type.None);
    }

    public override bool ReadContent(byte[] buff, ref int index)
    {
        return true;
    }

    public override bool WriteContent(ArrayList buffer)
    {
        return true;
    }
}
