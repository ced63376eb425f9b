using System;

namespace SuperMap.Update.Downloader.Common
{
    public static class TimeSpanFormatter
    {
        public static string ToString(TimeSpan ts)
        {
            // TimeSpan.MaxValue stands for an unknown time and is shown as "?".
            if (ts == TimeSpan.MaxValue)
            {
                return "?";
            }

            string str = ts.ToString();
            // Cuts the text at the last '.', so "01:02:03.4560000" becomes "01:02:03".
            int index = str.LastIndexOf('.');
            return index > 0 ? str.Remove(index) : str;
        }
    }
}
