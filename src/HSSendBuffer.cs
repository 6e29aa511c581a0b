/*
 * Builds outgoing packets: ScramblePacket lays out the header, HSRandom padding and payload,
 * encodes the length and a check word from FSM state, writes a digest over the whole packet and
 * leaves the result in lpPacket. Its FSM and HSRandom must be set by InitBuf or SetState to match
 * the receiver. Each call advances them, so packets must be sent in the order they were scrambled.
 */
using System;
using System.Collections;

#region 송신버퍼관리
public class HSSendBuffer
{
    private uint HSD_POS_DIGEST = 8;
    private uint HSD_MIN_LEN_HEADER = 12;

    /// <summary>
    /// Upper bound on a whole packet; HSRecvBuffer rejects larger decoded lengths.
    /// </summary>
    public static uint HSD_RPK_MAX_SIZE = 8192;
    public static uint HSD_UNIT_PK_MAX_SIZE = HSD_RPK_MAX_SIZE - 24;			// Header : 16, UserToken : 6, Digest : 2
    public static uint HSD_UNIT_PKDATA_MAX_SIZE = HSD_RPK_MAX_SIZE - 34;		// HSD_UNIT_PK_MAX_SIZE - AddInfo : 10
    public static uint HSD_UNIT_RELAYPKDATA_MAX_SIZE = HSD_RPK_MAX_SIZE - 42;	// HSD_UNIT_PKDATA_MAX_SIZE - Realy : 8
	
	private FSM fsm=new FSM();
	private HSRandom random=new HSRandom();
	
	/// <summary>
	/// Holds the last scrambled packet; each ScramblePacket call clears it first.
	/// </summary>
	public ArrayList lpPacket =new ArrayList();

    ///<summary>
    ///내부적으로 초기화 하는 곳이 없으므로 사용전 외부에서 반드시 초기화 호출할 것.
    ///</summary>
    public void InitBuf() {
        //사인값
        uint[] sign = new uint[] { 2882400018, 2191406362, 1640558127, 3030583247 };
        //상수값
        uint[] constant = new uint[] { 5001, 17053, 351, 65383 };
        fsm.InitHSFsm(sign, constant);
        random.InitRandom(3023102746);
    }

    //---------------------------------------------------------------------
    public void SetState(uint dwState1, uint dwState2, uint dwState3, uint dwState4) {
		
        fsm.SetState(dwState1, dwState2, dwState3);
        random.InitRandom(dwState4);
	}

    //---------------------------------------------------------------------
    /// <summary>
    /// 패킷 생성
    /// </summary>
    /// <param name="pMemory">패킷 데이터</param>
    /// <param name="dwSize">패킷 데이터 사이즈</param>
    /// <returns>
    /// 성공: true
    /// 실패: false
    /// 실패하는 경우 HSD_UNIT_PK_MAX_SIZE(8168바이트)이 넘는 데이터를 넣은 경우 생길 수 있음.
    /// </returns>
    public bool ScramblePacket(byte[] pMemory, uint dwSize) {

        // With the largest padding of 11, header plus padding is 23 bytes, so an 8168-byte payload
        // gives 8191, within the 8192 receive limit.
        if (dwSize > HSD_UNIT_PK_MAX_SIZE) {
            return false;
        }

		uint packet_state1,packet_state2,padding,gabige,total_len;
        uint idx;	
		
        lpPacket.Clear();

        padding = 1 + (fsm.GetUpdateState(fsm.HSFsm_2) % 11);
        gabige = HSD_MIN_LEN_HEADER + padding;
        total_len = gabige + dwSize;
        // Zero fill for header and padding; the digest slot at offset 8 must still be zero when
        // the digest is computed below.
        for(idx=0;idx < gabige;idx++){
			lpPacket.Add((byte)0);
		}
		lpPacket.AddRange(pMemory);		
		
		byte[] bpacket=(byte[])lpPacket.ToArray(typeof(byte));
        // Padding bytes go from offset 12 onward.
        random.MountGabige(padding, ref bpacket, (int)HSD_MIN_LEN_HEADER);

        // The length is XORed with HSFsm_0, inverted and has its top bit cleared; HSRecvBuffer
        // undoes this with its own HSFsm_0 value.
        packet_state1 = ~(total_len ^ fsm.GetUpdateState(fsm.HSFsm_0)) & 0x7FFFFFFF;
        Buffer.BlockCopy(BitConverter.GetBytes(packet_state1), 0, bpacket, 0, 4);

        // The receiver XORs this word with the length field and compares the result with its
        // HSFsm_1 state.
        packet_state2 = fsm.UpdateUintState(fsm.HSFsm_1, packet_state1);
        Buffer.BlockCopy(BitConverter.GetBytes(packet_state2), 0, bpacket, 4, 4);
        // The digest covers total_len bytes while offset 8 still holds zeros, matching how
        // CheckMemoryDigest clears that slot before hashing.
        Buffer.BlockCopy(BitConverter.GetBytes(GetMemoryDigest(bpacket, total_len, 0)), 0, bpacket, (int)HSD_POS_DIGEST, 4);
		
        // HSFsm_3 is fed after the digest, first the header tail and then the payload, the same
        // ranges the receiver uses.
        fsm.UpdateState(fsm.HSFsm_3, gabige - HSD_POS_DIGEST, bpacket, (int)HSD_POS_DIGEST);
        fsm.UpdateState(fsm.HSFsm_3, dwSize, bpacket, (int)gabige);
		
		lpPacket.Clear();
		
		lpPacket.AddRange(bpacket);

        return true;
    }

    //---------------------------------------------------------------------
    /// <summary>
    /// 속임수위해 HSD_POS_DIGEST를 자체적으로 0으로 깔아주고 계산함.
    /// </summary>
    /// <param name="pPacket"></param>
    /// <param name="dwTotal"></param>
    /// <param name="start_idx"></param>
    /// <returns></returns>
    public uint GetMemoryDigest(byte[] pPacket, uint dwTotal, int start_idx) {
       
        // Hashes dwTotal bytes from start_idx without changing them, so the digest slot must
        // already hold zeros.
        HSMd5 md5=new HSMd5();
        md5.MD5Init();
        md5.MD5Update(ref pPacket, dwTotal, start_idx);
        
        return md5.MD5Final();
    }
}
#endregion
