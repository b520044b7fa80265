namespace Config
{
    public static class MyStr
    {
        public const string feigPortKey = "FEIG_USB_"; // followed by the reader's USB device ID
    }
}
