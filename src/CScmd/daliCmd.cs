namespace Config
{
    enum dali_cmd_number
    {
    }

    struct daliCmd_t
    {               
        public dali_cmd_number daliCommandNumber;
        public string daliCommandName;
        public byte daliCommandAddr;
        public byte daliCommandCode;
        public bool daliNeedsAddressing;          
        public bool daliNeedsValue;
        public bool daliExpectedResponse;

        public daliCmd_t(dali_cmd_number p1, string p2, byte p3, byte p4, bool p5, bool p6, bool p7)
        {
            daliCommandNumber = p1;
            daliCommandName = p2;
            daliCommandAddr = p3;
            daliCommandCode = p4;
            daliNeedsAddressing = p5;
            daliNeedsValue = p6;
            daliExpectedResponse = p7;
            return;
        }
    }
}
