/*
 * Names the negative status codes returned by the protocol and upload routines. 0 means success.
 */
namespace S10_Factory_Update_Tool
{
    class error
    {
        public const int ERROR_OPEN_COM = -10;
        public const int ERROR_CMD_TIME_OUT = -11;
        public const int ERROR_COM_IS_NOT_OPEN = -12;
        public const int ERROR_ACK_GET_ERROR_CODE = -13;
        public const int ERROR_GET_VERSION_CMD = -14;
        public const int ERROR_SET_BAUDRATE_CMD = -15;
        public const int ERROR_UPDATE_START_CMD = -16;
        public const int ERROR_GET_BLOCK_INDEX_CMD = -17;
        public const int ERROR_CHECK_BLOCK_CMD = -18;
        /// <summary>
        /// -19 to -23 are the codes that UpdateFilesystemProcess and SendOneBlockData return as
        /// literal numbers.
        /// </summary>
        public const int ERROR_FINISH_ALL_BLOCK_FLG = -19;
        public const int ERROR_BLOCK_INDEX = -20;
        public const int ERRPR_LOST_PACTED_INDEX_EXCEED = -21;
        public const int ERROR_FILE_MD5 = -22;
        public const int ERROR_BLOCK_SEND_CRC_ERROR = -23;
        public const int ERROR_RESET_DEVICE = -24;
        public const int ERROR_FAIL_RESET_DEVICE	= -25;
        public const int ERROR_FINISH_CMD = -26;



    }
}
