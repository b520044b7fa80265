/*
 * Small shared helpers for text parsing, array copy and compare, and console error output.
 */
using System;

namespace Config
{
    public static class MyUtil
    {
        public static int ToInt(string str)
        {
            int val;
            // Null, non-numeric or overflowing text gives 0, the same result as "0".
            return int.TryParse(str, out val) ? val : 0;
        }

        public static int buf2buf(byte[] dst, int dstOffset, byte[] src, int srcOffset, int len)
        {
            Array.Copy(src, srcOffset, dst, dstOffset, len);
            // Returning the index just past the copy lets calls be chained.
            return dstOffset + len;
        }

        public static bool isEqual(byte[] a, byte[] b, int len)
        {
            // Only the first len elements are compared, so both arrays need at least len elements.
            for (int i = 0; i < len; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        public static void DisplayException(string source, Exception ex)
        {
            Console.WriteLine(source + ": " + ex.Message);
        }
    }
}
