/*
 * Edits one binary file named by the first argument: it cuts a range out into a new file, inserts
 * or overlays another file or a hex byte string, deletes or XORs a range, appends bytes, splits
 * the file into fixed-size pieces, pads or truncates it, or creates a filled file. It can also
 * report the length, a byte/word/dword comparison or a bit test through the process exit code.
 * Main checks that the file exists and records its path and size in the static fields InBin and
 * InSize, then dispatches on the argument count and the option text. Each operation reads the
 * whole file again and builds a new array. It writes the result back, or to another file, and
 * prints a tagged message when a check or an I/O step fails. Numbers are parsed by StrToVal, and
 * positions by StrToVal2, which also turns a quoted hex pattern into the offset of its first
 * match.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace binpaste
{
    class Program
    {
        /// <summary>
        /// Dispatches first on args.Length, then on the option text, and the order of checks
        /// matters. In the four-argument forms -i and -p sit in args[2], because args[1] is the
        /// second file name. An argument count of three or four with no known option falls back to
        /// a cut, with args[1] as the destination file. Example: "a.bin out.bin 0x10" has three
        /// arguments and no option, so it becomes CutBin("out.bin", 16, InSize - 16), which copies
        /// from offset 16 to the end.
        /// </summary>
        static void Main(string[] args)
        {
            // Registers the code-page encodings so that Encoding.GetEncoding("shift_jis") in
            // Str2StrBytes resolves; on .NET Core that call throws without this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (args.Length < 1)
            {
                Console.WriteLine("binpaste aaa.bin bbb.bin start [length]      (cut bbb from aaa)");
                Console.WriteLine("         aaa.bin bbb.bin -i start         (insert bbb into aaa)");
                Console.WriteLine("         aaa.bin bbb.bin -p start          (paste bbb into aaa)");
                Console.WriteLine("         aaa.bin -d start length     (delete and shrink binary)");
                Console.WriteLine("         aaa.bin -s '0F6B95' start               (patch string)");
                Console.WriteLine("         aaa.bin -b 'A901FD' start              (insert string)");
                Console.WriteLine("         aaa.bin -a 'HELLO'                        (add string)");
                Console.WriteLine("         aaa.bin -x value start [length]           (xor binary)");
                Console.WriteLine("         aaa.bin -ln                               (get length)");
                Console.WriteLine("         aaa.bin -[b|w|d][gt|eq|lt] start value       (compare)");
                Console.WriteLine("         aaa.bin -new length value              (create binary)");
                Console.WriteLine("         aaa.bin -j length                       (split binary)");
                Console.WriteLine("         aaa.bin -aj length value               (adjust length)");
                Console.WriteLine("---------------------------------------------------------------");
                Console.WriteLine("* hex strings must be up to 256 characters.");
                Console.WriteLine("* start/length option allows both 0xFFFF and 65535.");
                return;
            }
            InBin = args[0];
            if (!File.Exists(InBin))
            {
                // -new is honoured only here, before the not-found message, so a file is created
                // only when the named path does not already exist.
                if ((args.Length==4)&&(args[1].ToLower() == "-new"))
                {
                    BinCreate(args[0],StrToVal(args[2]),StrToVal(args[3]));
                    return;
                }
                Console.WriteLine("{0} not found.", args[0]);
                return;
            }
            FileInfo fi = new FileInfo(InBin);
            // The 0x20000000 (512 MiB) cap keeps the file size below int.MaxValue, so the narrowing
            // cast below cannot overflow.
            if (fi.Length > 536870912)
            {
                Console.WriteLine("cannot handle over 0x20000000 bytes.");
                return;
            }
            // InSize is the size seen at startup; the operations check positions against it before
            // reading the file.
            InSize = (int)fi.Length;

            // The length goes only to the exit code; nothing is printed.
            if ((args.Length==2)&&(args[1].ToLower()=="-ln"))
            {
                GetLength();
                return;
            }

            if (args.Length == 3)
            {
                if (args[1].ToLower() == "-j")
                {
                    BinSplit(StrToVal(args[2]));
                    return;
                }
                if (args[1].ToLower() == "-a")
                {
                    AddBin(args[2]);
                    return;
                }
                if (args[1].ToLower() == "-as")
                {
                    AddBin(Str2StrBytes(args[2]));
                    return;
                }
                else
                {
                    CutBin(args[1], StrToVal2(args[2]), InSize - StrToVal2(args[2]));
                }
            }
            else if (args.Length == 4)
            {
                // In the compare and -and forms, args[2] is the start and args[3] the value, so
                // the calls pass them in reverse order to match the parameters (value first, then
                // start).
                if (args[1].ToLower() == "-aj")
                {
                    AdjustSize(StrToVal(args[2]), StrToVal(args[3]));
                    return;
                }
                if (args[1].ToLower() == "-and")
                {
                    BinAnd(StrToVal(args[3]), StrToVal2(args[2]));
                    return;
                }
                if (args[1].ToLower() == "-bgt")
                {
                    BinCompare(StrToVal(args[3]), StrToVal(args[2]), "B", "GT");
                    return;
                }
                if (args[1].ToLower() == "-wgt")
                {
                    BinCompare(StrToVal(args[3]), StrToVal(args[2]), "W", "GT");
                    return;
                }
                if (args[1].ToLower() == "-dgt")
                {
                    BinCompare(StrToVal(args[3]), StrToVal(args[2]), "D", "GT");
                    return;
                }
                if (args[1].ToLower() == "-beq")
                {
                    BinCompare(StrToVal(args[3]), StrToVal(args[2]), "B", "EQ");
                    return;
                }
                if (args[1].ToLower() == "-weq")
                {
                    BinCompare(StrToVal(args[3]), StrToVal(args[2]), "W", "EQ");
                    return;
                }
                if (args[1].ToLower() == "-deq")
                {
                    BinCompare(StrToVal(args[3]), StrToVal(args[2]), "D", "EQ");
                    return;
                }
                if (args[1].ToLower() == "-blt")
                {
                    BinCompare(StrToVal(args[3]), StrToVal(args[2]), "B", "LT");
                    return;
                }
                if (args[1].ToLower() == "-wlt")
                {
                    BinCompare(StrToVal(args[3]), StrToVal(args[2]), "W", "LT");
                    return;
                }
                if (args[1].ToLower() == "-dlt")
                {
                    BinCompare(StrToVal(args[3]), StrToVal(args[2]), "D", "LT");
                    return;
                }

                if (args[2].ToLower() == "-i")
                {
                    InsertBin(args[1], StrToVal2(args[3]));
                    return;
                }
                if (args[2].ToLower() == "-p")
                {
                    PasteBin(args[1], StrToVal2(args[3]));
                    return;
                }
                if (args[1].ToLower() == "-d")
                {
                    DeleteBin(StrToVal2(args[2]), StrToVal(args[3]));
                    return;
                }
                if (args[1].ToLower() == "-b")
                {
                    InsertStrBin(args[2], StrToVal2(args[3]));
                    return;
                }
                if (args[1].ToLower() == "-s")
                {
                    PatchStrBin(args[2], StrToVal2(args[3]));
                    return;
                }
                if (args[1].ToLower() == "-x")
                {
                    XorBin(StrToVal(args[2]), StrToVal(args[3]), InSize - StrToVal(args[3]));
                    return;
                }
                if (args[1].ToLower() == "-bs")
                {
                    InsertStrBin(Str2StrBytes(args[2]), StrToVal2(args[3]));
                    return;
                }
                if (args[1].ToLower() == "-ss")
                {
                    PatchStrBin(Str2StrBytes(args[2]), StrToVal2(args[3]));
                    return;
                }

                // Prints the first character of the length argument before the cut.
                Console.WriteLine("debug {0}", args[3][0]);
                // A length written as "#end" is an inclusive end address and is turned into a
                // length, e.g. start 0x10 with "#0x1F" gives 0x1F - 0x10 + 1 = 16. On bad input
                // EndAdr2Length returns "", which StrToVal maps to -1, and CutBin rejects that as
                // an option error.
                if (args[3][0].ToString() == "#") { args[3] = EndAdr2Length(args[3], args[2]);}

                CutBin(args[1], StrToVal2(args[2]), StrToVal(args[3]));
            }
            else if (args.Length == 5)
            {
                // The same "#end" conversion for the five-argument xor form, whose start is
                // args[3] and length args[4].
                if (args[4][0].ToString() == "#") { args[4] = EndAdr2Length(args[4], args[3]); }
                if (args[1].ToLower() == "-x")
                {
                    XorBin(StrToVal(args[2]), StrToVal2(args[3]), StrToVal(args[4]));
                    return;
                }
                Console.WriteLine("invalid option.");
            }
            else
            {
                Console.WriteLine("invalid option.");
            }
        }

        /// <summary>
        /// Size of InBin taken once in Main; always at most 0x20000000 because of the check there.
        /// </summary>
        static int InSize;
        static string InBin;

        /// <summary>
        /// Accepts "0x" with 1–8 hex digits, or 1–9 decimal digits, which always fit in an int;
        /// anything else, including an uppercase "0X", gives -1. Hex values from 0x80000000 up come
        /// back negative, because Convert.ToInt32 with base 16 reads them as two's complement. For
        /// example, "0xFFFFFFFF" gives -1.
        /// </summary>
        static int StrToVal(string s)
        {
            if (Regex.Match(s, @"^0x[0-9a-fA-F]{1,8}$").Success)
            {
                return Convert.ToInt32(s, 16);
            }
            if (Regex.Match(s, @"^[0-9]{1,9}$").Success)
            {
                return Convert.ToInt32(s);
            }
            return -1;
        }

        /// <summary>
        /// An argument that starts with a single quote is a hex byte pattern: the result is the
        /// offset of its first occurrence in InBin, or -1 when it is malformed or not found.
        /// </summary>
        static int StrToVal2(string s)
        {
            if (s[0].ToString() == "'") { return StrBinSearch(s); }
            return StrToVal(s);
        }

        /// <summary>
        /// s2 is the "#end" argument and s1 the start argument; returns the inclusive length as a
        /// decimal string, or "" when either value fails to parse or start lies past the end. start
        /// == end gives "1".
        /// </summary>
        static string EndAdr2Length(string s2,string s1)
        {
            string s="";
            if (s2.Length == 1) return s;
            int endadr = StrToVal(s2.Substring(1));
            int start = StrToVal2(s1);
            if ((endadr == -1) || (start == -1)) return s; 
            if (start > endadr) return s;
            int len = endadr - start + 1;
            s =Convert.ToString(len);
            return s;
        }

        /// <summary>
        /// Path.GetInvalidFileNameChars includes the directory separator, so only bare file names
        /// are accepted.
        /// </summary>
        static bool ValidFileName(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                if (s.IndexOf(c) > -1) return false;
            }
            return true;
        }

        /// <summary>
        /// Parses a quoted hex string such as 'A901FD' into bytes A9 01 FD. Exactly two quote
        /// characters must appear and the input must be at most 256 characters; otherwise the
        /// result is null. Hex digits are taken in pairs, and commas only separate. A lone digit
        /// before a comma, a quote or the end becomes one byte, so 'F,0A' gives 0F 0A. Any other
        /// character makes the result null.
        /// </summary>
        static byte[] BinStr2Array(string inputstr)
        {
            if (inputstr.Length > 256) { return null; }
            List<byte> bin = new List<byte>();
            int a, b;
            int pos = 0;
            int l = 0;
            while (pos < inputstr.Length)
            {
                // l counts the quotes seen so far, so a third quote is caught on the next pass of
                // the loop.
                if (l > 2) { return null; }
                if (inputstr[pos].ToString() == "'") { pos++; l++; }
                else if (Regex.Match(inputstr[pos].ToString(), "[0-9a-fA-F]").Success)
                // when hexadecimal characters are left.
                {
                    if (pos + 1 < inputstr.Length) // is there 2 or more characters?
                    {
                        if (Regex.Match(inputstr[pos + 1].ToString(), "[0-9a-fA-F]").Success)
                        // second chara is hexadecimal
                        {
                            a = Convert.ToInt32(inputstr[pos].ToString(), 16);
                            b = Convert.ToInt32(inputstr[pos + 1].ToString(), 16);
                            bin.Add((byte)(a * 0x10 + b));
                            pos += 2;
                        }
                        else
                        {
                            b = Convert.ToInt32(inputstr[pos].ToString(), 16);
                            bin.Add((byte)b);
                            pos++;
                        }
                    }
                    else
                    {
                        b = Convert.ToInt32(inputstr[pos].ToString(), 16);
                        bin.Add((byte)b);
                        pos++;
                    }
                }
                else if (inputstr[pos].ToString() == ",") { pos++; }
                else
                { return null; }
            }
            if (l != 2) { return null; }
            return bin.ToArray();
        }

        /// <summary>
        /// Takes the text between the first and last single quote and encodes it as Shift_JIS. It
        /// returns the bytes as a quoted uppercase hex string for BinStr2Array, e.g. 'HI' gives
        /// "'4849'". Input with nothing quoted gives "''", which BinStr2Array parses as zero bytes.
        /// Because of the 256-character limit, more than 127 encoded bytes are rejected later.
        /// </summary>
        static string Str2StrBytes(string s)
        {
            string s1 = "";
            string s2 = "";
            if (Regex.Match(s, @"'.+'").Success)
            {
                s1 = Regex.Match(s, @"'(.+)'").Groups[1].Value;
            }
            if (s1 == "") { return "''"; }
            byte[] bytes = Encoding.GetEncoding("shift_jis").GetBytes(s1);
            for (int i = 0; i < bytes.Length; i++)
            {
                s2 += bytes[i].ToString("X2");
            }
            return @"'" + s2 + @"'";
        }

        /// <summary>
        /// Copies BinLength bytes from Start into DestBin and leaves InBin unchanged; a length of 0
        /// produces an empty file.
        /// </summary>
        static void CutBin(string DestBin, int Start, int BinLength)
        {
            if (!ValidFileName(DestBin))
            {
                Console.WriteLine("[bincut] invalid filename <{0}>.", DestBin); return;
            }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[bincut] cannot read <{0}>.", InBin); return;
            }

            // The -1 returned by StrToVal and StrToVal2 for unparsable input is rejected here.
            if (Start < 0 || BinLength < 0)
            {
                Console.WriteLine("[bincut] option error."); return;
            }

            if (Start >= InSize)
            {
                Console.WriteLine("[bincut] invalid start position."); return;
            }
            // Compared as InSize - Start, since Start + BinLength can overflow for lengths near
            // 0x7FFFFFFF.
            if (BinLength > InSize - Start)
            {
                Console.WriteLine("[bincut] invalid length."); return;
            }

            byte[] OutData = new byte[BinLength];
            Array.Copy(InData, Start, OutData, 0, BinLength);
            try
            {
                File.WriteAllBytes(DestBin, OutData);
            }
            catch
            {
                Console.WriteLine("[bincut] cannot write <{0}>.", DestBin); return;
            }
            Console.WriteLine("[bincut] done.");
        }

        /// <summary>
        /// Splices PartBin in at Start and moves the rest of InBin up; Start == InSize appends it.
        /// Example: a 10-byte file, a 3-byte part and start 4 give bytes 0–3, then the part at 4–6,
        /// then the old bytes 4–9 at 7–12, for 13 bytes in all.
        /// </summary>
        static void InsertBin(string PartBin, int Start)
        {
            if (!File.Exists(PartBin))
            {
                Console.WriteLine("[insert] file not found."); return;
            }
            FileInfo fi = new FileInfo(PartBin);
            if (fi.Length > 536870912)
            {
                Console.WriteLine("[insert] cannot handle over 0x20000000 bytes."); return;
            }

            if (Start > InSize || Start < 0)
            {
                Console.WriteLine("[insert] invalid start position."); return;
            }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[insert] cannot read <{0}>.", InBin); return;
            }
            byte[] PartData;
            try
            {
                PartData = File.ReadAllBytes(PartBin);
            }
            catch
            {
                Console.WriteLine("[insert] cannot read <{0}>.", PartBin); return;
            }

            byte[] OutData = new byte[InData.Length + PartData.Length];

            Array.Copy(InData, 0, OutData, 0, Start);
            Array.Copy(PartData, 0, OutData, Start, PartData.Length);
            Array.Copy(InData, Start, OutData, Start + PartData.Length, InSize - Start);

            try
            {
                File.WriteAllBytes(InBin, OutData);
            }
            catch
            {
                Console.WriteLine("[insert] cannot write <{0}>.", InBin); return;
            }
            Console.WriteLine("[insert] done.");
        }

        /// <summary>
        /// Overwrites InBin from Start with PartBin, growing the file when the part runs past the
        /// end; Start == InSize appends. Example: a 10-byte file with a 4-byte part at 8 becomes 12
        /// bytes, and bytes 8–11 hold the part.
        /// </summary>
        static void PasteBin(string PartBin, int Start)
        {
            if (!File.Exists(PartBin))
            {
                Console.WriteLine("[paste] file not found."); return;
            }
            FileInfo fi = new FileInfo(PartBin);
            if (fi.Length > 536870912)
            {
                Console.WriteLine("[paste] cannot handle over 0x20000000 bytes."); return;
            }

            if (Start > InSize || Start < 0)
            {
                Console.WriteLine("[paste] invalid start position."); return;
            }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[paste] cannot read <{0}>.", InBin); return;
            }

            byte[] PartData;
            try
            {
                PartData = File.ReadAllBytes(PartBin);
            }
            catch
            {
                Console.WriteLine("[paste] cannot read <{0}>.", PartBin); return;
            }

            // The output is the larger of the original size and Start plus the part length, so the
            // original bytes copied first are never cut off.
            byte[] OutData = new byte[Start + PartData.Length > InSize ? Start + PartData.Length : InSize];

            Array.Copy(InData, 0, OutData, 0, InData.Length);
            Array.Copy(PartData, 0, OutData, Start, PartData.Length);

            try
            {
                File.WriteAllBytes(InBin, OutData);
            }
            catch
            {
                Console.WriteLine("[paste] cannot write <{0}>.", InBin); return;
            }
            Console.WriteLine("[paste] done.");
        }

        /// <summary>
        /// Removes CutLength bytes at Start and shifts the tail down. Example: 10 bytes, start 2,
        /// length 3 gives OutSize 7, and the copy moves old bytes 5–9 to 2–6. When the range runs
        /// past the end, the file is only truncated to Start. For example, 10 bytes, start 8,
        /// length 5 makes OutSize 5, which is raised to 8, and the tail copy is skipped.
        /// </summary>
        static void DeleteBin(int Start, int CutLength)
        {
            if (Start < 0)
            {
                Console.WriteLine("[delete] invalid start position."); return;
            }
            if (CutLength < 0)
            {
                Console.WriteLine("[delete] invalid length."); return;
            }

            if (Start >= InSize)
            {
                Console.WriteLine("[delete] invalid start position or length."); return;
            }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[delete] cannot read <{0}>.", InBin); return;
            }

            int OutSize = InSize - CutLength;
            int FooterSize = InSize - Start - CutLength;
            if (OutSize < Start) { OutSize = Start; }

            byte[] OutData = new byte[OutSize];
            Array.Copy(InData, 0, OutData, 0, Start);
            if (CutLength < InData.Length - Start)
            {
                Array.Copy(InData, Start + CutLength, OutData, Start, FooterSize);
            }

            try
            {
                File.WriteAllBytes(InBin, OutData);
            }
            catch
            {
                Console.WriteLine("[delete] cannot write <{0}>.", InBin); return;
            }
            Console.WriteLine("[delete] done.");
        }

        /// <summary>
        /// Overwrites bytes from Start with the parsed hex string and extends the file if the bytes
        /// run past the end. Start must lie inside the file, so unlike PasteBin this cannot begin
        /// exactly at the end.
        /// </summary>
        static void PatchStrBin(string s, int Start)
        {
            if (Start < 0 || Start >= InSize)
            {
                Console.WriteLine("[patchhex] invalid start position."); return;
            }

            byte[] IB = BinStr2Array(s);
            if (IB == null)
            {
                Console.WriteLine("[patchhex] invalid hex string."); return;
            }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[patchhex] cannot read <{0}>.", InBin); return;
            }

            byte[] OutData = new byte[Start + IB.Length > InSize ? Start + IB.Length : InSize];
            Array.Copy(InData, OutData, InSize);
            Array.Copy(IB, 0, OutData, Start, IB.Length);

            try
            {
                File.WriteAllBytes(InBin, OutData);
            }
            catch
            {
                Console.WriteLine("[patchhex] cannot write <{0}>.", InBin); return;
            }
            Console.WriteLine("[patchhex] done.");
        }

        /// <summary>
        /// Inserts the parsed bytes before offset Start. Start must be below InSize, so this cannot
        /// append; AddBin does that.
        /// </summary>
        static void InsertStrBin(string s, int Start)
        {
            if (Start < 0 || Start >= InSize)
            {
                Console.WriteLine("[inserthex] invalid start position."); return;
            }

            byte[] IB = BinStr2Array(s);
            if (IB == null)
            {
                Console.WriteLine("[inserthex] invalid hex string."); return;
            }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[inserthex] cannot read <{0}>.", InBin); return;
            }

            byte[] OutData = new byte[InSize + IB.Length];
            Array.Copy(InData, 0, OutData, 0, Start);
            Array.Copy(IB, 0, OutData, Start, IB.Length);
            Array.Copy(InData, Start, OutData, Start + IB.Length, InSize - Start);

            try
            {
                File.WriteAllBytes(InBin, OutData);
            }
            catch
            {
                Console.WriteLine("[inserthex] cannot write <{0}>.", InBin); return;
            }
            Console.WriteLine("[inserthex] done.");
        }

        /// <summary>
        /// Appends the parsed hex bytes to the end of InBin.
        /// </summary>
        static void AddBin(string s)
        {
            byte[] IB = BinStr2Array(s);
            if (IB == null)
            {
                Console.WriteLine("[addhex] invalid hex string."); return;
            }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[addhex] cannot read <{0}>.", InBin); return;
            }

            byte[] OutData = new byte[InSize + IB.Length];
            Array.Copy(InData, OutData, InSize);
            Array.Copy(IB, 0, OutData, InSize, IB.Length);

            try
            {
                File.WriteAllBytes(InBin, OutData);
            }
            catch
            {
                Console.WriteLine("[addhex] cannot write <{0}>.", InBin); return;
            }
            Console.WriteLine("[addhex] done.");
        }

        /// <summary>
        /// XORs each byte of the range with one byte value from 0 to 255; the file keeps its size.
        /// </summary>
        static void XorBin(int xorvalue, int Start, int BinLength)
        {
            if (Start < 0)
            {
                Console.WriteLine("[xorbin] invalid start position."); return;
            }
            if (BinLength < 0)
            {
                Console.WriteLine("[xorbin] invalid length."); return;
            }
            if (Start >= InSize)
            {
                Console.WriteLine("[xorbin] invalid start position."); return;
            }
            if ((xorvalue < 0) || (xorvalue > 255))
            {
                Console.WriteLine("[xorbin] invalid xor value."); return;
            }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[xorbin] cannot read <{0}>.", InBin); return;
            }
            // Clamps the length to the end of the file, e.g. a 10-byte file with start 6 and
            // length 100 XORs only bytes 6–9.
            if (BinLength >= InData.Length - Start) { BinLength = InData.Length - Start; }

            for (int i = Start; i < Start + BinLength; i++)
            {
                InData[i] ^= (byte)xorvalue;
            }

            try
            {
                File.WriteAllBytes(InBin, InData);
            }
            catch
            {
                Console.WriteLine("[xorbin] cannot write <{0}>.", InBin); return;
            }
            Console.WriteLine("[xor] done.");
        }

        /// <summary>
        /// Returns the file size as the process exit code; on POSIX systems the parent process sees
        /// only its low 8 bits.
        /// </summary>
        static void GetLength()
        {
            System.Environment.ExitCode = InSize;
        }

        /// <summary>
        /// Reads a byte, a 16-bit word or a 32-bit dword at Start using BitConverter, which follows
        /// the machine's byte order, and prints it. The exit code stays 0 when "target &lt;mode&gt;
        /// value" holds and becomes 255 otherwise. The bounds checks make sure the whole word fits:
        /// with a 10-byte file, a dword start of 6 (bytes 6–9) passes and 7 is rejected.
        /// </summary>
        static void BinCompare(int CpVal, int Start, string CpSize, string CpMode)
        {
            if (Start < 0)
            {
                Console.WriteLine("[compare] invalid start position."); return;
            }

            if ((CpSize.ToUpper() == "B") && (Start >= InSize))
            {
                Console.WriteLine("[compare] invalid start position."); return;
            }
            if ((CpSize.ToUpper() == "W") && (Start >= InSize - 1))
            {
                Console.WriteLine("[compare] invalid start position."); return;
            }
            if ((CpSize.ToUpper() == "D") && (Start >= InSize - 3))
            {
                Console.WriteLine("[compare] invalid start position."); return;
            }

            int CpTarget = 0;

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[compare] cannot read <{0}>.", InBin); return;
            }

            if (CpSize.ToUpper() == "B")
            {
                CpTarget = InData[Start];
            }
            if (CpSize.ToUpper() == "W")
            {
                CpTarget = BitConverter.ToUInt16(InData, Start);
            }
            if (CpSize.ToUpper() == "D")
            {
                // Dwords of 0x80000000 and above become negative after the cast, so the comparison
                // below is between signed ints.
                CpTarget = (int)BitConverter.ToUInt32(InData, Start);
            }

            Console.WriteLine(CpTarget);
            // Example: -bgt 0x10 5 with byte 7 at offset 0x10 gives 7 > 5, so the exit code stays
            // 0; with byte 3 it becomes 255.
            if ((CpMode.ToUpper() == "GT") && (CpTarget <= CpVal)) { System.Environment.ExitCode = 255; }
            if ((CpMode.ToUpper() == "EQ") && (CpTarget != CpVal)) { System.Environment.ExitCode = 255; }
            if ((CpMode.ToUpper() == "LT") && (CpTarget >= CpVal)) { System.Environment.ExitCode = 255; }
        }

        /// <summary>
        /// Sets the exit code to the byte at Start ANDed with the mask, so a nonzero code means a
        /// masked bit is set, e.g. byte 0x06 with mask 0x04 gives 4.
        /// </summary>
        static void BinAnd(int AndVal,int Start)
        {
            if (Start < 0 || Start >= InSize)
            {
                Console.WriteLine("[bittest] invalid start position."); return;
            }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[bittest] cannot read <{0}>.", InBin); return;
            }

            System.Environment.ExitCode = InData[Start] & AndVal;
        }

        /// <summary>
        /// Writes a new file of Len bytes, from 1 to 1,000,000, each set to the low byte of value,
        /// so 0x1FF and -1 both fill with 0xFF.
        /// </summary>
        static void BinCreate(string FN,int Len, int value)
        {
            if ((Len <= 0) || (Len > 1000000))
            {
                Console.WriteLine("[bincreate] invalid langth."); return;
            }
            byte[] InData = new byte[Len];
            for (int i = 0; i < Len; i++)
            {
                InData[i] = (byte)value;
            }

            try
            {
                File.WriteAllBytes(FN, InData);
            }
            catch
            {
                Console.WriteLine("[bincreate] cannot create file."); return;
            }
            Console.WriteLine("[{0}] created.",FN);
            return;
        }

        /// <summary>
        /// Writes consecutive Len-byte pieces to the current directory, because
        /// Path.GetFileNameWithoutExtension drops any directory. The last piece holds whatever
        /// remains. Len must be smaller than the file, so there are at least two pieces.
        /// </summary>
        static void BinSplit(int Len)
        {
            if (Len <= 0)
            {
                Console.WriteLine("[split] invalid split length."); return;
            }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[split] cannot read <{0}>.", InBin); return;
            }

            if (Len >= InData.Length)
            {
                Console.WriteLine("[split] invalid split length."); return;
            }

            int split = InData.Length / Len;
            if (InData.Length % Len != 0) { split++; }
            // The index is zero-padded to the number of digits in the piece count. A 25-byte file
            // with Len 10 makes 3 pieces, so the format is "0" and the pieces are a_0, a_1 and a_2
            // with 10, 10 and 5 bytes. 100 pieces give "000", so the names run from a_000 to
            // a_099.
            string format = new string('0', split.ToString().Length);

            int pos = 0;
            for (int i = 0; pos < InData.Length; pos += Len)
            {
                byte[] OutData = new byte[Len];
                if (pos + Len <= InData.Length)
                {
                    Array.Copy(InData, pos, OutData, 0, Len);
                }
                else
                {
                    Array.Resize(ref OutData, InData.Length - pos);
                    Array.Copy(InData, pos, OutData, 0, InData.Length - pos);
                }

                File.WriteAllBytes(
                    Path.GetFileNameWithoutExtension(InBin)
                    + String.Format("_{0:" + format + "}", i) // format
                    + Path.GetExtension(InBin)
                    , OutData);
                i++;
            }

            Console.WriteLine("[split] create {0} files.", pos / Len);
        }

        /// <summary>
        /// Scans InBin byte by byte for the first position where all the pattern bytes match and
        /// returns that offset, or -1 when the pattern is malformed, the file cannot be read or
        /// nothing matches.
        /// </summary>
        static int StrBinSearch(string s)
        {
            byte[] IB = BinStr2Array(s);
            if (IB == null) { return -1; }

            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
             {
                 return -1;
            }

            for (int i = 0; i < InData.Length; i++)
            {
                if (InData[i] == IB[0])
                {
                    int match = 0;
                    for (int j=0; j < IB.Length;j++)
                    { 
                        // A candidate that runs past the end means every later one does too, so
                        // the search stops here with -1.
                        if (i+j >= InData.Length)
                        { return -1; }
                        if (InData[i + j] == IB[j])
                        { match++; }
                    }
                    if (match == IB.Length) { return i; }
                }
            }
            return -1;
        }

        /// <summary>
        /// Pads the file with padval up to sizelen, or truncates it to sizelen. When growing, the
        /// whole output is filled first and the original bytes are copied over the front. For
        /// example, a 6-byte file with 0x10 and 0xFF becomes 16 bytes, with bytes 6–15 set to 0xFF.
        /// </summary>
        static void AdjustSize(int sizelen, int padval)
        {
            if ((padval < 0) || (padval > 255))
            { Console.WriteLine("[adjust] padval error."); return; }
            if (sizelen < 0)
            { Console.WriteLine("[adjust] invalid length."); return; }

            FileInfo fi = new FileInfo(InBin);
            byte[] InData;
            try
            {
                InData = File.ReadAllBytes(InBin);
            }
            catch
            {
                Console.WriteLine("[adjust] cannot read <{0}>.", InBin); return;
            }

            // When the size already matches, nothing is written.
            if (fi.Length == sizelen)
            {
                Console.WriteLine("[adjust] done."); return;
            }

            byte[] OutData = new byte[sizelen];
            if (fi.Length < sizelen)
            {
                for (int i = 0;i<sizelen;i++)
                {
                    OutData[i] = (byte)padval;
                }
                Array.Copy(InData, 0, OutData, 0, InData.Length);
            }else
            {
                Array.Copy(InData, 0, OutData, 0, sizelen);
            }

            try
            {
                File.WriteAllBytes(InBin, OutData);
            }
            catch
            {
                Console.WriteLine("[adjust] cannot write <{0}>.", InBin); return;
            }
            Console.WriteLine("[adjust] done.");
            return;
        }
    }
}
