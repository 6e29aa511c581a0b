/*
 * Numeric codes for packet types: three category values from 65280 to 65282 (0xFF00 to 0xFF02),
 * each followed by its own subcodes counting up from 0, plus further category-and-code groups.
 * Different categories reuse the same subcode numbers, so a subcode means something only together
 * with its category.
 */
namespace tortenia {
    public class packet {
        public packet () {
        }

        /// <summary>
        /// Each category value is followed by its subcodes, up to the next category value.
        /// </summary>
        public const int HSD_PK_SYSTEM = 65280;
        public const int HSD_PK_ALIVE_PING = 0;
        public const int HSD_PK_REQ_SECRET_NUM = 1;
        public const int HSD_PK_RES_SECRET_NUM = 2;
        public const int HSD_PK_RPT_CL_SECRET = 3;
        public const int HSD_PK_DISCONNECT_REQ = 4;
        public const int HSD_PK_APP_BACKGROUND_REQ = 5;
        public const int HSD_PK_SSL_START_HANDSHAKE = 16;

        public const int HSD_PK_RELAY = 65281;
        public const int HSD_PK_RELAY_CONNECT_TO_LS = 0;
        public const int HSD_PK_RELAY_CONNECT_TO_GS = 1;
        public const int HSD_PK_RELAY_CONNECT_RES = 2;
        public const int HSD_PK_RELAY_CLOSE = 3;
        public const int HSD_PK_RELAY_PING = 4;

        public const int HSD_PK_ERROR = 65282;
        public const int HSD_PK_ALTER_SECRET = 0;
        public const int HSD_PK_WRONG_PACKET = 1;
        public const int HSD_PK_NOT_ENOUGH_RC = 2;
        public const int HSD_PK_NOT_ENOUGH_RECV = 3;
        public const int HSD_PK_CLOSE = 4;
        public const int HSD_PK_TIME_OUT = 5;
        public const int HSD_PK_OverFlow_MaxRecvPKCntPerSec = 6;

        /// <summary>
        /// Later groups pair a small category number with larger codes, such as 11 with 1141, and
        /// 21 with 1401 and 1421.
        /// </summary>
        public const int HSD_PK_CONN = 11;
        public const int HSD_PK_Turn_Ping_INFO = 1141;

        public const int HSD_PK_CO = 21;
        public const int HSD_PK_CO_Select_CMD = 1401;
        public const int HSD_PK_CO_Select_RES = 1421;
    }
}
