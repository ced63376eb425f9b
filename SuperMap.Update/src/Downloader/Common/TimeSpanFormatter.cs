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
            // Cuts the fraction of a second after the last ':', so "01:02:03.4560000" becomes
            // "01:02:03", and the day count of "1.02:03:04" stays.
            int index = str.LastIndexOf('.');
            return index > str.LastIndexOf(':') ? str.Remove(index) : str;
        }
    }
}
