// Stand-in for the game's login server, which is not rebuilt here. It speaks the scramble framing
// with the project's own HSSendBuffer, HSRecvBuffer and pk_encoder writers, and does only what the
// tortenia client library needs of a server: the secret-number handshake, alive pings, and relay
// sessions whose relayed packets come back to their sender as the peer's echo. It prints what it
// receives. Usage: LoginServerStandIn.exe HOST PORT (127.0.0.1 in every run; port 0 picks one).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using tortenia;

public class LoginServerStandIn
{
    /// <summary>
    /// MPSC_SecretNumRes with its eight numbers written, which the client-side class leaves out.
    /// </summary>
    private class SecretNumRes : MPSC_SecretNumRes
    {
        public override bool WriteContent(ArrayList buffer)
        {
            foreach (var number in dwSecretNum)
            {
                if (!write_uint(buffer, number, is_relay_pk())) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// s_pk_low_connect_res with its keys written, which the client-side class leaves out.
    /// </summary>
    private class ConnectRes : s_pk_low_connect_res
    {
        public override bool WriteContent(ArrayList buffer)
        {
            return write_long(buffer, _key, is_relay_pk()) && write_long(buffer, _remote_key, is_relay_pk());
        }
    }

    private readonly TcpListener _listener;
    private long _lastRemoteKey = 1000;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public LoginServerStandIn(string host, int port)
    {
        _listener = new TcpListener(IPAddress.Parse(host), port);
        _listener.Start();
        new Thread(AcceptClients) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        var server = new LoginServerStandIn(args[0], int.Parse(args[1]));
        Console.WriteLine("login server stand-in listening on " + args[0] + ":" + server.Port);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Stop()
    {
        _listener.Stop();
    }

    private void AcceptClients()
    {
        try
        {
            while (true)
            {
                var client = _listener.AcceptSocket();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
            // Stop() ends the listener.
        }
    }

    /// <summary>
    /// One client: its own framing states and relay sessions (remote key to gc key).
    /// </summary>
    private void Serve(Socket client)
    {
        var recv = new HSRecvBuffer();
        recv.InitBuf();
        var send = new HSSendBuffer();
        send.InitBuf();
        var sessions = new Dictionary<long, long>();
        var buffer = new byte[8192];
        Console.WriteLine("client connected: " + client.RemoteEndPoint);
        try
        {
            int read;
            while ((read = client.Receive(buffer)) > 0)
            {
                var bytes = new byte[read];
                Buffer.BlockCopy(buffer, 0, bytes, 0, read);
                recv.AddRecvData(bytes);
                while (recv.EndReadWaiting() > 0)
                {
                    Handle((byte[])recv.recvPacketData.ToArray(typeof(byte)), client, recv, send, sessions);
                }
            }
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
        {
        }
        Console.WriteLine("client disconnected");
        client.Close();
    }

    private void Handle(byte[] body, Socket client, HSRecvBuffer recv, HSSendBuffer send, Dictionary<long, long> sessions)
    {
        int index = 2;
        ushort high = 0, low = 0;
        pk_encoder.read_ushort(ref high, body, ref index);
        pk_encoder.read_ushort(ref low, body, ref index);
        bool relayed = body[8] == 1;
        Console.WriteLine("received H:" + high + " L:" + low + (relayed ? " relayed" : "") + " (" + body.Length + " bytes)");

        if (relayed)
        {
            // A relayed packet carries the remote key at offset 10; its echo carries the sender's
            // gc key there instead, as the peer's packet would.
            long remoteKey = BitConverter.ToInt64(body, 10);
            if (sessions.TryGetValue(remoteKey, out var gcKey))
            {
                Buffer.BlockCopy(BitConverter.GetBytes(gcKey), 0, body, 10, 8);
                SendFrame(client, send, body);
            }
            else
            {
                Console.WriteLine("no session for remote key " + remoteKey);
            }
        }
        else if (high == (ushort)_e_pk_identity.ID_FIRST_PACKET && low == packet.HSD_PK_REQ_SECRET_NUM)
        {
            var res = new SecretNumRes();
            var random = new Random();
            for (int i = 0; i < res.dwSecretNum.Length; i++)
            {
                res.dwSecretNum[i] = (uint)random.Next() ^ ((uint)random.Next() << 16);
            }
            Send(client, send, res);
            // The client receives with numbers 0, 1, 2, 7 and sends with 3, 4, 5, 6.
            var n = res.dwSecretNum;
            send.SetState(n[0], n[1], n[2], n[7]);
            recv.SetState(n[3], n[4], n[5], n[6]);
        }
        else if (high == (ushort)_e_pk_identity.ID_FIRST_PACKET && low == packet.HSD_PK_ALIVE_PING)
        {
            Send(client, send, new HSD_AlivePing());
        }
        else if (high == (ushort)_e_pk_identity.ID_LOWEVENT && low == packet.HSD_PK_RELAY_CONNECT_TO_LS)
        {
            var res = new ConnectRes { _key = BitConverter.ToInt64(body, 10), _remote_key = Interlocked.Increment(ref _lastRemoteKey) };
            sessions[res._remote_key] = res._key;
            Console.WriteLine("session gc key " + res._key + " gets remote key " + res._remote_key);
            Send(client, send, res);
        }
        else if (high == (ushort)_e_pk_identity.ID_LOWEVENT && low == packet.HSD_PK_RELAY_CLOSE)
        {
            long remoteKey = BitConverter.ToInt64(body, 10);
            sessions.Remove(remoteKey);
            Console.WriteLine("session of remote key " + remoteKey + " dropped");
        }
    }

    private static void Send(Socket client, HSSendBuffer send, pk_encoder packet_)
    {
        var buffer = new ArrayList();
        packet_.write(buffer);
        SendFrame(client, send, (byte[])buffer.ToArray(typeof(byte)));
    }

    private static void SendFrame(Socket client, HSSendBuffer send, byte[] body)
    {
        send.ScramblePacket(body, (uint)body.Length);
        client.Send((byte[])send.lpPacket.ToArray(typeof(byte)));
    }
}
