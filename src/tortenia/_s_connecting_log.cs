/*
 * Holds timestamps for the stages of one connection attempt, with -1 marking a stage that has not
 * been reached. The copy constructor takes a snapshot of a record, and reset returns every field
 * to that sentinel so the instance can be reused. ToString writes only the stages that were
 * reached, in stage order.
 */
using System.Text;

namespace tortenia
{
    /// <summary>
    /// 每个实例只用来做1次连接
    /// 再次使用前，记得 reset
    /// </summary>
    public class _s_connecting_log
    {
        /// <summary>
        /// Every timestamp field defaults to -1, and ToString treats exactly -1 as "not recorded",
        /// so a real time value of -1 would be hidden.
        /// </summary>
        public long _10_connecting_start_times = -1;   // 开始connecting
        public long _20_change_dns_to_ip_times = -1; // DNS解析 IP成功
        /// <summary>
        /// This text is printed only alongside the DNS stage's time, and only when that time is
        /// set.
        /// </summary>
        public string _20_change_dns_to_ip_times_param = "";
        public long _30_socket_connected_times = -1;   // socket层connected

        public long _40_send_SecretNumReq_times = -1;  // 发送请求数字时间点
        public long _50_recv_SecretNumRes_times = -1;  // 收到回复数字时间点
        public long _60_proc_SecretNumRes_times = -1;  // 计算完回复数字时间点

        public long _90_connected_times = -1;  // 真正连接成功

        public _s_connecting_log() { reset(); }
        /// <summary>
        /// Copies all eight fields one by one, so a field added later must also be added here and
        /// in reset.
        /// </summary>
        public _s_connecting_log(_s_connecting_log val_) {
            _10_connecting_start_times = val_._10_connecting_start_times;
            _20_change_dns_to_ip_times = val_._20_change_dns_to_ip_times;
            _20_change_dns_to_ip_times_param = val_._20_change_dns_to_ip_times_param;
            _30_socket_connected_times = val_._30_socket_connected_times;
            _40_send_SecretNumReq_times = val_._40_send_SecretNumReq_times;
            _50_recv_SecretNumRes_times = val_._50_recv_SecretNumRes_times;
            _60_proc_SecretNumRes_times = val_._60_proc_SecretNumRes_times;
            _90_connected_times = val_._90_connected_times;
        }

        /// <summary>
        /// 重置所有计时
        /// 再次使用本实例前，记得 reset 重置
        /// </summary>
        public void reset()
        {
            _10_connecting_start_times = -1;   // 开始connecting
            _20_change_dns_to_ip_times = -1; // DNS解析 IP成功
            _20_change_dns_to_ip_times_param = "";
            _30_socket_connected_times = -1;   // socket层connected

            _40_send_SecretNumReq_times = -1;  // 发送请求数字时间点
            _50_recv_SecretNumRes_times = -1;  // 收到回复数字时间点
            _60_proc_SecretNumRes_times = -1;  // 计算完回复数字时间点

            _90_connected_times = -1;  // 真正连接成功
        }

        /// <summary>
        /// 格式化输出
        /// 忽略 无效的时间点（无效时间点为 -1）
        /// </summary>
        public override string ToString() {
            // If the start time is missing, the result is empty even when later stages are set.
            if (-1 == _10_connecting_start_times) {
                return "";
            }

            System.Text.StringBuilder sb_ = new System.Text.StringBuilder();

            // Each later stage that is set adds a space-separated "name:value" pair after the
            // start entry.
            sb_.AppendFormat("{0}:{1}", "_10_connecting_start_times", _10_connecting_start_times);

            if (-1 != _20_change_dns_to_ip_times) {
                // The parameter follows a second colon even when it is empty, so start 100 and DNS
                // 120 give "_10_connecting_start_times:100 _20_change_dns_to_ip_times:120:".
                sb_.AppendFormat(" {0}:{1}:{2}", "_20_change_dns_to_ip_times", _20_change_dns_to_ip_times, _20_change_dns_to_ip_times_param);
            }
            if (-1 != _30_socket_connected_times) {
                sb_.AppendFormat(" {0}:{1}", "_30_socket_connected_times", _30_socket_connected_times);
            }
            if (-1 != _40_send_SecretNumReq_times) {
                sb_.AppendFormat(" {0}:{1}", "_40_send_SecretNumReq_times", _40_send_SecretNumReq_times);
            }
            if (-1 != _50_recv_SecretNumRes_times) {
                sb_.AppendFormat(" {0}:{1}", "_50_recv_SecretNumRes_times", _50_recv_SecretNumRes_times);
            }
            if (-1 != _60_proc_SecretNumRes_times) {
                sb_.AppendFormat(" {0}:{1}", "_60_proc_SecretNumRes_times", _60_proc_SecretNumRes_times);
            }
            // Stages are checked in fixed order and not against one another, so gaps between
            // recorded stages are simply skipped.
            if (-1 != _90_connected_times) {
                sb_.AppendFormat(" {0}:{1}", "_90_connected_times", _90_connected_times);
            }

            return sb_.ToString();
        }
    }
}
