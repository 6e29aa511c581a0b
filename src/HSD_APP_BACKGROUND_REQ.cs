/*
 * A packet whose body is one bool set at construction. The constructor passes its identity and
 * packet constants to set, reading decodes nothing, and writing appends the bool.
 */
using tortenia;
using System.Collections;

public class HSD_APP_BACKGROUND_REQ : pk_encoder
{
    /// <summary>
    /// Stays false unless the constructor argument was true.
    /// </summary>
    private bool is_background = false;

	public HSD_APP_BACKGROUND_REQ(bool is_background_)
	{
        set((ushort)tortenia._e_pk_identity.ID_FIRST_PACKET, packet.HSD_PK_APP_BACKGROUND_REQ, 0, false, tortenia._e_packet_type.None);
		is_background = is_background_;
	}

	public override bool ReadContent(byte[] buff, ref int index) { return true; }

	public override bool WriteContent(ArrayList buffer)
	{
		if (false == write_bool(buffer, is_background, is_relay_pk()))
            return false;

		return true;
	}
};
