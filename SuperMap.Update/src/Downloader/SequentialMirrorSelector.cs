/*
 * Hands out the main location and its mirrors in rotation, with the main location at slot 0.
 */
namespace SuperMap.Update.Downloader
{
    /// <summary>
    /// Hands each segment the next of the resource location and its mirrors, in turn.
    /// </summary>
    public class SequentialMirrorSelector : IMirrorSelector
    {
        private Downloader m_downloader;
        private int m_next;

        public void Init(Downloader downloader)
        {
            m_downloader = downloader;
        }

        public ResourceLocation GetNextResourceLocation()
        {
            ResourceLocation[] mirrors = m_downloader.Mirrors;
            if (mirrors == null || mirrors.Length == 0)
            {
                return m_downloader.ResourceLocation;
            }
            lock (this)
            {
                // With 2 mirrors, successive calls give slots 0, 1, 2, 0, which are main,
                // mirrors[0], mirrors[1], main; the lock gives concurrent callers distinct counter
                // values.
                int index = m_next++ % (mirrors.Length + 1);
                return index == 0 ? m_downloader.ResourceLocation : mirrors[index - 1];
            }
        }
    }
}
