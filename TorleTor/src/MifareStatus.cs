/*
 * Mifare result codes: 0 is success, the low numbers are card or login failures, and 240 to 255
 * are checksum, command or receive errors.
 */
namespace TorleTor
{
    public enum MifareStatus
    {
        SUCCESS = 0,
        NO_TAG = 1,
        LOGIN_SUCC = 2,
        LOGIN_FAIL = 3,
        READ_FAIL = 4,
        WRITE_FAIL = 5,
        UNABLE_TO_READ = 6,
        ADD_OVERFLOW = 8,
        DOWNLOAD_KEY_FAIL = 9,
        NO_AUTH = 13,
        NOT_VAL_BLOCK = 14,
        CHK_ERR = 240,
        CMD_ERR = 241,
        RECV_ERR = 255
    }
}
