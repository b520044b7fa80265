/*
 * Parses one string row: astr[0] becomes index, and the remaining entries become pdata through
 * MyUtil.ToInt, with len reset from 14 to their count.
 */
namespace Config
{
    public class MyClo
    {
        public int index;
        public int[] pdata;
        public int len = 14;

        public MyClo(string[] astr)
        {
            len = astr.Length - 1;
            index = MyUtil.ToInt(astr[0]);
            pdata = new int[len];
            for (int i = 1; i < astr.Length; i++)
            {
                pdata[i - 1] = MyUtil.ToInt(astr[i]);
            }
        }
    }
}
