// The caller's part of the login-server client library, against the login server stand-in, then
// the DNS check. Usage: NetworkExample.exe HOST PORT
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SelviFen.Scripts.Diagnose;
using tortenia;

/// <summary>
/// Each callback prints what it received, and the connection callbacks set the flags that Main's
/// PopUntil calls wait on.
/// </summary>
public class NetworkExample : callback_app
{
    /// <summary>
    /// A packet of the caller's own: one text.
    /// </summary>
    private class ChatPacket : pk_encoder
    {
        public string text = "";

        public ChatPacket() { set(21, 7); }

        public override bool ReadContent(byte[] buff, ref int index) { return read_wstring(ref text, buff, ref index); }

        public override bool WriteContent(ArrayList buffer) { return write_wstring(buffer, text, is_relay_pk()); }
    }

    /// <summary>
    /// Each flag is only ever set to true and never reset, so every wait in Main ends once its
    /// event has happened.
    /// </summary>
    private bool _connected, _relayConnected, _echoed, _relayDisconnected, _disconnected;

    public void OnConnected(long total_connecting_ms_) { Console.WriteLine("OnConnected " + total_connecting_ms_ + " ms"); _connected = true; }
    public void OnDisconnected(_e_error error_, string log_) { Console.WriteLine("OnDisconnected " + error_ + " " + log_); _disconnected = true; }
    public void OnRelayConnected(long gc_key_) { Console.WriteLine("OnRelayConnected " + gc_key_); _relayConnected = true; }
    public void OnRelayDisconnected(long gc_key_, bool is_close_socket_) { Console.WriteLine("OnRelayDisconnected " + gc_key_ + " socket closed:" + is_close_socket_); _relayDisconnected = true; }
    public void OnErrorLog(string log_) { Console.WriteLine("OnErrorLog " + log_); }
    public void OnPauseEnd(long index_) { Console.WriteLine("OnPauseEnd " + index_); }
    public void OnRecvedError(ushort lv_, PacketObject data_) { Console.WriteLine("OnRecvedError " + lv_); }
    public bool OnRecved(ushort hv_, ushort lv_, PacketObject data_) { Console.WriteLine("OnRecved H:" + hv_ + " L:" + lv_); return true; }
    public void OnPacketLog(string log_) { Console.WriteLine("OnPacketLog " + log_); }

    public bool OnRelayRecved(long gc_key_, ushort hv_, ushort lv_, PacketObject data_)
    {
        var chat = new ChatPacket();
        // read_relay decodes the data as a ChatPacket whatever H and L are; when decoding fails,
        // the line is printed without text.
        Console.WriteLine("OnRelayRecved " + gc_key_ + " H:" + hv_ + " L:" + lv_ + (chat.read_relay(data_) ? " text:" + chat.text : ""));
        // _echoed is set even when decoding failed, so the wait after session_send ends on any
        // relayed packet.
        _echoed = true;
        return true;
    }

    /// <summary>
    /// Calls PopPacket every 20 ms until done returns true or 10 seconds pass. done is checked
    /// before each pop, so a condition that is already true returns at once. On timeout it just
    /// returns, and Main goes on to its next step.
    /// </summary>
    private static void PopUntil(Networker net, Func<bool> done)
    {
        // The deadline is computed once, so a condition that never holds gives about 500 rounds
        // (10 s / 20 ms) before the loop gives up.
        for (var end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; Thread.Sleep(20))
        {
            net.PopPacket();
        }
    }

    public static void Main(string[] args)
    {
        // Without two arguments, indexing throws; a port that is not a number makes int.Parse
        // throw.
        string host = args[0];
        int port = int.Parse(args[1]);
        // gcKey names the relay session in every session_ call and comes back in the OnRelay
        // callbacks.
        const long gcKey = 42;

        var app = new NetworkExample();
        var net = new Networker();
        net.Initialize(app, false, true);
        net.ls_create(host, port);
        Console.WriteLine("ls_connect: " + net.ls_connect());
        PopUntil(net, () => app._connected);
        Console.WriteLine("connecting log: " + net.ls_get_connecting_log());

        // The session uses the same host and port as the login connection.
        Console.WriteLine("session_create: " + net.session_create(gcKey, host, port));
        Console.WriteLine("session_connect: " + net.session_connect(gcKey, 1));
        PopUntil(net, () => app._relayConnected);
        // The wait that follows expects a relayed packet back after this send.
        Console.WriteLine("session_send: " + net.session_send(gcKey, new ChatPacket { text = "hello through the relay" }));
        PopUntil(net, () => app._echoed);
        Console.WriteLine("session_disconnect: " + net.session_disconnect(gcKey));
        PopUntil(net, () => app._relayDisconnected);

        Console.WriteLine("ls_send_app_background: " + net.ls_send_app_background(true));
        Console.WriteLine("ls_disconnect: " + net.ls_disconnect());
        PopUntil(net, () => app._disconnected);
        net.Terminate();

        // A port that nothing listens on: the one a listener was just given and gave back.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // LocalEndpoint is read after Start, once the system has replaced port 0 with a real one.
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var runner = new DNSCheckerRunner(log => Console.WriteLine("DNS [" + log.LogLevel + "] " + log.Message));
        // .Result blocks Main until the check ends. The ports given are the server's port and
        // closedPort.
        var result = runner.RunAsync("localhost", "ping", 3, 1000, new[] { port, closedPort }, 1000, CancellationToken.None).Result;
        Console.WriteLine("DNS check succeeded: " + result.Succeeded);
    }
}
