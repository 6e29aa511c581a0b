/*
 * Frames and checks incoming packets: received bytes pile up in recvBytes, EndReadWaiting decodes
 * the 12-byte header once enough bytes are there, and AnalysisPacket with CheckMemoryDigest checks
 * the padding and digest before copying the body into recvPacketData. An FSM and an HSRandom hold
 * the shared state. InitBuf or SetState must run first, and the sending HSSendBuffer must advance
 * its matching objects in the same order, since each complete packet steps both sides once.
 */
using System;
using System.Collections;
using tortenia;

#region 수신버퍼관리
public class HSRecvBuffer {
	
    /// <summary>
    /// Byte offset of the 4-byte digest, after the encoded length at 0 and the check value at 4.
    /// </summary>
    protected const int HSD_POS_DIGEST	=8;
    protected const uint HSD_MIN_LEN_HEADER = 12;

    /// <summary>
    /// Payload length of the last accepted packet, without header and padding; reset to 0 at each
    /// EndReadWaiting call.
    /// </summary>
    public uint recvPacketSize;

    private FSM fsm=new FSM();
	private HSRandom random=new HSRandom();
	
	/// <summary>
	/// Raw bytes not yet consumed, which can hold part of a packet or several packets.
	/// </summary>
	private ArrayList recvBytes=new ArrayList();
    public ArrayList recvPacketData = new ArrayList();

    //---------------------------------------------------------------------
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
        
        // The fourth value seeds the padding generator, not the FSM.
        fsm.SetState(dwState1, dwState2, dwState3);
        random.InitRandom(dwState4);
	}

    //---------------------------------------------------------------------
    public void AddRecvData(byte[] lpRecvBuffer) {
	    recvBytes.AddRange(lpRecvBuffer);
	}

    //---------------------------------------------------------------------
    public void ClearRecvData() {
	    recvBytes.Clear();
	}

    //---------------------------------------------------------------------
    /// <summary>
    /// 인자 없음.
    /// 완전한 패킷을 수신 버퍼에 쌓았나 확인 
    /// </summary>
    /// <returns>
    /// 1) 0 : 패킷이 완성되지 않은 상태 -> 나중에 계속 받으면서 확인해서 처리. 기존 데이터 수신 후 바로 데이터 제거 필요.
    /// 2) 0이 아닌 값 : 정상 패킷 완료상태
    /// </returns>
	public int EndReadWaiting() {

        uint len_message,state2;

        recvPacketSize = 0;
        if (HSD_MIN_LEN_HEADER <= recvBytes.Count) { // 헤더 길이보다 수신된게 같거나 큰 경우
            // ToArray copies the whole buffer, so bytes of later packets also reach
            // AnalysisPacket; only the first len_message bytes are hashed and removed.
            byte[] bRecvBytes = (byte[])recvBytes.ToArray(typeof(byte));
            
            // header 2th value decode and check state
            len_message = BitConverter.ToUInt32(bRecvBytes, 0);
            state2 = BitConverter.ToUInt32(bRecvBytes, 4);
            // The check word at offset 4 is stored XORed with the raw length field, so both header
            // words must be intact to match HSFsm_1.
            state2 ^= len_message;
            if (state2 != fsm.GetState(fsm.HSFsm_1)) {
                throw new CustomException("[EndReadWaiting] length modulation check error !! "+util.VTS(()=>state2) + " calcState:" + fsm.GetState(fsm.HSFsm_1).ToString());
            }
            // Reverses the sender's length encoding: if the sender stored ~(100 ^ s) & 0x7FFFFFFF,
            // the same HSFsm_0 value s gives back 100 here.
            len_message =~(len_message ^ fsm.GetState(fsm.HSFsm_0))&0x7FFFFFFF;

			// Rejects lengths above HSD_RPK_MAX_SIZE (8192) before waiting for more bytes.
			if(HSSendBuffer.HSD_RPK_MAX_SIZE < len_message) {
				throw new CustomException("[EndReadWaiting] len_message overflow !! "+util.VTS(()=>len_message));
			}

			// Returning here leaves the FSM untouched, so the next call decodes the same header
			// with the same state.
			if((uint)recvBytes.Count < len_message) {
                // 패킷이 완전히 조립되지 않은 상태
				return 0;
			}		

            // 조립완료 패킷 처리 : 상태 변경 후 해당 패킷 사이즈등등 처리
            fsm.UpdateState(fsm.HSFsm_0);
            fsm.UpdateState(fsm.HSFsm_1);
            if(!AnalysisPacket(bRecvBytes, len_message)){
                throw new CustomException("[EndReadWaiting] AnalysisPacket() fail !! " + util.VTS(() => len_message));
            }
			
			// Drops exactly one packet; the next packet's bytes stay at the front for the next
			// call.
			recvBytes.RemoveRange(0,(int)len_message);	// 처리 완료된 패킷은 삭제
            return (int)len_message;	
		}
		return 0;
	}

    //---------------------------------------------------------------------
    public bool AnalysisPacket(byte[] data, uint len_message) {
        uint padding=0, gabige=0;

        // Padding is 1 to 11 bytes, taken from the HSFsm_2 value; a value of 25 gives 25 % 11 = 3,
        // padding 4, header plus padding 16, so a 100-byte packet carries 84 payload bytes.
        padding= 1 + (fsm.GetUpdateState(fsm.HSFsm_2)%11);
        gabige = padding + HSD_MIN_LEN_HEADER;

        // Fails when the packet is shorter than its own header and padding, or when the array
        // holds fewer bytes than the header claims.
        if (len_message < gabige || (uint)data.Length < len_message) {
            return false;
        }

        recvPacketSize = len_message - gabige;
        // Feeds HSFsm_3 the header tail from offset 8 to the end of the padding, then the payload,
        // the same ranges the sender uses.
        fsm.UpdateState(fsm.HSFsm_3, gabige - HSD_POS_DIGEST, data, HSD_POS_DIGEST);
        fsm.UpdateState(fsm.HSFsm_3, recvPacketSize, data, (int)gabige);

        // The padding starts right after the 12-byte header.
        if(random.CheckGabige(padding, data, (int)HSD_MIN_LEN_HEADER) == false) {
            return false;
        }

        if(CheckMemoryDigest(data, len_message) == false) {
            return false;
        }
		
		// recvPacketData gets every byte after the padding, including any later bytes already
		// buffered; recvPacketSize gives how many belong to this packet.
		recvPacketData.Clear();
		recvPacketData.AddRange(data);
		recvPacketData.RemoveRange(0, (int)gabige);
        return true;
    }

    /// <summary>
    /// Compares the digest at offset 8 with an HSMd5 value over the first data_len bytes; it first
    /// sets those four bytes in pBuffer to zero, as they were zero when the sender hashed, and
    /// leaves them zero.
    /// </summary>
    public bool CheckMemoryDigest(byte[] pBuffer, uint data_len) {
		HSMd5 md5=new HSMd5();
        uint packed_md5;

        packed_md5 = BitConverter.ToUInt32(pBuffer, HSD_POS_DIGEST);
        Buffer.BlockCopy(BitConverter.GetBytes(0), 0, pBuffer, HSD_POS_DIGEST, 4);

		md5.MD5Init();
        md5.MD5Update(ref pBuffer, data_len, 0);
        if(packed_md5 != md5.MD5Final()) {
			return false;
		}

		return true;
	}
}

#endregion
