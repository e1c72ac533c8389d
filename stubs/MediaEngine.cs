// Stand-in for the maker's media conversion engine (FMMediaSourceLib, FMVideoConverterLib and
// FMMediaFormatsLib), which can't be had here. It holds only what BDMenu calls: the sources report
// their durations (in microseconds) and tracks, and the converter writes, instead of real video
// and audio, an MPEG transport stream of null packets, one for each whole second of its source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FMMediaFormatsLib;
using FMMediaSourceLib;

namespace FMMediaSourceLib
{
    public enum FM_ACCELERATION
    {
        FM_ACCEL_NONE
    }

    /// <summary>
    /// Track categories are multiples of 0x10, so that category | subtrack names one track.
    /// </summary>
    public enum FM_WHAT_TO_CONVERT
    {
        FM_WHAT_CONVERT_VSTREAM = 0x10,
        FM_WHAT_CONVERT_ASTREAM = 0x20
    }

    public interface IMediaSource
    {
        long Duration { get; }
        int GetTrackEnabled(int category, int subtrack);
    }

    public interface IMediaSourceStreams : IMediaSource
    {
        long DurationOriginal { get; set; }
        FM_ACCELERATION Acceleration { get; set; }
        void ReleaseInternalData();
    }

    public interface IMediaSourceLoop : IMediaSourceStreams
    {
        void SetSource(IMediaSourceStreams source);
    }

    public interface IMediaSourceAudioSilence : IMediaSourceStreams
    {
    }

    public interface IMediaSourceSyncReader : IMediaSourceStreams
    {
        void AddTrack(int category, int subtrack, IMediaSource source, int sourceSubtrack);
    }

    public interface IMediaSourceMultiview : IMediaSource
    {
        void SetDeleteInterval(IDeleteInterval interval);
        void SetSource(IMediaSource source, int index);
        void AddView(IMediaSource source, int sourceIndex, int x, int y, int width, int height, int scaleNum, int scaleDen, int zOrder, int opacity);
        void Close();
    }

    public interface IDeleteInterval
    {
        void AddInterval(long start, long end);
    }

    public abstract class MediaSource : IMediaSource
    {
        public abstract long Duration { get; }
        public abstract int GetTrackEnabled(int category, int subtrack);
    }

    public abstract class MediaSourceStreams : MediaSource, IMediaSourceStreams
    {
        public long DurationOriginal { get; set; }
        public FM_ACCELERATION Acceleration { get; set; }
        public override long Duration { get { return DurationOriginal; } }

        public void ReleaseInternalData()
        {
            // The stand-in decodes nothing, so it holds no data to release.
        }
    }

    public class MediaSourceImage : MediaSourceStreams
    {
        public int Open(string file)
        {
            try
            {
                File.ReadAllBytes(file);
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        public override int GetTrackEnabled(int category, int subtrack)
        {
            return (category == (int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_VSTREAM && subtrack == 0) ? 1 : 0;
        }
    }

    public class MediaSourceAudioSilence : MediaSourceStreams, IMediaSourceAudioSilence
    {
        public override int GetTrackEnabled(int category, int subtrack)
        {
            return (category == (int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_ASTREAM && subtrack == 0) ? 1 : 0;
        }
    }

    /// <summary>
    /// Joins tracks of other sources into one source; it lasts as long as its longest track.
    /// </summary>
    public class MediaSourceSyncReader : MediaSourceStreams, IMediaSourceSyncReader
    {
        private Dictionary<int, IMediaSource> m_a_tracks = new Dictionary<int, IMediaSource>();

        public void AddTrack(int category, int subtrack, IMediaSource source, int sourceSubtrack)
        {
            m_a_tracks[category | subtrack] = source;
        }

        public override long Duration
        {
            get { return m_a_tracks.Values.Select(source => source.Duration).DefaultIfEmpty(0).Max(); }
        }

        public override int GetTrackEnabled(int category, int subtrack)
        {
            return m_a_tracks.ContainsKey(category | subtrack) ? 1 : 0;
        }
    }

    /// <summary>
    /// Repeats its source for DurationOriginal.
    /// </summary>
    public class MediaSourceLoop : MediaSourceStreams, IMediaSourceLoop
    {
        private IMediaSourceStreams m_p_source;

        public void SetSource(IMediaSourceStreams source)
        {
            m_p_source = source;
        }

        public override int GetTrackEnabled(int category, int subtrack)
        {
            return m_p_source.GetTrackEnabled(category, subtrack);
        }
    }

    public class DeleteInterval : IDeleteInterval
    {
        private List<long[]> m_a_intervals = new List<long[]>();

        public void AddInterval(long start, long end)
        {
            m_a_intervals.Add(new long[] { start, end });
        }

        /// <summary>
        /// What is left of the duration once the intervals, overlapping or not, are cut out.
        /// </summary>
        internal long Kept(long duration)
        {
            long kept = 0, position = 0;
            foreach (long[] interval in m_a_intervals.OrderBy(interval => interval[0]))
            {
                kept += Math.Max(0, Math.Min(interval[0], duration) - position);
                position = Math.Max(position, Math.Min(interval[1], duration));
            }
            return kept + (duration - position);
        }
    }

    /// <summary>
    /// Shows its source with views laid over it; the delete interval cuts time out of the source.
    /// </summary>
    public class MediaSourceMultiview : MediaSource, IMediaSourceMultiview
    {
        private IMediaSource m_p_source;
        private DeleteInterval m_p_interval = new DeleteInterval();

        public void SetDeleteInterval(IDeleteInterval interval)
        {
            m_p_interval = (DeleteInterval)interval;
        }

        public void SetSource(IMediaSource source, int index)
        {
            m_p_source = source;
        }

        public void AddView(IMediaSource source, int sourceIndex, int x, int y, int width, int height, int scaleNum, int scaleDen, int zOrder, int opacity)
        {
            // The stand-in draws no pictures, so the views are not kept.
        }

        public void Close()
        {
        }

        public override long Duration { get { return m_p_interval.Kept(m_p_source.Duration); } }

        public override int GetTrackEnabled(int category, int subtrack)
        {
            return m_p_source.GetTrackEnabled(category, subtrack);
        }
    }
}

namespace FMMediaFormatsLib
{
    public interface IFormatCodecBase
    {
        string CodecBSTR { get; set; }
        int Bitrate { get; set; }
    }

    public interface IFormatCodecVideo : IFormatCodecBase
    {
        int TimeBaseNum { get; set; }
        int TimeBaseDen { get; set; }
        void InitBySampleAspect(int width, int height, int sampleAspectNum, int sampleAspectDen);
    }

    public interface IFormatCodecAudio : IFormatCodecBase
    {
        int SampleRate { get; set; }
        int Channels { get; set; }
    }

    public interface IFormatFile
    {
        string FormatBSTR { get; set; }
        string Comment { get; set; }
    }

    public class FormatCodecVideo : IFormatCodecVideo
    {
        public string CodecBSTR { get; set; }
        public int Bitrate { get; set; }
        public int TimeBaseNum { get; set; }
        public int TimeBaseDen { get; set; }

        public void InitBySampleAspect(int width, int height, int sampleAspectNum, int sampleAspectDen)
        {
            // The stand-in encodes no pictures, so the frame size is not kept.
        }
    }

    public class FormatCodecAudio : IFormatCodecAudio
    {
        public string CodecBSTR { get; set; }
        public int Bitrate { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
    }

    public class FormatFile : IFormatFile
    {
        public string FormatBSTR { get; set; }
        public string Comment { get; set; }
    }
}

namespace FMVideoConverterLib
{
    public interface IVideoConverter
    {
        long Progress { get; }
        void SetSource(IMediaSource source);
        void SetTempDirectory(string path);
        void SetFileFormat(IFormatFile format);
        void SetTrackFormat(int category, int subtrack, IFormatCodecBase format);
        int Save(string file);
        void Pause();
        void Resume();
        void Cancel();
        void Close();
    }

    /// <summary>
    /// Save converts in the background: Progress climbs to 100, stands still while paused, and
    /// reads -1 once the output is written or the conversion cancelled.
    /// </summary>
    public class VideoConverter : IVideoConverter
    {
        private const int TS_PACKET_SIZE = 188;

        private IMediaSource m_p_source;
        private IFormatFile m_p_fileFormat;
        private volatile int m_i_progress = -1;
        private volatile bool m_b_pause;
        private volatile bool m_b_cancel;

        public long Progress { get { return m_i_progress; } }

        public void SetSource(IMediaSource source)
        {
            m_p_source = source;
        }

        public void SetTempDirectory(string path)
        {
            // The stand-in writes no temporary files.
        }

        public void SetFileFormat(IFormatFile format)
        {
            m_p_fileFormat = format;
        }

        public void SetTrackFormat(int category, int subtrack, IFormatCodecBase format)
        {
            // The stand-in encodes no tracks, so their formats are not kept.
        }

        public int Save(string file)
        {
            if (m_p_source == null || m_p_fileFormat == null)
            {
                return 1;
            }
            long seconds = m_p_source.Duration / 1000000;
            m_b_pause = m_b_cancel = false;
            m_i_progress = 0;
            new Thread(() => convert(file, seconds)).Start();
            return 0;
        }

        private void convert(string file, long seconds)
        {
            while (m_i_progress < 100 && !m_b_cancel)
            {
                Thread.Sleep(30);
                if (!m_b_pause)
                {
                    m_i_progress += 10;
                }
            }
            try
            {
                if (!m_b_cancel)
                {
                    // A null packet: sync byte 0x47, PID 0x1FFF, payload only.
                    byte[] packet = new byte[TS_PACKET_SIZE];
                    packet[0] = 0x47;
                    packet[1] = 0x1F;
                    packet[2] = 0xFF;
                    packet[3] = 0x10;
                    using (FileStream output = File.Create(file))
                    {
                        for (long i = 0; i < seconds; i++)
                        {
                            output.Write(packet, 0, TS_PACKET_SIZE);
                        }
                    }
                }
            }
            catch (IOException)
            {
                // No output is left, which the caller finds when it reads the file.
            }
            m_i_progress = -1;
        }

        public void Pause()
        {
            m_b_pause = true;
        }

        public void Resume()
        {
            m_b_pause = false;
        }

        public void Cancel()
        {
            m_b_cancel = true;
        }

        public void Close()
        {
            m_p_source = null;
            m_p_fileFormat = null;
        }
    }
}
