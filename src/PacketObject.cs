/*
 * Carries one event: its type, a key, a parameter and log text set at construction, plus an
 * optional copied byte payload and a write list created on first use.
 */
using tortenia;
using System;
using System.Collections;

public class PacketObject
{
    public PacketObject(_e_pk_event event_type_, long gc_key_ = 0L, long param1_ = 0L, string log_ = "")
    {
        _event_type = event_type_;
        _gc_key = gc_key_;
        _param1 = param1_;
        _log = log_;
    }

    /// <summary>
    /// Returns the stored array itself, or null before any SetBytes call.
    /// </summary>
    public byte[] GetBytes()
    {
        return _data;
    }

    /// <summary>
    /// Copies into a new array, so later changes to data do not reach the payload.
    /// </summary>
    public void SetBytes(byte[] data, int len)
    {
        _data = new byte[len];
        Buffer.BlockCopy(data, 0, _data, 0, len);
    }

    public void SetBytes(byte[] data, int start, int len)
    {
        _data = new byte[len];
        Buffer.BlockCopy(data, start, _data, 0, len);
    }

    /// <summary>
    /// Overwrites len bytes of the stored payload, starting at offset start, with the first len
    /// bytes of data. With 10 stored bytes and start 6, len 4 fits but len 5 returns false.
    /// </summary>
    public bool ConvertBytes(byte[] data, int start, int len)
    {
        if (data == null || data.Length < len || _data == null || _data.Length < start + len)
            return false;

        Buffer.BlockCopy(data, 0, _data, start, len);
        return true;
    }

    /// <summary>
    /// Every call returns the same list once it exists.
    /// </summary>
    public ArrayList GetWriteBuffer()
    {
        if (_write_buffer == null)
        {
            _write_buffer = new ArrayList();
        }

        return _write_buffer;
    }

    public _e_pk_event _event_type;
    public long _gc_key = 0L;
    public long _param1 = 0L;
    public string _log = "";

    protected byte[] _data = null;
    protected ArrayList _write_buffer = null;
};
