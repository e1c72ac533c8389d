/*
 * Drives BDMenu and BDStructureManager end to end in a fresh temporary folder for each test. Menu
 * builds titles from a tiny picture and silent audio, and Save starts the run. WaitForEnd then
 * polls GetProgress until it reports -1, after which the tests check the written disc folder, the
 * stream sizes and the playlist bytes. Lengths are passed in millionths of a second, and playlist
 * times are read back through BigEndian as 45 kHz ticks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BDWriter;
using FMMediaFormatsLib;
using FMMediaSourceLib;
using Xunit;

public class BDMenuTests : IDisposable
{
    private const int VIDEO = (int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_VSTREAM;
    private const int AUDIO = (int)FM_WHAT_TO_CONVERT.FM_WHAT_CONVERT_ASTREAM;

    /// <summary>
    /// The unique name keeps test instances from sharing output; Dispose deletes the folder and
    /// everything below it.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "bdmenu-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    private string Out(string path)
    {
        return Path.Combine(folder, "out", path);
    }

    /// <summary>
    /// A menu whose titles are pictures with silent audio of the given lengths in seconds, each
    /// given a video and an audio track format.
    /// </summary>
    private BDMenu Menu(params int[] seconds)
    {
        Directory.CreateDirectory(folder);
        string picture = Path.Combine(folder, "picture.jpg");
        // Only four bytes are written, and the Open assert below checks that the image source
        // still accepts them.
        File.WriteAllBytes(picture, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        var menu = new BDMenu { DiskTitle = "Holiday", OutputDirectory = Path.Combine(folder, "out"), TempDirectory = Path.Combine(folder, "temp") };
        for (int i = 0; i < seconds.Length; i++)
        {
            var image = new MediaSourceImage();
            Assert.Equal(0, image.Open(picture));
            var silence = new MediaSourceAudioSilence();
            // Picture and silence get the same length, 3 s becoming 3000000, so both tracks end
            // together.
            image.DurationOriginal = silence.DurationOriginal = seconds[i] * 1000000L;
            var title = new MediaSourceSyncReader();
            title.AddTrack(VIDEO, 0, image, 0);
            title.AddTrack(AUDIO, 0, silence, 0);
            menu.AddSource(title, "Day " + (i + 1));
            // The index i is the title's position in AddSource order, so each title gets its own
            // formats.
            menu.SetTrackFormat(i, VIDEO, new FormatCodecVideo { CodecBSTR = "libx264", TimeBaseNum = 1, TimeBaseDen = 25 });
            menu.SetTrackFormat(i, AUDIO, new FormatCodecAudio { CodecBSTR = "ac3" });
        }
        return menu;
    }

    private static void WaitForEnd(BDMenu menu)
    {
        // Up to 600 polls 100 ms apart allow about 60 s; the assert then requires exactly -1, so a
        // run that is still going fails the test.
        for (int i = 0; i < 600 && menu.GetProgress() >= 0; i++)
        {
            Thread.Sleep(100);
        }
        Assert.Equal(-1, menu.GetProgress());
    }

    private static long BigEndian(byte[] data, int offset)
    {
        // Folds four bytes into an unsigned big-endian value; the long accumulator keeps a high
        // top bit from going negative. Bytes 00 02 0F 58 give 135000.
        return data.Skip(offset).Take(4).Aggregate(0L, (value, b) => (value << 8) | b);
    }

    [Fact]
    public void TextMenuOfTwoTitlesWritesTheDiscFolder()
    {
        // Output streams are expected to hold 192 bytes per second of title, so the 5 s title
        // gives 960 bytes.
        BDMenu menu = Menu(3, 5);
        Assert.Equal(BDState.FM_OK, menu.Save(BDMenuType.BD_MENU_TEXT));
        WaitForEnd(menu);

        Assert.Equal(BDState.FM_OK, menu.getError());
        foreach (string file in new[] { "index.bdmv", "MovieObject.bdmv", "BDJO/00000.bdjo", "JAR/00000.jar", "BACKUP/index.bdmv",
                                        "BACKUP/MovieObject.bdmv", "BACKUP/BDJO/00000.bdjo", "BACKUP/JAR/00000.jar",
                                        "JAR/images/disk_name_0.png", "JAR/images/text_menu_0.png" })
        {
            Assert.True(File.Exists(Out("BDMV/" + file)), file);
        }
        Assert.True(File.Exists(Out("CERTIFICATE/BACKUP/app.discroot.crt")));
        // The text menu takes output index 0 without a stream, so the titles are 00001 and 00002.
        Assert.Equal(5 * 192, new FileInfo(Out("BDMV/STREAM/00002.m2ts")).Length);
        Assert.True(File.Exists(Out("BDMV/CLIPINF/00001.clpi")) && File.Exists(Out("BDMV/PLAYLIST/00001.mpls")));

        // Read as UTF-16 and split on "\ntag\n"; per-title fields join their entries with \n, and
        // a length of 3 s appears as 00:00:03.
        string info = File.ReadAllText(Out("BDMV/JAR/data"), Encoding.Unicode);
        Assert.Equal(new[] { "1", "2", "Holiday", "Day 1\nDay 2", "00:00:03\n00:00:05", "false\nfalse", "15000000" },
                     info.Split(new[] { "\ntag\n" }, StringSplitOptions.None));
    }

    [Fact]
    public void SaveRefusesMissingPathsAndTitles()
    {
        BDMenu menu = Menu(1);
        menu.DiskTitle = "";
        // Save returns these path errors itself, before any run starts.
        Assert.Equal(BDState.FM_ERROR_PATH, menu.Save(BDMenuType.BD_MENU_TEXT));
        menu.DiskTitle = "Holiday";
        menu.TempDirectory = null;
        Assert.Equal(BDState.FM_ERROR_PATH, menu.Save(BDMenuType.BD_MENU_TEXT));
        menu = Menu(1);
        menu.OutputDirectory = "";
        Assert.Equal(BDState.FM_ERROR_PATH, menu.Save(BDMenuType.BD_MENU_TEXT));

        // With no titles at all the error is a parameter error; the last assert shows that none of
        // these refusals created the output folder.
        menu = Menu();
        Assert.Equal(BDState.INPUT_PARAMS_ERROR, menu.Save(BDMenuType.BD_MENU_MOTION));
        Assert.False(Directory.Exists(Out("")));
    }

    [Fact]
    public void MotionMenuOfSevenTitlesHasTwoPagesBeforeTheTitles()
    {
        // Two menu pages of 2 s take streams 00000 and 00001, and the seven titles take 00002 to
        // 00008, nine files in all; the last one is the 20 s title.
        BDMenu menu = Menu(1, 2, 1, 2, 1, 2, 20);
        menu.MenuDuration = 2000000;
        Assert.Equal(BDState.FM_OK, menu.Save(BDMenuType.BD_MENU_MOTION));
        WaitForEnd(menu);

        Assert.Equal(BDState.FM_OK, menu.getError());
        string[] streams = Directory.GetFiles(Out("BDMV/STREAM")).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        Assert.Equal(Enumerable.Range(0, 9).Select(i => i.ToString("D5") + ".m2ts"), streams);
        Assert.Equal(2 * 192, new FileInfo(Out("BDMV/STREAM/00001.m2ts")).Length);
        Assert.Equal(20 * 192, new FileInfo(Out("BDMV/STREAM/00008.m2ts")).Length);
        Assert.True(File.Exists(Out("BDMV/JAR/images/disk_name_0.png")));
    }

    [Fact]
    public void MenuPagePlaylistEndsAtTheMenuDuration()
    {
        BDMenu menu = Menu(1);
        // 3000000 is 3 s, so the page's out time must be 3 × 45000 = 135000 ticks.
        menu.MenuDuration = 3000000;
        menu.ChapterPeriod = 60000000;
        menu.Save(BDMenuType.BD_MENU_MOTION);
        WaitForEnd(menu);

        byte[] playlist = File.ReadAllBytes(Out("BDMV/PLAYLIST/00000.mpls"));
        Assert.Equal("MPLS0200", Encoding.ASCII.GetString(playlist, 0, 8));
        // The play item's out time, in 45 kHz ticks, follows its header, clip name and in time.
        Assert.Equal(3 * 45000, BigEndian(playlist, (int)BigEndian(playlist, 8) + 28));
    }

    [Fact]
    public void CancelEndsTheRunEarly()
    {
        BDMenu menu = Menu(2, 2, 2);
        menu.Save(BDMenuType.BD_MENU_TEXT);
        // Cancel is sent only after progress has moved past 0, so it interrupts work that is
        // already under way.
        while (menu.GetProgress() == 0)
        {
            Thread.Sleep(10);
        }
        menu.Cancel();
        WaitForEnd(menu);

        // The titles would be 00001 to 00003, so a missing third stream shows that the run stopped
        // early.
        Assert.False(File.Exists(Out("BDMV/STREAM/00003.m2ts")));
    }

    [Fact]
    public void FailedStepEndsTheRunWithItsError()
    {
        // A folder named like the menu background keeps it from being written.
        BDMenu menu = Menu(1);
        Directory.CreateDirectory(Path.Combine(folder, "temp", "bg.jpg"));
        menu.Save(BDMenuType.BD_MENU_TEXT);
        WaitForEnd(menu);
        Assert.Equal(BDState.FM_ERROR, menu.getError());

        // A file named like the stream folder fails the remux; the structure files written after it
        // don't hide that.
        Directory.Delete(folder, true);
        // Deleting first removes the blocker and any partial output left by the previous case.
        menu = Menu(1);
        Directory.CreateDirectory(Out("BDMV"));
        File.WriteAllText(Out("BDMV/STREAM"), "");
        menu.Save(BDMenuType.BD_MENU_TEXT);
        WaitForEnd(menu);
        Assert.Equal(BDState.CAN_NOT_REMUX_FILE, menu.getError());

        // A title of no length leaves no time to scale the progress by.
        Directory.Delete(folder, true);
        menu = Menu(0);
        menu.Save(BDMenuType.BD_MENU_TEXT);
        WaitForEnd(menu);
        Assert.Equal(BDState.UNKNOWN_ERROR, menu.getError());
    }

    [Fact]
    public void RemuxTakesOnlyTransportStreamPackets()
    {
        Directory.CreateDirectory(folder);
        string stream = Path.Combine(folder, "in.mts");
        // Three 188-byte packets, each beginning with 0x47 and otherwise zero.
        var packets = new byte[3 * 188];
        packets[0] = packets[188] = packets[376] = 0x47;
        File.WriteAllBytes(stream, packets);
        Assert.Equal(BDState.FM_OK, Remux(stream));
        // Two chapter periods of one minute each fit before the end of 150 s: marks at 0, 60 and 120 s.
        byte[] playlist = File.ReadAllBytes(Out("BDMV/PLAYLIST/00007.mpls"));
        // The marks section starts at the offset stored at byte 12, and the low byte of its count
        // is at +5. Each 14-byte mark follows a 6-byte header, so the third mark's time is at +6 +
        // 28 + 4 and should be 5400000 ticks.
        int marks = (int)BigEndian(playlist, 12);
        Assert.Equal(3, playlist[marks + 5]);
        Assert.Equal(120 * 45000, BigEndian(playlist, marks + 6 + 2 * 14 + 4));

        // A cleared first byte, a 100-byte partial packet and a missing file each end in
        // CAN_NOT_REMUX_FILE.
        packets[376] = 0;
        File.WriteAllBytes(stream, packets);
        Assert.Equal(BDState.CAN_NOT_REMUX_FILE, Remux(stream));
        File.WriteAllBytes(stream, packets.Take(100).ToArray());
        Assert.Equal(BDState.CAN_NOT_REMUX_FILE, Remux(stream));
        Assert.Equal(BDState.CAN_NOT_REMUX_FILE, Remux(stream + ".missing"));
    }

    private BDState Remux(string stream)
    {
        // Only construction comes before polling, so the work starts there. Index 7 names playlist
        // 00007.mpls, and 150 is the length in seconds that the marks are fitted into.
        var manager = new BDStructureManager(stream, "1", 7, Out(""), 25, 150);
        while (manager.getProgress() >= 0)
        {
            Thread.Sleep(10);
        }
        return manager.getError();
    }
}
