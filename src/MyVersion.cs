/*
 * Keeps UI, driver and boot version numbers together with "major.minor" strings derived from them;
 * the constructor calls both setters, so each number and its string agree from the start.
 */
using System;

namespace Config
{
    public class MyVersion // version stuff in class for use by different sections
    {
        private int nver_ui;
        private int nver_drv;
        private int nver_boot;
        private string ver_ui;
        private string ver_drv;
        private string ver_boot;

        public MyVersion(int nver_ui, int nver_drv)
        {
            this.nver_ui = nver_ui;
            this.nver_drv = nver_drv;

            setnVerUI(nver_ui);
            setnVerDrv(nver_drv);
        }

        /// <summary>
        /// Comparisons are strict, so a version equal to the argument returns false here and in the
        /// two methods below.
        /// </summary>
        public bool lowVerDrv(int maxVerDrv)
        {
            return nver_drv < maxVerDrv;
        }
        public bool highVerDrv(int minVerDrv)
        {
            return nver_drv > minVerDrv;
        }
        public bool highVerUI(int minVerUI)
        {
            return nver_ui > minVerUI;
        }
        public byte getnVerDrv()
        {
            // Only the low byte is kept: 300 returns 44.
            return (Byte)(nver_drv & 0xFF);
        }
        public byte getnVerUI()
        {
            return (Byte)(nver_ui & 0xFF);
        }
        public string getVerDrv()
        {
            return ver_drv;
        }
        public string getVerUI()
        {
            return ver_ui;
        }
        public string setnVerDrv(int nver)
        {
            nver_drv = nver;
            // The major part is bits 4–7 and the minor part is bits 0–3, so 0x23 (35) gives "2.3".
            ver_drv = (Convert.ToString((nver >> 4) & 0x0F) + "." + Convert.ToString(nver & 0x0F));
            return ver_drv;
        }
        public string setnVerUI(int nver)
        {
            nver_ui = nver;
            // The split is decimal and the minor part has no padding, so 105 gives "1.5" and 150
            // gives "1.50".
            ver_ui = (Convert.ToString(nver / 100) + "." + Convert.ToString(nver % 100));
            return ver_ui;
        }
        public int setVerBoot(String sver)
        {
            ver_boot = sver;
            // The last two characters are read as hex, so "B1A" gives 26; a string shorter than
            // two characters throws.
            string s = sver.Substring(sver.Length - 2, 2);
            nver_boot = Convert.ToInt32(s, 16);
            return nver_boot;
        }
        public bool isVerBoot(int nver_boot)
        {
            return (this.nver_boot == nver_boot);
        }
    }
}
