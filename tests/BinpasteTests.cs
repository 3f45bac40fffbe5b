/*
 * Runs binpaste as a separate process on small files and checks the messages it prints, its exit
 * code and the bytes left in the files. Each test writes a.bin with With or B.Write, runs one or
 * more commands, then reads the file back with A or B.Read. Later commands in a test act on
 * whatever the earlier ones left. A position can be decimal, 0x hex, or a quoted hex pattern that
 * is searched for in the file. Failing commands must leave the input as it was and create no
 * output file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class BinpasteTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder, and
    /// Dispose deletes that folder with everything in it.
    /// </summary>
    readonly Cli B = new Cli("binpaste");

    public void Dispose() => Directory.Delete(B.Dir, true);

    /// <summary>
    /// Returns the same Cli so a test can write the input and run a command in one chained
    /// expression.
    /// </summary>
    Cli With(string text)
    {
        B.Write("a.bin", text);
        return B;
    }

    string A => Encoding.ASCII.GetString(B.Read("a.bin"));

    [Fact]
    public void NoArgumentsPrintsUsage()
    {
        var (code, o) = B.Run();
        Assert.Equal(0, code);
        Assert.StartsWith("binpaste aaa.bin bbb.bin start [length]", o);
        Assert.Contains("-aj length value", o);
    }

    [Fact]
    public void CutWithLengthWritesThosePartsAndLeavesInput()
    {
        // Start 0x2 with length 3 takes bytes 2, 3 and 4, which is "234". The input file is only
        // read.
        With("0123456789").Run("a.bin", "part.bin", "0x2", "3");
        Assert.Equal("234", Encoding.ASCII.GetString(B.Read("part.bin")));
        Assert.Equal("0123456789", A);
    }

    [Fact]
    public void CutWithEndAddressIsInclusive()
    {
        // A leading # turns the last argument into an end address, and the end byte is included: 2
        // to 0x5 gives four bytes.
        Assert.Contains("[bincut] done.", With("0123456789").Run("a.bin", "part.bin", "2", "#0x5").Out);
        Assert.Equal("2345", Encoding.ASCII.GetString(B.Read("part.bin")));
    }

    [Fact]
    public void CutFromHexPatternRunsToTheEnd()
    {
        // The quoted hex matches "hi" at offset 4. With no length given, the cut runs from there
        // to the end of the file.
        Assert.Contains("[bincut] done.", With("say hi there").Run("a.bin", "part.bin", "'6869'").Out);
        Assert.Equal("hi there", Encoding.ASCII.GetString(B.Read("part.bin")));
    }

    [Fact]
    public void InsertGrowsTheFile()
    {
        With("ABCD").Write("p.bin", "xy");
        Assert.Contains("[insert] done.", B.Run("a.bin", "p.bin", "-i", "2").Out);
        Assert.Equal("ABxyCD", A);
    }

    [Fact]
    public void PasteOverwritesAndGrowsOnlyPastTheEnd()
    {
        With("ABCD").Write("p.bin", "xy");
        // Pasting at offset 1 overwrites B and C. Then '44' finds D at offset 3, so x replaces D
        // and y is appended, taking the file from 4 bytes to 5.
        B.Run("a.bin", "p.bin", "-p", "1");
        Assert.Equal("AxyD", A);
        B.Run("a.bin", "p.bin", "-p", "'44'");
        Assert.Equal("Axyxy", A);
    }

    [Fact]
    public void DeleteShrinksTheFile()
    {
        Assert.Contains("[delete] done.", With("ABCDEF").Run("a.bin", "-d", "1", "2").Out);
        Assert.Equal("ADEF", A);
    }

    [Fact]
    public void PatchHexAndText()
    {
        // -s overwrites with the hex bytes 31 32 at offset 1. -ss overwrites with text at offset
        // 4, where "xyz" covers E and F and adds one byte.
        With("ABCDEF").Run("a.bin", "-s", "'3132'", "1");
        Assert.Equal("A12DEF", A);
        Assert.Contains("[patchhex] done.", B.Run("a.bin", "-ss", "'xyz'", "4").Out);
        Assert.Equal("A12Dxyz", A);
    }

    [Fact]
    public void InsertHexAndText()
    {
        // In '31,2' the commas separate byte values, and the lone digit 2 becomes 0x02. The text
        // insert below is placed at the first 0x43, which is now offset 4.
        With("ABCD").Run("a.bin", "-b", "'31,2'", "1");
        Assert.Equal(new byte[] { 0x41, 0x31, 0x02, 0x42, 0x43, 0x44 }, B.Read("a.bin"));
        Assert.Contains("[inserthex] done.", B.Run("a.bin", "-bs", "'xy'", "'43'").Out);
        Assert.Equal(new byte[] { 0x41, 0x31, 0x02, 0x42, 0x78, 0x79, 0x43, 0x44 }, B.Read("a.bin"));
    }

    [Fact]
    public void AddHexAndText()
    {
        With("AB").Run("a.bin", "-a", "'0D0A'");
        Assert.Equal("AB\r\n", A);
        Assert.Contains("[addhex] done.", B.Run("a.bin", "-as", "'XY'").Out);
        Assert.Equal("AB\r\nXY", A);
    }

    [Fact]
    public void AddTextEncodesShiftJis()
    {
        // The text argument is encoded as Shift JIS, so each katakana character becomes two bytes.
        With("").Run("a.bin", "-as", "'カナ'");
        Assert.Equal(new byte[] { 0x83, 0x4A, 0x83, 0x69 }, B.Read("a.bin"));
    }

    [Fact]
    public void XorRangeAndToTheEnd()
    {
        B.Write("a.bin", new byte[] { 1, 2, 3, 4 });
        // 0xff is XORed into two bytes from offset 1: 2 becomes 0xfd and 3 becomes 0xfc. The next
        // run has no length, so value 1 is XORed from offset 2 to the end: 0xfc becomes 0xfd and 4
        // becomes 5.
        Assert.Contains("[xor] done.", B.Run("a.bin", "-x", "0xff", "1", "2").Out);
        Assert.Equal(new byte[] { 1, 0xfd, 0xfc, 4 }, B.Read("a.bin"));
        B.Run("a.bin", "-x", "1", "2");
        Assert.Equal(new byte[] { 1, 0xfd, 0xfd, 5 }, B.Read("a.bin"));
    }

    [Fact]
    public void LengthIsTheExitCode()
    {
        B.Write("a.bin", new byte[200]);
        Assert.Equal(200, B.Run("a.bin", "-ln").Code);
    }

    [Fact]
    public void CompareByteWordDword()
    {
        B.Write("a.bin", new byte[] { 0x10, 0x34, 0x12, 0x00, 0x00 });
        // The value is read little-endian and printed in decimal, and the exit code is 0 when the
        // comparison holds. Byte 0x10 (16) is greater than 0x0f. The word at offset 1 is 34 12,
        // which gives 0x1234 = 4660.
        var r = B.Run("a.bin", "-bgt", "0", "0x0f");
        Assert.Equal((0, "16"), (r.Code, r.Out.Trim()));
        r = B.Run("a.bin", "-weq", "1", "0x1234");
        Assert.Equal((0, "4660"), (r.Code, r.Out.Trim()));
        // The dword at offset 1 equals 0x1234, so "less than" fails with exit code 255. A dword at
        // offset 2 would need bytes 2 to 5 of a 5-byte file, so that start position is rejected.
        Assert.Equal(255, B.Run("a.bin", "-dlt", "1", "0x1234").Code);
        Assert.Equal(255, B.Run("a.bin", "-beq", "0", "17").Code);
        Assert.Contains("[compare] invalid start position.", B.Run("a.bin", "-dgt", "2", "0").Out);
    }

    [Fact]
    public void BitTestExitCodeIsTheMaskedByte()
    {
        B.Write("a.bin", new byte[] { 0, 0xa5 });
        // 0xa5 AND 0x0f gives 0x05. The quoted 'A5' finds offset 1, and 0xa5 AND 0x5a gives 0.
        Assert.Equal(0x05, B.Run("a.bin", "-and", "1", "0x0f").Code);
        Assert.Equal(0, B.Run("a.bin", "-and", "'A5'", "0x5a").Code);
    }

    [Fact]
    public void CreateOnlyANewFile()
    {
        Assert.Contains("[new.bin] created.", B.Run("new.bin", "-new", "5", "0x41").Out);
        Assert.Equal("AAAAA", Encoding.ASCII.GetString(B.Read("new.bin")));
        // -new on an existing file leaves its contents unchanged.
        B.Run("new.bin", "-new", "3", "0");
        Assert.Equal("AAAAA", Encoding.ASCII.GetString(B.Read("new.bin")));
    }

    [Fact]
    public void SplitWritesPartsIntoTheCurrentFolder()
    {
        Directory.CreateDirectory(B.Path("in"));
        B.Write("in/a.bin", "0123456789");
        // 10 bytes split into 3-byte parts make four files, the last holding one byte. The parts
        // are named after the input's base name with an index, and they land in the working
        // folder, not beside the input.
        Assert.Contains("[split] create 4 files.", B.Run("in/a.bin", "-j", "3").Out);
        Assert.Equal(new[] { "012", "345", "678", "9" }, Enumerable.Range(0, 4).Select(i => Encoding.ASCII.GetString(B.Read($"a_{i}.bin"))));
    }

    [Fact]
    public void AdjustPadsOrCuts()
    {
        // 0x2e pads the file with dots up to 5 bytes. The second run cuts it to 2, and its fill
        // value goes unused.
        With("ABC").Run("a.bin", "-aj", "5", "0x2e");
        Assert.Equal("ABC..", A);
        Assert.Contains("[adjust] done.", B.Run("a.bin", "-aj", "2", "0").Out);
        Assert.Equal("AB", A);
    }

    [Theory]
    [InlineData("[patchhex] invalid hex string.", "a.bin", "-s", "'0G'", "0")]
    [InlineData("[addhex] invalid hex string.", "a.bin", "-a", "'41'42'")]
    [InlineData("[delete] invalid start position or length.", "a.bin", "-d", "4", "1")]
    [InlineData("[bincut] invalid length.", "a.bin", "part.bin", "2", "3")]
    [InlineData("[bincut] option error.", "a.bin", "part.bin", "'5A'")]
    [InlineData("[insert] file not found.", "a.bin", "none.bin", "-i", "0")]
    [InlineData("[xorbin] invalid xor value.", "a.bin", "-x", "256", "0")]
    [InlineData("a.bin not found.", "a.bin", "-ln")]
    [InlineData("invalid option.", "a.bin")]
    public void ErrorsLeaveTheFileAlone(string message, params string[] args)
    {
        // a.bin is written as "ABCD" for every case except the missing-file one. Against 4 bytes,
        // start 4 or 2 plus length 3 runs past the end, '5A' never occurs, and 256 does not fit in
        // a byte.
        if (message != "a.bin not found.") B.Write("a.bin", "ABCD");
        Assert.Contains(message, B.Run(args).Out);
        Assert.False(File.Exists(B.Path("part.bin")));
        if (message != "a.bin not found.") Assert.Equal("ABCD", A);
    }
}
