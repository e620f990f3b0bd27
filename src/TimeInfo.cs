using System;

namespace Lorvolin.Bus.AdminConsole.AcProtocol
{
    /// <summary>
    /// NTPサーバーからのサーバー時間取得結果
    /// </summary>
    public class TimeInfo
    {
        /// <summary>
        /// Values of the two-bit NTP leap indicator field; 3 also means the server is not
        /// synchronized.
        /// </summary>
        public enum eLIs
        {
            NoWarning       = 0,    // No warning.
            Last61sec       = 1,    // Last minute has 61 seconds.
            Last59sec       = 2,    // Last minute has 59 seconds.
            AlarmCondion    = 3,    // Alarm infomation or not syncroninize.
        };

        /// <summary>
        /// NTP version numbers this code names; the VN property holds whatever value was given.
        /// </summary>
        public enum eVNs
        {
            Dummy = 0,
            V3    = 3,
            V4    = 4,
        }

        protected int nLI;
        protected int nVN;

        public int LI  // Leap Indicator
        {
            get
            {
                return(nLI);
            }
        }

        public int VN  // Version number
        {
            get
            {
                return (nVN);
            }
        }

        /// <summary>
        /// Values are stored as given with no range check.
        /// </summary>
        public TimeInfo(int li, int vn)
        {
            nLI = li;
            nVN = vn;
        }
    }
}
