/*
 * Three separate stateful helpers. FSM keeps four 32-bit lanes, each stepped by complement, add,
 * multiply and a high-half fold, and XORs data in place with a lane's successive values. HSMd5
 * runs MD5 block processing through a 64-byte buffer and folds its final four words into one uint.
 * HSRandom seeds a 250-entry table from a shift register and XORs entries 103 apart to produce
 * words that fill or check padding bytes. Each depends on call order: InitHSFsm, MD5Init and
 * InitRandom come first, and two peers agree only if they start alike and make the same calls in
 * the same order.
 */
using System;

public class FSM
{
    /// <summary>
    /// Each lane index from 0 to 3 owns one slot in all three arrays; any other index throws.
    /// </summary>
    protected uint[] m_dwState = new uint[4];
    protected uint[] m_dwAdder = new uint[4];
    protected uint[] m_dwMultiplier = new uint[4];

    public int HSFsm_0 = 0;
    public int HSFsm_1 = 1;
    public int HSFsm_2 = 2;
    public int HSFsm_3 = 3;

    /// <summary>
    /// Both arrays need at least four entries, and each lane starts at adder XOR multiplier.
    /// </summary>
    public void InitHSFsm(uint[] new_adder, uint[] new_multiplier)
    {
        for (int i = 0; i < 4; ++i)
        {
            m_dwState[i] = new_adder[i] ^ new_multiplier[i];
            m_dwAdder[i] = new_adder[i];
            m_dwMultiplier[i] = new_multiplier[i];
        }
    }

    /// <summary>
    /// Replaces the state words only, keeping adders and multipliers. Lane 3 is derived: 0xF0, 0x3C
    /// and 0x01 give (0xF0 &amp; 0x3C) | 0x01 = 0x31.
    /// </summary>
    public void SetState(uint state1, uint state2, uint state3)
    {
        m_dwState[0] = state1;
        m_dwState[1] = state2;
        m_dwState[2] = state3;
        m_dwState[3] = (state1 & state2) | state3;
    }

    /// <summary>
    /// Complements the lane, adds its adder and multiplies by its multiplier with 32-bit
    /// wraparound, then XORs the high half into the low half.
    /// </summary>
    public void UpdateState(int nIndex)
    {
        m_dwState[nIndex] = (~m_dwState[nIndex] + m_dwAdder[nIndex]) * m_dwMultiplier[nIndex];
        m_dwState[nIndex] = m_dwState[nIndex] ^ (m_dwState[nIndex] >> 16);
    }

    /// <summary>
    /// Masks before it advances, so passing the result through a lane in the same starting state
    /// restores the word.
    /// </summary>
    public uint UpdateUintState(int nIndex, uint dwData)
    {
        dwData = dwData ^ m_dwState[nIndex];
        UpdateState(nIndex);
        return dwData;
    }

    /// <summary>
    /// Masks nSize bytes in place from start_idx. Each whole 4-byte word takes one lane value, and
    /// 1 to 3 trailing bytes share one more value, low byte first, so nSize 10 advances the lane
    /// three times. BitConverter keeps the machine's byte order.
    /// </summary>
    public void UpdateState(int nIndex, uint nSize, byte[] pMemory, int start_idx)
    {
        uint dwCount = nSize / 4;
        uint nRemainder = nSize & 3;
        uint cntr;

        int mem_idx = start_idx;
        if (0 < dwCount)
        {
            for (cntr = 0; cntr < dwCount; ++cntr)
            {
                uint dwQWord = BitConverter.ToUInt32(pMemory, mem_idx);
                dwQWord = UpdateUintState(nIndex, dwQWord);

                Buffer.BlockCopy(BitConverter.GetBytes(dwQWord), 0, pMemory, mem_idx, 4);
                mem_idx += 4;
            }
        }

        if (0 < nRemainder)
        {
            for (cntr = 0; cntr < nRemainder; ++cntr)
            {
                uint dwMask = (uint)((255 << (byte)(cntr * 8)));
                uint dwValue = m_dwState[nIndex] & dwMask;
                pMemory[mem_idx] = (byte)(pMemory[mem_idx] ^ (dwValue >> (byte)(cntr * 8)));
                mem_idx++;
            }
            // All the trailing bytes together use one lane step.
            UpdateState(nIndex);
        }
    }

    /// <summary>
    /// Returns the value held before the lane advances.
    /// </summary>
    public uint GetUpdateState(int nIndex)
    {
        uint dwTmp = m_dwState[nIndex];
        UpdateState(nIndex);

        return dwTmp;
    }

    public uint GetState(int nIndex)
    {
        return m_dwState[nIndex];
    }
}

public class HSMd5
{
    /// <summary>
    /// MD5Final resets nothing, so this must run before every new message.
    /// </summary>
    public void MD5Init()
    {
        buf[0] = 0x67452301u;
        buf[1] = 0xefcdab89u;
        buf[2] = 0x98badcfeu;
        buf[3] = 0x10325476u;

        bits[0] = 0u;
        bits[1] = 0u;
    }

    /// <summary>
    /// Here buf names the input array and hides the state field. With 10 bytes waiting and len 100,
    /// 54 bytes complete the block, which is then transformed, and the other 46 wait at the start
    /// of inBuf.
    /// </summary>
    public void MD5Update(ref byte[] buf, uint len, int start_idx)
    {
        int real_buf = start_idx;
        uint t;
        t = bits[0];

        // bits is a 64-bit bit count split into low and high words. A wrap of the low word carries
        // one into the high word, and len >> 29 adds the part of len*8 beyond 32 bits.
        bits[0] += len << 3;
        if ((bits[0]) < t) bits[1]++;
        bits[1] += len >> 29;
        // The number of bytes already waiting in inBuf, taken from the count before this call.
        t = (t >> 3) & 0x3f;

        if (0 != t)
        {
            int p = (int)t;

            t = 64 - t;
            if (len < t)
            {
                Buffer.BlockCopy(buf, real_buf, inBuf, p, (int)len);
                return;
            }
            else
            {
                Buffer.BlockCopy(buf, real_buf, inBuf, p, (int)t);
            }

            MD5Transform();
            real_buf += (int)t;
            len -= t;
        }

        while (64 <= len)
        {
            Buffer.BlockCopy(buf, real_buf, inBuf, 0, 64);
            MD5Transform();
            real_buf += 64;
            len -= 64;
        }

        Buffer.BlockCopy(buf, real_buf, inBuf, 0, (int)len);
    }

    /// <summary>
    /// Pads with 0x80, then zeros, then the 64-bit bit count in bytes 56 to 63. It transforms the
    /// block and XORs the four state words into one uint.
    /// </summary>
    public uint MD5Final()
    {
        uint count = (bits[0] >> 3) & 0x3F;
        uint p = count;

        inBuf[p] = 0x80;
        p += 1;

        count = 63 - count;
        // Fewer than 8 free bytes leave no room for the count, so an extra block is transformed
        // first. With 60 waiting bytes, bytes 61 to 63 are cleared here; with 20 waiting bytes the
        // else branch clears bytes 21 to 55.
        if (count < 8)
        {
            for (uint i = 0; i < count; i++) inBuf[p + i] = 0;
            MD5Transform();
            for (uint i = 0; i < 56; i++) inBuf[i] = 0;
        }
        else
        {
            for (uint i = 0; i < count - 8; i++) inBuf[p + i] = 0;
        }

        // BitConverter writes the counts in the machine's byte order.
        Buffer.BlockCopy(BitConverter.GetBytes(bits[0]), 0, inBuf, 56, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(bits[1]), 0, inBuf, 60, 4);

        MD5Transform();

        return buf[0] ^ buf[1] ^ buf[2] ^ buf[3];
    }

    /// <summary>
    /// Adds the round function and data to w, rotates left by s, then adds x. The four helpers
    /// differ only in that function, and every s used is between 4 and 23.
    /// </summary>
    public uint md5_f1(uint w, uint x, uint y, uint z, uint data, uint s)
    {
        w = w + (z ^ (x & (y ^ z))) + data;
        w = (w << (byte)s) | (w >> (byte)(32 - s));
        w = w + x;
        return w;
    }

    public uint md5_f2(uint w, uint x, uint y, uint z, uint data, uint s)
    {
        w = w + (y ^ (z & (x ^ y))) + data;
        w = (w << (byte)s) | (w >> (byte)(32 - s));
        w = w + x;
        return w;
    }

    public uint md5_f3(uint w, uint x, uint y, uint z, uint data, uint s)
    {
        w = w + (x ^ y ^ z) + data;
        w = (w << (byte)s) | (w >> (byte)(32 - s));
        w = w + x;
        return w;
    }

    public uint md5_f4(uint w, uint x, uint y, uint z, uint data, uint s)
    {
        w = w + (y ^ (x | (~z))) + data;
        w = (w << (byte)s) | (w >> (byte)(32 - s));
        w = w + x;
        return w;
    }

    /// <summary>
    /// Runs four rounds of sixteen steps over the 16 words of inBuf, read in machine byte order.
    /// Adding the results into buf chains each block onto the earlier ones.
    /// </summary>
    public void MD5Transform()
    {
        uint[] in32 = new uint[16];
        for (int i = 0; i < 16; i++)
            in32[i] = BitConverter.ToUInt32(inBuf, i * 4);

        uint a = buf[0], b = buf[1], c = buf[2], d = buf[3];

        a = md5_f1(a, b, c, d, in32[0] + 0xd76aa478u, 7);
        d = md5_f1(d, a, b, c, in32[1] + 0xe8c7b756u, 12);
        c = md5_f1(c, d, a, b, in32[2] + 0x242070dbu, 17);
        b = md5_f1(b, c, d, a, in32[3] + 0xc1bdceeeu, 22);
        a = md5_f1(a, b, c, d, in32[4] + 0xf57c0fafu, 7);
        d = md5_f1(d, a, b, c, in32[5] + 0x4787c62au, 12);
        c = md5_f1(c, d, a, b, in32[6] + 0xa8304613u, 17);
        b = md5_f1(b, c, d, a, in32[7] + 0xfd469501u, 22);
        a = md5_f1(a, b, c, d, in32[8] + 0x698098d8u, 7);
        d = md5_f1(d, a, b, c, in32[9] + 0x8b44f7afu, 12);
        c = md5_f1(c, d, a, b, in32[10] + 0xffff5bb1u, 17);
        b = md5_f1(b, c, d, a, in32[11] + 0x895cd7beu, 22);
        a = md5_f1(a, b, c, d, in32[12] + 0x6b901122u, 7);
        d = md5_f1(d, a, b, c, in32[13] + 0xfd987193u, 12);
        c = md5_f1(c, d, a, b, in32[14] + 0xa679438eu, 17);
        b = md5_f1(b, c, d, a, in32[15] + 0x49b40821u, 22);

        a = md5_f2(a, b, c, d, in32[1] + 0xf61e2562u, 5);
        d = md5_f2(d, a, b, c, in32[6] + 0xc040b340u, 9);
        c = md5_f2(c, d, a, b, in32[11] + 0x265e5a51u, 14);
        b = md5_f2(b, c, d, a, in32[0] + 0xe9b6c7aau, 20);
        a = md5_f2(a, b, c, d, in32[5] + 0xd62f105du, 5);
        d = md5_f2(d, a, b, c, in32[10] + 0x02441453u, 9);
        c = md5_f2(c, d, a, b, in32[15] + 0xd8a1e681u, 14);
        b = md5_f2(b, c, d, a, in32[4] + 0xe7d3fbc8u, 20);
        a = md5_f2(a, b, c, d, in32[9] + 0x21e1cde6u, 5);
        d = md5_f2(d, a, b, c, in32[14] + 0xc33707d6u, 9);
        c = md5_f2(c, d, a, b, in32[3] + 0xf4d50d87u, 14);
        b = md5_f2(b, c, d, a, in32[8] + 0x455a14edu, 20);
        a = md5_f2(a, b, c, d, in32[13] + 0xa9e3e905u, 5);
        d = md5_f2(d, a, b, c, in32[2] + 0xfcefa3f8u, 9);
        c = md5_f2(c, d, a, b, in32[7] + 0x676f02d9u, 14);
        b = md5_f2(b, c, d, a, in32[12] + 0x8d2a4c8au, 20);

        a = md5_f3(a, b, c, d, in32[5] + 0xfffa3942u, 4);
        d = md5_f3(d, a, b, c, in32[8] + 0x8771f681u, 11);
        c = md5_f3(c, d, a, b, in32[11] + 0x6d9d6122u, 16);
        b = md5_f3(b, c, d, a, in32[14] + 0xfde5380cu, 23);
        a = md5_f3(a, b, c, d, in32[1] + 0xa4beea44u, 4);
        d = md5_f3(d, a, b, c, in32[4] + 0x4bdecfa9u, 11);
        c = md5_f3(c, d, a, b, in32[7] + 0xf6bb4b60u, 16);
        b = md5_f3(b, c, d, a, in32[10] + 0xbebfbc70u, 23);
        a = md5_f3(a, b, c, d, in32[13] + 0x289b7ec6u, 4);
        d = md5_f3(d, a, b, c, in32[0] + 0xeaa127fau, 11);
        c = md5_f3(c, d, a, b, in32[3] + 0xd4ef3085u, 16);
        b = md5_f3(b, c, d, a, in32[6] + 0x04881d05u, 23);
        a = md5_f3(a, b, c, d, in32[9] + 0xd9d4d039u, 4);
        d = md5_f3(d, a, b, c, in32[12] + 0xe6db99e5u, 11);
        c = md5_f3(c, d, a, b, in32[15] + 0x1fa27cf8u, 16);
        b = md5_f3(b, c, d, a, in32[2] + 0xc4ac5665u, 23);

        a = md5_f4(a, b, c, d, in32[0] + 0xf4292244u, 6);
        d = md5_f4(d, a, b, c, in32[7] + 0x432aff97u, 10);
        c = md5_f4(c, d, a, b, in32[14] + 0xab9423a7u, 15);
        b = md5_f4(b, c, d, a, in32[5] + 0xfc93a039u, 21);
        a = md5_f4(a, b, c, d, in32[12] + 0x655b59c3u, 6);
        d = md5_f4(d, a, b, c, in32[3] + 0x8f0ccc92u, 10);
        c = md5_f4(c, d, a, b, in32[10] + 0xffeff47du, 15);
        b = md5_f4(b, c, d, a, in32[1] + 0x85845dd1u, 21);
        a = md5_f4(a, b, c, d, in32[8] + 0x6fa87e4fu, 6);
        d = md5_f4(d, a, b, c, in32[15] + 0xfe2ce6e0u, 10);
        c = md5_f4(c, d, a, b, in32[6] + 0xa3014314u, 15);
        b = md5_f4(b, c, d, a, in32[13] + 0x4e0811a1u, 21);
        a = md5_f4(a, b, c, d, in32[4] + 0xf7537e82u, 6);
        d = md5_f4(d, a, b, c, in32[11] + 0xbd3af235u, 10);
        c = md5_f4(c, d, a, b, in32[2] + 0x2ad7d2bbu, 15);
        b = md5_f4(b, c, d, a, in32[9] + 0xeb86d391u, 21);

        buf[0] += a;
        buf[1] += b;
        buf[2] += c;
        buf[3] += d;
    }

    protected uint[] buf = new uint[4];
    protected uint[] bits = new uint[2];
    protected byte[] inBuf = new byte[64];
};

public class HSRandom
{
    protected const int TABLE_SIZE = 250;
    protected uint m_dwState;

    protected uint[] m_dwTable = new uint[TABLE_SIZE];
    protected int m_nIdx1;
    protected int m_nIdx2;

    /// <summary>
    /// Refills all 250 entries from the seed, last index first, and restarts both read positions.
    /// Later output then depends only on the seed and on how many values have been drawn.
    /// </summary>
    public void InitRandom(uint seed)
    {
        uint mask = 0xFFFFFFFF;
        uint r_bit = 0x80000000;

        this.m_dwState = seed;
        this.m_nIdx1 = 0;
        this.m_nIdx2 = 103;

        for (int i = TABLE_SIZE - 1; i >= 0; --i)
        {
            this.m_dwTable[i] = GenerateSimple();
        }

        // Runs 32 times, over entries 3, 10 and so on up to 220. The k-th of these gets bit 31-k
        // set and every higher bit cleared, so these words are linearly independent under XOR.
        for (int i = 3; r_bit != 0; r_bit >>= 1, mask >>= 1, i = i + (32 - 25))
        {
            m_dwTable[i] = (m_dwTable[i] & mask) | r_bit;
        }
    }

    /// <summary>
    /// Takes thirty-two shift steps; the result also becomes the new state.
    /// </summary>
    public uint GenerateSimple()
    {
        uint state = this.m_dwState;

        for (uint i = 0; i < 32; i++)
        {
            uint x31 = ((state ^ (state >> 1) ^ (state >> 2) ^ (state >> 3) ^ (state >> 5) ^ (state >> 7)) & 0x1);
            // & binds before |, so bit 0 of the rotated word gives way to the XOR of old bits 0,
            // 1, 2, 3, 5 and 7.
            state = ((state >> 1) | (state << 31)) & 0xFFFFFFFE | x31;
        }

        m_dwState = state;
        return m_dwState;
    }

    /// <summary>
    /// Both indices advance together and wrap at 250, so they stay 103 apart.
    /// </summary>
    public uint Generate32()
    {
        m_dwTable[m_nIdx1] = m_dwTable[m_nIdx1] ^ m_dwTable[m_nIdx2];
        uint d = m_dwTable[m_nIdx1];

        if (++m_nIdx1 == TABLE_SIZE) m_nIdx1 = 0;
        if (++m_nIdx2 == TABLE_SIZE) m_nIdx2 = 0;

        return d;
    }

    /// <summary>
    /// Draws one value per whole 4-byte word, written in machine byte order, and one more value for
    /// 1 to 3 trailing bytes, low byte first. lenpad 7 draws two values.
    /// </summary>
    public void MountGabige(uint lenpad, ref byte[] pMemory, int start_idx)
    {
        uint d;
        uint remainder = lenpad & 3;
        int idx = start_idx;
        uint piece = lenpad / 4;

        while (piece > 0)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(Generate32()), 0, pMemory, idx, 4);
            --piece;
            idx += 4;
        }

        if (0 < remainder)
        {
            d = Generate32();
            piece = 0;
            while (piece < remainder)
            {
                pMemory[idx] = (byte)((d & (255 << (byte)(piece * 8))) >> (byte)(piece * 8));
                ++piece;
                ++idx;
            }
        }
    }

    /// <summary>
    /// Draws the same values MountGabige would, so after a match both generators are in step. On a
    /// mismatch it stops early, having drawn values only up to the one that differs.
    /// </summary>
    public bool CheckGabige(uint lenpad, byte[] pMemory, int start_idx)
    {
        uint d;
        uint remainder = lenpad & 3;
        int idx = start_idx;
        uint piece = lenpad / 4;

        while (piece > 0)
        {
            if (BitConverter.ToUInt32(pMemory, idx) != Generate32())
                return false;

            --piece;
            idx += 4;
        }

        if (0 < remainder)
        {
            d = Generate32();
            piece = 0;

            while (piece < remainder)
            {
                if (pMemory[idx] != (byte)((d & (255 << (byte)(piece * 8))) >> (byte)(piece * 8)))
                    return false;

                ++piece;
                ++idx;
            }
        }

        return true;
    }
};
