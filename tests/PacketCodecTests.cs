/*
 * Round-trips the packet codec in memory: packets are written to an ArrayList, wrapped as received
 * PacketObjects and read back. The scrambling send and receive buffers are paired through
 * identical state, and helpers for keys, digests and the connecting log are checked against fixed
 * values.
 */
using System;
using System.Collections;
using System.Linq;
using tortenia;
using Xunit;

public class PacketCodecTests
{
    /// <summary>
    /// Unboxes the bytes into an array and wraps them as a received packet, the form that read and
    /// read_relay consume.
    /// </summary>
    static PacketObject ToPacket(ArrayList buffer)
    {
        var bytes = (byte[])buffer.ToArray(typeof(byte));
        var po = new PacketObject(_e_pk_event.recv_packet);
        po.SetBytes(bytes, bytes.Length);
        return po;
    }

    [Fact]
    public void WriteAndRelayWriteReadBack()
    {
        var buffer = new ArrayList();
        Assert.True(new s_pk_low_close_mc_ls(11, 22).write(buffer));
        Assert.Equal(26, buffer.Count);
        var plain = new s_pk_low_close_mc_ls();
        Assert.True(plain.read(ToPacket(buffer)));
        Assert.Equal((ushort)_e_pk_identity.ID_LOWEVENT, plain.high);
        Assert.Equal(3, plain.low);
        Assert.Equal(11, plain.key);
        Assert.Equal(22, plain.remote_key);

        buffer = new ArrayList();
        // The relay form carries an extra key, 99 here, which read_relay returns through its ref
        // argument.
        Assert.True(new s_pk_low_close_mc_ls(33, 44).relay_write(99, buffer));
        var relayed = new s_pk_low_close_mc_ls();
        long key = 0;
        Assert.True(relayed.read_relay(ref key, ToPacket(buffer)));
        Assert.Equal(99, key);
        Assert.Equal(33, relayed.key);
        Assert.Equal(44, relayed.remote_key);
    }

    [Fact]
    public void ReadRefusesWrongSizeTypeAndLeftoverBytes()
    {
        var buffer = new ArrayList();
        new HSD_AlivePing().write(buffer);
        Assert.True(new HSD_AlivePing().read(ToPacket(buffer)));

        var wrongSize = (ArrayList)buffer.Clone();
        // Overwriting the first byte, which the test treats as the size, makes the plain read
        // fail.
        wrongSize[0] = (byte)11;
        Assert.False(new HSD_AlivePing().read(ToPacket(wrongSize)));

        long key = 0;
        // A plain frame is refused by read_relay.
        Assert.False(new HSD_AlivePing().read_relay(ref key, ToPacket(buffer)));

        var leftover = (ArrayList)buffer.Clone();
        leftover.Add((byte)0);
        // The appended byte comes with the first byte set to 11 again; the read must still fail
        // because the content leaves a byte over.
        leftover[0] = (byte)11;
        Assert.False(new HSD_AlivePing().read(ToPacket(leftover)));
    }

    static byte[] Scramble(byte[] payload)
    {
        var send = new HSSendBuffer();
        send.InitBuf();
        // NewReceiver sets the same four values so that the frame can be read back.
        send.SetState(1, 2, 3, 4);
        Assert.True(send.ScramblePacket(payload, (uint)payload.Length));
        return (byte[])send.lpPacket.ToArray(typeof(byte));
    }

    static HSRecvBuffer NewReceiver()
    {
        var recv = new HSRecvBuffer();
        recv.InitBuf();
        recv.SetState(1, 2, 3, 4);
        return recv;
    }

    [Fact]
    public void ScrambledFrameReadsBackWholeAndSplit()
    {
        var payload = Enumerable.Range(0, 37).Select(i => (byte)i).ToArray();
        var frame = Scramble(payload);

        var whole = NewReceiver();
        whole.AddRecvData(frame);
        // EndReadWaiting returns the frame bytes it consumed, and the payload lands in
        // recvPacketData.
        Assert.Equal(frame.Length, whole.EndReadWaiting());
        Assert.Equal(payload, (byte[])whole.recvPacketData.ToArray(typeof(byte)));

        var split = NewReceiver();
        split.AddRecvData(frame.Take(20).ToArray());
        // With only 20 bytes buffered, the frame is incomplete and 0 is returned; the remaining
        // bytes complete it.
        Assert.Equal(0, split.EndReadWaiting());
        split.AddRecvData(frame.Skip(20).ToArray());
        Assert.Equal(frame.Length, split.EndReadWaiting());
        Assert.Equal(payload, (byte[])split.recvPacketData.ToArray(typeof(byte)));
    }

    [Fact]
    public void ScrambledFrameWithAChangedByteIsRefused()
    {
        var frame = Scramble(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        // Flipping one bit near the end must make EndReadWaiting throw rather than return altered
        // data.
        frame[frame.Length - 3] ^= 0x40;
        var recv = NewReceiver();
        recv.AddRecvData(frame);
        Assert.ThrowsAny<Exception>(() => recv.EndReadWaiting());
    }

    [Fact]
    public void DigestFromAnOffsetCoversTheBytesFromThere()
    {
        var bytes = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        var send = new HSSendBuffer();
        // A digest of 70 bytes starting at offset 30 must equal the digest of those bytes copied
        // to offset 0.
        Assert.Equal(send.GetMemoryDigest(bytes.Skip(30).ToArray(), 70, 0), send.GetMemoryDigest(bytes, 70, 30));
    }

    [Fact]
    public void MakeKeyJoinsAddressTypeAndPort()
    {
        // Port 50000 is 0xC350 in the top 16 bits, and octets 1, 2, 3, 4 fill the low four bytes
        // with the first octet lowest.
        Assert.Equal(unchecked((long)0xC350000704030201UL), _e_key_type.make_key("1.2.3.4", 50000));
    }

    [Fact]
    public void ConnectingLogLeavesOutUnsetStages()
    {
        var log = new _s_connecting_log();
        // A fresh log prints nothing; stages that are set print as "name:value", separated by
        // spaces in stage order.
        Assert.Equal("", log.ToString());
        log._10_connecting_start_times = 5;
        log._30_socket_connected_times = 7;
        Assert.Equal("_10_connecting_start_times:5 _30_socket_connected_times:7", log.ToString());
    }
}
