using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace BDWriter
{
    /// <summary>
    /// Remuxes one converted MPEG transport stream into the disc on its own thread, NNNNN being the
    /// output index in five digits: BDMV/STREAM/NNNNN.m2ts, its clip information
    /// BDMV/CLIPINF/NNNNN.clpi and its playlist BDMV/PLAYLIST/NNNNN.mpls, with a chapter mark at
    /// every chapter period. The clip information and the playlist are in their plainest BD-ROM form:
    /// the sections that carry these values, other fields zero.
    /// </summary>
    public class BDStructureManager
    {
        private const int TS_PACKET_SIZE = 188;
        // Clip and playlist times count a 45 kHz clock, arrival times a 27 MHz one.
        private const long CLOCK_45K = 45000;
        private const long CLOCK_27M = 27000000;

        private string m_s_inputFile;
        private string m_s_bdmvPath;
        private string m_s_name;
        private long m_i_chapterPeriod;
        private int m_i_timebase;
        private long m_i_duration;

        private volatile int m_i_progress;
        private volatile bool m_b_cancel;
        private BDState m_error = BDState.FM_OK;

        /// <summary>
        /// The chapter period is in whole minutes, the duration in seconds, and the time base in
        /// frames a second.
        /// </summary>
        public BDStructureManager(string filename, string chapterPeriod, int outputIndex, string outputPath, int timebase, UInt32 duration)
        {
            m_s_inputFile = filename;
            m_s_bdmvPath = Path.Combine(outputPath, "BDMV");
            m_s_name = outputIndex.ToString("D5");
            m_i_chapterPeriod = Int64.Parse(chapterPeriod) * 60;
            m_i_timebase = timebase;
            m_i_duration = duration;
            m_i_progress = 0;

            Thread worker = new Thread(remux);
            worker.Name = "BD-Remux";
            worker.Start();
        }

        /// <summary>
        /// 0..100 while the remux runs, -1 once it has ended.
        /// </summary>
        public int getProgress()
        {
            return m_i_progress;
        }

        public void cancel()
        {
            m_b_cancel = true;
        }

        public BDState getError()
        {
            return m_error;
        }

        private void remux()
        {
            try
            {
                byte[] stream = File.ReadAllBytes(m_s_inputFile);
                int count = stream.Length / TS_PACKET_SIZE;
                bool synced = stream.Length % TS_PACKET_SIZE == 0;
                for (int i = 0; i < count; i++)
                {
                    synced &= stream[i * TS_PACKET_SIZE] == 0x47;
                }
                if (!synced)
                {
                    m_error = BDState.CAN_NOT_REMUX_FILE;
                    return;
                }

                foreach (string folder in new string[] { "JAR", "BDJO", "STREAM", "CLIPINF", "PLAYLIST" })
                {
                    Directory.CreateDirectory(Path.Combine(m_s_bdmvPath, folder));
                }

                using (BinaryWriter m2ts = new BinaryWriter(File.Create(Path.Combine(m_s_bdmvPath, "STREAM", m_s_name + ".m2ts"))))
                {
                    for (int i = 0; i < count && !m_b_cancel; i++)
                    {
                        // Each packet gets a 4-byte header with its arrival time, low 30 bits;
                        // the packets are spread evenly over the duration.
                        put(m2ts, (i * m_i_duration * CLOCK_27M / count) & 0x3FFFFFFF, 4);
                        m2ts.Write(stream, i * TS_PACKET_SIZE, TS_PACKET_SIZE);
                        m_i_progress = i * 100 / count;
                    }
                }
                if (m_b_cancel)
                {
                    return;
                }

                writeClipInfo(count);
                writePlayList();
            }
            catch
            {
                m_error = BDState.CAN_NOT_REMUX_FILE;
            }
            finally
            {
                m_i_progress = -1;
            }
        }

        private void writeClipInfo(int sourcePackets)
        {
            // ClipInfo: clip stream type 1, application type 1 (a movie's main stream), the
            // source-packet count.
            byte[] clipInfo = block(4, w => { put(w, 0x0101, 4); put(w, 0, 8); put(w, sourcePackets, 4); put(w, 0, 130); });
            byte[] empty = block(4, w => { });
            // ProgramInfo: one program (PMT PID 0x100) of one stream, the H.264 video (PID 0x1011)
            // with its frame rate.
            byte[] programInfo = block(4, w =>
            {
                put(w, 1, 2);
                put(w, 0, 4);
                put(w, 0x0100, 2);
                put(w, 0x0100, 2);
                put(w, 0x1011, 2);
                w.Write(block(1, c => { put(c, 0x1B, 1); put(c, frameRateCode(), 1); put(c, 0, 19); }));
            });
            writeFile("CLIPINF", ".clpi", "HDMV", clipInfo, empty, programInfo, empty, empty);
        }

        private void writePlayList()
        {
            // AppInfoPlayList: playback type 1, sequential.
            byte[] appInfo = block(4, w => { put(w, 1, 2); put(w, 0, 12); });
            // One play item: clip NNNNN from 0 to the duration, connection condition 1, an empty
            // stream table.
            byte[] playItem = block(2, w =>
            {
                w.Write(Encoding.ASCII.GetBytes(m_s_name + "M2TS"));
                put(w, 0x0100, 3);
                put(w, 0, 4);
                put(w, m_i_duration * CLOCK_45K, 4);
                put(w, 0, 12);
                w.Write(block(2, t => put(t, 0, 14)));
            });
            byte[] playList = block(4, w => { put(w, 1, 4); put(w, 0, 2); w.Write(playItem); });

            List<long> marks = new List<long> { 0 };
            for (long time = m_i_chapterPeriod; m_i_chapterPeriod > 0 && time < m_i_duration; time += m_i_chapterPeriod)
            {
                marks.Add(time);
            }
            // Each mark is an entry mark of play item 0, with no elementary stream named.
            byte[] playListMarks = block(4, w =>
            {
                put(w, marks.Count, 2);
                foreach (long time in marks)
                {
                    put(w, 0x010000, 4);
                    put(w, time * CLOCK_45K, 4);
                    put(w, 0xFFFF, 2);
                    put(w, 0, 4);
                }
            });
            writeFile("PLAYLIST", ".mpls", "MPLS", appInfo, playList, playListMarks);
        }

        /// <summary>
        /// The BD-ROM frame_rate code of a whole time base; 23, 29 and 59 come from the NTSC rates.
        /// </summary>
        private int frameRateCode()
        {
            switch (m_i_timebase)
            {
                case 23: return 1;
                case 24: return 2;
                case 25: return 3;
                case 29: case 30: return 4;
                case 50: return 6;
                case 59: case 60: return 7;
                default: return 0;
            }
        }

        /// <summary>
        /// Writes the 40-byte header (type indicator, version 0200, the start address of each
        /// section but the first, which follows the header) and the sections.
        /// </summary>
        private void writeFile(string folder, string extension, string typeIndicator, byte[] first, params byte[][] sections)
        {
            using (BinaryWriter file = new BinaryWriter(File.Create(Path.Combine(m_s_bdmvPath, folder, m_s_name + extension))))
            {
                file.Write(Encoding.ASCII.GetBytes(typeIndicator + "0200"));
                long address = 40 + first.Length;
                foreach (byte[] section in sections)
                {
                    put(file, address, 4);
                    address += section.Length;
                }
                put(file, 0, 32 - 4 * sections.Length);
                file.Write(first);
                foreach (byte[] section in sections)
                {
                    file.Write(section);
                }
            }
        }

        /// <summary>
        /// A section: its length in lengthSize bytes, then what fill writes.
        /// </summary>
        private static byte[] block(int lengthSize, Action<BinaryWriter> fill)
        {
            using (MemoryStream body = new MemoryStream())
            using (MemoryStream section = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(body, Encoding.ASCII, true))
                {
                    fill(writer);
                }
                using (BinaryWriter writer = new BinaryWriter(section, Encoding.ASCII, true))
                {
                    put(writer, body.Length, lengthSize);
                    writer.Write(body.ToArray());
                }
                return section.ToArray();
            }
        }

        /// <summary>
        /// Writes the value big-endian in the given number of bytes.
        /// </summary>
        private static void put(BinaryWriter writer, long value, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--)
            {
                writer.Write((byte)(i < 8 ? value >> (8 * i) : 0));
            }
        }
    }
}
