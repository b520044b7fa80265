// Stand-in for the HF reader SDK's ISO 15693 parameter structs, which are not to be had here.

public struct ISO15693_UIDPARAM
{
    public byte[] uid;
    public uint num;
}

public struct ISO15693_BLOCKPARAM
{
    public byte[] block;
    public uint addr;
    public uint num;
}
