/*
 * Runs D88TOOL end to end on disk images in a fresh folder. It covers blank and BASIC-formatted
 * images, raw writes to sectors and cut-outs of a byte range, BASIC save, kill and list over a
 * FAT, track expansion, and UDOS add, list, extract and delete. Tests rely on fixed offsets:
 * tracks of 4352 bytes from offset 688, and in BASIC images two 8-sector clusters per track. The
 * error cases require the image to stay byte-for-byte the same and no output file to appear.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class D88ToolTests : IDisposable
{
    readonly Cli D = new Cli("D88TOOL");

    public void Dispose() => Directory.Delete(D.Dir, true);

    /// <summary>Where a sector's data starts in an image d88tool made: 16 sectors of 16 + 256 bytes a track.</summary>
    static int Data(int track, int sector) => 688 + 4352 * track + (sector - 1) * 272 + 16;

    /// <summary>
    /// Creates the image with one option and returns its bytes, so a test can compare later changes
    /// against it.
    /// </summary>
    byte[] Disk(string option, string name = "disk.d88")
    {
        D.Run(name, option);
        return D.Read(name);
    }

    [Fact]
    public void UsageLines()
    {
        var o = D.Run().Out;
        Assert.StartsWith("d88tool disk.d88                                      (make new 1D  disk)", o);
        Assert.Contains("(expand track)", o);
        // Four arguments that form no command print the same usage text as no arguments. -u alone
        // prints a usage text that includes the UDOS lines.
        Assert.Equal(o, D.Run("a", "b", "c", "d").Out);
        Assert.Contains("disk.d88 dir -uo             (output all files to dir)", D.Run("-u").Out);
    }

    [Theory]
    [InlineData("disk", null, "1D", 174768, 0x00, 2, 1, 0)]
    [InlineData("disk.d88", "-1dd", "1DD", 348848, 0x10, 2, 1, 0)]
    [InlineData("disk.d88", "-2d", "2D", 348848, 0x00, 1, 0, 1)]
    public void NewBlankDisk(string name, string option, string type, int size, int media, int slotOfTrack1, int cylinder, int head)
    {
        // A name with no extension still produces disk.d88. 1D images are 688 + 40 × 4352 = 174768
        // bytes, and 80-track images are 688 + 80 × 4352 = 348848.
        var o = option == null ? D.Run(name).Out : D.Run(name, option).Out;
        Assert.Contains($"PC-6001用{type}ディスクイメージ[disk.d88]を作成しました.", o);
        var img = D.Read("disk.d88");
        Assert.Equal(size, img.Length);
        Assert.Equal(size, BitConverter.ToInt32(img, 0x1c));
        Assert.Equal(media, img[0x1b]);
        // For the one-sided types, track 1 sits in table slot 2 with cylinder 1, head 0. For 2D,
        // slot 1 holds cylinder 0, head 1. The sector ID bytes are cylinder, head, sector 1, size
        // code 1 and 16 sectors, and the data is all 0xff.
        Assert.Equal(688 + 4352, BitConverter.ToInt32(img, 0x20 + 4 * slotOfTrack1));
        Assert.Equal(new byte[] { (byte)cylinder, (byte)head, 1, 1, 16 }, img.Skip(Data(1, 1) - 16).Take(5));
        Assert.All(img.Skip(Data(1, 1)).Take(256), b => Assert.Equal(0xff, b));
    }

    [Theory]
    [InlineData("-1dbas", 18, 70, "(0/68)", "139,264")]
    [InlineData("-1ddbas", 37, 160, "(0/158)", "323,584")]
    [InlineData("-2dbas", 37, 160, "(0/158)", "323,584")]
    public void NewBasicDiskHasEmptyDirectoryAndFat(string option, int dirTrack, int clusters, string used, string free)
    {
        // Sectors 14 to 16 hold three FAT copies. Clusters below the count read 0xff, the
        // directory track's two clusters (c/2 equal to that track) read 0xfe, and the rest read 0.
        // Sector 13 starts the zeroed directory. The free total is 68 × 2048 = 139,264.
        Assert.Contains("をBASICフォーマットで作成しました.", D.Run("disk.d88", option).Out);
        var img = D.Read("disk.d88");
        for (int sector = 14; sector <= 16; sector++)
        {
            var fat = img.Skip(Data(dirTrack, sector)).Take(256).ToArray();
            for (int c = 0; c < 256; c++)
                Assert.Equal(c >= clusters ? 0x00 : c / 2 == dirTrack ? 0xfe : 0xff, fat[c]);
        }
        Assert.All(img.Skip(Data(dirTrack, 13)).Take(256), b => Assert.Equal(0, b));
        var o = D.Run("disk.d88", "-files").Out;
        Assert.Equal($"-------------------\nCluser {used}\nFree ({free}) bytes\n", o);
    }

    [Theory]
    [InlineData("-1dbas", "(4/68)")]
    [InlineData("-1ddbas", "(4/158)")]
    [InlineData("-2dbas", "(4/158)")]
    public void BasicSaveFilesAndCutOut(string option, string used)
    {
        // x.bin's 3000 bytes plus a 4-byte header make 3004 bytes, which need two 2048-byte
        // clusters.
        Disk(option);
        var bin = Cli.Pattern(3000);
        D.Write("x.bin", bin);
        D.Write("hello.txt", "PRINT 1");
        D.Write("prog.bas", "10 END");
        Assert.Contains("disk.d88 に x.bin を書き込みました.", D.Run("disk.d88", "x.bin", "-bin", "0x8400").Out);
        D.Run("disk.d88", "hello.txt", "-asc");
        D.Run("disk.d88", "prog.bas", "-bas");

        var o = D.Run("disk.d88", "-files").Out;
        Assert.False(o.Contains('\0'));
        Assert.StartsWith("x     .bin   2 BIN\nhello .txt   1 ASC\nprog  .bas   1 BAS\n-------------------\n", o);
        Assert.Contains($"Cluser {used}", o);

        // x.bin took clusters 0 and 1 (track 0), hello.txt cluster 2, prog.bas cluster 3 (track 1, sectors 9-16).
        Assert.Contains("out.binを出力しました.", D.Run("disk.d88", "out.bin", "0", "0", "1", "3004").Out);
        // The header holds the load address 0x8400 and 0x8400 + 3000 = 0x8fb8, each little-endian.
        Assert.Equal(new byte[] { 0x00, 0x84, 0xb8, 0x8f }.Concat(bin), D.Read("out.bin"));
        D.Run("disk.d88", "out.bin", "0", "1", "1", "12");
        // The ASC file is stored with CR LF in front and a 0x1a after the text.
        Assert.Equal("\r\nPRINT 1\x1a\0\0", Encoding.ASCII.GetString(D.Read("out.bin")));
        D.Run("disk.d88", "out.bin", "0", "1", "9", "256");
        Assert.Equal("10 END".PadRight(256), Encoding.ASCII.GetString(D.Read("out.bin")));
    }

    [Fact]
    public void BasicKillFreesEntryAndClusters()
    {
        Disk("-1dbas");
        D.Write("x.bin", Cli.Pattern(3000));
        D.Write("y.bin", Cli.Pattern(10));
        D.Run("disk.d88", "x.bin", "-bin", "0");
        D.Run("disk.d88", "y.bin", "-bin", "0");
        // Killing x.bin sets FAT entries 0 and 1 back to 0xff while y.bin's cluster 2 keeps its
        // value, and the first byte of the directory entry becomes 0. The free total drops to 67 ×
        // 2048 = 137,216.
        Assert.Contains("disk.d88 から x     bin を削除しました.", D.Run("disk.d88", "x.bin", "-kill").Out);
        var img = D.Read("disk.d88");
        Assert.Equal(new byte[] { 0xff, 0xff, 0xc1 }, img.Skip(Data(18, 14)).Take(3));
        Assert.Equal(0, img[Data(18, 1)]);
        Assert.Equal("y     .bin   1 BIN\n-------------------\nCluser (1/68)\nFree (137,216) bytes\n", D.Run("disk.d88", "-files").Out);

        // Killing a name that is already gone only reports it and leaves the image byte-for-byte
        // the same.
        Assert.Contains("x.binが見つかりませんでした.", D.Run("disk.d88", "x.bin", "-kill").Out);
        Assert.Equal(img, D.Read("disk.d88"));
    }

    [Fact]
    public void BasicSaveReplacesAFileOfTheSameName()
    {
        Disk("-1dbas");
        D.Write("x.bin", Cli.Pattern(3000));
        D.Run("disk.d88", "x.bin", "-bin", "0");
        // Saving the same name again leaves one entry of one cluster, and its data starts at
        // cluster 0, so the old file's space was freed first.
        D.Write("x.bin", Cli.Pattern(100, 1));
        D.Run("disk.d88", "x.bin", "-bin", "0");
        Assert.StartsWith("x     .bin   1 BIN\n---", D.Run("disk.d88", "-files").Out);
        D.Run("disk.d88", "out.bin", "0", "0", "1", "104");
        Assert.Equal(Cli.Pattern(100, 1), D.Read("out.bin").Skip(4));
    }

    [Fact]
    public void BasicSaveStopsWhenAClusterCannotBeWritten()
    {
        Disk("-1dbas");
        // Turning track 0 into 16 sectors of size code 2 leaves cluster 0 without the sectors a
        // save expects, so the save fails before changing anything.
        D.Run("disk.d88", "-expand", "0", "0", "16", "2");
        var img = D.Read("disk.d88");
        D.Write("x.bin", Cli.Pattern(300));
        Assert.Contains("書き込みに失敗しました.", D.Run("disk.d88", "x.bin", "-bin", "0").Out);
        Assert.Equal(img, D.Read("disk.d88"));
    }

    [Theory]
    [InlineData("-1d")]
    [InlineData("-1dd")]
    [InlineData("-2d")]
    public void WriteToSectorsAndCutOut(string option)
    {
        var img = Disk(option);
        var data = Cli.Pattern(600);
        D.Write("in.bin", data);
        // 600 bytes take three 256-byte sectors, the last one partly filled.
        var (code, o) = D.Run("disk.d88", "in.bin", "0", "0", "1");
        Assert.Equal("[disk.d88]にDisk0,Trk0,Sec1からTrk0,Sec3まで3セクタ書き込みました.\n\n", o);
        Assert.Equal(4, code);
        Array.Copy(data, 0, img, Data(0, 1), 256);
        Array.Copy(data, 256, img, Data(0, 2), 256);
        Array.Copy(data, 512, img, Data(0, 3), 88);
        Assert.Equal(img, D.Read("disk.d88"));

        // -log still writes the file, as the cut-out below shows, and prints one db line of 12, 0,
        // 0 and the sector count 3.
        Assert.Equal("\tdb\t 12,  0,  0,  3\t;in.bin\n", D.Run("disk.d88", "in.bin", "0", "0", "12", "-log").Out);
        Assert.Contains("out.binを出力しました.", D.Run("disk.d88", "out.bin", "0", "0", "12", "600").Out);
        Assert.Equal(data, D.Read("out.bin"));
    }

    [Fact]
    public void WriteRunsAcrossTheTrackEnd()
    {
        Disk("-1dd");
        var data = Cli.Pattern(3000);
        D.Write("in.bin", data);
        // 3000 bytes need 12 sectors: sector 16 of track 5 plus sectors 1 to 11 of track 6.
        Assert.Contains("Trk5,Sec16からTrk6,Sec11まで12セクタ", D.Run("disk.d88", "in.bin", "0", "5", "16").Out);
        var img = D.Read("disk.d88");
        Assert.Equal(data.Take(256), img.Skip(Data(5, 16)).Take(256));
        Assert.Equal(data.Skip(256).Take(256), img.Skip(Data(6, 1)).Take(256));
        D.Run("disk.d88", "out.bin", "0", "5", "16", "3000");
        Assert.Equal(data, D.Read("out.bin"));
    }

    [Theory]
    [InlineData("16", new[] { 11, 12, 13 })]
    [InlineData("8", new[] { 10, 11, 12 })]
    public void WriteWithFatMarksTheClustersItUses(string sector, int[] clusters)
    {
        Disk("-1dbas");
        D.Write("in.bin", Cli.Pattern(3000));
        // Starting at track 5 sector 16, the data touches cluster 11 (track 5, sectors 9-16) and
        // clusters 12 and 13 on track 6. Starting at sector 8 shifts this to clusters 10 to 12.
        // Each one is marked 0xfe in all three FAT copies.
        Assert.Contains(";in.bin", D.Run("disk.d88", "in.bin", "0", "5", sector, "-fatlog").Out);
        var img = D.Read("disk.d88");
        for (int s = 14; s <= 16; s++)
            for (int c = 8; c < 16; c++)
                Assert.Equal(clusters.Contains(c) ? 0xfe : 0xff, img[Data(18, s) + c]);

        // A later save must not take a cluster the -fat write holds.
        D.Write("x.bin", Cli.Pattern(2048 * 12 - 4, 5));
        D.Run("disk.d88", "x.bin", "-bin", "0");
        D.Run("disk.d88", "out.bin", "0", "5", sector, "3000");
        Assert.Equal(Cli.Pattern(3000), D.Read("out.bin"));
    }

    [Theory]
    [InlineData("-1d", 174768)]
    [InlineData("-1dd", 348848)]
    [InlineData("-2d", 348848)]
    public void ExpandTracksThenWriteAndCutOut(string option, int size)
    {
        Disk(option);
        var data = Cli.Pattern(3000);
        D.Write("in.bin", data);
        D.Run("disk.d88", "in.bin", "0", "5", "16");

        // Tracks 3 and 4 become 5 sectors of 16 + 1024 bytes each, so each grows by 5200 − 4352 =
        // 848 bytes. The size field at 0x1c follows the file length.
        Assert.Contains("ディスク 1 のトラック 3-4 を N=3 の 5 セクタ構成に拡張しました.", D.Run("disk.d88", "-expand", "0", "3-4", "5", "3").Out);
        var img = D.Read("disk.d88");
        int grown = size + 2 * (5 * 1040 - 4352);
        Assert.Equal(grown, img.Length);
        Assert.Equal(grown, BitConverter.ToInt32(img, 0x1c));
        int track3 = 688 + 4352 * 3;
        // The new sector 5 copies cylinder and head from sector 1 and has sector number 5, size
        // code 3 and count 5. Bytes 14-15 of the header give the data length 0x0400.
        Assert.Equal(new byte[] { img[track3], img[track3 + 1], 5, 3, 5 }, img.Skip(track3 + 1040 * 4).Take(5));
        Assert.Equal(new byte[] { 0x00, 0x04 }, img.Skip(track3 + 14).Take(2));

        // Data at track 5 must still read back after the tracks before it grew.
        D.Run("disk.d88", "out.bin", "0", "5", "16", "3000");
        Assert.Equal(data, D.Read("out.bin"));
        Assert.Contains("Trk3,Sec1からTrk3,Sec3まで3セクタ", D.Run("disk.d88", "in.bin", "0", "3", "1").Out);
        D.Run("disk.d88", "out.bin", "0", "3", "1", "3000");
        Assert.Equal(data, D.Read("out.bin"));
    }

    [Theory]
    [InlineData("-1d", "(6,400/163,840) Bytes (25/640)")]
    [InlineData("-1dd", "(6,400/327,680) Bytes (25/1280)")]
    [InlineData("-2d", "(6,400/327,680) Bytes (25/1280)")]
    public void UdosAddListExtract(string option, string totals)
    {
        Disk(option);
        Directory.CreateDirectory(D.Path("src"));
        D.Write("src/st.bin", Cli.Pattern(700, 1));
        D.Write("src/t1.bin", Cli.Pattern(300, 2));
        D.Write("src/abc.bin", Cli.Pattern(5000, 3));
        // UDOS names are upper-cased and padded to eight characters.
        Assert.Contains("ABC     .BINをdisk.d88に書き込みました.", D.Run("disk.d88", "src/*.bin", "-ua").Out);

        var o = D.Run("disk.d88", "-ul").Out;
        Assert.Contains("ST      .BIN      700", o);
        Assert.Contains("T1      .BIN      300", o);
        Assert.Contains("ABC     .BIN    5,000", o);
        // 700, 300 and 5000 bytes take 3 + 2 + 20 = 25 sectors, which is 6,400 bytes. A 1D image
        // has 40 × 16 = 640 sectors.
        Assert.EndsWith($"3 Files {totals} Sectors Free\n", o);

        Assert.EndsWith("done.\n", D.Run("disk.d88", "out", "-uo").Out);
        Assert.Equal(new[] { "ABC.BIN", "ST.BIN", "T1.BIN" }, Directory.GetFiles(D.Path("out")).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(Cli.Pattern(5000, 3), D.Read("out/ABC.BIN"));
        Assert.Equal(Cli.Pattern(700, 1), D.Read("out/ST.BIN"));
    }

    [Fact]
    public void UdosAddReplacesAndFilesPackFromTrackOne()
    {
        Disk("-1d");
        D.Write("a.bin", Cli.Pattern(600));
        D.Write("b.bin", Cli.Pattern(10));
        // a.bin (3 sectors) and b.bin (1 sector) are added, then a 300-byte a.bin replaces the
        // first. The listing then shows B at track 1 sector 1 and the new A at sector 2 with two
        // sectors, so the replaced file's space is reused.
        D.Run("disk.d88", "a.bin", "-ua");
        D.Run("disk.d88", "b.bin", "-ua");
        D.Write("a.bin", Cli.Pattern(300, 9));
        Assert.Contains("A       .BINをdisk.d88に書き込みました.", D.Run("disk.d88", "a.bin", "-ua").Out);
        Assert.StartsWith("B       .BIN       10   1   1    1\nA       .BIN      300   1   2    2\n", D.Run("disk.d88", "-ul").Out);
        var img = D.Read("disk.d88");
        Assert.Equal(Cli.Pattern(256, 9), img.Skip(Data(1, 2)).Take(256));

        // An entry whose data cannot be read stops the add before anything is written.
        img[Data(0, 12) + 14] = 50;
        D.Write("disk.d88", img);
        Assert.Contains("disk.d88 読み込みできませんでした.", D.Run("disk.d88", "a.bin", "-ua").Out);
        Assert.Equal(img, D.Read("disk.d88"));
    }

    [Fact]
    public void UdosDeleteMatchesWholeNames()
    {
        Disk("-1d");
        foreach (var n in new[] { "st.bin", "t1.bin", "abc.bin", "t2.bin" })
        {
            D.Write(n, Cli.Pattern(300));
            D.Run("disk.d88", n, "-ua");
        }
        // The pattern removes T1 and T2 but not ST, so T* matches only at the start of the name.
        Assert.Contains("T*      .BINをdisk.d88から削除しました.", D.Run("disk.d88", "T*.BIN", "-ud").Out);
        D.Run("disk.d88", "abc.bin", "-ud");
        Assert.StartsWith("ST      .BIN      300   1   1    2\n---", D.Run("disk.d88", "-ul").Out);
        Assert.Contains("ファイルが見つかりませんでした.", D.Run("disk.d88", "t1.bin", "-ud").Out);
    }

    [Theory]
    [InlineData("ディスク番号は 0 を指定してください.", "disk.d88", "in.bin", "1", "0", "1")]
    [InlineData("ディスク番号は 0 を指定してください.", "disk.d88", "out.bin", "1", "0", "1", "10")]
    [InlineData("セクタは 1-16 を指定してください.", "disk.d88", "in.bin", "0", "0", "0", "-fat")]
    [InlineData("トラック指定が不正です.", "disk.d88", "in.bin", "0", "40", "1")]
    [InlineData("トラック指定が不正です.", "disk.d88", "-expand", "0", "39-40", "16", "1")]
    [InlineData("infile:none.binが見つかりません.", "disk.d88", "none.bin", "0", "0", "1")]
    [InlineData("ファイルにアクセスできません.", "none.d88", "in.bin", "0", "0", "1")]
    [InlineData("disk:in.binが不正です.", "in.bin", "disk.d88", "0", "0", "1")]
    [InlineData("読み込みできませんでした.", "disk.d88", "out.bin", "0", "39", "16", "600")]
    public void ErrorsLeaveTheImageAlone(string message, params string[] args)
    {
        var img = Disk("-1d");
        // in.bin is 20003 bytes, enough to run past the last track from any start the cases use.
        // Each case breaks one rule: disk number, sector range, track range, a missing file, or an
        // input that is not an image.
        D.Write("in.bin", new byte[] { 1, 2, 3 }.Concat(Cli.Pattern(20000)).ToArray());
        Assert.Contains(message, D.Run(args).Out);
        Assert.Equal(img, D.Read("disk.d88"));
        Assert.False(File.Exists(D.Path("out.bin")));
    }
}
