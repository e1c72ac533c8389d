using FMMediaFormatsLib;
using FMMediaSourceLib;

namespace BDWriter
{
    /// <summary>
    /// One title of the disc: its source, caption and duration in microseconds, and the output
    /// format of each track slot (category | subtrack, 0..143), empty until SetTrackFormat fills it.
    /// </summary>
    public class BDTitle
    {
        public IMediaSource m_p_source;
        public string m_s_title;
        public long m_i_duration;
        public IFormatCodecBase[] m_p_formats = new IFormatCodecBase[144];

        public BDTitle(IMediaSource pSource, string Title)
        {
            m_p_source = pSource;
            m_s_title = Title;
            m_i_duration = pSource.Duration;
        }
    }
}
