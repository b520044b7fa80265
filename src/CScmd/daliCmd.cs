/*
 * Defines command entries as plain records: daliCmd_t pairs a dali_cmd_number and a name with
 * address and code bytes, plus flags for needing addressing, needing a value and expecting a
 * response. The constructor copies each argument into its field unchanged.
 */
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

        public daliCmd_t(dali_cmd_number number, string name, byte addr, byte code, bool needsAddressing, bool needsValue, bool expectedResponse)
        {
            daliCommandNumber = number;
            daliCommandName = name;
            daliCommandAddr = addr;
            daliCommandCode = code;
            daliNeedsAddressing = needsAddressing;
            daliNeedsValue = needsValue;
            daliExpectedResponse = expectedResponse;
        }
    }
}
