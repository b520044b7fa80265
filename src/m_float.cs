/*
 * Converts readings to and from a packed form: a 13-bit mantissa in bits 0..12 with a right-shift
 * count in bits 13..15. Current and voltage are scaled (×10, ×1000) before packing, and each
 * stores its shift count in a static field for its channel: main, second or input. power2float and
 * float2power use the main channel's current and voltage shifts, and power2float2 uses the second
 * channel's. Those fields therefore have to be set by a current and voltage conversion before a
 * power conversion, and all callers share them. With bfloat false, fixed integer scale factors are
 * used instead of packing.
 */
using System;

namespace Config
{
    public class MyFloat
    {
        static int uv = 0;
        static int ui = 0;
        static int uv2 = 0;
        static int ui2 = 0;
        static int uv_in = 0;
        static int ui_in = 0;

        /// <summary>
        /// Only the stored shift counts matter here; the converted values are discarded. nout 2
        /// sets the second channel and any other value sets the main one.
        /// </summary>
        public static void setUvi(uint v, uint i, byte nout)
        {
            if (nout == 2)
            {
                current2float2(i, true);
                volt2float2(v, true);
            }
            else
            {
                current2float(i, true);
                volt2float(v, true);
            }
        }

        /// <summary>
        /// Halves x until it fits in 13 bits and puts the halving count above it. 50000 halves
        /// three times to 6250, giving 6250 | 3 &lt;&lt; 13 = 30826. Bits shifted out are lost, and
        /// inputs from 0x100000 up need a count of 8 or more.
        /// </summary>
        public static uint uint2float(uint x)
        {
            uint shift = 0;
            uint x1 = x;
            while (x1 > 0x1FFF)
            {
                shift++;
                x1 >>= 1;
            }
            x1 |= (shift << 13);
            return x1;
        }
        /// <summary>
        /// Reverses uint2float with the shift count limited to 3 bits: 30826 gives 6250 &lt;&lt; 3
        /// = 50000; any truncated low bits come back as zero.
        /// </summary>
        public static uint float2uint(uint x)
        {
            uint shift;
            uint x1;
            x1 = x & 0x1fff;
            shift = ((x >> 13) & (0x7));
            x1 <<= (int)shift;
            return x1;
        }

        /// <summary>
        /// For example, i = 5000 packs 50000 into 30826 and sets ui to 3; without bfloat the result
        /// is i / 4, truncated.
        /// </summary>
        public static uint current2float(uint i, bool bfloat)
        {
            uint f;
            if (bfloat == true)
            {
                f = i * 10;
                f = uint2float(f);
                ui = getUnit(f);
            }
            else
            {
                f = ((i) / 4);
            }
            return f;
        }

        public static uint current2float2(uint i, bool bfloat)
        {
            uint f;
            if (bfloat == true)
            {
                f = i * 10;
                f = uint2float(f);
                ui2 = getUnit(f);
            }
            else
            {
                f = ((i) / 4);
            }
            return f;
        }

        public static uint current2float_in(uint i, bool bfloat)
        {
            uint f;
            if (bfloat == true)
            {
                f = i * 10;
                f = uint2float(f);
                ui_in = getUnit(f);
            }
            else
            {
                f = ((i) / 4);
            }
            return f;
        }

        private static int getUnit(uint x)
        {
            return (int)((x >> 13) & 0x7);
        }
        /// <summary>
        /// Without bfloat, (v * 125) &gt;&gt; 1 is v × 62.5 truncated: 12 gives 750.
        /// </summary>
        public static uint volt2float(uint v, bool bfloat)
        {
            uint f;
            if (bfloat == true)
            {
                f = v * 1000;
                f = uint2float(f);
                uv = getUnit(f);
            }
            else
            {
                f = ((v * 125) >> 1);
            }
            return f;
        }
         
        public static uint volt2float2(uint v, bool bfloat)
        {
            uint f;
            if (bfloat == true)
            {
                f = v * 1000;
                f = uint2float(f);
                uv2 = getUnit(f);
            }
            else
            {
                f = ((v * 125) >> 1);
            }
            return f;
        }

        public static uint volt2float_in(uint v, bool bfloat)
        {
            uint f;
            if (bfloat == true)
            {
                f = v * 1000;
                f = uint2float(f);
                uv_in = getUnit(f);
            }
            else
            {
                f = ((v * 125) >> 1);
            }
            return f;
        }

        /// <summary>
        /// The result is p × 15625 / 2^(ui + uv + 9), rounded half away from zero. With ui 3 and uv
        /// 4 the divisor is 65536, so p = 65536 gives 15625.
        /// </summary>
        public static uint power2float(uint p, bool bfloat)
        {
            uint f = 0;
            if (bfloat == true)
            {
                double fd = p * 15625;
                int i = (1 << (ui + uv + 9));
                fd /= i;
                f = (uint)Math.Round(fd, 0, MidpointRounding.AwayFromZero);
            }
            else
            {
                f = ((p) / 10);
            }
            return f;
        }
        public static uint power2float2(uint p, bool bfloat)
        {
            uint f = 0;
            if (bfloat == true)
            {
                double fd = p * 15625;
                int i = (1 << (ui2 + uv2 + 9));
                fd /= i;
                f = (uint)Math.Round(fd, 0, MidpointRounding.AwayFromZero);
            }
            else
            {
                f = ((p) / 10);
            }
            return f;
        }

        /// <summary>
        /// Packed input is only unpacked; the ×10 scaling from current2float stays in the result.
        /// Without bfloat the value is multiplied by 40.
        /// </summary>
        public static uint float2current(uint i, bool bfloat)
        {
            uint f = 0;
            if (bfloat == true)
            {
                f = float2uint(i);
            }
            else
            {
                f = (i << 2);
                f *= 10;
            }
            return f;
        }

        /// <summary>
        /// The value is unpacked (or multiplied by 16) and then divided by 100 with rounding: a
        /// packed 12000 gives 120.
        /// </summary>
        public static uint float2volt(uint v, bool bfloat)
        {
            uint f = v;
            if (bfloat == true)
            {
                f = float2uint(v);
            }
            else
            {
                f = (v << 4);
            }
            float fd;
            fd = f;
            fd /= 100;
            f = (uint)Math.Round(fd, 0, MidpointRounding.AwayFromZero);
            return f;
        }
        /// <summary>
        /// Computes p × 2^(ui + uv + 8) / 78125, rounded. With ui 3 and uv 4, p = 15625 gives
        /// 512000000 / 78125 = 6553.6, which rounds to 6554.
        /// </summary>
        public static uint float2power(uint p, bool bfloat)
        {
            uint f = 0;
            if (bfloat == true)
            {
                double fd;
                int q = ui + uv + 8;
                f = (p << q);
                fd = f;
                fd /= 78125F;
                f = (uint)Math.Round(fd, 0, MidpointRounding.AwayFromZero);
            }
            else
            {
                f = p;
            }
            return f;
        }
        /// <summary>
        /// Rounds to wei decimal places, with halves going away from zero: 1.25 with wei 1 gives
        /// 1.3.
        /// </summary>
        public static Double getdouble(Double x, int wei)
        {
            Double y;
            y = Math.Round(x, wei, MidpointRounding.AwayFromZero);
            return y;
        }
    }
}
