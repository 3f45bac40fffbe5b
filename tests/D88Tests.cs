/*
 * Calls the D88 library directly on images that D88TOOL creates on disk, and checks the media
 * type, disk geometry, sector lookup by size code, multi-sector writes and track expansion.
 * D88WriteAllByte reports where it stopped through static fields on D88, so the test reads them
 * right after the call. Failed calls must return false, -1 or an empty array.
 */
using System;
using System.IO;
using System.Linq;
using D88CS;
using Xunit;

/// <summary>The D88 library called directly, on images d88tool made.</summary>
public class D88Tests : IDisposable
{
    readonly Cli D = new Cli("D88TOOL");

    public void Dispose() => Directory.Delete(D.Dir, true);

    /// <summary>
    /// Gives the offset of a sector's 16-byte header when each track holds 16 sectors of 272 bytes.
    /// For example, track 2 sector 16 is 688 + 8704 + 3840 = 13232.
    /// </summary>
    static int Header(int track, int sector) => 688 + 4352 * track + (sector - 1) * 272;

    byte[] Disk(string option)
    {
        D.Run("disk.d88", option);
        return D.Read("disk.d88");
    }

    [Fact]
    public void MediaTypeFromTheHeader()
    {
        var img = Disk("-2d");
        Assert.Equal(D88.DiskType.Disk2D, D88.D88GetMediaType(ref img));
        img = Disk("-1dd");
        Assert.Equal(D88.DiskType.Disk2DD, D88.D88GetMediaType(ref img));
    }

    [Fact]
    public void WriteByteAtAnOffsetRunsIntoTheNextTrack()
    {
        var img = Disk("-1d");
        var before = (byte[])img.Clone();
        var data = Cli.Pattern(100);
        // Writing at offset 200 of track 2 sector 16 leaves 56 bytes of room, so the other 44 of
        // the 100 bytes go to the start of track 3 sector 1. An offset of 256 is past the sector
        // and fails.
        Assert.True(D88.D88WriteByte(ref img, ref data, 1, 2, 16, 200, 0x60));
        Array.Copy(data, 0, before, Header(2, 16) + 16 + 200, 56);
        Array.Copy(data, 56, before, Header(3, 1) + 16, 44);
        Assert.Equal(before, img);
        Assert.False(D88.D88WriteByte(ref img, ref data, 1, 2, 16, 256, 0x60));
    }

    [Theory]
    [InlineData("-1d", 0x60, 40, 1)]
    [InlineData("-1dd", 0x66, 80, 1)]
    [InlineData("-2d", 0x00, 80, 2)]
    public void Geometry(string option, int type, int tracks, int sides)
    {
        var img = Disk(option);
        Assert.Equal(1, D88.D88GetDiskCount(ref img));
        Assert.Equal(tracks, D88.D88GetTrackCount(ref img, 1, type));
        Assert.Equal(sides, D88.D88GetSideCount(ref img, 1));
        Assert.Equal(-1, D88.D88GetSideCount(ref img, 2));
        Assert.Equal(16, D88.D88GetSectorCount(ref img, 1, tracks - 1, type));
        Assert.Equal(Header(tracks - 1, 16), D88.D88GetSector(ref img, 1, tracks - 1, 16, type, 1));
        Assert.Equal(256, D88.D88GetSectorSize(ref img, 1, tracks - 1, 16, type, -1));
        // Track index equal to the track count is one past the last track.
        Assert.Equal(-1, D88.D88GetSector(ref img, 1, tracks, 1, type, -1));
    }

    [Fact]
    public void SectorLookupByNSize()
    {
        var img = Disk("-1d");
        // A size code of 1 and the wildcard -1 both match a 256-byte sector. After track 0 is
        // rebuilt as four sectors with code 2 (512 bytes), code 1 no longer finds sector 3, sector
        // 5 does not exist, and a write that asks for code 1 there fails.
        Assert.Equal(Header(0, 3), D88.D88GetSector(ref img, 1, 0, 3, 0x60, 1));
        Assert.Equal(Header(0, 3), D88.D88GetSector(ref img, 1, 0, 3, 0x60, -1));
        Assert.Equal(-1, D88.D88GetSector(ref img, 1, 0, 3, 0x60, 2));
        Assert.True(D88.ExpandTrack(ref img, 1, 0, 4, 0x60, 2));
        Assert.Equal(-1, D88.D88GetSector(ref img, 1, 0, 3, 0x60, 1));
        Assert.Equal(512, D88.D88GetSectorSize(ref img, 1, 0, 3, 0x60, 2));
        Assert.Equal(-1, D88.D88GetSector(ref img, 1, 0, 5, 0x60, -1));
        var data = Cli.Pattern(100);
        Assert.False(D88.D88WriteAllByte(ref img, ref data, 1, 0, 1, 0x60, 1));
    }

    [Fact]
    public void WriteAllByteSetsWhereTheNextWriteStarts()
    {
        var img = Disk("-2d");
        var data = Cli.Pattern(600);
        // 600 bytes from track 0 sector 15 fill sectors 15 and 16, then track 1 sector 1. That is
        // 3 sectors in all, ending at (1,1), with the next write due at (1,2).
        Assert.True(D88.D88WriteAllByte(ref img, ref data, 1, 0, 15, 0x00, -1));
        Assert.Equal((1, 2, 3), (D88.NextTrack, D88.NextSector, D88.SectorTotal));
        Assert.Equal((1, 1), (D88.TrackEnd, D88.SectorEnd));
        Assert.Equal(data, D88.D88ReadSectorContents(img, 1, 0, 15, 0x00, 1, 600));
        // Data that runs past the last track is a failed write.
        Assert.False(D88.D88WriteAllByte(ref img, ref data, 1, 79, 16, 0x00, -1));
        // Data starting at track 79 sector 16 cannot fit before the last track ends, and sector 17
        // does not exist, so both reads return empty.
        Assert.Empty(D88.D88ReadSectorContents(img, 1, 79, 16, 0x00, -1, 600));
        Assert.Empty(D88.D88ReadSectorContents(img, 1, 0, 17, 0x00, -1, 1));
    }

    [Fact]
    public void ExpandTrackRefusesAndLeavesTheImage()
    {
        var img = Disk("-1d");
        var before = (byte[])img.Clone();
        // Each refusal hits one bad input in turn: a track past 39, disk 2, zero sectors, and a
        // size code of -1.
        Assert.False(D88.ExpandTrack(ref img, 1, 40, 16, 0x60, 1));
        Assert.False(D88.ExpandTrack(ref img, 2, 0, 16, 0x60, 1));
        Assert.False(D88.ExpandTrack(ref img, 1, 0, 0, 0x60, 1));
        Assert.False(D88.ExpandTrack(ref img, 1, 0, 16, 0x60, -1));
        Assert.Equal(before, img);
        // Eight sectors of 16 + 128 bytes replace 16 of 272 bytes. The first 0x1c bytes match, but
        // the size field at 0x1c does not.
        Assert.True(D88.ExpandTrack(ref img, 1, 39, 8, 0x60, 0));
        Assert.Equal(before.Length - 16 * 272 + 8 * 144, img.Length);
        Assert.Equal(before.Take(0x1c), img.Take(0x1c));
    }
}
