/*
 * Lists, extracts, deletes and adds files in a D88 disk image. The image uses a flat directory of
 * 16-byte entries on track 0, sectors 12 to 16, with file data in consecutive 256-byte sectors
 * from track 1 onward. Each public command reads the image file and calls EnumFiles, which fills
 * DS and the counters. Most commands also call ReadAllFiles, which fills AllFile in the same index
 * order. Edits change DS and AllFile together, then WriteAllFiles repacks every file and rebuilds
 * the directory before the image is saved. All of this state is static and shared, so each command
 * reloads it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace D88TOOL
{
    class udos
    {
        /// <summary>
        /// Directory entries in the order they were read; index i here must match index i in
        /// AllFile, so every removal or addition touches both lists together.
        /// </summary>
        public static List<DirStruct> DS = new List<DirStruct>();

        /// <summary>
        /// Passed as the disk number to every D88CS.D88 call, so only disk 1 of the image is read
        /// or written.
        /// </summary>
        private const int DiskNo = 1; // ディスク番号(1から)
        /// <summary>
        /// One decoded directory entry; FileName keeps the on-disk space padding, for example
        /// "HELLO   .BIN", which is why lookups strip spaces before comparing.
        /// </summary>
        public struct DirStruct
        {
            public string FileName;
            public int FileSize;
            /// <summary>
            /// Start track and 1-based start sector of the file's data; the data then runs through
            /// the following sectors, wrapping to sector 1 of the next track.
            /// </summary>
            public int Trk;
            public int Sec;
        }
       
        /// <summary>
        /// Values passed as the disk-type argument of the D88CS.D88 calls; Unknown marks a failed
        /// probe, and every caller returns before any sector access when it sees it.
        /// </summary>
        private enum DiskType
        {
            Disk2D   =   0,         // 2D
            Disk2DD  =  0x10,       // 2DD
            Disk2HD  =  0x20,       // 2HD
            Disk1D   =  0x60,       // 1D
            Disk1DD  =  0x66,       // 1DD
            Unknown  =    -1
        };
        /// <summary>
        /// Number of entries EnumFiles found; ReadAllFiles, FindFile and the listing loops iterate
        /// up to this value, not DS.Count, so it describes the directory as read, before any later
        /// removal.
        /// </summary>
        public static int FileCount;
        /// <summary>
        /// Sum over all entries of their sector counts, each rounded up to whole 256-byte sectors.
        /// </summary>
        public static int SectorCount;
        public static int MaxTrk;
        public static int MaxSec;
        public static int FreeSec;
        /// <summary>
        /// Data of each file trimmed to its directory size, in DS order, filled by ReadAllFiles and
        /// appended to by UDOSAddFile.
        /// </summary>
        public static List<byte[]> AllFile = new List<byte[]>();

        /// <summary>
        /// Cuts the base name to 8 characters and the extension to 4 including its dot, e.g.
        /// "longfilename.text" gives "longfile.tex"; a name without extension is returned with no
        /// dot.
        /// </summary>
        public static string GetShortPath(string pathname)
        {
            string fname = Path.GetFileNameWithoutExtension(pathname);
            string fext = Path.GetExtension(pathname);
            if (fname.Length > 8)
                fname = fname.Substring(0, 8);
            if (fext.Length == 0)
                return fname;
            if (fext.Length > 4)
                fext = fext.Substring(0, 4);
            return fname + fext;
        }
        /// <summary>
        /// Detects the disk layout, then decodes every used directory entry into DS and recomputes
        /// FileCount, SectorCount and FreeSec; returns false on an unknown layout or an unreadable
        /// directory sector.
        /// </summary>
        static bool EnumFiles(byte[] SrcDsk)
        {
            DS.Clear();

            // Reset so a failed probe leaves 40x16 rather than the geometry of an earlier image in
            // the shared statics.
            MaxTrk = 40;
            MaxSec = 16;

            DiskType disktype = DiskType.Unknown;

            // Probing with Disk2D comes first, and Disk1D is tried only when that does not report
            // 80 tracks; there 40 means 1D and 80 means 1DD. Anything else stays Unknown and
            // fails. MaxTrk and MaxSec are shared statics that later steps read.
            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk2D) == 80)
            {   // 2D/2DD
                disktype = DiskType.Disk2D;
                MaxTrk = 80;
                MaxSec = 16;
            }
            else
            {
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk1D) == 40)
                {   // 1D
                    disktype = DiskType.Disk1D;
                    MaxTrk = 40;
                    MaxSec = 16;
                }
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk1D) == 80)
                {   // 1DD
                    disktype = DiskType.Disk1DD;
                    MaxTrk = 80;
                    MaxSec = 16;
                }
            }

            if (disktype == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }

            FileCount = 0;
            SectorCount = 0;

            // Track 0 is left out of the free count; WriteAllFiles places data from track 1, and
            // the directory sits on track 0.
            FreeSec = (MaxTrk - 1) * MaxSec;

            // Five directory sectors, 12 to 16 on track 0, of 16 entries each give the 80-entry
            // limit used by the writers.
            for (int t = 0; t < 5; t++)
            {
                // A -1 result means the sector was not found; DS then keeps the entries already
                // added from earlier sectors.
                int sp = D88CS.D88.D88GetSector(ref SrcDsk, DiskNo, 0, 12 + t, (int)disktype, 1);
                if (sp == -1)
                    return false;
                for (int i = 0; i < 16; i++)
                {
                    byte[] fname = new byte[8];
                    byte[] fext = new byte[3];
                    // Entry i begins 16 + i*16 bytes past the returned offset: bytes 0-7 name,
                    // 8-10 extension, 11-13 size, 14 start track, 15 start sector.
                    Array.Copy(SrcDsk, (sp + ((16 + i * 16))), fname, 0, 8);
                    Array.Copy(SrcDsk, (sp + ((16 + i * 16) + 8)), fext, 0, 3);
                    // A first name byte of 0 or 0xFF marks an empty slot; the scan continues
                    // rather than stopping, so empty slots between used ones are allowed.
                    if ((fname[0] == 0) || (fname[0] == 0xff)) continue;
                    DirStruct ds = new DirStruct();
                    ds.FileName = Encoding.GetEncoding("Shift_JIS").GetString(fname);
                    if (fext[0] != 0)
                        ds.FileName += "." + Encoding.GetEncoding("Shift_JIS").GetString(fext);
                    // 24-bit little-endian size, e.g. bytes 11..13 = 0x2C, 0x01, 0x00 give 0x012C
                    // = 300 bytes.
                    ds.FileSize = (SrcDsk[sp + (16 + i * 16) + 13] << 16) + (SrcDsk[sp + (16 + i * 16) + 12] << 8) + (SrcDsk[sp + (16 + i * 16) + 11]);
                    ds.Trk = SrcDsk[sp + (16 + i * 16) + 14];
                    ds.Sec = SrcDsk[sp + (16 + i * 16) + 15];
                    // Rounds up to whole sectors: 300 bytes gives 1 + 1 = 2, 512 gives 2 + 0 = 2,
                    // and an empty file uses 0.
                    int Use = (ds.FileSize >> 8) + (ds.FileSize % 256 == 0 ? 0 : 1);
                    FileCount++;
                    SectorCount += Use;

                    DS.Add(ds);
                }
            }
            // FreeSec subtracts only the sectors claimed by directory entries from the data tracks
            // 1 to MaxTrk-1, which hold 1264 sectors for 80x16.
            FreeSec -= SectorCount;

            return true;
        }

        /// <summary>
        /// Requires EnumFiles to have filled DS and FileCount for the same image; reads each file's
        /// sector chain into AllFile and stops with false at the first failure, leaving AllFile
        /// shorter than DS.
        /// </summary>
        static bool ReadAllFiles(byte[] SrcDsk)
        {
            AllFile.Clear();

            MaxTrk = 40;
            MaxSec = 16;

            DiskType disktype = DiskType.Unknown;

            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk2D) == 80)
            {   // 2D/2DD
                disktype = DiskType.Disk2D;
                MaxTrk = 80;
                MaxSec = 16;
            }
            else
            {
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk1D) == 40)
                {   // 1D
                    disktype = DiskType.Disk1D;
                    MaxTrk = 40;
                    MaxSec = 16;
                }
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk1D) == 80)
                {   // 1DD
                    disktype = DiskType.Disk1DD;
                    MaxTrk = 80;
                    MaxSec = 16;
                }
            }

            if (disktype == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }

            for (int fc = 0; fc < FileCount; fc++)
            {
                int trk = DS[fc].Trk;
                int sec = DS[fc].Sec;
                int s = (DS[fc].FileSize >> 8) + (DS[fc].FileSize % 256 == 0 ? 0 : 1);
                // Reads whole sectors and then trims, e.g. a 300-byte file reads 512 bytes and
                // keeps the first 300.
                byte[] _FileData = new byte[256 * s];
                for (int i = 0; i < s; i++)
                {
                    int sp = D88CS.D88.D88GetSector(ref SrcDsk, DiskNo, trk, sec, (int)disktype, 1);
                    if (sp == -1)
                        return false;
                    // Data begins 16 bytes past the offset returned for the sector, and exactly
                    // 256 bytes are taken from each sector.
                    Array.Copy(SrcDsk, (sp + 16), _FileData, i * 256, 256);
                    sec++;
                    // Sectors run 1..MaxSec, so after sector 16 the read moves to sector 1 of the
                    // next track; a chain running past MaxTrk fails the whole read.
                    if (sec > MaxSec)
                    {
                        sec = 1;
                        trk++;
                        if (trk > MaxTrk)
                            return false;
                    }
                }
                byte[] FileData = new byte[DS[fc].FileSize];
                Array.Copy(_FileData, 0, FileData, 0, DS[fc].FileSize);
                AllFile.Add(FileData);
            }
            return true;
        }

        /// <summary>
        /// Repacks all files in AllFile one after another from track 1 sector 1, so gaps left by
        /// removed files close. It rebuilds the directory from DS at the same index, then writes it
        /// to track 0 sector 12; SrcDsk is changed in place.
        /// </summary>
        static bool WriteAllFiles(ref byte[] SrcDsk)
        {
            MaxTrk = 40;
            MaxSec = 16;

            DiskType disktype = DiskType.Unknown;

            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk2D) == 80)
            {   // 2D/2DD
                disktype = DiskType.Disk2D;
                MaxTrk = 80;
                MaxSec = 16;
            }
            else
            {
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk1D) == 40)
                {   // 1D
                    disktype = DiskType.Disk1D;
                    MaxTrk = 40;
                    MaxSec = 16;
                }
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk1D) == 80)
                {   // 1DD
                    disktype = DiskType.Disk1DD;
                    MaxTrk = 80;
                    MaxSec = 16;
                }
            }

            if (disktype == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }

			// 80 entries of 16 bytes, the same count EnumFiles reads from sectors 12 to 16; unused
			// entries stay zero, which EnumFiles treats as empty.
			byte[] DirEntry = new byte[80 * 16];
            for (int i = 0; i < DirEntry.Length; i++)
                DirEntry[i] = 0;
            int de = 0;

            int trk = 1;
            int sec = 1;

            // DS is indexed with the AllFile index, so both lists must have the same length and
            // order.
            for (int fc = 0; fc < AllFile.Count; fc++)
            {
                byte[] FileData = AllFile[fc].ToArray<byte>();

                int s = (DS[fc].FileSize >> 8) + (DS[fc].FileSize % 256 == 0 ? 0 : 1);

                if (!D88CS.D88.D88WriteAllByte(ref SrcDsk, ref FileData, DiskNo, trk, sec, (int)disktype, 1))
                    return false;
                // Pads to the fixed 8 and 3 character fields, e.g. the stored "HELLO   .BIN" gives
                // "HELLO   " and "BIN"; copying 8 and 3 bytes then fills the entry exactly.
                string fname = string.Format("{0,-8}", Path.GetFileNameWithoutExtension(GetShortPath(DS[fc].FileName)).ToUpper());
                string fext = string.Format("{0,-3}", Path.GetExtension(GetShortPath(DS[fc].FileName)).Replace(".", "").ToUpper());

                if (fname == "" || fext == "")
                    return false;

                // ディレクトリエントリをエントリへ書き込み
                Array.Copy(Encoding.GetEncoding("shift_jis").GetBytes(fname), 0, DirEntry, de * 16, 8);
                Array.Copy(Encoding.GetEncoding("shift_jis").GetBytes(fext), 0, DirEntry, de * 16 + 8, 3);

                // Size is stored in the same 24-bit little-endian layout that EnumFiles decodes.
                DirEntry[de * 16 + 11] = (byte)(FileData.Length & 0xff);
                DirEntry[de * 16 + 12] = (byte)((FileData.Length >> 8) & 0xff);
                DirEntry[de * 16 + 13] = (byte)((FileData.Length >> 16) & 0xff);
                DirEntry[de * 16 + 14] = (byte)trk;
                DirEntry[de * 16 + 15] = (byte)sec;

                // 次ファイル開始位置を設定
                trk = trk + (s / MaxSec);
                sec = sec + (s % MaxSec);
                if (sec > MaxSec)
                {
                    sec = sec - MaxSec;
                    trk++;
                }
                de++;
            }

            // Written only after all file data, so a failure while writing file data leaves the
            // directory sectors of SrcDsk unchanged.
            if (!D88CS.D88.D88WriteAllByte(ref SrcDsk, ref DirEntry, DiskNo, 0, 12, (int)disktype, 1))
                return false;

            return true;
        }
        /// <summary>
        /// 見つかったファイルのindex [0..]を返す
        /// </summary>
        /// <param name="SrcDsk"></param>
        /// <param name="ShortName"></param>
        /// <returns></returns>
        static int[] FindFile(byte[] SrcDsk, string ShortName)
        {
            int[] RetNum = new int[0];

            if (!EnumFiles(SrcDsk))
                return RetNum;

            if(!ReadAllFiles(SrcDsk))
                return RetNum;

            // Spaces are removed from both the pattern and the stored names, so "HELLO   .BIN"
            // matches "HELLO.BIN".
            ShortName = ShortName.Replace(" ", "");
            List<int> _RNum = new List<int>();

            if ((ShortName.IndexOf("*") != -1) || (ShortName.IndexOf("?") != -1))
            {
                // Turns a wildcard into an anchored regex, e.g. "H*.BIN" becomes "^H.*?\.BIN$";
                // other characters are escaped, so they match literally.
                string pattern = Regex.Escape(ShortName);
                pattern = pattern.Replace(@"\*", ".*?");
                pattern = "^" + pattern.Replace(@"\?", ".") + "$";
                for (int fc = 0; fc < FileCount; fc++)
                {
                    Match r = Regex.Match(DS[fc].FileName.Replace(" ", ""), pattern);
                    if (r.Success)
                        _RNum.Add(fc);
                }
            }
            else
            {
                for (int fc = 0; fc < FileCount; fc++)
                {
                    if (DS[fc].FileName.Replace(" ", "") == ShortName)
                        _RNum.Add(fc);
                }
            }
            if (_RNum.Count == 0)
                return RetNum;

            // Indices are in ascending order, which lets callers remove them from the end without
            // shifting the rest.
            return _RNum.ToArray();
        }

        /// <summary>
        /// Prints one line per directory entry with size, start track, start sector and sector
        /// count, followed by totals; the image is only read, never written.
        /// </summary>
        public static void UDOSFiles(string DiskName)
        {
            if (!File.Exists(DiskName))
            {
                Console.WriteLine("disk:{0}が見つかりません.", DiskName);
                return;
            }

            FileInfo W_FI = new FileInfo(DiskName);
            if ((W_FI.Length > 2048 * 1024) || (W_FI.Length < 688))
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            byte[] SrcDsk;
            try
            {
                SrcDsk = File.ReadAllBytes(DiskName);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }

            if (!EnumFiles(SrcDsk))
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            for (int i = 0; i < FileCount; i++)
            {
                int Use = (DS[i].FileSize >> 8) + (DS[i].FileSize % 256 == 0 ? 0 : 1);
                Console.WriteLine(string.Format("{0}  {1,7:#,0}  {2,2}  {3,2}  {4,3}", DS[i].FileName, DS[i].FileSize, DS[i].Trk, DS[i].Sec, Use));
            }
            Console.WriteLine("--------------------------------------------");
            // Byte figures are sector counts times 256; the total counts all MaxTrk x MaxSec
            // sectors including track 0, unlike FreeSec.
            Console.WriteLine(string.Format("{0} Files ({1:#,0}/{2:#,0}) Bytes ({3}/{4}) Sectors Free", FileCount, SectorCount * 256, MaxTrk * MaxSec * 256, SectorCount, MaxTrk * MaxSec));
        }

        /// <summary>
        /// ファイルを削除する
        /// </summary>
        /// <param name="DiskName"></param>
        /// <param name="FileName"></param>
        public static void UDOSKillFile(string DiskName, string FileName)
        {
            if (!File.Exists(DiskName))
            {
                Console.WriteLine("disk:{0}が見つかりません.", DiskName);
                return;
            }

            FileInfo W_FI = new FileInfo(DiskName);
            if ((W_FI.Length > 2048 * 1024) || (W_FI.Length < 688))
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            byte[] SrcDsk;
            try
            {
                SrcDsk = File.ReadAllBytes(DiskName);
            }
            catch
            {
                Console.WriteLine("{0} 読み込みできませんでした.", DiskName);
                return;
            }

            // Normalises the name the way entries are stored, e.g. "*.bin" becomes "*       .BIN",
            // which FindFile reduces to "*.BIN" by removing spaces.
            string fname = string.Format("{0,-8}", Path.GetFileNameWithoutExtension(GetShortPath(FileName)).ToUpper());
            string fext = string.Format("{0,-3}", Path.GetExtension(GetShortPath(FileName)).Replace(".", "").ToUpper());
            if (fext != "")
                fname += "." + fext;

            int[] RNum = FindFile(SrcDsk, fname);
            if (RNum.Length == 0)
            {
                Console.WriteLine("ファイルが見つかりませんでした.");
                return;
            }

            // Removing from the highest index down keeps the lower indices valid while DS and
            // AllFile shrink together.
            for (int i = RNum.Length - 1; i >= 0; i--)
            {
                DS.RemoveAt(RNum[i]);
                AllFile.RemoveAt(RNum[i]);
            }

            // Rebuilds the disk from the remaining files, moving later files down into the freed
            // sectors.
            if (!WriteAllFiles(ref SrcDsk))
            {
                Console.WriteLine("削除できませんでした.");
                return;
            }

            try
            {
                System.IO.File.WriteAllBytes(DiskName, SrcDsk);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }
            Console.WriteLine("{0}を{1}から削除しました.", fname, DiskName);
            return;
        }
        /// <summary>
        /// Adding a trailing separator first stops "C:\out" from matching "C:\output\a"; the prefix
        /// check ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = baseDir.EndsWith(Path.DirectorySeparatorChar) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the paths of files matching the pattern in dir and all its subdirectories, or an
        /// empty array when dir does not exist.
        /// </summary>
        private static string[] Search(string dir, string file)
        {
            string[] _emptyList = new string[0];
            if (!Directory.Exists(dir))
                return _emptyList;
            var List = new System.Collections.ArrayList();
            foreach (string f in Directory.GetFiles(dir, file, SearchOption.AllDirectories))
                List.Add(f);

            string[] arr = new string[List.Count];
            List.CopyTo(arr);

            return arr;
        }
        /// <summary>
        /// Adds one host file under its 8.3 upper-case name, replacing any entries with the same
        /// name. Then it repacks the whole disk and saves the image; nothing is written when a
        /// check fails.
        /// </summary>
        public static void UDOSAddFile(string DiskName, string FileName)
        {
            if (!File.Exists(DiskName))
            {
                Console.WriteLine("ディスク:{0}が見つかりません.", DiskName);
                return;
            }

            if (!File.Exists(FileName))
            {
                Console.WriteLine("ファイル:{0}が見つかりません.", FileName);
                return;
            }

            FileInfo W_FI = new FileInfo(DiskName);
            if ((W_FI.Length > 2048 * 1024) || (W_FI.Length < 688))
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            W_FI = new FileInfo(FileName);
            if (W_FI.Length > 2048 * 1024)
            {
                Console.WriteLine("ファイルが大きすぎます.");
                return;
            }

            byte[] SrcDsk;
            try
            {
                SrcDsk = File.ReadAllBytes(DiskName);
            }
            catch
            {
                Console.WriteLine("{0} 読み込みできませんでした.", DiskName);
                return;
            }

            byte[] FileData;
            try
            {
                FileData = File.ReadAllBytes(FileName);
            }
            catch
            {
                Console.WriteLine("{0} 読み込みできませんでした.", FileName);
                return;
            }

            string fname = string.Format("{0,-8}", Path.GetFileNameWithoutExtension(GetShortPath(FileName)).ToUpper());
            string fext = string.Format("{0,-3}", Path.GetExtension(GetShortPath(FileName)).Replace(".", "").ToUpper());
            if (fext != "")
                fname += "." + fext;

            // Loads DS and AllFile from the image as a side effect; the new file is appended to
            // these lists.
            int[] RNum = FindFile(SrcDsk, fname);
            // A file whose data could not be read leaves AllFile shorter than DS.
            if (AllFile.Count != DS.Count)
            {
                Console.WriteLine("{0} 読み込みできませんでした.", DiskName);
                return;
            }
            if (RNum.Length > 0)
            {   // 見つかれば削除します 上書きではない仕様...
                for (int i = RNum.Length - 1; i >= 0; i--)
                {
                    DS.RemoveAt(RNum[i]);
                    AllFile.RemoveAt(RNum[i]);
                }
            }

            // 80 is the directory capacity, checked after removing any entry the new file
            // replaces.
            if (DS.Count >= 80)
            {
                Console.WriteLine("{0} : ファイル数上限のため書き込みできません.", FileName);
                return;
            }

            // FreeSec was computed by EnumFiles inside FindFile, before any matching entries were
            // removed from DS.
            int Use = (FileData.Length >> 8) + (FileData.Length % 256 == 0 ? 0 : 1);
            if (Use > FreeSec)
            {
                Console.WriteLine("{0} : 空き容量がありません.", FileName);
                return;
            }

            // Trk and Sec stay 0 because WriteAllFiles assigns every file's position itself when
            // it repacks.
            DirStruct ds = new DirStruct();
            ds.FileName = fname;
            ds.FileSize = FileData.Length;

            DS.Add(ds);
            AllFile.Add(FileData);

            // 書き込み
            if (!WriteAllFiles(ref SrcDsk))
            {
                Console.WriteLine("{0} : 書き込みできませんでした.", DiskName);
                return;
            }
            // The image file is only overwritten after WriteAllFiles has rebuilt SrcDsk.
            try
            {
                System.IO.File.WriteAllBytes(DiskName, SrcDsk);
            }
            catch
            {
                Console.WriteLine("{0} : 書き込みできませんでした.", DiskName);
                return;
            }
            Console.WriteLine("{0}を{1}に書き込みました.", fname, DiskName);
            return;
        }
        /// <summary>
        /// ワイルドカードでマッチしたファイルを追加します
        /// </summary>
        /// <param name="DiskName"></param>
        /// <param name="FileName"></param>
        public static void UDOSAddWildCard(string DiskName, string FileName)
        {
            if (!File.Exists(DiskName))
            {
                Console.WriteLine("ディスク:{0}が見つかりません.", DiskName);
                return;
            }

            FileInfo W_FI = new FileInfo(DiskName);
            if ((W_FI.Length > 2048 * 1024) || (W_FI.Length < 688))
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            // Without a backslash the pattern is searched in the current folder.
            string WildFolder = FileName.IndexOf("\\") == -1 ? "." : FileName.Substring(0, FileName.LastIndexOf("\\"));
            string WildName = FileName.IndexOf("\\") == -1 ? FileName : System.IO.Path.GetFileName(FileName);

            // Search also descends into subfolders, and files whose names cut to the same 8.3 name
            // replace each other, so the last one added stays.
            foreach(string FN in Search(WildFolder, WildName))
                UDOSAddFile(DiskName, FN);
        }

        /// <summary>
        /// Writes every file of the image into DirName under its stored name with padding removed,
        /// creating DirName if needed, and prints one line per file; it stops at the first file it
        /// cannot write.
        /// </summary>
        public static void UDOSOutAllFiles(string DiskName, string DirName)
        {
            if (!File.Exists(DiskName))
            {
                Console.WriteLine("disk:{0}が見つかりません.", DiskName);
                return;
            }

            FileInfo W_FI = new FileInfo(DiskName);
            if ((W_FI.Length > 2048 * 1024) || (W_FI.Length < 688))
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            byte[] SrcDsk;
            try
            {
                SrcDsk = File.ReadAllBytes(DiskName);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }

            if (!EnumFiles(SrcDsk))
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }

            if (!ReadAllFiles(SrcDsk))
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }

            if (!Directory.Exists(DirName))
            {
                Directory.CreateDirectory(DirName);
            }
            // Made absolute before the loop so IsInsideFolder compares it with equally absolute
            // output paths.
            DirName = Path.GetFullPath(DirName);

            for (int fc = 0; fc < FileCount; fc++)
            {
                // Any file over 1 MiB stops the whole export.
                if (DS[fc].FileSize > 1048576)
                {
                    Console.WriteLine("ディスク不正のため中断します.");
                    return;
                }
                byte[] FileData = new byte[DS[fc].FileSize];
                Array.Copy(AllFile[fc], 0, FileData, 0, DS[fc].FileSize);

                string OutPath;
                try
                {
                    // GetFullPath resolves parts such as ".." in a stored name, and can throw on
                    // characters the host does not accept.
                    OutPath = Path.GetFullPath(DirName + Path.DirectorySeparatorChar + DS[fc].FileName.Replace(" ", ""));
                }
                catch
                {
                    Console.WriteLine("ファイルが出力できないため中断します.");
                    return;
                }
                // A stored name that resolves outside DirName stops the export before anything is
                // written for it.
                if (!IsInsideFolder(DirName, OutPath))
                {
                    Console.WriteLine("ディスク不正のため中断します.");
                    return;
                }

                try
                {
                    System.IO.File.WriteAllBytes(OutPath, FileData);
                }
                catch
                {
                    Console.WriteLine("ファイルが出力できないため中断します.");
                    return;
                }

                int Use = (DS[fc].FileSize >> 8) + (DS[fc].FileSize % 256 == 0 ? 0 : 1);
                Console.WriteLine(string.Format("{0}  {1,7:#,0}  {2,2}  {3,2}  {4,3}", DS[fc].FileName, DS[fc].FileSize, DS[fc].Trk, DS[fc].Sec, Use));
            }
            Console.WriteLine("done.");
        }
        /// <summary>
        /// ディレクトリ以下のファイルを書き込む(最大80個まで)
        /// </summary>
        /// <param name="DiskName"></param>
        /// <param name="DirName"></param>
        /// <param name="Trk"></param>
        /// <param name="Sec"></param>
        public static void UDOSWriteDir(string DiskName, string DirName, int Trk, int Sec)
        {
            if (!Directory.Exists(DirName))
            {
                Console.WriteLine("ディレクトリ:{0}が見つかりません.", DirName);
                return;
            }
            
            if (!File.Exists(DiskName))
            {
                Console.WriteLine("ディスク:{0}が見つかりません.", DiskName);
                return;
            }

            FileInfo W_FI = new FileInfo(DiskName);
            if ((W_FI.Length > 2048 * 1024) || (W_FI.Length < 688))
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            byte[] SrcDsk;
            try
            {
                SrcDsk = File.ReadAllBytes(DiskName);
            }
            catch
            {
                Console.WriteLine("{0} 読み込みできませんでした.", DiskName);
                return;
            }

			// Only the entries built in this call are written, so entries already on the disk are
			// dropped.
			byte[] DirEntry = new byte[80 * 16];
            for (int i = 0; i < DirEntry.Length; i++)
                DirEntry[i] = 0;
            int de = 0;

            MaxTrk = 40;
            MaxSec = 16;

            DiskType disktype = DiskType.Unknown;

            if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk2D) == 80)
            {   // 2D/2DD
                disktype = DiskType.Disk2D;
                MaxTrk = 80;
                MaxSec = 16;
            }
            else
            {
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk1D) == 40)
                {   // 1D
                    disktype = DiskType.Disk1D;
                    MaxTrk = 40;
                    MaxSec = 16;
                }
                if (D88CS.D88.D88GetTrackCount(ref SrcDsk, DiskNo, (int)DiskType.Disk1D) == 80)
                {   // 1DD
                    disktype = DiskType.Disk1DD;
                    MaxTrk = 80;
                    MaxSec = 16;
                }
            }

            if (disktype == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }

            // Only the top level of DirName is read; subfolders are ignored.
            string[] flist = Directory.GetFiles(DirName);
            Console.WriteLine("File Count={0}", flist.Length);

            if (flist.Length == 0)
                return;           

            foreach (string s in flist)
            {
                W_FI = new FileInfo(s);
                // Empty files are skipped, so Use is at least 1 below; files are also skipped once
                // the start track passes the disk or 80 entries are made.
                if (W_FI.Length == 0 || Trk >= MaxTrk || de >= 80)
                {
                    Console.WriteLine("[{0}] skip.", Path.GetFileName(s));
                    continue;
                }
                if (W_FI.Length > 2048 * 1024)
                {
                    Console.WriteLine("ファイルが大きすぎます.");
                    return;
                }

                byte[] FileData;
                try
                {
                    FileData = File.ReadAllBytes(s);
                }
                catch
                {
                    Console.WriteLine("[{0}] 読み込みできませんでした.", Path.GetFileName(s));
                    return;
                }

                // 書き込み
                int Use = FileData.Length / 256;
                // Rounds up to whole sectors, e.g. 300 bytes gives 1 + 1 = 2.
                if (FileData.Length % 256 != 0)
                    Use++;

                if (!D88CS.D88.D88WriteAllByte(ref SrcDsk, ref FileData, DiskNo, Trk, Sec, (int)disktype, 1))
                {
                    Console.WriteLine("書き込みできませんでした.");
                    return;
                }

                string fname = string.Format("{0,-8}", Path.GetFileNameWithoutExtension(GetShortPath(s)).ToUpper());
                string fext = string.Format("{0,-3}", Path.GetExtension(GetShortPath(s)).Replace(".", "").ToUpper());

                // ディレクトリエントリをエントリへ書き込み
                Array.Copy(Encoding.GetEncoding("shift_jis").GetBytes(fname), 0, DirEntry, de * 16, 8);
                Array.Copy(Encoding.GetEncoding("shift_jis").GetBytes(fext), 0, DirEntry, de * 16 + 8, 3);

                DirEntry[de * 16 + 11] = (byte)(FileData.Length & 0xff);
                DirEntry[de * 16 + 12] = (byte)((FileData.Length >> 8) & 0xff);
                DirEntry[de * 16 + 13] = (byte)((FileData.Length >> 16) & 0xff);
                DirEntry[de * 16 + 14] = (byte)Trk;
                DirEntry[de * 16 + 15] = (byte)Sec;

                // 次ファイル開始位置を設定
                int EndTrk = Trk + ((Use - 1) / MaxSec);
                int EndSec = Sec + ((Use - 1) % MaxSec);
                if (EndSec > MaxSec)
                {
                    EndSec -= MaxSec;
                    EndTrk++;
                }
                Console.WriteLine("[{0}] Trk.{1} Sec.{2} - Trk.{3} Sec.{4} ({5})", Path.GetFileName(s), Trk, Sec, EndTrk, EndSec, Use);

                // Next start is one sector past the end, e.g. track 2 sector 5 for the example
                // above.
                Trk = Trk + (Use / MaxSec);
                Sec = Sec + (Use % MaxSec);
                if (Sec > MaxSec)
                {
                    Sec = Sec - MaxSec;
                    Trk++;
                }
                de++;
            }
            // A directory write failure returns without a message and without saving the image
            // file.
            if (!D88CS.D88.D88WriteAllByte(ref SrcDsk, ref DirEntry, DiskNo, 0, 12, (int)disktype, 1))
                return;

            try
            {
                System.IO.File.WriteAllBytes(DiskName, SrcDsk);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }
            Console.WriteLine("done.");
        }
    }
}
