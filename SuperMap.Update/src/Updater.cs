/*
 * Enumerations for update steps, start and end timing markers, and the overall update stage.
 */
using System;

namespace SuperMap.Update
{
    public enum Step
    {
        /// <summary>
        /// None is zero, so it is the default before any step runs.
        /// </summary>
        None,
        //下载
        Download,
        //下载完成
        DownloadComplete,
        //安装
        Setup,
        //解压
        Decompress,
        DecompressFail,
        //移动
        Move,
        SetupFail,
        SetupSuccess
    }

    /// <summary>
    /// Flags lets Start and End combine bitwise, since each uses its own bit.
    /// </summary>
    [Flags]
    public enum TimeOperation
    {
        Start = 0x0001,
        End = 0x0002
    }

    public enum UpdateState { Wait, Downloading, Downloaded, Setup, Done }
}
