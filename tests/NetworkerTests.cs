using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using tortenia;
using Xunit;

/// <summary>
/// Networker as a caller uses it, against the login server stand-in on 127.0.0.1.
/// </summary>
public class NetworkerTests : IDisposable, callback_app
{
    /// <summary>
    /// Packet carrying one wide string; WriteContent passes is_relay_pk(), so one class serves both
    /// plain and relay sends.
    /// </summary>
    class TextPacket : pk_encoder
    {
        public string text = "";

        public TextPacket() { }
        public TextPacket(ushort high_, ushort low_, string text_) { set(high_, low_); text = text_; }

        public override bool ReadContent(byte[] buff, ref int index) { return read_wstring(ref text, buff, ref index); }
        public override bool WriteContent(ArrayList buffer) { return write_wstring(buffer, text, is_relay_pk()); }
    }

    const long GcKey = 42;
    readonly LoginServerStandIn _server = new LoginServerStandIn("127.0.0.1", 0);
    readonly Networker _net = new Networker();
    readonly List<string> _calls = new List<string>();

    public NetworkerTests()
    {
        _net.Initialize(this, false, true);
    }

    public void Dispose()
    {
        _net.Terminate();
        _server.Stop();
    }

    public void OnConnected(long total_connecting_ms_) { _calls.Add("OnConnected"); }
    public void OnDisconnected(_e_error error_, string log_) { _calls.Add("OnDisconnected " + error_); }
    public void OnRelayConnected(long gc_key_) { _calls.Add("OnRelayConnected " + gc_key_); }
    public void OnRelayDisconnected(long gc_key_, bool is_close_socket_) { _calls.Add("OnRelayDisconnected " + gc_key_ + " " + is_close_socket_); }
    public void OnErrorLog(string log_) { }
    public void OnPauseEnd(long index_) { }
    public void OnRecvedError(ushort lv_, PacketObject data_) { }
    public bool OnRecved(ushort hv_, ushort lv_, PacketObject data_) { return true; }
    public void OnPacketLog(string log_) { }

    public bool OnRelayRecved(long gc_key_, ushort hv_, ushort lv_, PacketObject data_)
    {
        var packet = new TextPacket();
        // Only high value 21, the value TextPacket is sent with here, is decoded for its text;
        // other packets such as 11/1141 are logged by their values alone.
        _calls.Add("OnRelayRecved " + gc_key_ + " " + hv_ + "/" + lv_ + (hv_ == 21 && packet.read_relay(data_) ? " " + packet.text : ""));
        return true;
    }

    bool PopUntil(string call, int seconds = 10)
    {
        // Polls every 20 ms; _calls is never cleared, so a line found once also matches on later
        // calls.
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(20))
        {
            _net.PopPacket();
            if (_calls.Contains(call)) return true;
        }
        return false;
    }

    void Connect()
    {
        _net.ls_create("127.0.0.1", _server.Port);
        Assert.Equal(_e_error.no_error, _net.ls_connect());
        Assert.True(PopUntil("OnConnected"));
    }

    void ConnectSession()
    {
        Connect();
        // Session key 42 is the value the relay callbacks report, hence "OnRelayConnected 42".
        Assert.Equal(_e_error.no_error, _net.session_create(GcKey, "127.0.0.1", 7000));
        Assert.Equal(_e_error.no_error, _net.session_connect(GcKey, 1));
        Assert.True(PopUntil("OnRelayConnected 42"));
    }

    [Fact]
    public void ConnectGivesOnConnectedAndEveryStageOfTheLog()
    {
        Connect();
        var log = _net.ls_get_connecting_log();
        Assert.All(new[] { log._10_connecting_start_times, log._20_change_dns_to_ip_times, log._30_socket_connected_times,
            log._40_send_SecretNumReq_times, log._50_recv_SecretNumRes_times, log._60_proc_SecretNumRes_times, log._90_connected_times },
            stage => Assert.True(stage >= 0));
        // The DNS stage records the resolved endpoint as "address:port".
        Assert.Equal("127.0.0.1:" + _server.Port, log._20_change_dns_to_ip_times_param);
    }

    [Fact]
    public void RelaySessionEchoesAndTurnsTurningPingsOn()
    {
        ConnectSession();

        Assert.Equal(_e_error.no_error, _net.session_send(GcKey, new TextPacket(21, 7, "echo me")));
        Assert.True(PopUntil("OnRelayRecved 42 21/7 echo me"));
        // No 11/1141 may arrive within two seconds of the echo; after the 21/1401 packet, one must
        // arrive within five.
        Assert.False(PopUntil("OnRelayRecved 42 11/1141", 2));

        Assert.Equal(_e_error.no_error, _net.session_send(GcKey, new TextPacket(21, 1401, "turn")));
        Assert.True(PopUntil("OnRelayRecved 42 11/1141", 5));
    }

    [Fact]
    public void SessionCallsOutOfOrderAreRefused()
    {
        Connect();
        Assert.Equal(_e_error.no_error, _net.session_create(GcKey, "127.0.0.1", 7000));
        // A send between create and session_connect is refused, and a second create under the same
        // key is refused even with another port.
        Assert.Equal(_e_error.relay_no_connected, _net.session_send(GcKey, new TextPacket(21, 7, "too early")));
        Assert.Equal(_e_error.relay_already_created, _net.session_create(GcKey, "127.0.0.1", 7001));
    }

    [Fact]
    public void LsDisconnectEndsTheLiveSession()
    {
        ConnectSession();
        Assert.True(_net.ls_disconnect());
        // Dropping the login connection also closes the relay socket, and OnDisconnected no_error
        // must already be recorded.
        Assert.True(PopUntil("OnRelayDisconnected 42 True"));
        Assert.Contains("OnDisconnected no_error", _calls);
    }

    /// <summary>
    /// Port 0 stands for a port that was just closed. After the failure a connect to the server
    /// is not refused as already connected.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", 0, "except_OnConnect_func")]
    [InlineData("not an address", 0, "except_Connect_func")]
    [InlineData("127.0.0.1", 65536, "except_Connect_func")]
    public void FailedConnectEndsInOnDisconnected(string host, int port, string error)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // 65536 exceeds the largest TCP port, 65535, so like the unparseable host it fails inside
        // the connect call rather than in its callback.
        _net.ls_create(host, port == 0 ? closedPort : port);
        _net.ls_connect();

        Assert.True(PopUntil("OnDisconnected " + error));
        Assert.DoesNotContain("OnConnected", _calls);
        Connect();
    }
}
