using System;
using System.Collections.Generic;
using System.IO;

namespace MergeTiffLib
{
	public class TiffFile
	{
		private FileStream m_fs = null;
		private string m_fileName = null; 
		private int m_pageNum = 0;

		public TiffFile ()
		{
		
		}

		public TiffFile (string fileName)
		{
			m_fileName = fileName;
		}

		public string GetFileName ()
		{
			return m_fileName;
		}

		public bool OpenFile(string filePath,string copyFilePath)
		{
			File.Copy(copyFilePath,filePath,true);
			// The copy keeps a read-only source's read-only attribute, which would refuse the write below.
			File.SetAttributes(filePath, FileAttributes.Normal);
			m_fs = new FileStream (filePath, FileMode.OpenOrCreate);
			m_pageNum = 0;
			return true;
		}
	
		public bool OpenFile(string filePath, FileMode fileMode)
		{
			m_fs = new FileStream (filePath, fileMode);
			return true;
		}

		public bool Close()
		{
			if (m_fs != null)
				m_fs.Close ();
			return true;
		}

		//append filetoMerge to the open file
		public bool MergeTiff(TiffFile filetoMerge)
		{
			// Must be read before the write below, because the shift for every appended offset is
			// derived from the target's original size.
			int fileSize = (int)m_fs.Length;


			FileStream fs2 = new FileStream (filetoMerge.GetFileName(), FileMode.Open, FileAccess.Read);
			int fileSize2 = (int)fs2.Length;
			byte[] fileBytes2 = new byte[fileSize2];
			fs2.Read (fileBytes2, 0, fileSize2); 
			fs2.Close ();

			// Offsets and counts are read little-endian, so both files must have the "II" byte
			// order; this is checked before the target is written.
			byte[] byteOrder = new byte[2];
			m_fs.Seek(0, SeekOrigin.Begin);
			m_fs.Read(byteOrder, 0, 2);
			if( byteOrder[0] != 'I' || byteOrder[1] != 'I' || fileBytes2[0] != 'I' || fileBytes2[1] != 'I')
			{
				throw new NotSupportedException("only little-endian TIFF is supported");
			}

//	        we need to only seek to the end (m_fs.Length), merging the new TIF file from 8th byte         
			m_fs.Position = m_fs.Length;
			// Skipping the second file's 8-byte header keeps a single header at the start; its
			// IFDs, strips and tag data follow the target's bytes unchanged.
			m_fs.Write (fileBytes2, 8, fileSize2-8);


			// The appended bytes start at the old end of file but were taken from offset 8 of the
			// second file, so each of its offsets shifts by fileSize-8; e.g. a 1000-byte target
			// and a first IFD at 8 give 1000.
			int firstAppendedIFDOffset = BitConverter.ToInt32 (fileBytes2, 4);
			firstAppendedIFDOffset += (fileSize - 8);
			SetLastIFDOffset (firstAppendedIFDOffset);

			// FixTags starts at the already shifted first appended IFD and adds the same shift to
			// each later next-IFD pointer and to each out-of-line value offset.
			FixTags(firstAppendedIFDOffset, fileSize-8);		
			return true;
		}

		private void SetLastIFDOffset(int newLastIFDOffset)
		{
			byte[] opbytes = new byte[4];			
			byte[] nDirEntries = new byte[2];			
			short count;			
			int newifdoffset= 4;
//			Set the pointer to the byte offset 4
			m_fs.Seek(newifdoffset, SeekOrigin.Begin);
//			read 4 bytes offset from the byte offset processed
			m_fs.Read(opbytes,0,4);

			newifdoffset = BitConverter.ToInt32(opbytes,0);
			HashSet<int> visited = new HashSet<int>();
			// A zero offset ends the chain; each offset seen is recorded so a cycle throws instead
			// of looping forever.
			while( newifdoffset != 0 )
			{
				if (!visited.Add(newifdoffset))
					throw new InvalidDataException("IFD chain contains a loop");
				// Checked once with count 0 before the entry count is read, then again with the
				// real count so the entries and the 4-byte next pointer all lie inside the file.
				CheckIFD(newifdoffset, 0);
				m_fs.Seek(newifdoffset,SeekOrigin.Begin);

				m_fs.Read(nDirEntries,0,2);
				count  = BitConverter.ToInt16(nDirEntries,0);
				CheckIFD(newifdoffset, count);

				int NextIFDOffset = newifdoffset+2+(count*12);
				m_fs.Seek(NextIFDOffset,SeekOrigin.Begin);
				m_fs.Read(opbytes,0,4);

				newifdoffset = BitConverter.ToInt32(opbytes,0);
			}
			// Appended pages are numbered on from the target's last page.
			m_pageNum = visited.Count - 1;

			// The loop stops after reading the zero next-IFD pointer of the target's last IFD, so
			// stepping back 4 bytes puts the stream on that pointer, which is overwritten to link
			// in the appended chain.
			m_fs.Seek(-4,SeekOrigin.Current);			
			opbytes = BitConverter.GetBytes (newLastIFDOffset);
			m_fs.Write (opbytes, 0, 4);
		}

		private void FixTags(int startIFDOffset, int offsetby)
		{
			byte[] opbytes = new byte[4];			
			byte[] nDirEntries = new byte[2];	
			short count;
			int newifdoffset;		
			newifdoffset = startIFDOffset;
			HashSet<int> visited = new HashSet<int>();
			while(newifdoffset != 0)
			{
				if (!visited.Add(newifdoffset))
					throw new InvalidDataException("IFD chain contains a loop");
				CheckIFD(newifdoffset, 0);
				m_fs.Seek(newifdoffset, SeekOrigin.Begin);

//				Read IFD Entries
				m_fs.Read(nDirEntries,0,2);
				count = BitConverter.ToInt16(nDirEntries,0);
				CheckIFD(newifdoffset, count);

				FixIFDTags(newifdoffset,count, offsetby);
//				Next IFD offset after nDirIFD
				int NextIFDOffset  = newifdoffset+2+(count*12);

//				Read Destination IFD Offset
				m_fs.Seek(NextIFDOffset,SeekOrigin.Begin);
				m_fs.Read(opbytes,0,4);

				newifdoffset = BitConverter.ToInt32(opbytes,0);

				if( newifdoffset != 0 )
				{
					// Adjust byte offset as we copied the IFD at the end of Dest file
					newifdoffset += offsetby;
//					Seek to destination NextIFDOffset address
					m_fs.Seek (NextIFDOffset, SeekOrigin.Begin);

//					Write the new Dest file NextIFDoffset
					opbytes = BitConverter.GetBytes (newifdoffset);
					m_fs.Write (opbytes, 0, 4);
				}
			}	

		}

		private void FixIFDTags(int startIFDOffset, short nDirEntries, int offsetby)
		{
			int tagoffset;
			byte[] entrybytes = new byte[12];			
			short tag, type;
			uint cnt;
			int value;

			short i = 0;

			//read IFD entries in 12 byte blocks (2 for tag,2 for type, 4 for cnt, 4 for value)
			while( i < nDirEntries) 
			{
				tagoffset = startIFDOffset+ 2 + (i * 12);
				m_fs.Seek(tagoffset,SeekOrigin.Begin);
				m_fs.Read(entrybytes,0,12);

				tag = BitConverter.ToInt16(entrybytes,0);
				type = BitConverter.ToInt16(entrybytes,2);
				cnt = BitConverter.ToUInt32(entrybytes,4);
				value = BitConverter.ToInt32(entrybytes,8);


				byte[] outbytes;
				// PageNumber holds two SHORTs, the page counted from 0 and the total; appended pages
				// are numbered on after the target's pages, with the total written as 0 (unknown).
				if( tag == 297)
				{
//					If tag = 297 (PAGE NUMBER), we need to write new value
					m_fs.Seek(tagoffset+8, SeekOrigin.Begin);
					m_pageNum++;
					outbytes = BitConverter.GetBytes(m_pageNum);
					m_fs.Write(outbytes,0,4);
				}
				else if(tag == 273)
				{
					//	strip offsets must fit in the 4 byte value field of the entry
					int size = GetTypeSize(type);
					int sizeinByte = (int) ((long)size * cnt);
					// Only one strip offset held inline in the value field is supported; larger
					// arrays would hold an offset to offsets that also need shifting, and two inline
					// SHORTs would each need their own shift.
					if( sizeinByte > 4 || cnt > 1)
					{
						throw new NotSupportedException("stripoffset > 4 bytes");
					}
					//	adjust stripoffset by +offsetby
					if( type == 3)
					{
						// A SHORT offset fills only the first two bytes; it is written back as a LONG,
						// as the shifted offset may not fit in 16 bits.
						value = BitConverter.ToUInt16(entrybytes, 8);
						m_fs.Seek(tagoffset+2, SeekOrigin.Begin);
						m_fs.Write(BitConverter.GetBytes((short)4), 0, 2);
					}
					value = value + offsetby;
					m_fs.Seek(tagoffset+8, SeekOrigin.Begin);

					outbytes = BitConverter.GetBytes(value);
					m_fs.Write(outbytes,0,4);
				}
				else
				{
					//	tags other than PAGE NUMBER and STRIP OFFSETS:
					//  if the data does not fit in 4 bytes, value is an offset
					//  into the file and must be adjusted
					int size = GetTypeSize(type);
					int sizeinByte = (int) ((long)size * cnt);
					// Values of 4 bytes or less sit inline and must not be shifted; unknown types
					// have size 0 and are left alone.
					if( sizeinByte > 4)
					{
						//	 that value contains the value in file and we need to adjust offset 
						//  in the new file to it
						value = value + offsetby;
						m_fs.Seek(tagoffset+8, SeekOrigin.Begin);

						outbytes = BitConverter.GetBytes(value);
						m_fs.Write(outbytes,0,4);
					}
				}

				++i;
			}
		}

		private void CheckIFD(int ifdOffset, short count)
		{
			// Long arithmetic keeps a large offset from overflowing before the length
			// comparison.
			if (ifdOffset < 0 || count < 0 || (long)ifdOffset + 2 + count * 12 + 4 > m_fs.Length)
				throw new InvalidDataException("IFD lies outside the file");
		}

		private int GetTypeSize(short type)
		{
			switch(type)
			{
			case 1: return 1;
			case 2: return 1;
			case 3: return 2;
			case 4: return 4;
			case 5: return 8;

			case 6: return 1; 
			case 7: return 1;
			case 8: return 2;
			case 9: return 4;
			case 10: return 8;

			case 11: return 4;
			case 12: return 8;
			default: return 0;
			}
		}
	}
}
