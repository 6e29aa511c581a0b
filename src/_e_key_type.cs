/*
 * Holds ushort key-type codes and helpers that pack and split 16-, 32- and 64-bit values, and
 * builds a 64-bit key from an IPv4 address and a port.
 */
using System;
using System.Net;

public class _e_key_type
{
    public const ushort gs_relay = 1;
    public const ushort gs_ls = 2;
    public const ushort ls_player = 3;
    public const ushort ls_relay = 4;
    public const ushort ls_mc = 5;
    public const ushort ls_gs = 6;
    public const ushort ls_ip_port = 7;
    public const ushort mc_gc = 8;
    public const ushort mc_ls = 9;

    public static int MAKEINT(Int16 a, Int16 b)
    {
        return ((a) & 0xffff) | ((b & 0xffff) << 16);
    }

    public static Int16 HIWORD(int a)
    {
        return (Int16)(a >> 16);
    }

    public static Int16 LOWORD(int a)
    {
        return (Int16)(a & 0xffff);
    }

    /// <summary>
    /// Masking with 0xffffffff widens to long without sign extension, so a negative int fills only
    /// its own 32 bits.
    /// </summary>
    public static long MAKELONG(int a, int b)
    {
        return ((a) & 0xffffffff) | ((b & 0xffffffff) << 32);
    }

    public static int HIDWORD(long a)
    {
        return (int)(a >> 32);
    }

    public static int LODWORD(int a)
    {
        return (int)((a) & 0xffffffff);
    }

    private static uint ToInt(string addr)
    {
        IPAddress ipaddress = IPAddress.Parse(addr);
        return (uint)(ipaddress.GetAddressBytes()[3] << 24 | ipaddress.GetAddressBytes()[2] << 16 | ipaddress.GetAddressBytes()[1] << 8 | ipaddress.GetAddressBytes()[0]);
    }

    /// <summary>
    /// The low 32 bits hold the address with its first octet in the lowest byte. In the high 32
    /// bits, ls_ip_port sits in the low 16 bits and the port above it, so port 8080 gives 7 | 8080
    /// &lt;&lt; 16 = 0x1F900007.
    /// </summary>
    public static long make_key(string ip_, int port_)
    {
        return _e_key_type.MAKELONG((int)_e_key_type.ToInt(ip_), _e_key_type.MAKEINT((Int16)ls_ip_port, (Int16)port_));
    }
};
