/*
 * Defines a binary packet format and the small state holders around it. pk_encoder is the base for
 * every packet. Subclasses supply ReadContent and WriteContent for their body. write and
 * relay_write put a fixed header before that body and a two-byte total size in front. read,
 * read_relay and read_encoder_8Bytes check that size against the received buffer and parse the
 * header back. The static read_ and write_ helpers move one value or one counted list in host byte
 * order, advancing a shared index or growing a shared ArrayList, and each write is checked against
 * size limits kept in option, which also holds the ping timing settings.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;

namespace tortenia
{
    /// <summary>
    /// Settings live in static fields, so every caller shares one copy and a change made through a
    /// setter is seen everywhere at once. Times are in milliseconds. The getters clamp to a floor
    /// rather than the setters, so a stored value below the floor is kept but never returned.
    /// </summary>
    public class option
    {
        public option() { }
        //핑보내는시간
        public static float _ping_no_mobile_send_time = 6000f;
        /// <summary>
        /// Mobile and non-mobile peers have separate values; get_real_send_ping_time picks one by
        /// its flag.
        /// </summary>
        public static float _ping_mobile_send_time = 6000f;
        //최초 대상에서 핑을 무응답 시간
        public static float _ping_no_mobile_expire_time = 25000f;
        /// <summary>
        /// Expiry defaults to 25000 ms, a little over four send intervals of 6000 ms.
        /// </summary>
        public static float _ping_mobile_expire_time = 25000f;
        //라우팅을 우선으로 핑보내는시간
        public static bool _ping_turning_send = true;
        /// <summary>
        /// Read through get_turning_send_time, which floors it at 500 ms; the flag above is
        /// returned by get_turning_send.
        /// </summary>
        public static float _ping_turning_send_time = 1000f;

        /// <summary>
        /// These copy values of the HSSendBuffer enumeration once, when the type is initialized.
        /// check_max reads the two Unit_ limits to decide whether a written buffer has grown too
        /// large.
        /// </summary>
        public static int Init_Buffer_Size = (int)HSSendBuffer.HSD_RPK_MAX_SIZE;
        public static int Unit_PKData_Max_Size = (int)HSSendBuffer.HSD_UNIT_PKDATA_MAX_SIZE;
        public static int Unit_RelayPKData_Max_Size = (int)HSSendBuffer.HSD_UNIT_RELAYPKDATA_MAX_SIZE;

        
        /// <summary>
        /// Returns the configured expiry for the peer kind, never less than 2000 ms: a mobile
        /// expiry set to 1500 yields 2000, while the default 25000 passes through.
        /// </summary>
        public static float get_real_expire_ping_time(bool is_mobile_)
        {
            return Math.Max(2000f, is_mobile_ ? _ping_mobile_expire_time : _ping_no_mobile_expire_time);
        }

        //ip4로 붙여야 한다.
        public static bool _use_ip4_first = true;
        //핑을 파일로 기록
        public static bool _save_log_send_alive_ping = false;
        //핑을 파일로 기록
        public static bool _save_log_send_turn_ping = false;

        /// <summary>
        /// Same pattern with a 1000 ms floor: a stored send time of 300 returns 1000, and the
        /// default 6000 returns 6000.
        /// </summary>
        public static float get_real_send_ping_time(bool is_mobile_)
        {
            return Math.Max(1000f, is_mobile_ ? _ping_mobile_send_time : _ping_no_mobile_send_time);
        }
        /// <summary>
        /// Stores the values as given, without clamping; the floors apply only when read back
        /// through the getters above. Only the pair for the chosen peer kind changes.
        /// </summary>
        public static void set_real_ping_time(bool is_mobile_, int send_time_ms_, int expire_time_ms_)
        {
            if (is_mobile_)
            {
                _ping_mobile_send_time = send_time_ms_;
                _ping_mobile_expire_time = expire_time_ms_;
            }
            else
            {
                _ping_no_mobile_send_time = send_time_ms_;
                _ping_no_mobile_expire_time = expire_time_ms_;
            }
        }

        /// <summary>
        /// Sets both turning settings at once; the time is clamped only when read by
        /// get_turning_send_time.
        /// </summary>
        public static void set_turning_ping_time(bool turning_send_, int send_time_ms_)
        {
            _ping_turning_send = turning_send_;
            _ping_turning_send_time = send_time_ms_;
        }
        public static bool get_turning_send()
        {
            return _ping_turning_send;
        }
        /// <summary>
        /// Floors at 500 ms, so after set_turning_ping_time(true, 200) this still returns 500.
        /// </summary>
        public static float get_turning_send_time()
        {
            return Math.Max(500f, _ping_turning_send_time);
        }

        //ip4로 붙여야 한다.
        public static void set_use_ip4_first(bool val_) { _use_ip4_first = val_; }
        public static bool is_use_ip4_first() { return _use_ip4_first; }
        //핑을 파일로 기록
        public static bool is_save_log_send_alive_ping() { return _save_log_send_alive_ping; }
        public static bool is_save_log_send_turn_ping() { return _save_log_send_turn_ping; }
    };


    /// <summary>
    /// Base for every packet type. A full packet is laid out as: total size (ushort, counting
    /// itself), high, low, request_uid (ushort each), a type byte (0 normal, 1 relay), the
    /// add_delay byte, an 8-byte key for relay packets only, then the subclass body. A normal
    /// header is therefore 10 bytes and a relay header 18 bytes before the body. Nested packets in
    /// read_list and write_list carry bodies only, with no header.
    /// </summary>
    public abstract class pk_encoder
    {

        /// <summary>
        /// high and low together form a 32-bit packet id; see get_pid and set(UInt32).
        /// </summary>
        public ushort high;
        public ushort low;
        public ushort request_uid;
        public bool add_delay;
        /// <summary>
        /// write, relay_write and write_encoder_8Bytes assign this before any helper call and pass
        /// it to each helper, so check_max applies the relay or the normal size limit. The read
        /// methods leave it unchanged.
        /// </summary>
        public bool relay_pk_yn;
        public _e_packet_type _pk_type;

        /// <summary>
        /// Sets the header fields in one call. Arguments left out reset request_uid, add_delay and
        /// the packet type to their defaults, so a reused object does not keep old values.
        /// </summary>
        public void set(ushort high_, ushort low_, ushort request_uid_ = 0, bool add_delay_ = false
            , _e_packet_type pk_type_ = _e_packet_type.None)
        {
            high = high_;
            low = low_;
            request_uid = request_uid_;
            add_delay = add_delay_;
            _pk_type = pk_type_;
        }

        /// <summary>
        /// Splits a 32-bit id into its halves: 0x00030007 gives high 3 and low 7. The other header
        /// fields are left unchanged.
        /// </summary>
        public void set(UInt32 pid_)
        {
            high = (ushort)(pid_ >> 16);
            low = (ushort)(pid_ & 0xFFFFu);
        }

        public UInt32 get_pid()
        {
            // Inverse of set(UInt32): high 3 and low 7 give back 0x00030007.
            return (UInt32)low | (((UInt32)high) << 16);
        }

        public bool is_relay_pk()
        {
            return relay_pk_yn;
        }
        /// <summary>
        /// Parses a relay packet and hands its key out through key_. The declared size must equal
        /// the buffer length, the type byte must be 1, and the index must land exactly at the end
        /// after ReadContent. Truncated, padded and normal packets therefore all return false.
        /// Header fields are stored into this object as they are read, so after a false return they
        /// may hold partial values.
        /// </summary>
        public bool read_relay(ref Int64 key_, PacketObject po_)
        {
            try
            {
                var buffer = po_.GetBytes();
                int index = 0;

                Byte packet_type = 0;
                ushort packet_size = 0;
                if (!read_ushort(ref packet_size, buffer, ref index))
                    return false;

                // The prefix must equal the whole buffer length: for a 23-byte buffer the first
                // two bytes must read 23.
                if (buffer.Length != packet_size)
                    return false;

                if (!read_ushort(ref this.high, buffer, ref index))
                    return false;
                if (!read_ushort(ref this.low, buffer, ref index))
                    return false;
                if (!read_ushort(ref this.request_uid, buffer, ref index))
                    return false;

                if (!read_byte(ref packet_type, buffer, ref index))
                    return false;
                if (!read_bool(ref add_delay, buffer, ref index))
                    return false;
                // The type is checked only after add_delay is read, so those header fields are
                // already overwritten when a packet of the wrong type is rejected.
                if (1 != packet_type)
                    return false;

                if (!read_long(ref key_, buffer, ref index))
                    return false;
                // ReadContent continues from index 18, just past the key.
                if (!this.ReadContent(buffer, ref index))
                    return false;

                // An equality test rather than a bound: any bytes left after the body make the
                // packet invalid.
                return buffer.Length == index;
            }
            catch (System.Exception)
            {
            }
            // Any exception from the helpers or from ReadContent, such as a generic helper
            // unboxing to the wrong type, ends here as false.
            return false;
        }
        /// <summary>
        /// Same parse as the overload above, but the key is read into a local and dropped, for
        /// callers that need only the header and body.
        /// </summary>
        public bool read_relay(PacketObject po_)
        {
            try
            {
                var buffer = po_.GetBytes();
                int index = 0;

                Byte packet_type = 0;
                Int64 key = 0;
                ushort packet_size = 0;
                if (!read_ushort(ref packet_size, buffer, ref index))
                    return false;

                if (buffer.Length != packet_size)
                    return false;

                if (!read_ushort(ref this.high, buffer, ref index))
                    return false;
                if (!read_ushort(ref this.low, buffer, ref index))
                    return false;
                if (!read_ushort(ref this.request_uid, buffer, ref index))
                    return false;

                if (!read_byte(ref packet_type, buffer, ref index))
                    return false;
                if (!read_bool(ref add_delay, buffer, ref index))
                    return false;
                if (1 != packet_type)
                    return false;

                if (!read_long(ref key, buffer, ref index))
                    return false;
                if (!this.ReadContent(buffer, ref index))
                    return false;

                return buffer.Length == index;
            }
            catch (System.Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Parses a normal packet with the same size and trailing-byte checks as read_relay. Here
        /// the type byte must be 0 and no key follows, so ReadContent starts at index 10. A relay
        /// packet given here fails on the type check.
        /// </summary>
        public bool read(PacketObject po_)
        {
            try
            {
                var buffer = po_.GetBytes();
                int index = 0;

                Byte packet_type = 0;
                ushort packet_size = 0;
                if (!read_ushort(ref packet_size, buffer, ref index))
                    return false;

                if (buffer.Length != packet_size)
                    return false;

                if (!read_ushort(ref this.high, buffer, ref index))
                    return false;
                if (!read_ushort(ref this.low, buffer, ref index))
                    return false;
                if (!read_ushort(ref this.request_uid, buffer, ref index))
                    return false;

                if (!read_byte(ref packet_type, buffer, ref index))
                    return false;
                if (!read_bool(ref add_delay, buffer, ref index))
                    return false;
                // A relay packet stops here, with high, low, request_uid and add_delay already
                // overwritten.
                if (0 != packet_type)
                    return false;

                if (!this.ReadContent(buffer, ref index))
                    return false;

                return buffer.Length == index;
            }
            catch (System.Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Reads only the size and the three ushort header fields, 8 bytes in all, and returns true
        /// without parsing further. It can thus pick out the id of any packet whose declared size
        /// matches its buffer. length_ is zeroed first, so it stays 0 when the buffer is shorter
        /// than two bytes, but holds the read value when only the size comparison fails.
        /// </summary>
        public bool read_encoder_8Bytes(ref ushort length_, PacketObject po_)
        {
            try
            {
                var buffer = po_.GetBytes();
                int index = 0;
                length_ = 0;
                if (!read_ushort(ref length_, buffer, ref index))
                    return false;

                if (buffer.Length != length_)
                    return false;

                if (!read_ushort(ref this.high, buffer, ref index))
                    return false;
                if (!read_ushort(ref this.low, buffer, ref index))
                    return false;
                if (!read_ushort(ref this.request_uid, buffer, ref index))
                    return false;

                return true;
            }
            catch (System.Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Writes the 8 bytes that read_encoder_8Bytes reads, with the size supplied by the caller
        /// rather than computed. The bytes are appended to whatever buf_ already holds and checked
        /// against the normal, not the relay, limit.
        /// </summary>
        public bool write_encoder_8Bytes(ushort length_, ArrayList buf_)
        {
            relay_pk_yn = false;
            if (!write_ushort(buf_, length_, is_relay_pk()))
                return false;

            if (!write_ushort(buf_, high, is_relay_pk()))
                return false;
            if (!write_ushort(buf_, low, is_relay_pk()))
                return false;
            if (!write_ushort(buf_, request_uid, is_relay_pk()))
                return false;

            return true;
        }
        /// <summary>
        /// Builds a relay packet in buf_: header with type byte 1, the key, then the body, and
        /// finally the total size inserted at the front. buf_ has to start empty, since the size is
        /// taken from its whole count. Example: a 5-byte body gives 16 + 5 = 21 bytes, so the
        /// prefix is 23 and so is the final count.
        /// </summary>
        public bool relay_write(long key_, ArrayList buf_)
        {
            relay_pk_yn = true;

            if (!write_ushort(buf_, high, is_relay_pk()))
                return false;
            if (!write_ushort(buf_, low, is_relay_pk()))
                return false;
            if (!write_ushort(buf_, request_uid, is_relay_pk()))
                return false;

            if (!write_byte(buf_, 1, is_relay_pk()))
                return false;
            if (!write_bool(buf_, add_delay, is_relay_pk()))
                return false;

            if (!write_long(buf_, key_, is_relay_pk()))
                return false;

            if (!this.WriteContent(buf_))
                return false;

            // The +2 counts the prefix itself, matching the readers, which compare the prefix with
            // the full buffer length.
            ushort size_ = (ushort)(buf_.Count + 2);
            // Inserted last because the size is known only once the body is written; BitConverter
            // writes it in host byte order, like every other field.
            buf_.InsertRange(0, BitConverter.GetBytes(size_));

            // A final check after the insert, since the two prefix bytes can push a buffer that
            // passed every earlier check over the limit.
            return check_max(buf_.Count, is_relay_pk());
        }
        /// <summary>
        /// Normal-packet counterpart of relay_write: type byte 0 and no key, so a 5-byte body gives
        /// 8 + 5 = 13 bytes and a prefix of 15. A false return can leave partial bytes in buf_.
        /// </summary>
        public bool write(ArrayList buf_)
        {
            relay_pk_yn = false;

            if (!write_ushort(buf_, high, is_relay_pk()))
                return false;
            if (!write_ushort(buf_, low, is_relay_pk()))
                return false;
            if (!write_ushort(buf_, request_uid, is_relay_pk()))
                return false;

            if (!write_byte(buf_, 0, is_relay_pk()))
                return false;
            if (!write_bool(buf_, add_delay, is_relay_pk()))
                return false;

            if (!this.WriteContent(buf_))
                return false;

            ushort size_ = (ushort)(buf_.Count + 2);
            buf_.InsertRange(0, BitConverter.GetBytes(size_));

            return check_max(buf_.Count, is_relay_pk());
        }

        /// <summary>
        /// Each reader first checks that enough bytes remain and returns false without moving idx_
        /// if they don't. On success idx_ advances by the bytes consumed, so consecutive calls walk
        /// the buffer in order. Any nonzero byte reads as true.
        /// </summary>
        public static bool read_bool(ref bool target_, byte[] buf_, ref int idx_)
        {
            if (buf_.Length < idx_ + 1)
                return false;

            target_ = (bool)Convert.ChangeType(buf_[idx_], typeof(bool));
            idx_++;

            return true;
        }
        /// <summary>
        /// The value is boxed as a byte and then cast to T, so T has to be byte or object, and any
        /// other T throws InvalidCastException, which the packet readers turn into false. The same
        /// rule holds for read_sbyte, read_short, read_ushort, read_int and read_uint with their
        /// own types.
        /// </summary>
        public static bool read_byte<T>(ref T target_, byte[] buf_, ref int idx_)
        {
            if (buf_.Length < idx_ + 1)
                return false;

            target_ = (T)Convert.ChangeType(buf_[idx_], typeof(byte));
            idx_++;

            return true;
        }
        public static bool read_sbyte<T>(ref T target_, byte[] buf_, ref int idx_)
        {
            if (buf_.Length < idx_ + 1)
                return false;

            // The byte is reinterpreted as signed, so 0xFF reads as -1.
            target_ = (T)Convert.ChangeType((sbyte)buf_[idx_], typeof(sbyte));
            idx_++;

            return true;
        }
        public static bool read_short<T>(ref T target_, byte[] buf_, ref int idx_)
        {
            if (buf_.Length < idx_ + 2)
                return false;

            target_ = (T)Convert.ChangeType(BitConverter.ToInt16(buf_, idx_), typeof(Int16));
            idx_ += 2;

            return true;
        }
        /// <summary>
        /// Two bytes in host byte order; the size and every id field of the headers go through
        /// here.
        /// </summary>
        public static bool read_ushort<T>(ref T target_, byte[] buf_, ref int idx_)
        {
            if (buf_.Length < idx_ + 2)
                return false;

            target_ = (T)Convert.ChangeType(BitConverter.ToUInt16(buf_, idx_), typeof(UInt16));
            idx_ += 2;

            return true;
        }
        public static bool read_int<T>(ref T target_, byte[] buf_, ref int idx_)
        {
            if (buf_.Length < idx_ + 4)
                return false;

            target_ = (T)Convert.ChangeType(BitConverter.ToInt32(buf_, idx_), typeof(Int32));
            idx_ += 4;

            return true;
        }
        public static bool read_uint<T>(ref T target_, byte[] buf_, ref int idx_)
        {
            if (buf_.Length < idx_ + 4)
                return false;

            target_ = (T)Convert.ChangeType(BitConverter.ToUInt32(buf_, idx_), typeof(UInt32));
            idx_ += 4;

            return true;
        }
        /// <summary>
        /// Non-generic and writes straight into an Int64, so no type rule applies; read_time is
        /// this same read under another name.
        /// </summary>
        public static bool read_long(ref Int64 target_, byte[] buf_, ref int idx_)
        {
            if (buf_.Length < idx_ + 8)
                return false;

            target_ = BitConverter.ToInt64(buf_, idx_);
            idx_ += 8;

            return true;
        }
        public static bool read_time(ref Int64 target_, byte[] buf_, ref int idx_)
        { return read_long(ref target_, buf_, ref idx_); }
        public static bool read_ulong(ref UInt64 target_, byte[] buf_, ref int idx_)
        {
            if (buf_.Length < idx_ + 8)
                return false;

            target_ = BitConverter.ToUInt64(buf_, idx_);
            idx_ += 8;

            return true;
        }
        public static bool read_double(ref double target_, byte[] buf_, ref int idx_)
        {
            if (buf_.Length < idx_ + 8)
                return false;

            target_ = BitConverter.ToDouble(buf_, idx_);
            idx_ += 8;

            return true;
        }
        /// <summary>
        /// The format is a ushort length counting the text bytes plus one terminating zero, then
        /// those bytes. For "abc" the length is 4: the text is decoded from the first 3 bytes and
        /// idx_ moves past all 4. A length of 0 means an empty string with nothing following. Bytes
        /// above 0x7F decode as '?'.
        /// </summary>
        public static bool read_string(ref string target_, byte[] buf_, ref int idx_)
        {
            ushort len = 0;
            if (!read_ushort(ref len, buf_, ref idx_))
                return false;

            if (buf_.Length < idx_ + len)
                return false;

            target_ = "";
            if (0 < len)
            {
                if (0 < len)
                    target_ = Encoding.ASCII.GetString(buf_, idx_, len - 1);
                idx_ += len;
            }

            return true;
        }
        /// <summary>
        /// Same layout as read_string, but decoded as UTF-8, so the length counts encoded bytes
        /// plus the terminator; a length of 1 also yields "".
        /// </summary>
        public static bool read_wstring(ref string target_, byte[] buf_, ref int idx_)
        {
            ushort len = 0;
            if (!read_ushort(ref len, buf_, ref idx_))
                return false;

            if (buf_.Length < idx_ + len)
                return false;

            target_ = "";
            if (0 < len)
            {
                if (1 < len)
                    target_ = Encoding.UTF8.GetString(buf_, idx_, len - 1);
                idx_ += len;
            }

            return true;
        }
        /// <summary>
        /// The list readers read a ushort count and check that count times the element size fits.
        /// They then append to target_ without clearing it, so target_ must already exist and old
        /// entries stay. Each element is unboxed to T, so T must match the element type.
        /// </summary>
        public static bool read_bytes<T>(ref List<T> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            if (buf_.Length < idx_ + count)
                return false;

            for (ushort i = 0; i < count; i++)
            {
                target_.Add((T)(object)buf_[idx_]);
                idx_ += sizeof(byte);
            }
            return true;
        }
        public static bool read_sbytes<T>(ref List<T> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            if (buf_.Length < idx_ + count)
                return false;

            for (ushort i = 0; i < count; i++)
            {
                target_.Add((T)(object)(sbyte)buf_[idx_]);
                idx_ += sizeof(sbyte);
            }
            return true;
        }
        public static bool read_shorts<T>(ref List<T> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            // count * 2 bytes must remain: for a count of 3, six bytes after the count.
            if (buf_.Length < idx_ + count * 2)
                return false;

            for (ushort i = 0; i < count; i++)
            {
                target_.Add((T)(object)BitConverter.ToInt16(buf_, idx_));
                idx_ += 2;
            }
            return true;
        }
        public static bool read_ushorts<T>(ref List<T> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            if (buf_.Length < idx_ + count * 2)
                return false;

            for (ushort i = 0; i < count; i++)
            {
                target_.Add((T)(object)BitConverter.ToUInt16(buf_, idx_));
                idx_ += 2;
            }
            return true;
        }
        public static bool read_ints<T>(ref List<T> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            if (buf_.Length < idx_ + count * 4)
                return false;

            for (ushort i = 0; i < count; i++)
            {
                target_.Add((T)(object)BitConverter.ToInt32(buf_, idx_));
                idx_ += 4;
            }
            return true;
        }
        public static bool read_uints<T>(ref List<T> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            if (buf_.Length < idx_ + count * 4)
                return false;

            for (ushort i = 0; i < count; i++)
            {
                target_.Add((T)(object)BitConverter.ToUInt32(buf_, idx_));
                idx_ += 4;
            }
            return true;
        }
        public static bool read_longs(ref List<Int64> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            if (buf_.Length < idx_ + count * 8)
                return false;

            for (ushort i = 0; i < count; i++)
            {
                target_.Add(BitConverter.ToInt64(buf_, idx_));
                idx_ += 8;
            }
            return true;
        }
        public static bool read_times(ref List<Int64> target_, byte[] buf_, ref int idx_)
        { return read_longs(ref target_, buf_, ref idx_); }
        public static bool read_ulongs(ref List<UInt64> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            if (buf_.Length < idx_ + count * 8)
                return false;

            for (ushort i = 0; i < count; i++)
            {
                target_.Add(BitConverter.ToUInt64(buf_, idx_));
                idx_ += 8;
            }
            return true;
        }
        public static bool read_doubles(ref List<double> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            if (buf_.Length < idx_ + count * 8)
                return false;

            for (ushort i = 0; i < count; i++)
            {
                target_.Add(BitConverter.ToDouble(buf_, idx_));
                idx_ += 8;
            }
            return true;
        }
        /// <summary>
        /// No bounds check up front, because string lengths vary and each read_string checks its
        /// own. Strings read before a failure stay in target_.
        /// </summary>
        public static bool read_strings(ref List<string> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            for (ushort i = 0; i < count; i++)
            {
                string val_ = "";
                if (!read_string(ref val_, buf_, ref idx_))
                    return false;

                target_.Add(val_);
            }
            return true;
        }
        public static bool read_wstrings(ref List<string> target_, byte[] buf_, ref int idx_)
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            for (ushort i = 0; i < count; i++)
            {
                string val_ = "";
                if (!read_wstring(ref val_, buf_, ref idx_))
                    return false;

                target_.Add(val_);
            }
            return true;
        }
        /// <summary>
        /// Each element is a new T whose ReadContent parses only a body, with no header, from the
        /// shared index.
        /// </summary>
        public static bool read_list<T>(ref List<T> target_, byte[] buf_, ref int idx_) where T : pk_encoder, new()
        {
            ushort count = 0;
            if (!read_ushort(ref count, buf_, ref idx_))
                return false;

            for (ushort i = 0; i < count; i++)
            {
                var obj = new T();
                if (!obj.ReadContent(buf_, ref idx_))
                    return false;

                target_.Add(obj);
            }
            return true;
        }

        /// <summary>
        /// Compares the whole buffer's byte count, not the size of the latest value, with option's
        /// limit for relay or normal packets; a count equal to the limit still passes.
        /// </summary>
        protected static bool check_max(int size_, bool is_relay_pk_)
        {
            return (is_relay_pk_
                ? option.Unit_RelayPKData_Max_Size
                : option.Unit_PKData_Max_Size)
                >= size_;
        }
        /// <summary>
        /// Each writer appends to buf_ and reports whether buf_ is still within the limit; a false
        /// return does not remove what was appended. A bool takes one byte, 1 or 0.
        /// </summary>
        public static bool write_bool(ArrayList buf_, bool data_, bool is_relay_pk_)
        {
            buf_.Add(Convert.ToByte(data_));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_byte(ArrayList buf_, byte data_, bool is_relay_pk_)
        {
            buf_.Add(data_);

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_sbyte(ArrayList buf_, sbyte data_, bool is_relay_pk_)
        {
            buf_.Add((byte)data_);

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_short(ArrayList buf_, short data_, bool is_relay_pk_)
        {
            buf_.AddRange(BitConverter.GetBytes(data_));

            return check_max(buf_.Count, is_relay_pk_);
        }
        /// <summary>
        /// Two bytes in host byte order, the order read_ushort expects.
        /// </summary>
        public static bool write_ushort(ArrayList buf_, ushort data_, bool is_relay_pk_)
        {
            buf_.AddRange(BitConverter.GetBytes(data_));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_int(ArrayList buf_, int data_, bool is_relay_pk_)
        {
            buf_.AddRange(BitConverter.GetBytes(data_));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_uint(ArrayList buf_, uint data_, bool is_relay_pk_)
        {
            buf_.AddRange(BitConverter.GetBytes(data_));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_long(ArrayList buf_, long data_, bool is_relay_pk_)
        {
            buf_.AddRange(BitConverter.GetBytes(data_));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_time(ArrayList buf_, long data_, bool is_relay_pk_)
        { return write_long(buf_, data_, is_relay_pk_); }
        public static bool write_ulong(ArrayList buf_, ulong data_, bool is_relay_pk_)
        {
            buf_.AddRange(BitConverter.GetBytes(data_));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_double(ArrayList buf_, double data_, bool is_relay_pk_)
        {
            buf_.AddRange(BitConverter.GetBytes(data_));

            return check_max(buf_.Count, is_relay_pk_);
        }
        /// <summary>
        /// Writes the layout read_string reads: "abc" becomes length 4, then the three text bytes
        /// and a zero byte. An empty string writes only a zero length. Characters outside ASCII are
        /// encoded as '?'.
        /// </summary>
        public static bool write_string(ArrayList buf_, string target_, bool is_relay_pk_)
        {
            byte[] value = Encoding.ASCII.GetBytes(target_);
            ushort len = (ushort)value.Length;
            if (0 < len)
                len += 1;

            if (!write_ushort(buf_, len, is_relay_pk_))
                return false;

            if (0 < len)
            {
                buf_.AddRange(value);
                byte eof = 0;
                buf_.Add(eof);
            }

            return check_max(buf_.Count, is_relay_pk_);
        }
        /// <summary>
        /// UTF-8 counterpart: the length counts encoded bytes, so "é" takes 2 bytes and writes
        /// length 3.
        /// </summary>
        public static bool write_wstring(ArrayList buf_, string target_, bool is_relay_pk_)
        {
            byte[] value = Encoding.UTF8.GetBytes(target_);
            ushort len = (ushort)value.Length;
            if (0 < len)
                len += 1;

            if (!write_ushort(buf_, len, is_relay_pk_))
                return false;

            if (0 < len)
            {
                buf_.AddRange(value);
                byte eof = 0;
                buf_.Add(eof);
            }

            return check_max(buf_.Count, is_relay_pk_);
        }
        /// <summary>
        /// Writes the count, then adds each element to buf_ as it is, one entry per element;
        /// read_bytes reads back one byte per element.
        /// </summary>
        public static bool write_bytes<T>(ArrayList buf_, List<T> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
                buf_.Add(it);

            return check_max(buf_.Count, is_relay_pk_);

        }
        /// <summary>
        /// Each element is unboxed as sbyte and stored as its byte pattern, so -1 becomes 0xFF; T
        /// must be sbyte or the unboxing throws.
        /// </summary>
        public static bool write_sbytes<T>(ArrayList buf_, List<T> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
                buf_.Add((byte)(sbyte)(object)it);

            return check_max(buf_.Count, is_relay_pk_);
        }
        /// <summary>
        /// The count precedes the elements, as read_shorts expects; each element is unboxed as
        /// Int16, so T must be short.
        /// </summary>
        public static bool write_shorts<T>(ArrayList buf_, List<T> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
                buf_.AddRange(BitConverter.GetBytes((Int16)(object)it));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_ushorts<T>(ArrayList buf_, List<T> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
                buf_.AddRange(BitConverter.GetBytes((UInt16)(object)it));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_ints<T>(ArrayList buf_, List<T> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
                buf_.AddRange(BitConverter.GetBytes((Int32)(object)it));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_uints<T>(ArrayList buf_, List<T> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
                buf_.AddRange(BitConverter.GetBytes((UInt32)(object)it));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_longs(ArrayList buf_, List<Int64> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
                buf_.AddRange(BitConverter.GetBytes(it));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_times(ArrayList buf_, List<Int64> data_, bool is_relay_pk_)
        { return write_longs(buf_, data_, is_relay_pk_); }
        public static bool write_ulongs(ArrayList buf_, List<UInt64> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
                buf_.AddRange(BitConverter.GetBytes(it));

            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_doubles(ArrayList buf_, List<double> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
                buf_.AddRange(BitConverter.GetBytes(it));

            return check_max(buf_.Count, is_relay_pk_);
        }
        /// <summary>
        /// Each string carries its own length and terminator as written by write_string; a false
        /// from any string stops the loop.
        /// </summary>
        public static bool write_strings(ArrayList buf_, List<string> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
            {
                if (!write_string(buf_, it, is_relay_pk_))
                    return false;
            }
            return check_max(buf_.Count, is_relay_pk_);
        }
        public static bool write_wstrings(ArrayList buf_, List<string> data_, bool is_relay_pk_)
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
            {
                if (!write_wstring(buf_, it, is_relay_pk_))
                    return false;
            }
            return check_max(buf_.Count, is_relay_pk_);
        }
        /// <summary>
        /// Writes the count and then each element's body through WriteContent, with no per-element
        /// header; read_list reads them back into new T instances.
        /// </summary>
        public static bool write_list<T>(ArrayList buf_, List<T> data_, bool is_relay_pk_) where T : pk_encoder
        {
            ushort count = (ushort)data_.Count;
            if (!write_ushort(buf_, count, is_relay_pk_))
                return false;

            foreach (var it in data_)
            {
                if (!it.WriteContent(buf_))
                    return false;
            }
            return check_max(buf_.Count, is_relay_pk_);
        }

        //각 자식이 구현
        public abstract bool ReadContent(byte[] buff, ref int index);
        /// <summary>
        /// Subclasses read and write their own fields with the static helpers, in the same order
        /// both ways. ReadContent starts at the index left after the header and must advance it
        /// exactly past the body, since the packet readers reject any leftover bytes.
        /// </summary>
        public abstract bool WriteContent(ArrayList buffer);
    };

    /// <summary>
    /// Holds one tunnel's state. It starts in none, with its own key and server address. set moves
    /// it from connecting to connected and records the remote key, and unset returns it to none.
    /// _state is public and must be put to connecting elsewhere before set can succeed.
    /// </summary>
    public class tunnel
    {
        //업무 구현 확장
        public _e_state _state;
        public Int64 _server_address;
        public Int64 _gc_key;
        public Int64 _remote_key;
        /// <summary>
        /// Cleared by the constructor and by unset; set does not change it.
        /// </summary>
        public bool _is_turn;

        public tunnel(Int64 gc_key_ = 0, Int64 server_address_ = 0)
        {
            _gc_key = gc_key_;
            _server_address = server_address_;
            _state = _e_state.none;
            _is_turn = false;
        }
        /// <summary>
        /// Returns false and changes nothing unless the state is connecting, so a second set on a
        /// connected tunnel is refused.
        /// </summary>
        public bool set(Int64 remote_key_)
        {
            if (_e_state.connecting != _state)
                return false;

            _remote_key = remote_key_;
            _state = _e_state.connected;

            return true;
        }
        /// <summary>
        /// Keeps _gc_key and _server_address, so the same object can be connected again.
        /// </summary>
        public void unset()//삭제
        {
            _state = _e_state.none;
            _remote_key = 0;
            _is_turn = false;
        }
    }

    /// <summary>
    /// A server endpoint as given by the caller.
    /// </summary>
    public class sv_info
    {
        public bool _is_dns = false;
        public string _ip = "";
        public string _ip_addr = "";
        public int _port = 0;

        //초기화
        public void set(string ip_, int port_, bool is_dns_)
        {
            _is_dns = is_dns_;
            // Strips trailing NUL characters, so a name taken from a zero-padded buffer compares
            // equal to its plain text; ip_ must not be null.
            _ip = ip_.TrimEnd('\0');
            // Reset so a value kept from the previous endpoint does not survive the change.
            _ip_addr = "";
            _port = port_;
        }
    };

}
