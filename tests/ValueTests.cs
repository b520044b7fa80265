/*
 * Checks MyFloat, MyVersion, st_nfc and MyClo against fixed inputs and the exact values they must
 * give.
 */
using Xunit;

namespace Config.Tests
{
    public class ValueTests
    {
        [Fact]
        public void MyFloatKeeps13BitMantissaAnd3BitExponent()
        {
            Assert.Equal(0x1FFFu, MyFloat.uint2float(0x1FFF));
            // 0x2001 needs 14 bits, so it is shifted right once: mantissa 0x1000 plus exponent 1
            // in the top three bits, 0x2000, gives 0x3000. Going back, 0x1000 << 1 is 0x2000.
            Assert.Equal(0x3000u, MyFloat.uint2float(0x2001)); // one shift, low bit lost
            Assert.Equal(0x2000u, MyFloat.float2uint(0x3000));
        }

        [Fact]
        public void PowerConversionsUseTheUnitsThatSetUviRecords()
        {
            MyFloat.setUvi(50, 1000, 1); // current unit 1, voltage unit 3
            MyFloat.setUvi(5, 100, 2);   // second output: units 0 and 0
            Assert.Equal(191u, MyFloat.power2float(100, true));   // 100 * 15625 / 2^13
            Assert.Equal(3052u, MyFloat.power2float2(100, true)); // 100 * 15625 / 2^9
            Assert.Equal(10u, MyFloat.float2power(191, true));    // (191 << 12) / 78125
            Assert.Equal(10u, MyFloat.power2float(100, false));
        }

        [Fact]
        public void MyVersionFormatsVersionsAndReadsBootVersion()
        {
            var ver = new MyVersion(105, 0x23);
            Assert.Equal("1.5", ver.getVerUI());
            Assert.Equal("2.3", ver.getVerDrv());
            // The hex digits after the BOOT_V prefix, 1A, come back as 0x1A.
            Assert.Equal(0x1A, ver.setVerBoot("BOOT_V1A"));
            Assert.True(ver.isVerBoot(0x1A));
        }

        [Fact]
        public void StNfcPacksUidMostSignificantByteFirst()
        {
            byte[] buf = { 0xFF, 0xE0, 0x02, 0x24, 0, 0, 0, 0, 0xA2 };
            var nfc = new st_nfc(null);
            // Offset 1 skips the leading 0xFF. The first UID byte becomes the most significant
            // byte of uid64, and getUid writes the bytes back in the same order.
            nfc.setUid(buf, 1);
            Assert.Equal(0xE0022400000000A2UL, nfc.uid64);
            byte[] back = new byte[8];
            nfc.getUid(back);
            Assert.Equal(new byte[] { 0xE0, 0x02, 0x24, 0, 0, 0, 0, 0xA2 }, back);
        }

        [Fact]
        public void MyCloRowTakesIndexAndFieldsWithZeroForText()
        {
            var clo = new MyClo(new[] { "3", "10", "x", "-5" });
            Assert.Equal(3, clo.index);
            Assert.Equal(new[] { 10, 0, -5 }, clo.pdata);
        }
    }
}
