/*
 * Turns a list of media sources into a Blu-ray folder tree, with an optional motion or text menu.
 * The conversion runs on a background worker thread. Callers add titles, set the disk title and
 * the output and temp directories, then call Save, which checks them and starts SaveInternal.
 * SaveInternal builds the menu and converts each title to one shared temporary transport stream.
 * PostProcessMTS then passes each stream to BDStructureManager under a rising output index, and
 * afterwards the fixed disc structure files and an info data file are written. The caller and the
 * worker share the volatile running, pause and progress flags; the worker polls them every 100 ms.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Threading;
using FMMediaSourceLib;
using FMVideoConverterLib;
using FMMediaFormatsLib;
using System.IO;
using System.Text;

namespace BDWriter
{
    /// <summary>
    /// Its value, cast to int, becomes the first line of the info data file. MOTION places 6 titles
    /// per menu page and TEXT counts 8 per page when choosing the background; NONE builds no menu
    /// but still converts the titles.
    /// </summary>
    public enum BDMenuType
    {
        BD_MENU_MOTION = 0,
        BD_MENU_TEXT,
        BD_MENU_NONE
    }

    public enum BDQualityType
    {
        BD_GREEN = 0,
        BD_YELLOW,
        BD_RED,
        BD_BLACK,
        BD_UNKNOWN = 100
    }

    /// <summary>
    /// Public methods return these codes, and the worker stores them in m_error for getError.
    /// </summary>
    public enum BDState
    {
        FM_OK = 0,
        FM_ERROR,
        FM_ERROR_PATH,
        UNKNOWN_ERROR,
        INPUT_PARAMS_ERROR,
        CAN_NOT_OPEN_FILE,
        CAN_NOT_REMUX_FILE,
        CAN_NOT_ADD_STRUCTURE_ELEMENTS,
        CAN_NOT_CREATE_PICTURE
    }

    public class BDMenu
    {
        /// <summary>
        /// The worker thread writes this; callers read it through getError after GetProgress
        /// returns to -1.
        /// </summary>
        private BDState m_error;
        /// <summary>
        /// List order is output order: it sets each title's menu slot and the order in which
        /// streams get output indexes.
        /// </summary>
        private List<BDTitle> m_a_titles = new List<BDTitle>();

        private string m_s_diskTitle   = "";
        private string m_s_outputPath  = "";
        private string m_s_tempPath    = "";
        private string m_s_tempFilename = "";

        /// <summary>
        /// Times are in microseconds, as calcTimeStructure and PostProcessMTS divide by 1,000,000.
        /// The defaults are a 15 s menu, 15 min chapters and a 5 s start offset into each menu
        /// source.
        /// </summary>
        private long m_i_menuDuration  = 15000000;
        private long m_i_chapterPeriod = 15 * 60 * 1000 * 1000;
        private long m_i_startTime     = 5  * 1000 * 1000;

        /// <summary>
        /// These relative paths begin with a backslash and are appended straight onto
        /// m_s_outputPath, so the output path must not end in a separator.
        /// </summary>
        private const string CERTIFICATE_PATH = "\\CERTIFICATE\\";
        private const string CERTIFICATE_BACKUP_PATH = "\\CERTIFICATE\\BACKUP\\";

        private const string INFO_PATH = "\\BDMV\\JAR\\";
        private const string JAR_PATH = "\\BDMV\\JAR\\";
        private const string BDJO_PATH = "\\BDMV\\BDJO\\";
        private const string JAR_BACKUP_PATH = "\\BDMV\\BACKUP\\JAR\\";
        private const string BDJO_BACKUP_PATH = "\\BDMV\\BACKUP\\BDJO\\";
        private const string INDEX_PATH = "\\BDMV\\";
        private const string MO_PATH = "\\BDMV\\";
        private const string INDEX_BACKUP_PATH = "\\BDMV\\BACKUP\\";
        private const string MO_BACKUP_PATH = "\\BDMV\\BACKUP\\";

        private const string INDEX_FILE = "index.bdmv";
        private const string MO_FILE = "MovieObject.bdmv";
        private const string BDJO_FILE = "00000.bdjo";
        private const string JAR_FILE = "00000.jar";
        private const string CERTIFICATE_FILE = "app.discroot.crt";
        private const string INFO_FILE = "data";

        //========================================================================
        // Interfaces and instances
        //

        private IDeleteInterval pInterval       = new FMMediaSourceLib.DeleteInterval();
        private IVideoConverter pConverter      = new FMVideoConverterLib.VideoConverter();
        private IMediaSourceMultiview pMultiView = new FMMediaSourceLib.MediaSourceMultiview();
        /// <summary>
        /// There is one loop wrapper for each of the six on-page menu slots, indexed by slot, and
        /// every menu page reuses the same six.
        /// </summary>
        private IMediaSourceLoop[]  pLoop = {   
                                               new FMMediaSourceLib.MediaSourceLoop(),
                                               new FMMediaSourceLib.MediaSourceLoop(),
                                               new FMMediaSourceLib.MediaSourceLoop(),
                                               new FMMediaSourceLib.MediaSourceLoop(),
                                               new FMMediaSourceLib.MediaSourceLoop(),
                                               new FMMediaSourceLib.MediaSourceLoop()
                                           };

        /// <summary>
        /// SaveInternal joins the background image and silent audio through pJPEGwithAudio, which
        /// becomes the base source of each motion menu page.
        /// </summary>
        private MediaSourceImage imgSource = new FMMediaSourceLib.MediaSourceImage();
        private IMediaSourceAudioSilence pAudioSilence = new FMMediaSourceLib.MediaSourceAudioSilence();
        private IMediaSourceSyncReader pJPEGwithAudio = new FMMediaSourceLib.MediaSourceSyncReader();

        private FMMediaFormatsLib.IFormatCodecVideo menuCodecV;
        private FMMediaFormatsLib.IFormatCodecAudio menuCodecA;
        private FMMediaFormatsLib.IFormatFile formatFile;

        /// <summary>
        /// Together these form the denominator of every progress figure, so menu pages and titles
        /// each get a share matching their duration.
        /// </summary>
        private long m_i_menuTime;
        private long m_i_videoTime;

        private int m_i_loop;
        private int m_i_returnToMenu;
        /// <summary>
        /// Each stream handed to BDStructureManager gets this index, and the index then goes up by
        /// one. Motion menu pages take the first indexes; a text menu reserves index 0 without
        /// producing a stream.
        /// </summary>
        private int m_i_outputIndex;

        /// <summary>
        /// The worker compares m_i_pause with m_i_pausePrev so that converter Pause or Resume is
        /// called once per change, not on every poll.
        /// </summary>
        private int m_i_pause;
        private int m_i_pausePrev;

        /// <summary>
        /// The caller's thread and the worker share these. m_i_threadIsRunning set to 0 means
        /// cancel or stop, and m_i_progress at -1 means no work is running.
        /// </summary>
        private volatile int m_i_threadIsRunning;
        private volatile int m_i_progress;

        private System.Threading.Thread worker;

        /// <summary>
        /// Sets default menu encoding: 1920x1080 video with square samples, a 1/25 time base, and
        /// stereo 44.1 kHz audio in an MPEG-TS container.
        /// </summary>
        public BDMenu()
        {
            m_i_pause = m_i_pausePrev = 0;

            menuCodecV = new FMMediaFormatsLib.FormatCodecVideo();
            menuCodecV.InitBySampleAspect(1920, 1080, 1, 1);
            menuCodecV.CodecBSTR    = "libx264";
            menuCodecV.TimeBaseNum  = 1;
            menuCodecV.TimeBaseDen  = 25;
            // Multiplication binds tighter than shift, so this is (5*1)<<20 = 5,242,880.
            menuCodecV.Bitrate      = 5 * 1 << 20;

            menuCodecA = new FMMediaFormatsLib.FormatCodecAudio();
            menuCodecA.CodecBSTR    = "ac3";
            menuCodecA.Bitrate      = 256000;
            menuCodecA.SampleRate   = 44100;
            menuCodecA.Channels     = 2;

            formatFile = new FMMediaFormatsLib.FormatFile();
            formatFile.FormatBSTR = "mpegts";
            formatFile.Comment = "Dravoto Video Converter";

            m_i_progress = -1;
        }

        ~BDMenu()
        {
        }

        /// <summary>
        /// The source and title are not checked here; BDTitle supplies the duration and the
        /// per-track format table used later.
        /// </summary>
        public BDState AddSource(IMediaSource pSource, string Title)
        {
            BDTitle item = new BDTitle(pSource, Title);
            m_a_titles.Add(item);
            return BDState.FM_OK;
        }

        public int MovieCount
        {
            get
            {
                return m_a_titles.Count;
            }
        }

        public string GetMovieCaption(int iTitleIndex)
        {
            // Only the upper bound is checked, so a negative index reaches the list and throws.
            if (iTitleIndex >= m_a_titles.Count) return "";
            return m_a_titles[iTitleIndex].m_s_title;
        }

        public BDState SetMovieCaption(int iTitleIndex, string Caption)
        {
            if (iTitleIndex >= m_a_titles.Count) return BDState.FM_ERROR;
            m_a_titles[iTitleIndex].m_s_title = Caption;
            return BDState.FM_OK;
        }

        public IFormatCodecBase GetTrackFormat(int iTitleIndex, int iTrackID)
        {
            if (iTitleIndex >= m_a_titles.Count) return null;
            return m_a_titles[iTitleIndex].m_p_formats[iTrackID];
        }

        public BDState SetTrackFormat(int iTitleIndex, int iTrackID, IFormatCodecBase pFormat)
        {
            m_a_titles[iTitleIndex].m_p_formats[iTrackID] = pFormat;
            return BDState.FM_OK;
        }

        public IFormatCodecVideo MenuFormatCodecVideo
        {
            get
            {
                return menuCodecV;
            }
            set
            {
                menuCodecV = value;    
            }
        }
        
        /// <summary>
        /// Removing a title shifts every later index down by one, and with it the titles' menu
        /// slots.
        /// </summary>
        public BDState MovieRemoveAt(int Index)
        {
            if (Index >= m_a_titles.Count) return BDState.FM_ERROR;
            m_a_titles.RemoveAt(Index);
            return BDState.FM_OK;
        }

        public string TempDirectory
        {
            get
            {
                return m_s_tempPath;
            }
            set
            {
                m_s_tempPath = value;
            }
        }

        public string OutputDirectory
        {
            get
            {
                return m_s_outputPath;
            }
            set
            {
                m_s_outputPath = value;
            }
        }

        public string DiskTitle
        {
            get
            {
                return m_s_diskTitle;
            }
            set
            {
                m_s_diskTitle = value;
            }
        }

        /// <summary>
        /// Held in microseconds and turned into whole minutes by PostProcessMTS: 90,000,000 becomes
        /// "1", and anything under 60 s becomes "0".
        /// </summary>
        public long ChapterPeriod
        {
            get
            {
                return m_i_chapterPeriod;
            }

            set
            {
                m_i_chapterPeriod = value;
            }
        }

        public long MenuDuration
        {
            get
            {
                return m_i_menuDuration;
            }

            set
            {
                m_i_menuDuration = value;
            }
        }

        /// <summary>
        /// Any nonzero value is written as "true" in the info data file, and 0 as "false".
        /// </summary>
        public int EnableLoop
        {
            get 
            {
                 return m_i_loop;
            }
            set
            {
                m_i_loop = value;
            }
        }

        public int ReturnToMenuAfterTitle
        {
            get
            {
                return m_i_returnToMenu;
            }
            set
            {
                m_i_returnToMenu = value;
            }
        }

        /// <summary>
        /// Returns FM_OK as soon as the worker starts, not when the disc is finished. The checks
        /// run in order: missing disk title or paths give FM_ERROR_PATH, an empty title list gives
        /// INPUT_PARAMS_ERROR, and a directory creation error gives FM_ERROR_PATH.
        /// </summary>
        public BDState Save(BDMenuType MenuType)
        {
            // An earlier run, a cancelled one too, is waited for, so two workers never share the
            // converter and the flags.
            if (worker != null)
            {
                worker.Join();
            }
            m_i_progress = -1;

            if (String.IsNullOrEmpty(m_s_diskTitle) || String.IsNullOrEmpty(m_s_outputPath) || String.IsNullOrEmpty(m_s_tempPath)) { return BDState.FM_ERROR_PATH; }

            if (m_a_titles == null || m_a_titles.Count <= 0) { return BDState.INPUT_PARAMS_ERROR; }

            try
            {
                CreateDir(m_s_outputPath);
                // The temp directory is marked hidden only when this call creates it; a directory
                // that already exists keeps its attributes.
                CreateHiddenDir(m_s_tempPath);
            }
            catch
            {
                return BDState.FM_ERROR_PATH;
            }

            // The flags are reset before the thread starts, so the worker never sees state left
            // over from a cancelled run.
            m_i_threadIsRunning = 1;
            m_i_pause = m_i_pausePrev = 0;
            m_i_progress = 0;
            m_i_outputIndex = 0;

            m_error = BDState.FM_OK;

            // The conversion runs on its own thread. Save returns without waiting for it, and
            // callers poll GetProgress, which reads -1 when work stops, and getError.
            worker = new Thread(() => SaveInternal(MenuType));
            worker.Name = "BD-Writer";
            worker.Start();

            return BDState.FM_OK;
        }

        /// <summary>
        /// Only clears the flag. The worker notices it at its next poll, within about 100 ms, then
        /// cancels the converter or BDStructureManager and stops before the next page or title.
        /// </summary>
        public BDState Cancel()
        {
            m_i_threadIsRunning = 0;
            return BDState.FM_OK;
        }

        /// <summary>
        /// The flag only takes effect in the converter polling loops; PostProcessMTS does not check
        /// it, so remuxing goes on while paused.
        /// </summary>
        public BDState Pause()
        {
            m_i_pause = 1;
            return BDState.FM_OK;
        }

        public BDState Resume()
        {
            m_i_pause = 0;
            return BDState.FM_OK;
        }

        public int GetProgress()
        {
            return m_i_progress;
        }

        public BDState getError()
        {
            return m_error;
        }

        /// <summary>
        /// Any existing file is deleted first, so a shorter buffer never leaves old trailing bytes
        /// behind. The directory must already exist.
        /// </summary>
        private void writeBinaries(string outputPath, byte[] buffer)
        {
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
            BinaryWriter output = new BinaryWriter(new FileStream(outputPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite));
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Encoding.Unicode writes UTF-16 little-endian, and FileMode.Create replaces any earlier
        /// data file.
        /// </summary>
        private void writeInfoFile(string data)
        {
            using (FileStream infoStream = new FileStream((m_s_outputPath + INFO_PATH + INFO_FILE), FileMode.Create))
            {
                using (StreamWriter sw = new StreamWriter(infoStream, System.Text.Encoding.Unicode))
                {
                    sw.Write(data);
                }
            }
        }

        private void writeInfoFile(string[] data)
        {
            StreamWriter objWriter = File.CreateText(m_s_outputPath + INFO_PATH);

            foreach (string oneLine in data)
            {
                objWriter.WriteLine(oneLine);
            }
            objWriter.Close();
        }

        private void CreateDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// The Hidden attribute is set only on a directory that is newly created.
        /// </summary>
        private void CreateHiddenDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                System.IO.DirectoryInfo pDir = Directory.CreateDirectory(dir);
                pDir.Attributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.Directory;
            }
        }

        /// <summary>
        /// m_i_menuTime stays 0, so progress counts only the titles. The index step reserves index
        /// 0, so the first title gets index 1, as the first motion page would have.
        /// </summary>
        private void CreateMenuText()
        {
            m_i_menuTime = 0;
            if (!genDiskNamePicture())
            {
                m_error = BDState.CAN_NOT_CREATE_PICTURE;
                return;
            }

            if (!genTextMenuPictures())
            {
                m_error = BDState.CAN_NOT_CREATE_PICTURE;
                return;
            }

            m_i_outputIndex++;
        }

        /// <summary>
        /// Renders one transport stream per page of up to six titles over the background source.
        /// Every stream is remuxed through PostProcessMTS before the next page starts, and each
        /// page gets its own output index.
        /// </summary>
        private void CreateMenuMotion(MediaSource jpgSource)
        {

            // These two intervals cover everything before startTime and everything after startTime
            // + menuDuration; with the defaults that is 0–5 s and 20 s onward, leaving the 15 s
            // window between.
            pInterval.AddInterval(0,            m_i_startTime);
            pInterval.AddInterval(m_i_menuDuration + m_i_startTime, Int64.MaxValue);

            // This is the ceiling of Count / 6: 7 titles give 1 + 1 = 2 pages, and 12 titles give
            // 2 + 0 = 2.
            int pageAmount = m_a_titles.Count / 6 + ((m_a_titles.Count % 6) == 0 ? 0 : 1);

            m_i_menuTime = m_i_menuDuration * pageAmount;

            if (!genDiskNamePicture())
            {
                m_error = BDState.CAN_NOT_CREATE_PICTURE;
                return;
            }

            for (int iPage = 0; iPage < pageAmount; iPage++)
            {
                if (m_i_threadIsRunning == 0) { break;}
                (jpgSource as MediaSourceStreams).DurationOriginal = m_i_menuDuration + m_i_startTime;

                // The same multiview object serves every page; it is closed at the end of each
                // page before the next one fills it again.
                pMultiView.SetDeleteInterval(pInterval);
                pMultiView.SetSource(jpgSource, 0);

                FM_ACCELERATION[] oldAccel = new FM_ACCELERATION[6];

                for (int i = 0; i < 6; i++)
                {
                    int iTrueIndex = i + iPage * 6;

                    if (iTrueIndex >= m_a_titles.Count) { break; }

                    // Masking with 0xFFFE clears the lowest bit, so positions and sizes are even:
                    // 301 becomes 300.
                    int     xPos = MenuCoordinates.xLocation[i] & 0xFFFE;
                    int     yPos = MenuCoordinates.yLocation[i] & 0xFFFE;
                    int     vw   = MenuCoordinates.videoWidth   & 0xFFFE;
                    int     vh   = MenuCoordinates.videoHeight  & 0xFFFE;

                    IMediaSourceStreams tempSource = (IMediaSourceStreams)m_a_titles[iTrueIndex].m_p_source;

                    // Acceleration is saved and switched off for menu rendering, then restored
                    // after the page with the same slot indexes.
                    oldAccel[i] = tempSource.Acceleration;

                    tempSource.Acceleration = FM_ACCELERATION.FM_ACCEL_NONE;
                    tempSource.ReleaseInternalData();

                    // A title shorter than the 20 s window is wrapped in this slot's loop source,
                    // stretched to the window length; longer titles are used directly.
                    if (tempSource.Duration < m_i_menuDuration + m_i_startTime)
                    {
                        pLoop[i].SetSource(tempSource);
                        pLoop[i].DurationOriginal = m_i_menuDuration + m_i_startTime;
                        tempSource = pLoop[i];

                    }


                    pMultiView.AddView(tempSource, 0, xPos, yPos, vw, vh, 1, 1, 1, 100);
                }

                pConverter.SetSource(pMultiView);
                pConverter.SetTempDirectory(m_s_tempPath);
                pConverter.SetFileFormat(formatFile);
                pConverter.SetTrackFormat((int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_VSTREAM, 0, menuCodecV);
                pConverter.SetTrackFormat((int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_ASTREAM, 0, menuCodecA);
                
                // 0 means the save started. Any other value marks failure and clears the running
                // flag, which also makes PostProcessMTS skip remuxing.
                if (pConverter.Save(m_s_tempFilename) == 0)
                {
                    while (true)
                    {
                        //==================================================
                        // Check for cancel
                        //
                        if (m_i_threadIsRunning == 0)
                        {
                            pConverter.Cancel();
                        }
                        //==================================================
                        // Check for pause/resume
                        //
                        if (m_i_pause != m_i_pausePrev)
                        {
                            m_i_pausePrev = m_i_pause;
                            if (m_i_pause != 0)
                            {
                                pConverter.Pause();
                            }
                            else
                            {
                                pConverter.Resume();
                            }
                        }
                        //==================================================
                        // Update progress
                        //
                        Int64 progress = pConverter.Progress;
                        // A negative progress value from the converter ends the poll, both on
                        // completion and after Cancel.
                        if (progress < 0) { break; }

                        // Example with 2 pages, a 15 s menu and 90 s of titles (120 s total): page
                        // 1 at 50% gives (150 × 15,000,000) / 120,000,000 = 18.
                        progress = (((100 * iPage) + progress) * m_i_menuDuration) / (m_i_menuTime + m_i_videoTime);
                        m_i_progress = Math.Max(0, Math.Min(100, (int)(progress)));

                        Thread.Sleep(100);
                    }
                }
                else
                {
                    m_error = BDState.FM_ERROR;
                    m_i_threadIsRunning = 0;
                }

                pConverter.Close();
                pMultiView.Close();

                // Uses the same index rule as the setup loop, so each title gets back exactly the
                // acceleration saved for it.
                for (int i = 0; i < 6; i++)
                {
                    int iTrueIndex = i + iPage * 6;

                    if (iTrueIndex >= m_a_titles.Count) { break; }

                    IMediaSourceStreams tempSource = (IMediaSourceStreams)m_a_titles[iTrueIndex].m_p_source;

                    tempSource.Acceleration = oldAccel[i];
                    tempSource.ReleaseInternalData();


                }

                // This is called even after failure or cancel, because it always deletes the temp
                // file. The remux status replaces m_error only when no earlier error is set.
                BDState remuxStatus = PostProcessMTS(m_s_tempFilename, menuCodecV, m_i_menuDuration);
                if (m_error == BDState.FM_OK)
                {
                    m_error = remuxStatus;
                }

                // On error or cancel the remaining pages are skipped; SaveInternal then sees the
                // flag or error and skips the titles.
                if (m_i_threadIsRunning == 0 || m_error != BDState.FM_OK)
                {
                    m_i_progress = -1;
                    return;
                }
            }
        }


        /// <summary>
        /// The worker thread's body: it writes the background, builds the menu, converts and
        /// remuxes each title in order, then writes the structure files. Every exit path sets
        /// progress to -1, which is the caller's signal that work has stopped.
        /// </summary>
        private void SaveInternal(BDMenuType MenuType)
        {
         try {   

             MediaSource jpgSource = null;

            string bgImageFile = m_s_tempPath + @"\bg.jpg";
            int titlesPerPage = 0;

            // This count only chooses the background image: a list longer than one page gets the
            // "jpg_bg" resource instead of "jpg_bg_no_nav". With BD_MENU_NONE the count is 0, so
            // any title list picks "jpg_bg".
            if (MenuType == BDMenuType.BD_MENU_MOTION)
            {
                titlesPerPage = 6;
            }
            else if (MenuType == BDMenuType.BD_MENU_TEXT)
            {
                titlesPerPage = 8;
            }

            byte[] menuBackground;
            if (m_a_titles.Count > titlesPerPage)
            {
                menuBackground = FMBDWriter.ResImages.ResourceManager.GetObject("jpg_bg") as byte[];
            }
            else
            {
                menuBackground = FMBDWriter.ResImages.ResourceManager.GetObject("jpg_bg_no_nav") as byte[];
            }
            
            try
            {
                System.IO.File.WriteAllBytes(bgImageFile, menuBackground);
            }
            catch
            {
                m_i_progress = -1;
                m_error = BDState.FM_ERROR;
                return;
            }

            // A nonzero return means the image could not be opened; nothing has been converted
            // yet.
            if (this.imgSource.Open(bgImageFile) != 0)
            {
                m_i_progress = -1;
                m_error = BDState.CAN_NOT_OPEN_FILE;
                return;
            }

            // Image and silence both last startTime + menuDuration (20 s by default), matching the
            // window kept by the delete intervals.
            this.pAudioSilence.DurationOriginal = imgSource.DurationOriginal = m_i_menuDuration + m_i_startTime;
            this.pJPEGwithAudio.AddTrack((int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_VSTREAM, 0, this.imgSource, 0);
            this.pJPEGwithAudio.AddTrack((int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_ASTREAM, 0, this.pAudioSilence, 0);
            jpgSource = (MediaSource)pJPEGwithAudio;
            // Every menu page and title is written to this one path in turn, and PostProcessMTS
            // deletes it after each use.
            m_s_tempFilename = m_s_tempPath + @"\temp_title.mts";
            m_i_menuTime = 0;
            m_i_videoTime = 0;
            // videoTime is the sum of all title durations, which progress measures against.
            for (int i = 0; i < m_a_titles.Count; i++)
            {
                m_i_videoTime += m_a_titles[i].m_i_duration;
            }

            switch (MenuType)
            {
                case BDMenuType.BD_MENU_TEXT:
                    CreateMenuText();
                    break;
                case BDMenuType.BD_MENU_MOTION:
                    CreateMenuMotion(jpgSource);
                    break;
                default:
                    break;
            }

            // Deleted only after the menu is built, because the image source reads this file while
            // pages render.
            File.Delete(bgImageFile);

            if (m_error != BDState.FM_OK || m_i_threadIsRunning == 0) 
            {
                m_i_progress = -1;
                return;
            }

            long globElapsed = 0;

            IFormatCodecVideo lastCodec = null;
            
            for (int i = 0; i < m_a_titles.Count; i++)
            {
                BDTitle title = m_a_titles[i];

                pConverter.SetFileFormat(formatFile);
                pConverter.SetSource(m_a_titles[i].m_p_source);
                pConverter.SetTempDirectory(m_s_tempPath);

                int[] streamCount = { 0, 0 };

                // The index j packs the track category into the high nibble and the subtrack into
                // the low one: j = 0x12 gives category 0x10 and subtrack 2.
                for (int j = 0; j < 144; j++)
                {
                    if (title.m_p_formats[j] == null) { continue; }
                    
                    int    category = j & 0xF0;
                    Int32  subtrack = j & 0x0F;

                    // Tracks with a format but disabled in the source are skipped, as are
                    // categories other than video and audio.
                    if (title.m_p_source.GetTrackEnabled(category, subtrack) == 0) { continue; }

                    int streamType;
                    if (category == (int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_VSTREAM)
                    {
                        streamType = 0;
                        // Each title's first enabled video format is kept, and its transport
                        // stream is post-processed with that codec's time base. A title without
                        // video keeps the previous title's.
                        if (streamCount[0] == 0)
                        {
                            lastCodec = (IFormatCodecVideo)title.m_p_formats[j];
                        }
                    }
                    else if (category == (int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_ASTREAM)
                    {
                        streamType = 1;
                    }
                    else
                    {
                        continue;
                    }

                    // Converter track numbers run without gaps per type: enabled audio subtracks 0
                    // and 2 become converter audio tracks 0 and 1.
                    pConverter.SetTrackFormat(category, streamCount[streamType], title.m_p_formats[j]);
                    streamCount[streamType]++;
                }


                // A failed start ends the title loop, but the structure files are still written
                // below, and m_error keeps FM_ERROR.
                if (pConverter.Save(m_s_tempFilename) != 0)
                { 
                    m_error = BDState.FM_ERROR;
                    m_i_progress = -1;
                    break; 
                }


                while (true)
                {
                    //==================================================
                    // Check for cancel
                    //
                    if (m_i_threadIsRunning == 0)
                    {
                        pConverter.Cancel();
                    }
                    //==================================================
                    // Check for pause/resume
                    //
                    if (m_i_pause != m_i_pausePrev)
                    {
                        m_i_pausePrev = m_i_pause;
                        if (m_i_pause != 0)
                        {
                            pConverter.Pause();
                        }
                        else
                        {
                            pConverter.Resume();
                        }
                    }
                    //==================================================
                    // Update progress
                    //
                    Int64 progress = pConverter.Progress;
                    if (progress < 0) { break; }

                    // Example with a 30 s menu and 120 s total: the first 90 s title at 50% gives
                    // (100 × 30,000,000 + 50 × 90,000,000) / 120,000,000 = 62.
                    progress = ((100 * (globElapsed + m_i_menuTime)) + (progress * title.m_i_duration)) / (m_i_menuTime + m_i_videoTime);
                    m_i_progress = Math.Max(0, Math.Min(100, (int)(progress)));

                    Thread.Sleep(100);
                    
                }
                // This is added after the poll ends whether the title finished or was cancelled; a
                // cancel breaks the loop below anyway.
                globElapsed += title.m_i_duration;

                pConverter.Close();
                
                // With no video format seen so far, PostProcessMTS is not called: the temp file
                // stays, the output index does not move, and m_error is unchanged.
                if (lastCodec != null)
                {
                    m_error = PostProcessMTS(m_s_tempFilename, lastCodec, m_a_titles[i].m_i_duration);
                }
                if (m_i_threadIsRunning == 0 || m_error != BDState.FM_OK)
                {
                    break;
                }
            }
            // The structure files are written even after a break. Their result becomes m_error
            // only when no earlier error is set.
            BDState structureStatus = addBDStructureElements(MenuType);
            if (m_error == BDState.FM_OK)
            {
                m_error = structureStatus;
            }
            m_i_progress = -1;
            m_i_threadIsRunning = 0;
         } catch(Exception e) {        
             Console.WriteLine("Error!!!!");
             // Any exception on the worker becomes UNKNOWN_ERROR and resets both flags, so pollers
             // see that work has stopped.
             m_error = BDState.UNKNOWN_ERROR;
             m_i_progress = -1;
             m_i_threadIsRunning = 0;
         }          
        }

        /// <summary>
        /// Copies the embedded structure resources into the output tree, each primary file with a
        /// matching BACKUP copy, then writes the info data file. Any exception turns into
        /// CAN_NOT_ADD_STRUCTURE_ELEMENTS.
        /// </summary>
        private BDState addBDStructureElements(BDMenuType MenuType)
        {
            try
            {
                // Only the backup and certificate directories are created here, so BDMV\JAR and
                // BDMV\BDJO must already exist, or the write throws.
                writeBinaries((m_s_outputPath + JAR_PATH + JAR_FILE), FMBDWriter.Properties.Resources._000001);
                writeBinaries((m_s_outputPath + BDJO_PATH + BDJO_FILE), FMBDWriter.Properties.Resources._00000);

                if (!Directory.Exists(m_s_outputPath + JAR_BACKUP_PATH))
                {
                    Directory.CreateDirectory(m_s_outputPath + JAR_BACKUP_PATH);
                }
                writeBinaries(m_s_outputPath + (JAR_BACKUP_PATH + JAR_FILE), FMBDWriter.Properties.Resources._000001);

                if (!Directory.Exists(m_s_outputPath + BDJO_BACKUP_PATH))
                {
                    Directory.CreateDirectory(m_s_outputPath + BDJO_BACKUP_PATH);
                }
                writeBinaries(m_s_outputPath + (BDJO_BACKUP_PATH + BDJO_FILE), FMBDWriter.Properties.Resources._00000);

                writeBinaries(m_s_outputPath + (INDEX_PATH + INDEX_FILE), FMBDWriter.Properties.Resources.index);
                writeBinaries(m_s_outputPath + (MO_PATH + MO_FILE), FMBDWriter.Properties.Resources.MovieObject);
                
                writeBinaries(m_s_outputPath + (INDEX_BACKUP_PATH + INDEX_FILE), FMBDWriter.Properties.Resources.index);
                writeBinaries(m_s_outputPath + (MO_BACKUP_PATH + MO_FILE), FMBDWriter.Properties.Resources.MovieObject);


                if (!Directory.Exists(m_s_outputPath + CERTIFICATE_PATH))
                {
                    Directory.CreateDirectory(m_s_outputPath + CERTIFICATE_PATH);
                }
                writeBinaries(m_s_outputPath + (CERTIFICATE_PATH + CERTIFICATE_FILE), FMBDWriter.Properties.Resources.app_discroot);

                if (!Directory.Exists(m_s_outputPath + CERTIFICATE_BACKUP_PATH))
                {
                    Directory.CreateDirectory(m_s_outputPath + CERTIFICATE_BACKUP_PATH);
                }
                writeBinaries(m_s_outputPath + (CERTIFICATE_BACKUP_PATH + CERTIFICATE_FILE), FMBDWriter.Properties.Resources.app_discroot);


                // The layout is: menu type, tag, title count, tag, disk title, tag, one caption
                // per line, tag, one hh:mm:ss duration per line, tag, return-to-menu flag, loop
                // flag, tag, menu duration. For a motion menu with 2 titles it begins
                // "0\ntag\n2\ntag\n".
                String totalData = string.Format("{0}\ntag\n{1}\ntag\n{2}\ntag\n", (int)MenuType, m_a_titles.Count.ToString(), m_s_diskTitle);

                foreach (BDTitle title in m_a_titles)
                {
                    totalData += string.Format("{0}\n", title.m_s_title);
                }

                totalData += "tag\n";

                foreach (BDTitle title in m_a_titles)
                {
                    totalData += string.Format("{0}\n", calcTimeStructure(title.m_i_duration));
                }

                totalData += "tag\n";

                if (m_i_returnToMenu == 0)
                {
                    totalData += "false\n";
                }
                else
                {
                    totalData += "true\n";
                }

                if (m_i_loop == 0)
                {
                    totalData += "false\n";
                }
                else
                {
                    totalData += "true\n";
                        
                }

                // The menu duration is written in microseconds and, unlike the earlier lines, has
                // no newline after it.
                totalData += "tag\n" + Convert.ToString(m_i_menuDuration);

                writeInfoFile(totalData);

                return BDState.FM_OK;
            }
            catch
            {
                return BDState.CAN_NOT_ADD_STRUCTURE_ELEMENTS;
            }
        }

        /// <summary>
        /// Draws the disk title as an image under OutputDirectory\BDMV\JAR\images; a false return
        /// or any exception yields false.
        /// </summary>
        private bool genDiskNamePicture()
        {
            try
            {
                String[] disk_name = { this.DiskTitle };

                List<Bitmap> diskNameImages = null;

                if (!BitmapManager.createBitmap(this.OutputDirectory + Path.DirectorySeparatorChar + "BDMV" + Path.DirectorySeparatorChar + "JAR" + Path.DirectorySeparatorChar + "images",
                                                disk_name, ref diskNameImages, Constants.ImageType.DISK_NAME, Constants.ManipulationMode.SAVE))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes caption and duration images for every title, then combines them into full menu
        /// images under the same images directory. The last argument is true when there are more
        /// than 9 titles.
        /// </summary>
        private bool genTextMenuPictures()
        {
            try
            {
                String[] title_names = new String[this.m_a_titles.Count];
                String[] title_durations = new String[this.m_a_titles.Count];

                for (int i = 0; i < this.m_a_titles.Count; i++)
                {
                    title_names[i] = this.m_a_titles[i].m_s_title;
                    title_durations[i] = calcTimeStructure(this.m_a_titles[i].m_i_duration);
                }

                List<Bitmap> captionImages = null;
                List<Bitmap> durationImages = null;

                if (!BitmapManager.createBitmap(this.OutputDirectory + Path.DirectorySeparatorChar + "BDMV" + Path.DirectorySeparatorChar + "JAR" + Path.DirectorySeparatorChar + "images",
                                                title_names, ref captionImages, Constants.ImageType.TITLE_MENU, Constants.ManipulationMode.GET))
                {
                    return false;
                }

                if (!BitmapManager.createBitmap(this.OutputDirectory + Path.DirectorySeparatorChar + "BDMV" + Path.DirectorySeparatorChar + "JAR" + Path.DirectorySeparatorChar + "images",
                                                title_durations, ref durationImages, Constants.ImageType.DURATION, Constants.ManipulationMode.GET))
                {
                    return false;
                }

                // Empty results count as failure, even when both createBitmap calls report
                // success.
                if (captionImages == null || captionImages.Count <= 0 || durationImages == null || durationImages.Count <= 0) { return false; }

                if (!BitmapManager.createFullBitmap(this.OutputDirectory + Path.DirectorySeparatorChar + "BDMV" + Path.DirectorySeparatorChar + "JAR" + Path.DirectorySeparatorChar + "images",
                                                captionImages, durationImages, (this.m_a_titles.Count > 9)))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns microseconds into zero-padded h:m:s: 3,725,000,000 gives 3725 s, then h = 1, m = 2
        /// and sec = 5, which is "01:02:05". Hours past 99 print with three digits.
        /// </summary>
        private string calcTimeStructure(long mcSeconds)
        {
            try
            {
                Int32 sec = (Int32)(mcSeconds / (1000 * 1000));
                Int32 h = sec / 3600;
                sec = sec - 3600 * h;
                Int32 m = sec / 60;
                sec = sec - 60 * m;

                return string.Format("{0}:{1}:{2}",
                                     ((h < 10) ? ("0" + Convert.ToString(h)) : (Convert.ToString(h))),
                                     ((m < 10) ? ("0" + Convert.ToString(m)) : (Convert.ToString(m))),
                                     ((sec < 10) ? ("0" + Convert.ToString(sec)) : (Convert.ToString(sec)))
                                    );
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Passes a finished temp stream to BDStructureManager with its chapter period, output
        /// index, output path, frame rate and length in seconds, then polls until its progress goes
        /// negative. When the running flag is already clear, it returns FM_OK without remuxing.
        /// </summary>
        BDState PostProcessMTS(String filename, IFormatCodecVideo codecFormat, long duration) {
            BDState remuxStatus = BDState.FM_OK;

            if (m_i_threadIsRunning != 0)
            {
                string chapterPeriodMinutes = (this.m_i_chapterPeriod / 1000000 / 60).ToString();
                // This is the integer time-base denominator over numerator: the default menu
                // codec's 25/1 gives 25.
                Int32 timebase = codecFormat.TimeBaseDen / codecFormat.TimeBaseNum;
                // Whole seconds are kept: 15,000,000 µs becomes 15.
                duration /= 1000000;

                BDStructureManager bdManager = new BDStructureManager(filename, chapterPeriodMinutes, this.m_i_outputIndex, this.m_s_outputPath, timebase, (UInt32)duration);

                // The index goes up only when a stream is actually handed over, so skipped calls
                // leave no gap.
                m_i_outputIndex++;

                // A cancel calls bdManager.cancel() on every poll until it reports negative
                // progress.
                while (bdManager.getProgress() >= 0)
                {
                    if (m_i_threadIsRunning == 0)
                    {
                        bdManager.cancel();
                    }

                    System.Threading.Thread.Sleep(100);
                }

                remuxStatus = bdManager.getError();
            }

            // This always runs, even when remuxing was skipped, so the shared temp file can be
            // reused for the next page or title.
            File.Delete(m_s_tempFilename);

            return remuxStatus;
        }        
    }
}
