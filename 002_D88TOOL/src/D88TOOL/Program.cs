/*
 * Creates, inspects and edits D88 disk images for the PC-6000 series, with Main choosing a command
 * from the argument count and option words. Raw-sector commands (write, cut out, expand tracks)
 * and BASIC-filesystem commands (format, save, kill, list) each read the whole image into a byte
 * array, detect its type from track and side counts, change the array through the D88CS.D88
 * helpers, and write the file back only after every step has succeeded. The BASIC commands share
 * one layout: a directory track (18 on 1D, 37 otherwise) whose sectors 1-12 hold 192 entries of 16
 * bytes each. Sectors 14-16 of that track hold three copies of a 256-byte cluster table, and each
 * track is split into two clusters of 8 sectors. UDOS options are handed to the udos class, and
 * Shift_JIS names depend on the code-page registration at the start of Main.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace D88TOOL
{
    /// <summary>
    /// Every command is a static method here, and the class has no instance state. The only shared
    /// values are SectorN and the static results that the D88CS calls expose.
    /// </summary>
    class Program
    {
        /// <summary>
        /// SectorN (1) is the NSize that Main passes to the format, save, kill and list commands.
        /// It matches the N = 1 byte that MakeP6D88 puts in each sector header for 256-byte
        /// sectors. The raw write and cutout commands pass -1 instead.
        /// </summary>
        const int SectorN = 1;
        static void Main(string[] args)
        {
            // On .NET Core and later, Encoding.GetEncoding("Shift_JIS") throws unless the
            // code-pages provider is registered. This line must therefore run before any command
            // builds or prints a file name.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Match m;
            // The -EXPAND form is checked first because it also has six arguments. Without this
            // check it would reach the write-option test or CutOutFile below.
            if (args.Length == 6 && "-EXPAND" == args[1].ToUpper())
            {
                // The track argument is "start" or "start-end", for example "3-5" gives StartTrk 3
                // and EndTrk 5. The pattern is not anchored, so it matches the first run of digits
                // it finds. If there are no digits, Group 1 is empty and StrToVal gives -1.
                m = Regex.Match(args[3], @"(\d+)(-(\d+))?");
                var diskname = args[0];
                var diskno = StrToVal(args[2]);
                var StartTrk = StrToVal(m.Groups[1].Value);
                var EndTrk = m.Groups[2].Value == "" ? StartTrk : StrToVal(m.Groups[3].Value);
                // The sector count and NSize are passed on unchecked. FuncExpandTrack limits NSize
                // to 0-5 and the sector count to at most 20.
                var SecN = StrToVal(args[4]);
                var NSize = StrToVal(args[5]);

                FuncExpandTrack(diskname, diskno, StartTrk, EndTrk, SecN, NSize);
                return;
            }
            // With one argument, "-U" prints the UDOS help. Any other word is taken as a disk name
            // for a new 1D image, so an option typed without a disk name becomes a file name:
            // "-1dd" creates "-1dd.d88".
            if (args.Length == 1)
            {
                if (args[0].ToUpper() == "-U")
                {

                    Console.WriteLine("d88tool disk.d88 file.bin -ua        (overwrite/add file.bin)");
                    Console.WriteLine("        disk.d88 file.bin -ud               (delete file.bin)");
                    Console.WriteLine("        disk.d88 -ul                         (list all files)");
                    Console.WriteLine("        disk.d88 dir -uo             (output all files to dir)");
                    Console.WriteLine("-------------------------------------------------------------");
                    Console.WriteLine("                                  Only For NEC PC-6000 Series");

                    return;

                }
                MakeP6D88(args[0], false, DiskType.Disk1D, SectorN);
                return;
            }
            // Options are compared after ToUpper, so case does not matter. An unknown two-argument
            // option matches no later branch and ends at the usage text.
            if (args.Length == 2)
            {
                
                if (args[1].ToUpper() == "-1D") {
                    MakeP6D88(args[0], false, DiskType.Disk1D, SectorN);
                    return;
                }
                    

                
                if (args[1].ToUpper() == "-1DD") {
                    MakeP6D88(args[0], false, DiskType.Disk1DD, SectorN);
                    return;
                }
                    

                
                if (args[1].ToUpper() == "-1DBAS") {
                    MakeP6D88(args[0], true, DiskType.Disk1D, SectorN);
                    return;
                }
                    

                
                if (args[1].ToUpper() == "-1DDBAS") {
                    MakeP6D88(args[0], true, DiskType.Disk1DD, SectorN);
                    return;
                
                }

                
                if (args[1].ToUpper() == "-FILES") {
                    FilesP6BAS(args[0], SectorN);
                    return;
                
                }

                
                if (args[1].ToUpper() == "-2D") {
                    MakeP6D88(args[0], false, DiskType.Disk2D, SectorN);
                    return;
                
                }

                
                if (args[1].ToUpper() == "-2DBAS") {
                    MakeP6D88(args[0], true, DiskType.Disk2D, SectorN);
                    return;
                
                }

                // -UL and the other -U options below go straight to the udos class. These branches
                // do no type detection or argument checking here.
                if (args[1].ToUpper() == "-UL")
                {
                    udos.UDOSFiles(args[0]);
                    return;
                }

            }
            // With three arguments, the order is disk, file, option. An unrecognised option falls
            // through to the usage text.
            if (args.Length == 3)
            {
                if (args[2].ToUpper() == "-ASC")
                {
                    PasteBAS(args[0], args[1], "ASC", 0, SectorN);
                    return;
                }
                if (args[2].ToUpper() == "-BAS")
                {
                    PasteBAS(args[0], args[1], "BAS", 0, SectorN);
                    return;
                }
                if (args[2].ToUpper() == "-KILL")
                {
                    KillBAS(args[0], args[1], SectorN);
                    return;
                }
                if(args[2].ToUpper() == "-UA")
                {
                    // A name containing "*" or "?" is treated as a pattern and sent to
                    // UDOSAddWildCard. Any other name is added as a single file.
                    if(args[1].IndexOf("*")==-1 && args[1].IndexOf("?")==-1)
                        udos.UDOSAddFile(args[0], args[1]);
                    else
                        udos.UDOSAddWildCard(args[0], args[1]);
                    return;
                }
                if (args[2].ToUpper() == "-UD")
                {
                    udos.UDOSKillFile(args[0], args[1]);
                    return;
                }
                if (args[2].ToUpper() == "-UO")
                {
                    udos.UDOSOutAllFiles(args[0], args[1]);
                    return;
                }

            }
            // A load address that StrToVal cannot parse becomes -1 and is refused here. Addresses
            // that parse but exceed 0xffff are refused later by PasteBAS.
            if (args.Length == 4 && args[2].ToUpper() == "-BIN")
            {
                var addr = StrToVal(args[3]);
                if (addr == -1)
                {
                    Console.WriteLine("Address Error.");
                    return;
                }
                PasteBAS(args[0], args[1], "BIN", addr, SectorN);
                return;
            }
            // A six-argument call whose last word is one of these options is a raw write, and any
            // other six-argument call is a cutout. Paste2 tests "FAT" and "LOG" as substrings, so
            // -FATLOG turns on both.
            string[] writeOptions = { "-FAT", "-FATLOG", "-LOG" };
            if (args.Length == 5 || 
                (args.Length == 6         && Array.IndexOf(writeOptions, args[5].ToUpper()) != -1)
               )
            {
                string opt = args.Length == 5 ? "" : args[5].ToUpper();
                string diskname = args[0], infile = args[1];
                // A number that StrToVal cannot parse becomes -1, which then fails the range
                // checks below.
                int diskno = StrToVal(args[2]), trkno = StrToVal(args[3]), secno = StrToVal(args[4]);

                if (diskno != 0)
                {
                    Console.WriteLine("ディスク番号は 0 を指定してください.");
                    return;
                }
                if (secno < 1 || secno > 16)
                {
                    Console.WriteLine("セクタは 1-16 を指定してください.");
                    return;
                }
                // Tracks 0-79 are accepted here for every disk type. Paste2 then checks the track
                // against the track count of the image it actually loads.
                if (trkno < 0 || trkno > 79)
                {
                    Console.WriteLine("トラックは 0-39(1D) または 0-79(1DD/2D) を指定してください.");
                    return;
                }

                // After the check above, diskno + 1 is always 1. Paste2 uses it only for printing,
                // as diskno - 1, and its D88CS calls pass disk 1 directly. The NSize of -1 is
                // forwarded to D88WriteAllByte unchanged.
                Paste2(diskname, infile, diskno + 1, trkno, secno, -1, opt);
                return;
            }

            // Any remaining six-argument call is a cutout. Values that do not parse reach
            // CutOutFile as -1 and fail its range checks.
            if (args.Length == 6)
            {
                CutOutFile(args[0], args[1], StrToVal(args[2]), StrToVal(args[3]), StrToVal(args[4]), StrToVal(args[5]));
                return;
            }


            // This usage text is printed whenever no branch above matched the argument count and
            // options.
            Console.WriteLine("d88tool disk.d88                                      (make new 1D  disk)");
            Console.WriteLine("        disk.d88 -1dd                                 (make new 1DD disk)");
            Console.WriteLine("        disk.d88 -2d                                  (make new 2d  disk)");

            Console.WriteLine("        disk.d88 -1dbas                  (make new 1D  BASIC format disk)");
            Console.WriteLine("        disk.d88 -1ddbas                 (make new 1DD BASIC format disk)");
            Console.WriteLine("        disk.d88 -2dbas                  (make new 2D  BASIC format disk)");

            Console.WriteLine("        disk.d88 infile dskno track sector [-log]             (write bin)");
            Console.WriteLine("        disk.d88 infile dskno track sector -fat[log] (write bin with fat)");
            Console.WriteLine("        disk.d88 infile -asc                       (save as ASCII format)");
            Console.WriteLine("        disk.d88 infile -bas                       (save as BASIC format)");
            Console.WriteLine("        disk.d88 infile -bin loadaddress                      (bsave bin)");
            Console.WriteLine("        disk.d88 infile -kill                           (kill BASIC file)");
            Console.WriteLine("        disk.d88 -files                    (show directory in BASIC disk)");
            Console.WriteLine("        disk.d88 outfile dskno trk sec length               (cutout file)");
            Console.WriteLine("        disk.d88 -expand dskno strk(-etrk) maxsec NSize    (expand track)");
            Console.WriteLine("-------------------------------------------------------------------------");
            Console.WriteLine("                                              Only For NEC PC-6000 Series");
        }

        /// <summary>
        /// Accepts a lowercase "0x" prefix with 1-6 hex digits, or 1-8 decimal digits, so the
        /// result always fits in an int. Everything else returns -1, including "0X1000", "-3",
        /// spaces and an empty string. For example, "0x1C00" gives 7168 and "12" gives 12.
        /// </summary>
        private static int StrToVal(string s)
        {
            if (Regex.Match(s, "^0x[0-9a-fA-F]{1,6}$").Success)
            {
                return Convert.ToInt32(s, 16);
            }
            else if (Regex.Match(s, "^[0-9]{1,8}$").Success)
            {
                return Convert.ToInt32(s);
            }
            return -1;
        }


        /// <summary>
        /// The value is cast to int and passed to D88CS as the disk type. It is not written to the
        /// image as it is: MakeP6D88 sets header byte 0x1b itself. Unknown marks a failed detection
        /// in every command.
        /// </summary>
        enum DiskType
        {
            Disk2D = 0x00,
            Disk2DD = 0x10,
            Disk2HD = 0x20,
            Disk1D = 0x60,
            Disk1DD = 0x66,
            Unknown = -1
        }

        /// <summary>
        /// Copies a host file into the image starting at track trkno and sector secno, wherever
        /// D88WriteAllByte lays the sectors out. It can also mark the covered clusters in the BASIC
        /// table. The image may be at most 20 MiB and the input at most 2 MiB.
        /// </summary>
        private static void Paste2(string diskname, string infile, int diskno, int trkno, int secno, int NSize, string opt)
        {
            // FileAccesible opens the file for reading and writing. A missing disk therefore fails
            // here with the access message before File.Exists is reached.
            if (!FileAccesible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません.");
                return;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0}が見つかりません.", diskname);
                return;
            }
            if (!File.Exists(infile))
            {
                Console.WriteLine("infile:{0}が見つかりません.", infile);
                return;
            }
            FileInfo fi = new FileInfo(diskname);
            if (fi.Length > 20971520L)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            fi = new FileInfo(infile);
            if (fi.Length > 2097152L)
            {
                Console.WriteLine("ファイルが大きすぎます.");
                return;
            }
            byte[] SrcDsk, WriteSrc;
            try
            {
                SrcDsk = File.ReadAllBytes(diskname);
                WriteSrc = File.ReadAllBytes(infile);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            // The image must contain at least one disk, because every later call addresses disk 1.
            if (D88CS.D88.D88GetDiskCount(ref SrcDsk) < 1)
            {
                Console.WriteLine("disk:{0}が不正です.", diskname);
                return;
            }

            // Disk type detection, repeated in every command. If D88CS counts 78 to 82 tracks as
            // type Disk2D and two sides, the image is 2D. Otherwise the tracks are counted as type
            // Disk1D on one side: 35 to 40 tracks means 1D, and 77 to 80 tracks means 1DD. Any
            // other image is rejected.
            DiskType D88Type = DiskType.Unknown;
            var trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk2D);
            if (trackN >= 78 && trackN <= 82
                && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 2)
            {
                D88Type = DiskType.Disk2D;
            }
            else
            {
                trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D);
                if (trackN >= 35 && trackN <= 40
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1D;
                }
                if (trackN >= 77 && trackN <= 80
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1DD;
                }
            }


            if (D88Type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            // The track must lie below the track count for the detected type. For example, a
            // 40-track 1D image allows tracks 0-39.
            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)D88Type) <= trkno)
            {
                Console.WriteLine("トラック指定が不正です.");
                return;
            }

            // D88TOOL [diskname.D88] trk[0-79.59] sec[1-16]  filename trk/sec is defined by 0base
            if (D88CS.D88.D88WriteAllByte(ref SrcDsk,
                ref WriteSrc,
                1, trkno, secno,
                (int)D88Type, NSize))
            {
                // The "FAT" substring covers both -FAT and -FATLOG. WriteFAT receives SectorTotal
                // as read right after the write it describes.
                if (opt.IndexOf("FAT") != -1)
                {
                    // If the table cannot be updated, the method returns before saving, so the
                    // sectors already written into SrcDsk are discarded as well.
                    if (!WriteFAT(ref SrcDsk, trkno, secno,
                        D88CS.D88.SectorTotal,
                        D88Type, NSize))
                    {
                        Console.WriteLine("FATの書き込みに失敗しました.");
                        return;
                    }
                }
                try
                {
                    File.WriteAllBytes(diskname, SrcDsk);
                }
                catch
                {
                    Console.WriteLine("書き込みできませんでした.");
                    return;
                }
                // The -LOG and -FATLOG modes print one assembler-style db line instead of a
                // sentence: sector, track, disk and sector count, each padded to width 3, then the
                // input name as a comment. In both modes the exit code then packs NextTrack × 256
                // + NextSector, so track 5, sector 3 gives 1283.
                if(opt.IndexOf("LOG") == -1)// Optionにfatlogシークエンスが指定されていないとき
                    Console.WriteLine("[{0}]にDisk{1},Trk{2},Sec{3}からTrk{4},Sec{5}まで{6}セクタ書き込みました.\n",
                                                       diskname,
                                                       diskno - 1,
                                                       trkno,
                                                       secno,
                                                       D88CS.D88.TrackEnd,
                                                       D88CS.D88.SectorEnd,
                                                       D88CS.D88.SectorTotal);
                else
                    Console.WriteLine("\tdb\t{0,3},{1,3},{2,3},{3,3}\t;{4}",secno,trkno,diskno-1,D88CS.D88.SectorTotal,infile);
                
                //  Ver1.46 DEV5 for compatibility with easyBoot &Co.
                Environment.ExitCode = (D88CS.D88.NextTrack << 8) + D88CS.D88.NextSector;
                return;
            }

            Console.WriteLine("書き込みできませんでした.");
        }

        /// <summary>
        /// Marks every cluster touched by a raw write as 0xfe in the BASIC cluster table. The save
        /// logic only allocates 0xff entries, so it will never reuse those clusters. A cluster that
        /// is only partly covered is reserved whole. The method returns false without changing
        /// anything if the directory track does not have 16 sectors or sector 14 is not 256 bytes.
        /// </summary>
        private static bool WriteFAT(
            ref byte[] SrcDsk,
            int trkno,
            int secno,
            int sectotal,
            DiskType D88Type,
            int NSize)
        {
            int DirTrk = (D88Type == DiskType.Disk1D) ? 18 : 37;
            if (D88CS.D88.D88GetSectorCount(ref SrcDsk,
                 1,
                 DirTrk,
                 (int)D88Type) != 16)
            {
                return false;
            }
            int p = D88CS.D88.D88GetSector(ref SrcDsk,
                 1,
                 DirTrk, 14,
                 (int)D88Type, NSize);

            int size = D88CS.D88.D88GetSectorSize(ref SrcDsk,
                1,
                DirTrk, 14,
                (int)D88Type, NSize);
            if (p == -1 || size != 256)
            {
                return false;
            }

            byte[] FAT = new byte[256];
            // p points at the 16-byte sector header, so the table data starts 16 bytes later.
            Array.Copy(SrcDsk, p + 16, FAT, 0, 256);
            int fatpos = 0;
            while (sectotal > 0)
            {
                // Each track has two clusters of 8 sectors, so the entry is trkno × 2 + (secno -
                // 1) / 8. For example, 4 sectors from track 3, sector 7 cover sectors 7-8, which
                // is entry 6, and sectors 9-10, which is entry 7. After sector 16 the count wraps
                // to sector 1 of the next track.
                fatpos = trkno * 2 + (secno - 1) / 8;
                FAT[fatpos] = 0xfe;
                secno++;
                sectotal--;
                if (secno > 16)
                {
                    secno = 1;
                    trkno++;
                }
            }
            // The three copies go to sector 14 and to the records 272 and 544 bytes further on.
            // This requires sectors 15 and 16 to follow sector 14 directly in the image, each with
            // a 16-byte header and 256 bytes of data.
            Array.Copy(FAT, 0, SrcDsk, p + 16, 256);
            Array.Copy(FAT, 0, SrcDsk, 272 + p + 16, 256);
            Array.Copy(FAT, 0, SrcDsk, 272 * 2 + p + 16, 256);

            return true;
        }

        /// <summary>
        /// Builds a complete new image in memory with 16 sectors of 256 bytes per track, all filled
        /// with 0xff. It can then lay down an empty BASIC directory and cluster table before
        /// writing the file, which replaces any existing file of the same name.
        /// </summary>
        private static void MakeP6D88(string diskname, bool FormatBas, DiskType D88Type, int NSize)
        {
            char[] InvalidChars = Path.GetInvalidFileNameChars();

            int tracks = 40;
            // sides does not set the head count of the image. It is the stride of the track table
            // below. With 2, used for 1D and 1DD, track t's offset lands in table entry 2t and the
            // odd entries stay 0. With 1, used for 2D, the entries are consecutive and the tracks
            // alternate heads.
            int sides = 2;
            string S = "";

            if (D88Type == DiskType.Disk1D)
            {
                tracks = 40;
                sides = 2;
                S = "1D";
            }
            if (D88Type == DiskType.Disk1DD)
            {
                tracks = 80;
                sides = 2;
                S = "1DD";
            }
            if (D88Type == DiskType.Disk2D)
            {
                tracks = 80;
                sides = 1;
                S = "2D";
            }

            // GetInvalidFileNameChars includes the directory separator, so a disk name containing
            // a path is refused here.
            foreach (char ic in InvalidChars)
            {
                if (diskname.IndexOf(ic) != -1)
                {
                    Console.WriteLine("ファイル名が不正です.");
                    return;
                }
            }
            try
            {
                // The image is a 688-byte header plus 4352 bytes per track, which is 16 sectors of
                // a 16-byte header and 256 data bytes. A 1D image is 688 + 4352 × 40 = 174,768
                // bytes. A 1DD or 2D image is 688 + 4352 × 80 = 348,848 bytes.
                int buflen = 688 + (4096 + 256) * tracks; // tracksは0D88では40になるが、-2Dの時は80になる
                byte[] out_buf = new byte[buflen];
                // The total size is stored little-endian at 0x1c-0x1f. For example, 174,768 =
                // 0x0002AAB0 is stored as B0 AA 02 00.
                out_buf[0x1c] = (byte)(buflen & 0xff);
                out_buf[0x1d] = (byte)((buflen >> 0x8) & 0xff);
                out_buf[0x1e] = (byte)((buflen >> 0x10) & 0xff);
                out_buf[0x1f] = (byte)((buflen >> 0x18) & 0xff);
                // Byte 0x1b is the media type in the header: 0x00 for 1D and 2D, and 0x10 for 1DD.
                if (D88Type == DiskType.Disk1D || D88Type == DiskType.Disk2D)
                    out_buf[0x1b] = 0x00;
                if (D88Type == DiskType.Disk1DD || D88Type == DiskType.Disk2DD)
                    out_buf[0x1b] = 0x10;
                for (int t = 0; t < tracks; t++)
                {
                    int trackoffset = 688 + (4096 + 256) * t;
                    out_buf[0x20 + (t * 4 * sides) + 0] = (byte)(trackoffset & 0xff);
                    out_buf[0x20 + (t * 4 * sides) + 1] = (byte)((trackoffset >> 8) & 0xff);
                    out_buf[0x20 + (t * 4 * sides) + 2] = (byte)((trackoffset >> 16) & 0xff);
                    out_buf[0x20 + (t * 4 * sides) + 3] = (byte)((trackoffset >> 24) & 0xff);

                    // Each sector header gets cylinder, head, sector number (1-16) and N = 1 in
                    // bytes 0-3, the sector count 16 in byte 4, and the data length 0x0100 (256)
                    // little-endian in bytes 14-15. All other header bytes stay 0.
                    for (int i = 0; i < 16; i++)
                    {
                        // For 2D, track index t becomes cylinder t / 2 and head t % 2, so t = 5
                        // gives cylinder 2, head 1. The other types use cylinder t on head 0.
                        if (sides == 1)
                        {
                            out_buf[(trackoffset) + i * (4096 / 16 + 16) + 0] = (byte)(t >> 1);
                            out_buf[(trackoffset) + i * (4096 / 16 + 16) + 1] = (byte)(t & 0x1);
                        }
                        else
                        {
                            out_buf[(trackoffset) + i * (4096 / 16 + 16) + 0] = (byte)t;
                            out_buf[(trackoffset) + i * (4096 / 16 + 16) + 1] = 0;
                        }
                        out_buf[(trackoffset) + i * (4096 / 16 + 16) + 2] = (byte)(i + 1);
                        out_buf[(trackoffset) + i * (4096 / 16 + 16) + 3] = 1;
                        out_buf[(trackoffset) + i * (4096 / 16 + 16) + 4] = 16;
                        out_buf[(trackoffset) + i * (4096 / 16 + 16) + 14] = 0;
                        out_buf[(trackoffset) + i * (4096 / 16 + 16) + 15] = 1;
                        for (int j = 0; j < 256; j++)
                        {
                            // This offset equals trackoffset + i × 272 + 16 + j, so only the 256
                            // data bytes of each sector are filled and the header is left alone.
                            out_buf[688 + (4096 + 256) * t + i * (256 + 16) + 16 + j] = 0xff;
                        }

                    }
                }

                // 簡易フォーマット

                if (FormatBas)
                {
                    byte[] FAT = new byte[256];
                    for (int i = 0; i < 256; i++) FAT[i] = 0x00;

                    // ClusterCount is two clusters per track: 70 for the 35 tracks counted on 1D
                    // and 160 for 80 tracks. Both values bound every table search in the BASIC
                    // commands.
                    int DirTrk = ((D88Type == DiskType.Disk1D ) ? 18 : 37) ;
                    int ClusterCount = ((D88Type == DiskType.Disk1D ) ?  70 : 160);

                    // Sector 13 of the directory track is written as 256 zero bytes before the
                    // table is filled. Any failed write throws, and the outer catch turns it into
                    // the generic write-failure message without creating the file.
                    if (!D88CS.D88.D88WriteAllByte(ref out_buf, ref FAT, 1, DirTrk, 13, (int) D88Type, NSize))
                        throw new System.FormatException();
                    // 0xff marks a free cluster. Entries at or above ClusterCount stay 0 and are
                    // never searched.
                    for (int i=0;i<ClusterCount ;i++ )
                        FAT[i]=0xff;
                    // These are the two clusters of the directory track itself (track × 2 and
                    // track × 2 + 1), reserved as 0xfe so that saves never allocate them: entries
                    // 36 and 37 on 1D, and 74 and 75 otherwise.
                    if (D88Type == DiskType.Disk1D)
                    {
                        FAT[36] = 0xfe;
                        FAT[37] = 0xfe;
                    }
                    if (D88Type == DiskType.Disk1DD || D88Type == DiskType.Disk2D)
                    {
                        FAT[37*2] = 0xfe;
                        FAT[37*2 + 1] = 0xfe;
                    }
                    // The same table is written to sectors 14, 15 and 16, which are the three
                    // copies the other BASIC commands read and rewrite.
                    if (!D88CS.D88.D88WriteAllByte(ref out_buf, ref FAT, 1, DirTrk, 14, (int)D88Type, NSize))
                                    throw new System.FormatException();
                    if (!D88CS.D88.D88WriteAllByte(ref out_buf, ref FAT, 1, DirTrk, 15, (int)D88Type, NSize))
                                        throw new System.FormatException();
                    if (!D88CS.D88.D88WriteAllByte(ref out_buf, ref FAT, 1, DirTrk, 16, (int)D88Type, NSize))
                                        throw new System.FormatException();
                }
                // ".d88" is appended only when the name has no extension at all, so "disk.img" is
                // kept as given.
                if (Path.GetExtension(diskname) == "") diskname += ".d88";
                try
                {
                    File.WriteAllBytes(diskname, out_buf);
                }
                catch
                {
                    Console.WriteLine("書き込みできませんでした.");
                    return;
                }

                if (!FormatBas)
                    Console.WriteLine("PC-6001用{0}ディスクイメージ[{1}]を作成しました.\n", S, diskname);

                if (FormatBas)
                    Console.WriteLine("PC-6001用{0}ディスクイメージ[{1}]をBASICフォーマットで作成しました.\n", S, diskname);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
            }
        }

        /// <summary>
        /// Saves a host file as a BASIC file of type ASC, BIN or BAS. It builds the stored body,
        /// reuses the entry of a file with the same name after freeing its cluster chain, or takes
        /// the first free entry. It then fills free clusters in table order, writes the directory
        /// and all three table copies, and finally saves the image.
        /// </summary>
        private static void PasteBAS(string diskname, string infile, string Op, int Address, int NSize)
        {
            Encoding enc = Encoding.GetEncoding("Shift_JIS");
            if (!FileAccesible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません");
                return;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0} が見つかりません.", diskname);
                return;
            }
            if (!File.Exists(infile))
            {
                Console.WriteLine("ファイル:{0}が見つかりません.", infile);
                return;
            }

            FileInfo fi = new FileInfo(diskname);
            // The disk image and the input file are each limited to 400 KiB, which is larger than
            // a formatted 1DD or 2D image.
            if (fi.Length > 400 * 1024L)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            fi = new FileInfo(infile);
            if (fi.Length > 400 * 1024L)
            {
                Console.WriteLine("ファイルが大きすぎます.");
                return;
            }
            if (Address > 0xffff)
            {
                Console.WriteLine("アドレス指定が不正です.");
                return;
            }

            // This buffer of exactly the input length survives only for a BAS input whose length
            // is already a multiple of 256. Every other case replaces it below.
            byte[] fle = new byte[fi.Length];

            if (Op == "BIN")
            {
                byte[] srcfle;
                try
                {
                    srcfle = File.ReadAllBytes(infile);
                }
                catch
                {
                    Console.WriteLine("読み込みできませんでした.");
                    return;
                }
                // The BIN body is a 4-byte header (start address, then start plus length, both
                // little-endian), the data, and zero padding up to a multiple of 256. For example,
                // 300 bytes at 0xC000 give 2C C1 as the end address and a 512-byte body.
                fle = new byte[4 + fi.Length + ((4 + fi.Length) % 256 == 0 ? 0 : 256 - (4 + fi.Length) % 256)];
                fle[0] = (byte)Address;
                fle[1] = (byte)(Address >> 8);
                fle[2] = (byte)((Address + fi.Length) & 0xff);
                fle[3] = (byte)(((Address + fi.Length) & 0xff00) >> 8);
                Array.Copy(srcfle, 0, fle, 4, fi.Length);
            }
            if (Op == "ASC")
            {
                byte[] srcfle;
                try
                {
                    srcfle = File.ReadAllBytes(infile);
                }
                catch
                {
                    Console.WriteLine("読み込みできませんでした.");
                    return;
                }
                // The ASC body is CR LF, the text, one 0x1a byte, then zeros, rounded up from
                // length + 3. For example, 100 bytes of text fill offsets 2-101, 0x1a sits at 102,
                // and the body is 256 bytes.
                fle = new byte[3 + fi.Length + ((3 + fi.Length) % 256 == 0 ? 0 : 256 - (3 + fi.Length) % 256)];
                fle[0] = 0x0d;
                fle[1] = 0x0a;
                Array.Copy(srcfle, 0, fle, 2, fi.Length);
                fle[2 + fi.Length] = 0x1a;
            }
            if (Op == "BAS")
            {
                byte[] srcfle;
                try
                {
                    srcfle = File.ReadAllBytes(infile);
                }
                catch
                {
                    Console.WriteLine("読み込みできませんでした.");
                    return;
                }
                // A BAS body is padded with spaces (0x20) up to a multiple of 256. An empty input
                // stays 0 bytes long, yet it still receives one cluster, marked 0xc1, in the
                // allocation loop.
                if (fi.Length % 256 != 0)
                {
                    fle = new byte[fi.Length + 256 - (fi.Length % 256)];
                    for (int i = 0; i < fle.Length; i++)
                    {
                        fle[i] = 0x20;
                    }
                }

                Array.Copy(srcfle, 0, fle, 0, fi.Length);
            }

            // BASICディスクかどうかを先に判定する
            byte[] SrcDsk;
            byte[] enFileName;
            try
            {
                SrcDsk = File.ReadAllBytes(diskname);
                enFileName = enc.GetBytes(RestoreFileName(infile));
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            // RestoreFileName yields 9 characters, but names whose Shift_JIS form is longer than 9
            // bytes are refused, because the directory entry only has 9 name bytes.
            if (enFileName.Length > 9)
            {
                Console.WriteLine("ファイル名が不正です.");
                return;
            }

            DiskType D88Type = DiskType.Unknown;
            var trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk2D);
            if (trackN >= 78 && trackN <= 82
                && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 2)
            {
                D88Type = DiskType.Disk2D;
            }
            else
            {
                trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D);
                if (trackN >= 35 && trackN <= 40
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1D;
                }
                if (trackN >= 77 && trackN <= 80
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1DD;
                }
            }
            if (D88Type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            int DirTrk = (D88Type == DiskType.Disk1D) ? 18 : 37;
            int ClusterCount = D88Type == DiskType.Disk1D ? 70 : 160;

            // The directory track must have exactly 16 sectors, and sector 14 must exist with 256
            // bytes, before any table or directory data is trusted.
            if (D88CS.D88.D88GetSectorCount(ref SrcDsk, 1, DirTrk, (int)D88Type) != 16)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            int SectorPos = D88CS.D88.D88GetSector(ref SrcDsk, 1, DirTrk, 14, (int)D88Type, NSize);
            int s = D88CS.D88.D88GetSectorSize(ref SrcDsk, 1, DirTrk, 14, (int)D88Type, NSize);
            if (SectorPos == -1 || s != 256)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] FAT = new byte[256];
            // Only the copy in sector 14 is read. Sectors 15 and 16 are overwritten from it when
            // the file is saved.
            Array.Copy(SrcDsk, SectorPos + 16, FAT, 0, 256);

            // Directory sectors 1-12 are read by stepping 272 bytes from sector 1, so they must
            // lie one after another in the image. The length check keeps all twelve records inside
            // the array.
            int p = D88CS.D88.D88GetSector(ref SrcDsk, 1, DirTrk, 1, (int)D88Type, NSize);
            if (SrcDsk.Length < p + (256 + 16) * 12)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            // The 12 × 256 bytes hold 192 entries of 16 bytes each. Bytes 0-8 are the name, byte 9
            // is the type (0x00 ASC, 0x01 BIN, 0x80 BAS) and byte 10 is the first cluster. A first
            // byte of 0x00 or 0xff marks a free entry.
            byte[] Dir = new byte[256 * 12];
            for (int i = 0; i < 12; i++)
            {
                Array.Copy(SrcDsk, p + 16, Dir, i * 256, 256);
                p += 272;
            }

            int filenameindex = -1;
            int trk = 0;
            int cmp = 0;
            // An entry matches when all of its name bytes equal the encoded name. The first match
            // wins, and its first cluster is kept for freeing the old chain.
            for (int i = 0; i < 192; i++)
            {
                cmp = 0;
                for (int j = 0; j < enFileName.Length; j++)
                    if (Dir[i * 16 + j] == enFileName[j]) cmp++;

                if (cmp == enFileName.Length)
                {
                    filenameindex = i;
                    trk = Dir[i * 16 + 10];
                    break;
                }

            }

            int freecluster = 0;
            // Free space is counted as FAT entries equal to 0xff below ClusterCount, in clusters.
            // Each cluster holds 8 × 256 = 2048 bytes.
            for (int i = 0; i < ClusterCount; i++)
                if (FAT[i] == 0xff)
                    freecluster++;


            // cmp still holds the count from the entry that ended the search, so this test is true
            // exactly when a match was found.
            if (cmp == enFileName.Length)
            {
                bool ResFAT = false;
                int RoundCount = 0;
                while (!ResFAT)
                {
                    // Frees the old chain. Each entry either links to the next cluster number or
                    // is a terminator with its top three bits set to 110 (0xc0 plus a count).
                    // RoundCount stops a looping chain after ClusterCount steps. A link into the
                    // directory-track clusters or past the FAT is treated as corruption.
                    // Everything freed is added to freecluster.
                    if (RoundCount >= ClusterCount || trk == DirTrk * 2 || trk == DirTrk * 2 + 1)
                    {
                        Console.WriteLine("FATが壊れています.");
                        return;
                    }
                    if (ResFAT == false && trk >= ClusterCount)
                    {
                        Console.WriteLine("FATが壊れています.");
                        return;
                    }


                    var t = FAT[trk] & 0xff;
                    FAT[trk] = 0xff;
                    if ((t & 0xe0) == 0xc0)
                    {
                        ResFAT = true;
                    }
                    else
                    {
                        trk = t;
                    }
                    RoundCount += 1;
                    freecluster += 1;
                }
            }
            else
            {

                // A new file takes the first entry whose first byte is 0x00 or 0xff. With no such
                // entry, filenameindex stays -1 and the save stops with the out-of-space message.
                for (int i = 0; i < 192; i++)
                {
                    if (Dir[i * 16] == 0x00 || Dir[i * 16] == 0xff)
                    {
                        filenameindex = i;
                        break;
                    }
                }
            }
            if (filenameindex == -1)
            {
                Console.WriteLine("空き容量が不足しています.");
                return;
            }

            // freecluster already includes the clusters freed from an overwritten file, so a
            // replacement can reuse the space of the file it replaces.
            if (fle.Length > freecluster * 8 * 256)
            {
                Console.WriteLine("空き容量が不足しています.");
                return;
            }

            // ClusterTotal is the number of clusters needed, and RemSec is the number of sectors
            // used in the last cluster (1 to 8). For example, 2560 bytes give ClusterTotal =
            // 2559/2048 + 1 = 2 and RemSec = (2559 % 2048)/256 + 1 = 2.
            int RemSec = (fle.Length - 1) % 2048 / 256 + 1;
            int ClusterTotal = (fle.Length - 1) / 2048 + 1;
            int NextTrk = 0;
            int FirstTrk = 0;
            // Allocation always starts at the lowest free entry below ClusterCount, and -1 means
            // the table is full.
            NextTrk = FirstTrk = Array.IndexOf<byte>(FAT, 0xff, 0, ClusterCount);
            int n = 0;

            for (int j = 0; j < ClusterTotal; j++)
            {
                if (NextTrk == -1)
                {
                    Console.WriteLine("空き容量が不足しています.");
                    return;
                }
                // Cluster c is track c / 2 and sectors (c & 1) × 8 + 1 to + 8. For example,
                // cluster 5 is track 2, sectors 9-16.
                for (int s_col = 0; s_col < 8; s_col++)
                {
                    n = j * 2048 + s_col * 256;
                    byte[] buf = new byte[256];
                    // A tail shorter than 256 bytes is zero-padded in buf. When no bytes remain,
                    // the cluster ends early without writing further sectors.
                    if (fle.Length - n < 256)
                    {
                        if (fle.Length - n == 0) break;
                        Array.Copy(fle, n, buf, 0, fle.Length - n);
                        if (!D88CS.D88.D88WriteAllByte(ref SrcDsk,
                            ref buf,
                            1,
                            NextTrk / 2,
                            (NextTrk & 1) * 8 + s_col + 1,
                            (int)D88Type, NSize))
                        {
                            Console.WriteLine("書き込みに失敗しました.");
                            return;
                        }
                        break;
                    }
                    else
                    {
                        Array.Copy(fle, n, buf, 0, 256);
                        if (!D88CS.D88.D88WriteAllByte(ref SrcDsk,
                            ref buf,
                            1,
                            NextTrk / 2,
                            (NextTrk & 1) * 8 + s_col + 1,
                            (int)D88Type, NSize))
                        {
                            Console.WriteLine("書き込みに失敗しました.");
                            return;
                        }
                    }
                }

                // The terminator is set first so that the search for the next free cluster cannot
                // return this same cluster. If more clusters follow, it is replaced by a link. For
                // example, clusters 4 then 5 end up as FAT[4] = 5 and FAT[5] = 0xc0 | RemSec.
                FAT[NextTrk] = (byte)(0xc0 | RemSec);

                if (j != ClusterTotal - 1)
                {
                    int NewTrk = Array.IndexOf<byte>(FAT, 0xff, 0, ClusterCount);
                    if (NewTrk == -1)
                    {
                        Console.WriteLine("空き容量が不足しています.");
                        return;
                    }
                    FAT[NextTrk] = (byte)NewTrk;
                    NextTrk = NewTrk;
                }

            }


            // The entry receives its first cluster and type, then nine spaces, then the encoded
            // name. Because of this order, a name shorter than 9 bytes leaves no stale characters
            // behind.
            Dir[filenameindex * 16 + 10] = (byte)FirstTrk;
            if (Op == "ASC")
                Dir[filenameindex * 16 + 9] = 0x00;
            if (Op == "BIN")
                Dir[filenameindex * 16 + 9] = 0x01;
            if (Op == "BAS")
                Dir[filenameindex * 16 + 9] = 0x80;

            for (int i = 0; i < 9; i++)
                Dir[filenameindex * 16 + i] = 0x20;

            for (int i = 0; i < enFileName.Length; i++)
                Dir[filenameindex * 16 + i] = enFileName[i];

            // The whole directory is written from sector 1 and the table to sectors 14-16. If any
            // write fails, the image is not saved.
            bool res = false;
            if (!(D88CS.D88.D88WriteAllByte(ref SrcDsk, ref Dir, 1, DirTrk, 1, (int)D88Type, NSize))) res = true;
            if (!(D88CS.D88.D88WriteAllByte(ref SrcDsk, ref FAT, 1, DirTrk, 14, (int)D88Type, NSize))) res = true;
            if (!(D88CS.D88.D88WriteAllByte(ref SrcDsk, ref FAT, 1, DirTrk, 15, (int)D88Type, NSize))) res = true;
            if (!(D88CS.D88.D88WriteAllByte(ref SrcDsk, ref FAT, 1, DirTrk, 16, (int)D88Type, NSize))) res = true;

            if (res)
            {
                Console.WriteLine("書き込みに失敗しました.");
                return;
            }
            try
            {
                File.WriteAllBytes(diskname, SrcDsk);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }

            Console.WriteLine("{0} に {1} を書き込みました.", diskname, infile);
        }

        /// <summary>
        /// Deletes a BASIC file by marking its directory entry free and returning its cluster chain
        /// to 0xff. It returns true only after the image has been saved, although Main ignores the
        /// result.
        /// </summary>
        private static bool KillBAS(string diskname, string infile, int NSize)
        {

            Encoding enc = Encoding.GetEncoding("Shift_JIS");
            if (!FileAccesible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません");
                return false;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0} が見つかりません.", diskname);
                return false;
            }
            FileInfo fi = new FileInfo(diskname);
            if (fi.Length > 400 * 1024L)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }

            byte[] enFileName = enc.GetBytes(RestoreFileName(infile));

            byte[] SrcDsk;
            try
            {
                SrcDsk = File.ReadAllBytes(diskname);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return false;
            }

            DiskType D88Type = DiskType.Unknown;
            var trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk2D);
            if (trackN >= 78 && trackN <= 82
                && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 2)
            {
                D88Type = DiskType.Disk2D;
            }
            else
            {
                trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D);
                if (trackN >= 35 && trackN <= 40
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1D;
                }
                if (trackN >= 77 && trackN <= 80
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1DD;
                }
            }
            if (D88Type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }


            int DirTrk = (D88Type == DiskType.Disk1D) ? 18 : 37;
            int ClusterCount = (D88Type == DiskType.Disk1D) ? 70 : 160;
            if (D88CS.D88.D88GetSectorCount(ref SrcDsk, 1, DirTrk, (int)D88Type) != 16)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }
            int SectorPos = D88CS.D88.D88GetSector(ref SrcDsk, 1, DirTrk, 14, (int)D88Type, NSize);
            int s = D88CS.D88.D88GetSectorSize(ref SrcDsk, 1, DirTrk, 14, (int)D88Type, NSize);
            if (SectorPos == -1 || s != 256)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }
            byte[] FAT = new byte[256];
            Array.Copy(SrcDsk, SectorPos + 16, FAT, 0, 256);

            int p = D88CS.D88.D88GetSector(ref SrcDsk, 1, DirTrk, 1, (int)D88Type, NSize);
            if (SrcDsk.Length < p + (256 + 16) * 12)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }
            byte[] Dir = new byte[256 * 12];
            for (int i = 0; i < 12; i++)
            {
                Array.Copy(SrcDsk, p + 16, Dir, i * 256, 256);
                p += 272;
            }

            // filenameindex is only used after the check below confirms that a matching entry was
            // found.
            int filenameindex = 0;
            int trk = 0;
            int cmp = 0;
            for (int i = 0; i < 192; i++)
            {
                cmp = 0;
                for (int j = 0; j < enFileName.Length; j++)
                    if (Dir[i * 16 + j] == enFileName[j]) cmp++;

                if (cmp == enFileName.Length)
                {
                    filenameindex = i;
                    trk = Dir[i * 16 + 10];
                    break;
                }
            }
            if (cmp != enFileName.Length)
            {
                Console.WriteLine("{0}が見つかりませんでした.", infile);
                return false;
            }
            // 削除処理
            Dir[filenameindex * 16] = 0;


            // The 0 put in the first name byte above frees the entry for both listing and saving.
            // The chain is then freed with the same walk as in PasteBAS. If the walk finds
            // corruption, the method returns before saving, so the entry change is lost as well.
            bool ResFAT = false;
            int RoundCount = 0;
            while (!ResFAT)
            {
                if (RoundCount >= ClusterCount || trk == DirTrk * 2 || trk == DirTrk * 2 + 1)
                {
                    Console.WriteLine("FATが壊れています.");
                    return false;
                }
                if (ResFAT == false && trk >= ClusterCount)
                {
                    Console.WriteLine("FATが壊れています.");
                    return false;
                }

                var t = FAT[trk] & 0xff;
                FAT[trk] = 0xff;
                if ((t & 0xe0) == 0xc0)
                {
                    ResFAT = true;
                }
                else
                {
                    trk = t;
                }
                RoundCount += 1;
            }

            bool res = false;
            if (!(D88CS.D88.D88WriteAllByte(ref SrcDsk, ref Dir, 1, DirTrk, 1, (int)D88Type, NSize))) res = true;
            if (!(D88CS.D88.D88WriteAllByte(ref SrcDsk, ref FAT, 1, DirTrk, 14, (int)D88Type, NSize))) res = true;
            if (!(D88CS.D88.D88WriteAllByte(ref SrcDsk, ref FAT, 1, DirTrk, 15, (int)D88Type, NSize))) res = true;
            if (!(D88CS.D88.D88WriteAllByte(ref SrcDsk, ref FAT, 1, DirTrk, 16, (int)D88Type, NSize))) res = true;


            if (res)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }
            try
            {
                File.WriteAllBytes(diskname, SrcDsk);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
                return false;
            }
            // The removed file is reported by its 9-byte stored form, such as "test  bas", not by
            // the path given.
            Console.WriteLine("{0} から {1} を削除しました.", diskname, enc.GetString(enFileName));
            return true;
        }

        /// <summary>
        /// Prints every used directory entry with its cluster count and type, then the used and
        /// total clusters and the free bytes. Nothing is written back to the image.
        /// </summary>
        private static void FilesP6BAS(string diskname, int NSize)
        {
            Encoding enc = Encoding.GetEncoding("Shift_JIS");
            if (!FileAccesible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません");
                return;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0} が見つかりません.", diskname);
                return;
            }
            FileInfo fi = new FileInfo(diskname);
            if (fi.Length > 400 * 1024L)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            byte[] SrcDsk;
            try
            {
                SrcDsk = File.ReadAllBytes(diskname);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }

            DiskType D88Type = DiskType.Unknown;
            var trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk2D);
            if (trackN >= 78 && trackN <= 82
                && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 2)
            {
                D88Type = DiskType.Disk2D;
            }
            else
            {
                trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D);
                if (trackN >= 35 && trackN <= 40
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1D;
                }
                if (trackN >= 77 && trackN <= 80
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1DD;
                }
            }
            if (D88Type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            int DirTrk = (D88Type == DiskType.Disk1D) ? 18 : 37;
            int ClusterCount = (D88Type == DiskType.Disk1D) ? 70 : 160;
            if (D88CS.D88.D88GetSectorCount(ref SrcDsk, 1, DirTrk, (int)D88Type) != 16)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            int SectorPos = D88CS.D88.D88GetSector(ref SrcDsk, 1, DirTrk, 14, (int)D88Type, NSize);
            int s = D88CS.D88.D88GetSectorSize(ref SrcDsk, 1, DirTrk, 14, (int)D88Type, NSize);
            if (SectorPos == -1 || s != 256)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] FAT = new byte[256];
            Array.Copy(SrcDsk, SectorPos + 16, FAT, 0, 256);

            int p = D88CS.D88.D88GetSector(ref SrcDsk, 1, DirTrk, 1, (int)D88Type, NSize);
            if (SrcDsk.Length < p + (256 + 16) * 12)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] Dir = new byte[256 * 12];
            for (int i = 0; i < 12; i++)
            {
                Array.Copy(SrcDsk, p + 16, Dir, i * 256, 256);
                p += 272;
            }

            int stype = 0;
            int trk = 0;
            // The free count starts at ClusterCount minus the two directory clusters and drops by
            // each file's chain length. It is therefore derived from the directory, not from the
            // 0xff entries that PasteBAS counts.
            int freecluster = ClusterCount - 2;
            for (int i = 0; i < 192; i++)
            {
                // Entries whose first byte is 0x00 or 0xff are free and are not listed.
                if (Dir[i * 16] != 0X00 && Dir[i * 16] != 0XFF)
                {
                    // Shows the 9 stored name bytes as "NNNNNN.EEE" in a 10-byte display buffer.
                    byte[] enFileName = new byte[10];
                    Array.Copy(Dir, i * 16, enFileName, 0, 6);
                    enFileName[6] = 0x2e; // .
                    Array.Copy(Dir, i * 16 + 6, enFileName, 7, 3);
                    stype = Dir[i * 16 + 9];
                    trk = Dir[i * 16 + 10];
                    // Despite its name, seccount counts clusters: 1 for the first cluster, plus 1
                    // for each link followed.
                    int seccount = 1;

                    // Counts clusters in the chain up to and including the terminator. There are
                    // at most ClusterCount - 2 steps, so a looping chain cannot hang the listing.
                    for (int j = 0; j < ClusterCount - 2; j++)
                    {
                        // A link past the table or into the directory track stops the whole
                        // listing, and no summary is printed.
                        if (trk >= ClusterCount || trk == DirTrk * 2 || trk == DirTrk * 2 + 1) { Console.WriteLine("FATが壊れています."); return; }
                        if ((FAT[trk] & 0xe0) == 0xc0)
                        {
                            break;
                        }
                        else
                        {
                            trk = FAT[trk];
                            seccount++;
                        }
                    }
                    freecluster -= seccount;


                    // Any type byte other than 0x00, 0x01 or 0x80 is shown as "???".
                    string typestr = "???";
                    if (stype == 0x00) typestr = "ASC";
                    if (stype == 0x01) typestr = "BIN";
                    if (stype == 0x80) typestr = "BAS";
                    try
                    {
                        Console.WriteLine("{0} {1,3} {2}", enc.GetString(enFileName), seccount, typestr);
                    }
                    catch
                    {
                        Console.WriteLine("{0} {1,3} {2}", "??????.???", seccount, typestr);
                    }
                }
            }

            Console.WriteLine("-------------------");
            // On 1D with one 3-cluster file, this prints "Cluser (3/68)" and a free size of 65 ×
            // 2048 = 133,120 bytes.
            Console.WriteLine("Cluser ({0}/{1})", (ClusterCount - 2 - freecluster), ClusterCount - 2);
            Console.WriteLine("Free ({0:#,0}) bytes", freecluster * 8 * 256);
        }

        /// <summary>
        /// Turns a host path into the 9-character padded name stored on disk. Without an extension
        /// it keeps the first 9 bytes of the base name. Otherwise it keeps 6 bytes of the name and
        /// 3 of the extension, with all dots removed. For example, "dir/test.bas" gives "test
        /// bas", and "a.b.bas" gives "ab    bas". Case is kept as given.
        /// </summary>
        private static string RestoreFileName(string s)
        {
            Encoding enc = Encoding.GetEncoding("Shift_JIS");
            string orgExt = Path.GetExtension(s) + "   ";
            string orgFM = Path.GetFileNameWithoutExtension(s) + "         ";  // スペースを含め9文字　DOTが入るので長さに注意する 「test空白空白空白.BIN」
            orgExt = orgExt.Replace(".", "");
            orgFM = orgFM.Replace(".", "");

            Byte[] FileBytes = enc.GetBytes(orgFM);
            Byte[] ExtBytes = enc.GetBytes(orgExt);

            byte[] recovBytes = new byte[9];
            // GetExtension returns "" only when there is no extension, so a name like "prog" keeps
            // up to 9 characters instead of 6.
            if (Path.GetExtension(s) == "")
            {
                Array.Copy(FileBytes, 0, recovBytes, 0, 9);
            }
            else
            {
                Array.Copy(FileBytes, 0, recovBytes, 0, 6);
                Array.Copy(ExtBytes, 0, recovBytes, 6, 3);
            }

            s = enc.GetString(recovBytes);

            return s;

        }


        /// <summary>
        /// Reports whether the file can be opened for both reading and writing and its first byte
        /// read. Any exception gives false, including a missing file. Read-only commands such as
        /// listing and cutout therefore also need write access, while an empty file passes because
        /// Read returns 0 without throwing.
        /// </summary>
        private static bool FileAccesible(string filename)
        {
            byte[] refbuf = new byte[1];
            try
            {
                FileStream fs = new FileStream(filename,
                    FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

                fs.Read(refbuf, 0, 1);
                fs.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies byteLength bytes starting at track trkno, sector secno into outfile. The argument
        /// range checks come before the image is even opened.
        /// </summary>
        private static void CutOutFile(string diskname, string outfile, int diskno, int trkno, int secno, int byteLength)
        {

            if (diskno != 0)
            {
                Console.WriteLine("ディスク番号は 0 を指定してください.");
                return;
            }
            if (secno < 1 || secno > 16)
            {
                Console.WriteLine("セクタは 1-16 を指定してください.");
                return;
            }
            // Tracks up to 83 pass this first check. The image's own track count is checked after
            // its type is known.
            if (trkno < 0 || trkno > 83)
            {
                Console.WriteLine("トラックは 0-39(1D) または 0-79(1DD/2D) を指定してください.");
                return;
            }
            if (!FileAccesible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません.");
                return;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0}が見つかりません.", diskname);
                return;
            }
            FileInfo fi = new FileInfo(diskname);
            if (fi.Length > 20971520L)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            byte[] SrcDsk;
            try
            {
                SrcDsk = File.ReadAllBytes(diskname);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            if (D88CS.D88.D88GetDiskCount(ref SrcDsk) < 1)
            {
                Console.WriteLine("disk:{0}が不正です.", diskname);
                return;
            }

            DiskType D88Type = DiskType.Unknown;
            var trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk2D);
            if (trackN >= 78 && trackN <= 82
                && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 2)
            {
                D88Type = DiskType.Disk2D;
            }
            else
            {
                trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D);
                if (trackN >= 35 && trackN <= 40
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1D;
                }
                if (trackN >= 77 && trackN <= 80
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1DD;
                }
            }

            if (D88Type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)D88Type) <= trkno)
            {
                Console.WriteLine("トラック指定が不正です.");
                return;
            }
            // The upper limit 344,064 is 84 tracks × 16 sectors × 256 bytes.
            if (byteLength < 1 || byteLength > 344064)
            {
                Console.WriteLine("指定バイト数が不正です.");
                return;
            }


            // D88TOOL [diskname.D88] trk[0-79.59] sec[1-16]  filename trk/sec is defined by 0base

            byte[] resbytes = D88CS.D88.D88ReadSectorContents(SrcDsk, 1, trkno, secno, (int)D88Type, -1, byteLength);

            // An empty result from D88ReadSectorContents is treated as a read failure, and no
            // output file is written.
            if (resbytes.Length == 0)
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }

            try
            {
                File.WriteAllBytes(outfile, resbytes);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }
            Console.WriteLine("{0}を出力しました.", outfile);


        }

        /// <summary>
        /// Rebuilds every track from starttrk to endtrk, inclusive, through D88CS.ExpandTrack with
        /// the given sector count and N. The image is saved only after all the tracks have
        /// succeeded.
        /// </summary>
        private static void FuncExpandTrack(string diskname,
            int diskno,
            int starttrk,
            int endtrk,
            int seccnt,
            int newN)
        {

            if (diskno != 0)
            {
                Console.WriteLine("ディスク番号は 0 を指定してください.");
                return;
            }
            // Tracks 0-83 pass this first check. Because starttrk must not exceed endtrk, testing
            // endtrk against the image's track count later covers the whole range.
            if (starttrk < 0 || starttrk > 83 || endtrk < 0 || endtrk > 83)
            {
                Console.WriteLine("トラックは 0-39(1D) または 0-79(1DD/2D) を指定してください.");
                return;
            }
            if (starttrk > endtrk)
            {
                Console.WriteLine("トラック指定が不正です.");
                return;
            }
            // NSize is limited to 0-5. In D88 terms that is 128 << N, so sector sizes from 128 to
            // 4096 bytes.
            if (newN < 0 || newN > 5)
            {
                Console.WriteLine("NSize は 0-5 を指定してください.");
                return;
            }
            if (seccnt > 20)
            {
                Console.WriteLine("セクタ数が多すぎます.");
                return;
            }
            if (!FileAccesible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません.");
                return;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0}が見つかりません.", diskname);
                return;
            }
            FileInfo fi = new FileInfo(diskname);
            if (fi.Length > 20971520L)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            byte[] SrcDsk;
            try
            {
                SrcDsk = File.ReadAllBytes(diskname);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            if (D88CS.D88.D88GetDiskCount(ref SrcDsk) < 1)
            {
                Console.WriteLine("disk:{0}が不正です.", diskname);
                return;
            }
            DiskType D88Type = DiskType.Unknown;
            var trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk2D);
            if (trackN >= 78 && trackN <= 82
                && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 2)
            {
                D88Type = DiskType.Disk2D;
            }
            else
            {
                trackN = D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)DiskType.Disk1D);
                if (trackN >= 35 && trackN <= 40
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1D;
                }
                if (trackN >= 77 && trackN <= 80
                    && D88CS.D88.D88GetSideCount(ref SrcDsk, 1) == 1)
                {
                    D88Type = DiskType.Disk1DD;
                }
            }
            if (D88Type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, 1, (int)D88Type) <= endtrk)
            {
                Console.WriteLine("トラック指定が不正です.");
                return;
            }
            Console.WriteLine("{0}-{1}", starttrk, endtrk);
            // Tracks are changed in order in memory. If one fails, the method returns before
            // saving, so the file on disk keeps none of the changes.
            for (int trkno = starttrk; trkno <= endtrk; trkno++)
            {
                if (!(D88CS.D88.ExpandTrack(ref SrcDsk, 1, trkno, seccnt, (int)D88Type, newN)))
                {
                    Console.WriteLine("エラー.");
                    return;
                }
            }
            try
            {
                File.WriteAllBytes(diskname, SrcDsk);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }
            // The disk is reported as diskno + 1, which is always 1 after the check at the top.
            Console.WriteLine("ディスク {0} のトラック {1}-{2} を N={3} の {4} セクタ構成に拡張しました.",
                diskno + 1, starttrk, endtrk, newN, seccnt);
        }

        /// <summary>
        /// Writes 33 files, File00 to File32, in the working directory. Each is 257 bytes of its
        /// own index value, one byte more than a 256-byte sector.
        /// </summary>
        static void MakeTestFile()
        {
            for (int i = 0; i < 33; i++)
            {
                byte[] buf = new byte[257];
                for (int j = 0; j < buf.Length; j++)
                {
                    buf[j] = (byte)i;
                }
                File.WriteAllBytes(string.Format("File{0:D2}", i), buf);
            }
            Console.WriteLine("done.");
        }
    }
}
