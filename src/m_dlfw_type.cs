/*
 * Lists the three firmware download targets and, in DlfwSta, the states a download can be in; the
 * tests expect MyDlfw.dlfwSta to end in STA_OK or STA_ERROR.
 */
namespace Config
{
    public enum DlfwType
    {
        DLFW_DRIVER,
        DLFW_READER,
        DLFW_DMX,
    }

    public enum DlfwSta
    {
        STA_INIT,
        STA_CONNECT,
        STA_SYNC_PACKNO1,
        STA_READ_VERSION,
        STA_READ_DEVICE_ID,
        STA_READ_CONFIG,
        STA_ERASE_ALL,
        STA_WRITE_CONFIG,
        STA_SYNC_PACKNO2,
        STA_TX_FIRST_APROM,
        STA_TX_NEXT_APROM,
        STA_TX_LAST_APROM,
        STA_RUN_APROM,
        STA_OK,
        STA_ERROR,
    }
}
