/*
 * Reads and patches a D88 floppy image held as a byte array, in which several disks may sit back
 * to back, each with a 32-byte header (media byte at 0x1B, 32-bit little-endian size at 0x1C) and
 * a table of 164 four-byte track pointers at 0x20 that are relative to that disk's start. The
 * lookups build on each other: disk count, then disk offset and size, then track count, sector
 * count, sector header offset and sector data size, and every call re-checks everything below it
 * from scratch. The two write methods copy a payload through consecutive sectors, wrapping to
 * sector 1 of the next track, and report the positions they used through the public static fields,
 * so a caller must read those right after the call. ExpandTrack rebuilds one track and hands back
 * a new, resized array.
 */
using System;

namespace D88CS
{
	/// <summary>
	/// D88 の概要の説明です。
	/// </summary>
	public static class D88
	{
		/// <summary>
		/// Sectors written by the last D88WriteAllByte call; reset to 0 there, while D88WriteByte
		/// leaves it unchanged.
		/// </summary>
		public static int SectorTotal;
		/// <summary>
		/// TrackStart and SectorStart are set by both write methods after argument checks pass, so
		/// they hold the requested start even when the write later fails.
		/// </summary>
		public static int TrackStart;
		public static int SectorStart;
		/// <summary>
		/// TrackEnd and SectorEnd name the last sector that received data; they are only updated
		/// once at least one copy has happened.
		/// </summary>
		public static int TrackEnd;
		public static int SectorEnd;
		// D88WriteAllByte が次に書き込むトラック・セクタ
		public static int NextTrack;
		/// <summary>
		/// Set only when D88WriteAllByte returns true; after filling the last track exactly,
		/// NextTrack equals the track count and NextSector is 1.
		/// </summary>
		public static int NextSector;

		/// <summary>
		/// Values equal the media byte at 0x1B; the methods below take the type as an int, so
		/// callers pass (int)DiskType values.
		/// </summary>
		public enum DiskType
		{
			Disk2D  = 0x00,
			Disk2DD = 0x10,
			Disk2HD = 0x20,
			Disk1D  = 0x60,
			Disk1DD = 0x66,
			Unknown = -1
		};

		/// <summary>
		/// D88内に何枚のディスクがあるかチェックする
		/// </summary>
		/// <returns>ディスク枚数</returns>
		// byte[] SrcDsk D88イメージ
		public static int D88GetDiskCount(ref byte[] SrcDsk)
		{
			int count = 0;

			// 0x2B0 is the 0x20-byte header plus 164 track pointers of 4 bytes (32 + 656 = 688),
			// so an image that holds only a header and an empty table, or less, is rejected.
			if(SrcDsk.Length <= 0x2B0)
			{
				// D88の最小サイズより小さい場合は -1
				return -1;
			}

			long ofs = 0;
			// Because any size that runs past the array returns -1, ofs can only leave the loop by
			// landing exactly on the array length. Example: disks of 700 and 800 bytes in a
			// 1500-byte array give ofs 0, 700, 1500 and a count of 2.
			while(ofs < SrcDsk.Length)	// 省略されていなければ EOFがあるので、EOFが来るまで繰り返す(必ず存在する)
			{
				// まだある程度データがあれば
				if(ofs + 0x1f >= SrcDsk.Length)
				{
					// 次のセクタが存在しないのでエラー
					return -1;
				}

				// ディスクサイズを取得する
				long disksize = BitConverter.ToUInt32(SrcDsk, (int)(ofs + 0x1c));

				// A size of 0 would make ofs stop advancing, so this check also keeps the loop
				// from spinning.
				if(disksize <= 0x2B0)
				{
					// D88の最小サイズより小さい場合もエラー
					return -1;
				}

				if(SrcDsk.Length < (ofs + disksize))
				{
					// ディスクサイズが実際のサイズを超えている場合もエラー
					return -1;
				}

				count++;

				ofs += disksize;
			}
			return count;
		}

		/// <summary>
		/// D88のメディアタイプを取得する
		///				0x00	2D
		///				0x10	2DD
		///				0x20	2HD
		///				0x30	1.44MB (NEWS用2HD)
		///				0x40	1.2MB (Macintosh 2HD)
		///				0x20	Macintosh 2DD?
		///				0x60	1D
		///				0x66	1DD
		///				0x70	1.44MB (NEWS 2HD チューニング資料)
		///				0xff	(未初期化状態)
		/// </summary>
		/// <returns></returns>
		// byte[] SrcDsk D88イメージ
		public static DiskType D88GetMediaType(ref byte[] SrcDsk)
		{
			if(SrcDsk.Length <= 0x2B0)
			{
				// D88の最小サイズより小さい場合は -1
				return DiskType.Unknown;
			}

			// Only the media byte at 0x1B of the first disk is read.
			if(SrcDsk[0x1b] == 0x00)
			{
				return DiskType.Disk2D;
			}
			else if(SrcDsk[0x1b] == 0x10)
			{
				return DiskType.Disk2DD;
			}
			else if(SrcDsk[0x1b] == 0x20)
			{
				return DiskType.Disk2HD;
			}
			else if(SrcDsk[0x1b] == 0x60)
			{
				return DiskType.Disk1D;
			}
			else if(SrcDsk[0x1b] == 0x66)
			{
				return DiskType.Disk1DD;
			}

			// Media bytes listed in the summary but not in the enum, such as 0x30, 0x40, 0x70 and
			// 0xFF, all come back as Unknown.
			return DiskType.Unknown;
		}


		/// <summary>
		/// D88内指定ディスクが何byte目から始まるかを調べる
		/// </summary>
		/// <returns>ディスクの開始オフセット、-1エラー</returns>
		// byte[] SrcDsk D88イメージ
		// int Disk          ディスク番号(1から)
		public static int D88GetDiskOffset(ref byte[] SrcDsk, int Disk)
		{
			int offset = 0;
			int dcount;

			if(Disk < 1)
			{
				// 引数が悪いので -1
				return -1;
			}
			// D88GetDiskCount has already validated every header, but the loop below checks again
			// before trusting each size.
			dcount = D88GetDiskCount(ref SrcDsk);

			if(dcount < Disk)
			{
				// ディスクが無いので -1
				return -1;
			}

			// 一つ前のディスクのサイズを全て足した場所が、目的のディスクの開始オフセット
			for(int i = 0;i < (Disk - 1);i++)
			{
				// まだある程度データがあれば
				if(offset + 0x1f >= SrcDsk.Length)
				{
					// 次のセクタが存在しないのでエラー
					return -1;
				}

				// 一つ前のディスクのサイズを取得する
				int disksize = (int)BitConverter.ToUInt32(SrcDsk, offset + 28);

				// A stored size above int.MaxValue becomes negative after the cast, so both bounds
				// are needed; the upper bound is 2097152 bytes (2 MiB) per disk.
				if(disksize < 0 || disksize > 2097152)
				{
					// 壊れてるみたいなので -1
					return -1;
				}

				if(SrcDsk.Length < (offset + disksize))
				{
					// ディスクサイズが実際のサイズを超えている場合もエラー
					return -1;
				}
				
				// 取得したサイズを足して次のディスクのオフセットにする
				offset += disksize;
			}
			// Disk 1 skips the loop and returns 0; with disks of 700 and 800 bytes, disk 3 starts
			// at 1500.
			return offset;
		}

		/// <summary>
		/// D88内指定ディスクのサイズを調べる
		/// </summary>
		/// <returns>ディスクサイズ、-1:エラー</returns>
		// byte[] SrcDsk D88イメージ
		// int Disk          ディスク番号(1から)
		public static int D88GetDiskSize(ref byte[] SrcDsk, int Disk)
		{
			int offset = 0;
			int disksize = 0;
			int dcount;

			if(Disk < 1)
			{
				// 引数が悪いので -1
				return -1;
			}
			dcount = D88GetDiskCount(ref SrcDsk);

			if(dcount < Disk)
			{
				// ディスクが無いので -1
				return -1;
			}

			// Returns the size stored in the disk's own header, with the same 2 MiB cap and bounds
			// checks as D88GetDiskOffset.
			offset = D88GetDiskOffset(ref SrcDsk, Disk);
			if(offset == -1)
			{
				// オフセットが取得出来ない
				return -1;
			}

			// まだある程度データがあれば
			if(offset + 0x1f >= SrcDsk.Length)
			{
				// 次のセクタが存在しないのでエラー
				return -1;
			}

			// このディスクのサイズを取得する
			disksize = (int)BitConverter.ToUInt32(SrcDsk, offset + 28);

			// 壊れてるみたいなので -1
			if(disksize < 0 || disksize > 2097152)
			{
				return -1;
			}

			if(SrcDsk.Length < (offset + disksize))
			{
				// ディスクサイズが実際のサイズを超えている場合もエラー
				return -1;
			}

			return disksize;
		}

		/// <summary>
		/// D88内指定ディスクから何トラック取得できるか調べる
		/// </summary>
		/// <returns>何トラックあるか、-1エラー</returns>
		//byte[] SrcDsk D88イメージ
		//int Disk          ディスク番号(1から)
		//int D88Type       D88のタイプ
		public static int D88GetTrackCount(ref byte[] SrcDsk, int Disk, int D88Type)
		{
			int tracknum = 0;
			int offset = 0;
			uint trackstart;

			if(Disk < 1)
			{
				// 引数が悪いので -1
				return -1;
			}
			
			if(D88GetDiskCount(ref SrcDsk) < Disk)
			{
				// ディスクが無いので -1
				return -1;
			}

			offset = D88GetDiskOffset(ref SrcDsk, Disk);
			if(offset == -1)
			{
				// オフセットが取得出来ない
				return -1;
			}

			// ディスクサイズを取得する
			int disksize = D88GetDiskSize(ref SrcDsk, Disk);

			// D88GetDiskSize returns -1 on failure, which this test also rejects.
			if(disksize <= 0x2B0)
			{	// D88の最小サイズより小さい場合もエラー
				return -1;
			}

			// 164トラック分がトラックポインタに格納できる
			// トラックポインタを追いながら、何トラック分あるか調べていく
			for(int i = 0;i < 164;i++)
			{
				// 3D/3DDの時は一つ飛ばしでトラックポインタがすすむ
				if((D88Type == (int)DiskType.Disk1D || D88Type == (int)DiskType.Disk1DD) && (i % 2) == 1)
				{
					// For 1D and 1DD only the even-numbered pointer slots are read, so at most 82
					// tracks can be counted.
					continue;
				}

				// 2D/2DD/2HDの時はトラックポインタをすすめる
				trackstart = BitConverter.ToUInt32(SrcDsk, offset + 0x20 + (4 * i));
				// Counting stops at the first zero pointer; any non-zero pointers after a gap are
				// not counted.
				if(trackstart == 0x00000000)
				{	// 次のトラックはなかった
					break;
				}
				else if(trackstart >= disksize)
				{
					// ディスクポインタ範囲外の場合もエラー
					return -1;
				}
				// The result is the number of consecutive non-zero pointers that lie inside the
				// disk.
				tracknum++;
			}

			return tracknum;
		}

		/// <summary>
		/// D88内指定ディスクの面数を調べる(2Dは奇数番目のトラックポインタに裏面を置く)
		/// </summary>
		/// <returns>面数、-1エラー</returns>
		//byte[] SrcDsk D88イメージ
		//int Disk          ディスク番号(1から)
		public static int D88GetSideCount(ref byte[] SrcDsk, int Disk)
		{
			int offset = D88GetDiskOffset(ref SrcDsk, Disk);
			if(offset == -1)
			{
				// ディスクが無いので -1
				return -1;
			}

			// Only the odd-numbered slots are checked; a single non-zero one anywhere in them
			// makes the disk two-sided.
			for(int i = 1;i < 164;i += 2)
			{
				if(BitConverter.ToUInt32(SrcDsk, offset + 0x20 + (4 * i)) != 0x00000000)
				{
					return 2;
				}
			}
			return 1;
		}

		/// <summary>
		/// D88内指定ディスクのトラック位置から何セクタ取得できるか調べる
		/// </summary>
		/// <returns>何セクタあるか、-1エラー</returns>
		//byte[] SrcDsk D88イメージ
		//int Disk          ディスク番号(1から)
		//int Track         トラック番号(0から)
		//int D88Type       D88のタイプ
		public static int D88GetSectorCount(ref byte[] SrcDsk, int Disk, int Track, int D88Type)
		{
			int secnum;
			int offset;
			uint trackstart;
			int interval;

			if(Disk < 1 || Track < 0 || Track >= 164)
			{
				// 引数が悪いので -1
				return -1;
			}
			
			if(D88GetDiskCount(ref SrcDsk) < Disk)
			{
				// ディスクが無いので -1
				return -1;
			}

			offset = D88GetDiskOffset(ref SrcDsk, Disk);
			if(offset == -1)
			{
				// オフセットが取得出来ない
				return -1;
			}

			// Track is checked against the count made with the same D88Type, so for 1D/1DD a track
			// number means every second pointer slot.
			if(Track >= D88GetTrackCount(ref SrcDsk, Disk, D88Type))
			{
				// 指定トラック数がない
				return -1;
			}

			// The pointer stride matches the skipping in D88GetTrackCount: track 3 on a 1D disk
			// reads 0x20 + 3 * 8 = 0x38, which is pointer slot 6.
			switch(D88Type)
			{
				case (int)DiskType.Disk1D:
				case (int)DiskType.Disk1DD:
					interval = 8;
					break;
				default:
					interval = 4;
					break;
			}

			trackstart = BitConverter.ToUInt32(SrcDsk, offset + 0x20 + (Track * interval));
			
			// セクタのチェック
			if(offset + trackstart + 5 >= SrcDsk.Length)
			{
				// オフセットからセクタポインタがセクタ数を読み取れるデータ量がなかった
				return -1;
			}

			// The sector count lives in bytes 4 and 5 (little endian) of the first sector header
			// of the track, so byte 5 must lie inside both the array and the disk.
			if(offset + trackstart + 5 >= offset + D88GetDiskSize(ref SrcDsk, Disk))
			{
				// オフセットからセクタポインタがセクタ数を読み取れるデータ量がなかった
				return -1;
			}

			// セクタ数
			secnum = SrcDsk[offset + trackstart + 4] + (SrcDsk[offset + trackstart + 5] << 8);

			// セクタ数が 0 以下だったらエラー
			if(secnum < 1)
			{
				return -1;
			}

			return secnum;
		}

		/// <summary>
		/// D88内指定ディスクからトラックのセクタ位置を調べる
		/// </summary>
		/// <returns>セクタ位置(オフセット)、-1エラー</returns>
		//byte[] SrcDsk D88イメージ
		//int Disk          ディスク番号(1から)
		//int Track         トラック番号(0から)
		//int Sector        セクタ番号(1から)
		//int D88Type       D88のタイプ
		//int NSize         セクタのN(-1:問わない)
		public static int D88GetSector(ref byte[] SrcDsk, int Disk, int Track, int Sector, int D88Type, int NSize)
		{
			int offset = 0;
			int disksize;
			int secnum;
			int interval;
			uint trackstart;
			int secsize;

			if(Disk < 1 || Track < 0 || Sector < 1 || Track >= 164)
			{
				// 引数が悪いので -1
				return -1;
			}
			
			if(D88GetDiskCount(ref SrcDsk) < Disk)
			{
				// ディスクが無いので -1
				return -1;
			}

			offset = D88GetDiskOffset(ref SrcDsk, Disk);
			disksize = D88GetDiskSize(ref SrcDsk, Disk);

			if(offset < 0)
			{
				// オフセットが取得出来ない
				return -1;
			}

			if(Track >= D88GetTrackCount(ref SrcDsk, Disk, D88Type))
			{
				// 指定トラック数がない
				return -1;
			}

			switch(D88Type)
			{
				case (int)DiskType.Disk1D:
				case (int)DiskType.Disk1DD:
					interval = 8;
					break;
				default:
					interval = 4;
					break;
			}

			// トラックポインタからトラック分のポインタを取得する
			trackstart = BitConverter.ToUInt32(SrcDsk, offset + 0x20 + (Track * interval));

			// セクタ数を取得する
			secnum = D88GetSectorCount(ref SrcDsk, Disk, Track, D88Type);
			// Sector is a record number (R), not a position, but it still may not exceed the
			// sector count of the track.
			if(secnum <= 0 || secnum < Sector)
			{
				// セクタ数を超えてたら無理
				return -1;
			}

			// 指定セクタをセクタポインタから探す
			int secstart = offset + (int)trackstart;
			// Walks the sector records in stored order. Each record is a 16-byte header plus the
			// data size from bytes 14 and 15, so 256-byte sectors stored as R = 1, 2, 3 put R = 3
			// at trackstart + 2 * 272 = 544.
			for(int i = 0;i < secnum;i++)
			{
				// セクタ数が取得出来ない
				if(secstart + 15 >= SrcDsk.Length)
				{
					return -1;
				}
				// セクタサイズを取得
				secsize = SrcDsk[secstart + 14] + (SrcDsk[secstart + 15] << 8) + 0x10;

				// 指定セクタだったら
				if(SrcDsk[secstart + 2] == Sector && (NSize == -1 || SrcDsk[secstart + 3] == NSize))
				{
					// 指定セクタがデータ領域を超えてたらエラー
					if((secstart + secsize) > (offset + disksize))
					{
						return -1;
					}

					// The result is the absolute offset of the sector header in SrcDsk; the data
					// begins 0x10 bytes later.
					return secstart;
				}

				// 次のセクターへ
				secstart += secsize;

				// 指定セクターまで辿り着く前にセクタが終了してたらエラー
				if(secstart >= SrcDsk.Length)
				{
					return -1;
				}
				if(secstart >= (offset + disksize))
				{
					return -1;
				}
			}

			// Every record was checked and none matched.
			return -1;
		}

		/// <summary>
		/// D88内指定ディスクからトラックのセクタサイズを調べる
		/// </summary>
		/// <returns>セクタサイズ(オフセット)、-1エラー</returns>
		//byte[] SrcDsk D88イメージ
		//int Disk          ディスク番号(1から)
		//int Track         トラック番号(0から)
		//int Sector        セクタ番号(1から)
		//int D88Type       D88のタイプ
		//int NSize         セクタのN(-1:問わない)
		public static int D88GetSectorSize(ref byte[] SrcDsk, int Disk, int Track, int Sector, int D88Type, int NSize)
		{
			int ssize = 0;
			int sofs;
			if(Disk < 1 || Track < 0 || Sector < 1 || Track >= 164)
			{
				// 引数が悪いので -1
				return -1;
			}
			
			if(D88GetDiskCount(ref SrcDsk) < Disk)
			{
				// ディスクが無いので -1
				return -1;
			}

			// セクタ位置を取得する
			sofs = D88GetSector(ref SrcDsk, Disk, Track, Sector, D88Type, NSize);
			if(sofs == -1)
			{
				// セクタ位置が取得出来なかった
				return -1;
			}

			// セクタサイズを取得
			if(sofs + 15 >= SrcDsk.Length)
			{
				return -1;
			}
			// Unlike secsize in D88GetSector, this is the data size alone, without the 16 header
			// bytes.
			ssize = SrcDsk[sofs + 14] + (SrcDsk[sofs + 15] << 8);

			// 指定セクタがデータ領域を超えてたらエラー
			if((sofs + ssize) >= SrcDsk.Length)
			{
				return -1;
			}
			// The data end is compared to the end of the disk, using a fresh offset and size
			// lookup.
			if((sofs + ssize) >= (D88GetDiskOffset(ref SrcDsk, Disk) + D88GetDiskSize(ref SrcDsk, Disk)))
			{
				return -1;
			}

			return ssize;
		}

		/// <summary>
		/// D88内指定ディスク・トラック位置にバイナリを書き込む
		/// </summary>
		/// <returns>処理結果</returns>
		public static bool D88WriteAllByte
			(
				ref byte[] SrcDsk,	// どちらもD88イメージなんだけど、区別するためにわざと別に書いてる
				ref byte[] infile,	// どちらもD88イメージなんだけど、区別するためにわざと別に書いてる
				int Disk,			// ディスク番号(1から)
				int Track,			// トラック番号(0から
				int Sector,			// セクタ番号(1から)
				int D88Type,		// D88のタイプ
				int NSize			// セクタのN(-1:問わない)
			)
		{
			int TrackNumMax;		// 全トラック数
			int SecNum;				// トラック内の全セクタ数
			int WriteFileSize;		// 書かれたファイルサイズ
			int WriteSize;
			int csofs;

			// 引数の確認
			if(Disk < 1 || Track < 0 || Sector < 1 || Track >= 164)
			{
				// 引数が悪いので -1
				return false;
			}
			
			if(D88GetDiskCount(ref SrcDsk) < Disk)
			{
				// ディスクが無いので -1
				return false;
			}

			// 全トラック数を取得
			TrackNumMax = D88GetTrackCount(ref SrcDsk, Disk, D88Type);

			// トラックがちゃんとあるかチェック
			if(TrackNumMax <= Track)
			{
				return false;
			}

			// トラック内の全セクタ数
			SecNum = D88GetSectorCount(ref SrcDsk, Disk, Track, D88Type);

			// セクタがちゃんとあるかチェック
			if(SecNum < Sector)
			{
				return false;
			}

			// 書き込むファイルサイズが０byte
			if(infile.Length == 0)
			{
				return false;
			}

			// 書き込まれたファイルサイズは 0byte
			WriteFileSize = 0;

			// 書き込み情報（出力）
			TrackStart = Track;
			SectorStart = Sector;
			SectorTotal = 0;

			// 書かれたファイルサイズが書き込むファイルサイズに到達する まで繰り返し
			while(WriteFileSize < infile.Length)
			{
				// トラック内の書き込み開始オフセットを取得する
				csofs = D88GetSector(ref SrcDsk, Disk, Track, Sector, D88Type, NSize);
				// セクタのサイズを取得
				WriteSize = D88GetSectorSize(ref SrcDsk, Disk, Track, Sector, D88Type, NSize);
				// トラック内のセクタ数を取得
				SecNum = D88GetSectorCount(ref SrcDsk, Disk, Track, D88Type);
				// Offset, size and count are looked up again for every sector, because each track
				// may have its own sector count.
				if(csofs == -1 || WriteSize == -1 || SecNum == -1)
				{
					return false;
				}

				// 書き込みサイズが書き込むファイルサイズより大きかったら
				if(WriteSize >= infile.Length - WriteFileSize)
				{
					// 書き込みサイズ = ファイルサイズににする
					WriteSize = infile.Length - WriteFileSize;
				}

				// 書き込むサイズが 0 って事はもう書き込む箇所ない
				if(WriteSize == 0)
				{
					// Remaining data is always above 0 inside the loop, so this is reached only
					// when a sector header records a data size of 0.
					return false;
				}

				// トラック内のセクタに書き込む
				Array.Copy(infile, WriteFileSize, SrcDsk, csofs + 0x10/* セクタヘッダー分ずらす */, WriteSize);

				// 書かれたファイルサイズをセクタに格納した分足しとく
				WriteFileSize += WriteSize;

				// 書き込み情報（書き込み完了トラック）
				TrackEnd = Track;
				SectorEnd = Sector;

				// 次のセクタに
				Sector++;
				SectorTotal++;

				// トラック内セクタをすべて書き込んだ
				if(Sector > SecNum)
				{
					// 次のトラックに移動
					Sector = 1;
					Track++;
				}

				// 全部のトラックを書き込んじゃった場合
				if(Track == TrackNumMax)
				{
					// 書き込み未完了だったら
					if((infile.Length - WriteFileSize) != 0)
					{
						// Sectors already copied stay in SrcDsk when false is returned; nothing is
						// rolled back.
						System.Console.WriteLine("{0}byteサイズ不足です.",(infile.Length - WriteFileSize));
						return false;
					}
					break;
				}

			}

			// 書き込み情報（次の書き込み位置）
			NextTrack = Track;
			NextSector = Sector;
			return true;
		}

		/// <summary>
		/// D88内指定ディスク・トラック・セクタ・ベース位置にバイナリを書き込む
		/// </summary>
		public static bool D88WriteByte
			(
				ref byte[] SrcDsk,	// どちらもD88イメージなんだけど、区別するためにわざと別に書いてる
				ref byte[] infile,	// どちらもD88イメージなんだけど、区別するためにわざと別に書いてる
				int Disk,			// ディスク番号(1から)
				int Track,			// トラック番号(0から
				int Sector,			// セクタ番号(1から)
				int WriteOfs,		// セクタ内ベースオフセット
				int D88Type			// D88のタイプ
			)
		{
			int TrackNumMax;		// 全トラック数
			int SecNum;				// トラック内の全セクタ数
			int WriteFileSize;		// 書かれたファイルサイズ
			int WriteSize;
			int csofs;
			int inputsize;

			// 引数の確認
			if(Disk < 1 || Track < 0 || Sector < 1 || Track >= 164)
			{
				// 引数が悪いので -1
				return false;
			}
			
			if(D88GetDiskCount(ref SrcDsk) < Disk)
			{
				// ディスクが無いので -1
				return false;
			}

			// 全トラック数を取得
			TrackNumMax = D88GetTrackCount(ref SrcDsk, Disk, D88Type);

			// トラックがちゃんとあるかチェック
			if(TrackNumMax <= Track)
			{
				return false;
			}

			// トラック内の全セクタ数
			SecNum = D88GetSectorCount(ref SrcDsk, Disk, Track, D88Type);

			// セクタがちゃんとあるかチェック
			if(SecNum < Sector)
			{
				return false;
			}

			// 書き込むファイルサイズが０byte
			if(infile.Length == 0)
			{
				return false;
			}

			// 書き込み情報（出力）
			TrackStart = Track;
			SectorStart = Sector;

			// 書かれたファイルサイズは指定した場所から
			WriteFileSize = 0;

			// Unlike D88WriteAllByte, the sector lookups here always use NSize = -1 and
			// SectorTotal is not touched.
			inputsize = infile.Length;

			// トラック内のセクタに書き込む
			//トラック内の書き込み開始オフセットを取得する
			csofs = D88GetSector(ref SrcDsk, Disk, Track, Sector, D88Type, -1);
			// セクタのサイズを取得
			WriteSize = D88GetSectorSize(ref SrcDsk, Disk, Track, Sector, D88Type, -1);
			// トラック内のセクタ数を取得
			SecNum = D88GetSectorCount(ref SrcDsk, Disk, Track, D88Type);
			// WriteOfs must fall inside the first sector's data, so an offset equal to the sector
			// size fails.
			if(csofs == -1 || WriteSize == -1 || SecNum == -1 || WriteSize <= WriteOfs)
			{
				return false;
			}

			// セクタサイズ‐オフセット > 書き込みサイズだったら指定し場所へ書き込む
			if((WriteSize - WriteOfs) >= inputsize)
			{
				// The whole payload fits after WriteOfs, so one copy finishes the write and the
				// loop below is skipped.
				Array.Copy(infile, 0, SrcDsk, csofs + 0x10 /* セクタヘッダー分ずらす */ + WriteOfs, inputsize);
				// 書き込み情報（書き込み完了トラック）
				TrackEnd = Track;
				SectorEnd = Sector;
				return true;
			}
			else
			{
				// 一セクタ目
				Array.Copy(infile, 0, SrcDsk, csofs + 0x10 /* セクタヘッダー分ずらす */ + WriteOfs, WriteSize - WriteOfs);
				// Example: a 256-byte sector, WriteOfs 200 and 100 bytes of input put 56 bytes
				// here and leave 44 for the next sector.
				WriteFileSize += WriteSize - WriteOfs;

				// 次のセクタに
				Sector++;

				// トラック内セクタをすべて書き込んだ
				if(Sector > SecNum)
				{
					// 次のトラックに移動
					Sector = 1;
					Track++;
				}

				// 全部のトラックを書き込んじゃった場合
				if(Track >= TrackNumMax)
				{
					// This branch only runs when input remains, so running out of tracks here is
					// always a failure.
					return false;
				}
			}

			// From the second sector on, data starts at the beginning of each sector, as in
			// D88WriteAllByte.
			while(WriteFileSize < inputsize)
			{
				// トラック内の書き込み開始オフセットを取得する
				csofs = D88GetSector(ref SrcDsk, Disk, Track, Sector, D88Type, -1);
				// セクタのサイズを取得
				WriteSize = D88GetSectorSize(ref SrcDsk, Disk, Track, Sector, D88Type, -1);
				// トラック内のセクタ数を取得
				SecNum = D88GetSectorCount(ref SrcDsk, Disk, Track, D88Type);
				if(csofs == -1 || WriteSize == -1 || SecNum == -1)
				{
					return false;
				}

				// 書き込みサイズが書き込むファイルサイズより大きかったら
				if(WriteSize >= (inputsize - WriteFileSize))
				{
					// 書き込みサイズ = ファイルサイズににする
					WriteSize = inputsize - WriteFileSize;
				}

				// 書き込むサイズが 0 って事はもう書き込む箇所ない
				if(WriteSize == 0)
				{
					return false;
				}

				// トラック内のセクタに書き込む
				Array.Copy(infile, WriteFileSize, SrcDsk, csofs + 0x10/* セクタヘッダー分ずらす */, WriteSize);

				// 書かれたファイルサイズをセクタに格納した分足しとく
				WriteFileSize += WriteSize;

				// 書き込み情報（書き込み完了トラック）
				TrackEnd = Track;
				SectorEnd = Sector;

				// 次のセクタに
				Sector++;

				// トラック内セクタをすべて書き込んだ
				if(Sector > SecNum)
				{
					// 次のトラックに移動
					Sector = 1;
					Track++;
				}

				// 全部のトラックを書き込んじゃった場合
				if(Track == TrackNumMax)
				{
					// 書き込み未完了だったら
					if((inputsize - WriteFileSize) != 0)
					{
						System.Console.WriteLine("{0}byteサイズ不足です.",(inputsize - WriteFileSize));
						return false;
					}
					break;
				}

			}
			return true;
		}

		/// <summary>
		/// D88内指定ディスク・トラック・セクタからバイナリを読み出す
		/// </summary>
		/// <returns>読み出したバイナリ、読めなければ空の配列</returns>
		public static byte[] D88ReadSectorContents
			(
				byte[] SrcDsk,		// D88イメージ
				int Disk,			// ディスク番号(1から)
				int Track,			// トラック番号(0から
				int Sector,			// セクタ番号(1から)
				int D88Type,		// D88のタイプ
				int NSize,			// セクタのN(-1:問わない)
				int Length			// 読み出すサイズ
			)
		{
			// SrcDsk is passed by value here; the image is only read.
			byte[] outfile = new byte[Length];
			int ReadFileSize = 0;	// 読み出したサイズ

			while(ReadFileSize < Length)
			{
				int csofs = D88GetSector(ref SrcDsk, Disk, Track, Sector, D88Type, NSize);
				int ReadSize = D88GetSectorSize(ref SrcDsk, Disk, Track, Sector, D88Type, NSize);
				int SecNum = D88GetSectorCount(ref SrcDsk, Disk, Track, D88Type);
				// Any missing sector throws away the bytes read so far and gives an empty array,
				// so the caller cannot tell a partial read from no read.
				if(csofs == -1 || ReadSize == -1 || SecNum == -1)
				{
					// セクタが無い・ディスクが終わった
					return new byte[0];
				}

				// Only the last chunk is cut short, so exactly Length bytes are returned on
				// success.
				if(ReadSize > Length - ReadFileSize)
				{
					ReadSize = Length - ReadFileSize;
				}
				Array.Copy(SrcDsk, csofs + 0x10/* セクタヘッダー分ずらす */, outfile, ReadFileSize, ReadSize);
				ReadFileSize += ReadSize;

				// 次のセクタに
				Sector++;
				if(Sector > SecNum)
				{
					// 次のトラックに移動
					Sector = 1;
					Track++;
				}
			}
			// A Length of 0 skips the loop and returns an empty array, the same as a failure.
			return outfile;
		}

		/// <summary>
		/// D88内指定ディスクのトラックを SecCount セクタ・N=NSize で作り直す
		/// </summary>
		/// <returns>処理結果</returns>
		public static bool ExpandTrack
			(
				ref byte[] SrcDsk,	// D88イメージ
				int Disk,			// ディスク番号(1から)
				int Track,			// トラック番号(0から
				int SecCount,		// 新しいセクタ数
				int D88Type,		// D88のタイプ
				int NSize			// 新しいセクタのN
			)
		{
			int offset = D88GetDiskOffset(ref SrcDsk, Disk);
			int disksize = D88GetDiskSize(ref SrcDsk, Disk);
			int secnum = D88GetSectorCount(ref SrcDsk, Disk, Track, D88Type);
			// D88GetSectorCount also checks that Track is in range for this D88Type, so a bad
			// track fails here.
			if(offset == -1 || disksize == -1 || secnum == -1 || SecCount < 1 || NSize < 0)
			{
				return false;
			}

			int interval = (D88Type == (int)DiskType.Disk1D || D88Type == (int)DiskType.Disk1DD) ? 8 : 4;
			int trackstart = (int)BitConverter.ToUInt32(SrcDsk, offset + 0x20 + (Track * interval));

			// 今のトラックの長さ(ヘッダー込み)
			int oldsize = 0;
			// Sums every record of the current track (16-byte header plus stated data size) to get
			// the byte span the new track will replace.
			for(int i = 0;i < secnum;i++)
			{
				if(trackstart + oldsize + 15 >= disksize)
				{
					return false;
				}
				oldsize += SrcDsk[offset + trackstart + oldsize + 14] + (SrcDsk[offset + trackstart + oldsize + 15] << 8) + 0x10;
			}
			if(trackstart + oldsize > disksize)
			{
				return false;
			}

			// 新しいトラックを作る(ヘッダーは元の先頭セクタを写す)
			int datasize = 128 << NSize;
			// Each new record is 16 header bytes plus 128 << NSize data bytes; NSize 1 with
			// SecCount 16 gives 16 * 272 = 4352 bytes.
			byte[] newtrack = new byte[SecCount * (datasize + 0x10)];
			for(int i = 0;i < SecCount;i++)
			{
				int p = i * (datasize + 0x10);
				Array.Copy(SrcDsk, offset + trackstart, newtrack, p, 0x10);
				// Each header starts as a copy of the old first header, so bytes such as 0 and 1
				// are kept, while R counts from 1 and N, the sector count and the data size are
				// replaced; the data is filled with 0xFF.
				newtrack[p + 2] = (byte)(i + 1);
				newtrack[p + 3] = (byte)NSize;
				newtrack[p + 4] = (byte)(SecCount & 0xff);
				newtrack[p + 5] = (byte)(SecCount >> 8);
				newtrack[p + 14] = (byte)(datasize & 0xff);
				newtrack[p + 15] = (byte)(datasize >> 8);
				for(int j = 0;j < datasize;j++)
				{
					newtrack[p + 0x10 + j] = 0xff;
				}
			}

			// トラックを差し替えて、後ろをずらす
			int diff = newtrack.Length - oldsize;
			// diff may be negative when the new track is shorter; the tail, including any later
			// disks in the image, is shifted by diff.
			byte[] outbuf = new byte[SrcDsk.Length + diff];
			Array.Copy(SrcDsk, 0, outbuf, 0, offset + trackstart);
			Array.Copy(newtrack, 0, outbuf, offset + trackstart, newtrack.Length);
			Array.Copy(SrcDsk, offset + trackstart + oldsize, outbuf, offset + trackstart + newtrack.Length, SrcDsk.Length - (offset + trackstart + oldsize));

			// このトラックより後ろのトラックポインタとディスクサイズを直す
			for(int i = 0;i < 164;i++)
			{
				int ptr = offset + 0x20 + (4 * i);
				uint t = BitConverter.ToUInt32(outbuf, ptr);
				// Only pointers past the rebuilt track move; zero pointers and the rebuilt track's
				// own pointer keep their values.
				if(t > trackstart)
				{
					Array.Copy(BitConverter.GetBytes((uint)(t + diff)), 0, outbuf, ptr, 4);
				}
			}
			// Later disks need no change, because their offsets are found by adding up header
			// sizes, and this disk's size grows by diff.
			Array.Copy(BitConverter.GetBytes((uint)(disksize + diff)), 0, outbuf, offset + 0x1c, 4);

			// The caller's variable now refers to the new array; any other reference to the old
			// array still sees the old image.
			SrcDsk = outbuf;
			return true;
		}

	}
}
