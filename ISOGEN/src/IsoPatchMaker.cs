/*
 * Builds a patch from two disc images. Each file entry listed for the new image is matched by name
 * against the old image's list, and a head stream records, per 2048-byte sector, whether the bytes
 * are unchanged or where replacement bytes sit in a data stream. BtnMakePatchClick drives the run:
 * it calls processRelinkedFiles for groups of entries sharing one extent, byteReverse to turn
 * integer fields big-endian, and AppendFile for every byte copy. Head.bin and Data.bin are written
 * beside the new image, joined into patch.dnr with the head first, then deleted. Entries from
 * extractLBA are split on '|', with a hex sector number first, a hex size second and the path
 * last.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.IO;

namespace ISOGEN{
	public class IsoPatchMaker : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ToolStripProgressBar progressBar1;
		private System.Windows.Forms.OpenFileDialog openFileDialog2;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.TextBox txtNewIso;
		private System.Windows.Forms.TextBox txtOldIso;
		private System.Windows.Forms.Button btnMakePatch;
		private System.Windows.Forms.Label labOldIso;
		private System.Windows.Forms.Label labNewIso;
		private System.Windows.Forms.Button btnBrowOldIso;
		private System.Windows.Forms.Button btnBrowNewIso;
		private System.ComponentModel.IContainer components = null;
		
		public IsoPatchMaker()
		{
			InitializeComponent();
		}
		
		#region 生成补丁
		/// <summary>
		/// Runs the whole build on the UI thread, kept responsive only through
		/// Application.DoEvents. Both lists are read before anything is written, so a null list
		/// ends the run with no files created.
		/// </summary>
		void BtnMakePatchClick(object sender, System.EventArgs e)
		{
			String strIsoPathOld = txtOldIso.Text;
			String strIsoPathNew = txtNewIso.Text;
			//新建Head.bin文件记录补丁文件列表
			String strDir = Path.GetDirectoryName(strIsoPathNew);
			// The head, data and final patch paths are all built onto the new image's folder, so
			// every output lands beside the new image.
			String strHeadPath = strDir + @"\Head.bin";
			String strDataPath = strDir + @"\Data.bin";
			LBAExtract.Form1 formLBA1 = new LBAExtract.Form1();
			ArrayList arrLBA1 = formLBA1.extractLBA( strIsoPathOld );
			if( arrLBA1 == null )
				return;
			LBAExtract.Form1 formLBA2 = new LBAExtract.Form1();
			ArrayList arrLBA2 = formLBA2.extractLBA( strIsoPathNew );
			if( arrLBA2 == null )
				return;
			// DoEvents lets clicks through during the run, so the button is disabled once both lists
			// are read; a list that can't be read leaves it on for another try.
			btnMakePatch.Enabled = false;
			// FileMode.Create truncates any Head.bin or Data.bin already in that folder.
			FileStream fsHeadBin = new FileStream(strHeadPath, FileMode.Create, FileAccess.ReadWrite);
			FileStream fsDataBin = new FileStream(strDataPath, FileMode.Create, FileAccess.ReadWrite);
			//head.bin中头8个字节为固定信息
			Byte[] byteInfo = System.Text.Encoding.ASCII.GetBytes("DNR@");
			fsHeadBin.Write(byteInfo, 0, byteInfo.Length);
			// These four zero bytes reserve the slot that is overwritten with the head length once
			// patch.dnr is assembled.
			byteInfo = new Byte[4];
			fsHeadBin.Write(byteInfo, 0, byteInfo.Length);
			//更新文件需要备份的总字节数 用于进度条
			int nTotalBackuped = 0;
			// The loop below adds each handled entry's size to the bar, so the sum of every new
			// entry's size serves as its Maximum.
			foreach( String strLBA2 in arrLBA2 )
			{
				String[] strParts = strLBA2.Split('|');
				nTotalBackuped += Convert.ToInt32(strParts[1], 16);
			}
			progressBar1.Visible = true;
			progressBar1.Value = 0;
			progressBar1.Maximum = nTotalBackuped;
			
			int nRelinkedNum = 0;
			String strLastRelinkedPath = "";
			for( int nIndex = 0; nIndex < arrLBA2.Count; nIndex++ )
			{
				String strLBA2 = arrLBA2[nIndex].ToString();
				String[] str2Parts = strLBA2.Split('|');
				String strPath2 = str2Parts[str2Parts.Length-1];
				// Field 0 is a sector number in hex, and multiplying by 2048 gives a byte offset:
				// "1A" gives 26 * 2048 = 53248. Field 1 is the byte size in hex.
				int nLBA2 = Convert.ToInt32( str2Parts[0], 16 ) * 2048;
				int nSize2 = Convert.ToInt32( str2Parts[1], 16 );
				// Entries left from a group whose true file was not found are written as 0xFA,
				// their path, 0xFE and the group's first path. This points them at that entry's
				// data instead of diffing them again.
				if( nRelinkedNum > 0 )//如果是同一文件的其他链接文件
				{
					fsHeadBin.WriteByte( 0xFA );
					fsHeadBin.Write( BitConverter.GetBytes( strPath2.Length ), 0, 1 );
					fsHeadBin.Write( System.Text.Encoding.ASCII.GetBytes( strPath2 ), 0,
					               strPath2.Length );
					fsHeadBin.WriteByte( 0xFE );
					fsHeadBin.Write( BitConverter.GetBytes( strLastRelinkedPath.Length ), 0, 1 );
					fsHeadBin.Write( System.Text.Encoding.ASCII.GetBytes( strLastRelinkedPath ), 0,
					                strLastRelinkedPath.Length );
					progressBar1.Value += nSize2;
					nRelinkedNum--;
					continue;
				}
				bool bExistedInOrigIso = false;
				//寻找源文件列表中是否有该文件
				foreach( String str1 in arrLBA1 )
				{
					//无论与原文件大小是否一致，都处理
					if( str1.EndsWith( "|" + strPath2 ) )
					{
						bExistedInOrigIso = true;
						//如果该文件在源文件中有多个链接 则继续向下遍历相同文件 直到遍历完毕算作一个链接文件处理
						//创建链接
						int nIndex2 = nIndex;
						int nlinkCnt = 0;
						while( nSize2 != 0 && ++nIndex2 < arrLBA2.Count )
						{
							String strLBA2_2 = arrLBA2[nIndex2].ToString();
							String[] str2_2Parts = strLBA2_2.Split('|');
							int nLBA2_2 = Convert.ToInt32( str2_2Parts[0], 16 ) * 2048;
							int nSize2_2 = Convert.ToInt32( str2_2Parts[1], 16 );
							if( nLBA2_2 != nLBA2 || nSize2_2 != nSize2 )
							{
								break;
							}
							else
							{
								nlinkCnt++;
							}
						}
						if( nlinkCnt > 0 )
						{
							strLastRelinkedPath = strPath2;
							nRelinkedNum = processRelinkedFiles( ref arrLBA1, ref arrLBA2, nIndex, nlinkCnt, strIsoPathOld, strIsoPathNew, ref fsHeadBin );
							// A negative result means processRelinkedFiles already wrote the whole
							// group. Subtracting moves nIndex to the last member (10 - (-2) = 12),
							// and the for loop's increment steps past it. The break leaves the
							// old-list scan with bExistedInOrigIso already true.
							if( nRelinkedNum < 0 )
							{
								nIndex -= nRelinkedNum;
								nRelinkedNum = 0;
								break;
							}
						}
						// Every record opens with 0xFA, one length byte and the ASCII path. Only
						// the low byte of the length is stored, so a reader sees 0 to 255. The
						// body that follows depends on the size case below.
						fsHeadBin.WriteByte( 0xFA );
						fsHeadBin.Write( BitConverter.GetBytes( strPath2.Length ), 0, 1 );
						fsHeadBin.Write( System.Text.Encoding.ASCII.GetBytes( strPath2 ), 0,
						                strPath2.Length );
						String[] str1Parts = str1.Split('|');
						int nLBA1 = Convert.ToInt32( str1Parts[0], 16 ) * 2048;
						int nSize1 = Convert.ToInt32( str1Parts[1], 16 );
						// Both images are opened afresh for each matched entry and closed once its
						// body is written.
						FileStream fsOrig1 = new FileStream( strIsoPathOld, FileMode.Open, FileAccess.Read );
						FileStream fsOrig2 = new FileStream( strIsoPathNew, FileMode.Open, FileAccess.Read );
						fsOrig1.Seek( nLBA1, SeekOrigin.Begin );
						fsOrig2.Seek( nLBA2, SeekOrigin.Begin );
					
						//如果大小一致
						if( nSize2 == nSize1 )
						{
							//0字节文件
							if( nSize2 == 0 )
							{
								fsHeadBin.WriteByte( 0xFF );
							}
							else
							{
								//记录当前长度 完全相同时回退
								int nHeadLength = (int)fsHeadBin.Length;
								int nDataLength = (int)fsDataBin.Length;
								bool bSame = true;
								int nSector2 = nSize2 / 2048;
								int nReplaced = 0;
								for( int i=0; i<nSector2; i++ )
								{
									int j;
									for( j=0; j<2048; j++ )
									{
										if( fsOrig1.ReadByte() != fsOrig2.ReadByte() )
										{
											bSame = false;
											break;
										}
									}
									if( j == 2048 )
									{
										fsHeadBin.WriteByte( 0xFB );
									}
									else
									{
										//fsDataBin.Length 4 bytes为起始位置, 2048字节大小
										Byte[] byt = BitConverter.GetBytes( (int)fsDataBin.Length );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
										byt = BitConverter.GetBytes( 2048 );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
										// AppendFile seeks fsOrig2 itself to nLBA2 + nReplaced, so
										// the bytes already consumed by the failed compare do not
										// shift the copy.
										AppendFile( ref fsOrig2, ref fsDataBin, nLBA2 + nReplaced, 2048, (int)fsDataBin.Length, false);
									}
									// A mismatch stops reading mid-sector. Seeking both streams
									// from the start offsets realigns them to the next sector
									// boundary.
									nReplaced += 2048;
									fsOrig1.Seek( nLBA1 + nReplaced, SeekOrigin.Begin );
									fsOrig2.Seek( nLBA2 + nReplaced, SeekOrigin.Begin );
								}
								//处理尾部的零头
								if( nSize2 - nReplaced > 0 )
								{
									int i;
									for( i=0; i<nSize2 - nReplaced; i++ )
									{
										if( fsOrig1.ReadByte() != fsOrig2.ReadByte() )
										{
											bSame = false;
											break;
										}
									}
									if( i == nSize2 - nReplaced )
									{
										fsHeadBin.WriteByte( 0xFC );
										Byte[] byt = BitConverter.GetBytes( nSize2 - nReplaced );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
									}
									else
									{
										Byte[] byt = BitConverter.GetBytes( (int)fsDataBin.Length );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
										byt = BitConverter.GetBytes( nSize2 - nReplaced );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
										AppendFile( ref fsOrig2, ref fsDataBin, nLBA2 + nReplaced, nSize2 - nReplaced, (int)fsDataBin.Length, false);
										bSame = false;
									}
								}
								//完全相同 写入替换信息
								if( bSame )
								{
									// When every sector and the tail match, the per-sector tokens
									// are dropped and a single 0xFF marks the whole file as
									// unchanged.
									fsHeadBin.SetLength( nHeadLength );
									fsDataBin.SetLength( nDataLength );
									fsHeadBin.WriteByte( 0xFF );
								}
							}
						}
					
						//如果大小不一致 比较公共部分 保存公共部分的替换记录
						//如果源文件小
						else if( nSize2 > nSize1 )
						{
							//源文件为0字节文件 直接添加整个文件
							if( nSize1 == 0 )
							{
								// When the old entry is empty, the whole new file becomes one
								// offset and length pair, with no marker byte before it.
								Byte[] byt = BitConverter.GetBytes( (int)fsDataBin.Length );
								byteReverse( ref byt );
								fsHeadBin.Write( byt, 0, byt.Length );
								byt = BitConverter.GetBytes( nSize2 );
								byteReverse( ref byt );
								fsHeadBin.Write( byt, 0, byt.Length );
								AppendFile( ref fsOrig2, ref fsDataBin, nLBA2, nSize2, (int)fsDataBin.Length, false);
							}
							else
							{
								int nSector1 = nSize1 / 2048;
								int nReplaced = 0;
								for( int i=0; i<nSector1; i++ )
								{
									int j;
									for( j=0; j<2048; j++ )
									{
										if( fsOrig1.ReadByte() != fsOrig2.ReadByte() )
										{
											break;
										}
									}
									if( j == 2048 )
									{
										fsHeadBin.WriteByte( 0xFB );
									}
									else
									{
										//fsDataBin.Length 4 bytes为起始位置, 2048字节大小
										//倒写 高字节在前
										Byte[] byt = BitConverter.GetBytes( (int)fsDataBin.Length );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
										byt = BitConverter.GetBytes( 2048 );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
										AppendFile( ref fsOrig2, ref fsDataBin, nLBA2 + nReplaced, 2048, (int)fsDataBin.Length, false);
									}
									nReplaced += 2048;
									fsOrig1.Seek( nLBA1 + nReplaced, SeekOrigin.Begin );
									fsOrig2.Seek( nLBA2 + nReplaced, SeekOrigin.Begin );
								}
								//剩余部分直接添加
								if( nSize2 - nReplaced > 0 )
								{
									Byte[] byt = BitConverter.GetBytes( (int)fsDataBin.Length );
									byteReverse( ref byt );
									fsHeadBin.Write( byt, 0, byt.Length );
									byt = BitConverter.GetBytes( nSize2 - nReplaced );
									byteReverse( ref byt );
									fsHeadBin.Write( byt, 0, byt.Length );
									AppendFile( ref fsOrig2, ref fsDataBin, nLBA2 + nReplaced, nSize2 - nReplaced, (int)fsDataBin.Length, false);
								}
							}
						}
					
						//如果大小不一致 新文件小 则写入替换记录
						else if( nSize2 < nSize1 )
						{
							//0字节文件
							if( nSize2 == 0 )
							{
								fsHeadBin.WriteByte( 0xF0 );
							}
							else
							{
								int nSector2 = nSize2 / 2048;
								int nReplaced = 0;
								for( int i=0; i<nSector2; i++ )
								{
									int j;
									for( j=0; j<2048; j++ )
									{
										if( fsOrig1.ReadByte() != fsOrig2.ReadByte() )
										{
											break;
										}
									}
									if( j == 2048 )
									{
										fsHeadBin.WriteByte( 0xFB );
									}
									else
									{
										//fsDataBin.Length 4 bytes为起始位置, 2048字节大小
										Byte[] byt = BitConverter.GetBytes( (int)fsDataBin.Length );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
										byt = BitConverter.GetBytes( 2048 );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
										AppendFile( ref fsOrig2, ref fsDataBin, nLBA2 + nReplaced, 2048, (int)fsDataBin.Length, false);
									}
									nReplaced += 2048;
									fsOrig1.Seek( nLBA1 + nReplaced, SeekOrigin.Begin );
									fsOrig2.Seek( nLBA2 + nReplaced, SeekOrigin.Begin );
								}
								//处理尾部的零头
								if( nSize2 - nReplaced > 0 )
								{
									int i;
									for( i=0; i<nSize2 - nReplaced; i++ )
									{
										if( fsOrig1.ReadByte() != fsOrig2.ReadByte() )
										{
											break;
										}
									}
									if( i == nSize2 - nReplaced )
									{
										fsHeadBin.WriteByte( 0xFC );
										Byte[] byt = BitConverter.GetBytes( nSize2 - nReplaced );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
									}
									else
									{
										//fsDataBin.Length 4 bytes为起始位置, 剩余字节大小
										Byte[] byt = BitConverter.GetBytes( (int)fsDataBin.Length );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
										byt = BitConverter.GetBytes( nSize2 - nReplaced );
										byteReverse( ref byt );
										fsHeadBin.Write( byt, 0, byt.Length );
										AppendFile( ref fsOrig2, ref fsDataBin, nLBA2 + nReplaced, nSize2 - nReplaced, (int)fsDataBin.Length, false);
									}
								}
							}
						}
						// Progress is advanced once per matching old entry, and DoEvents keeps the
						// window painting between files.
						fsOrig1.Close();
						fsOrig2.Close();
						progressBar1.Value += nSize2;
						Application.DoEvents();
					}
				}
				// An entry absent from the old list is written as 0xFA, its path, 0xF1, a
				// big-endian offset and size, and then the whole file copied from its place in the
				// new image.
				if( !bExistedInOrigIso )//如源文件中无该文件 添加新文件 fsDataBin.Length 4 bytes为起始位置, nsize
				{
					fsHeadBin.WriteByte( 0xFA );
					fsHeadBin.Write( BitConverter.GetBytes( strPath2.Length ), 0, 1 );
					fsHeadBin.Write( System.Text.Encoding.ASCII.GetBytes( strPath2 ), 0,
					                strPath2.Length );
					fsHeadBin.WriteByte( 0xF1 );
					FileStream fsOrig2 = new FileStream( strIsoPathNew, FileMode.Open, FileAccess.Read );
					Byte[] byt = BitConverter.GetBytes( (int)fsDataBin.Length );
					byteReverse( ref byt );
					fsHeadBin.Write( byt, 0, byt.Length );
					byt = BitConverter.GetBytes( nSize2 );
					byteReverse( ref byt );
					fsHeadBin.Write( byt, 0, byt.Length );
					AppendFile( ref fsOrig2, ref fsDataBin, nLBA2, nSize2, (int)fsDataBin.Length, false);
					fsOrig2.Close();
					
					progressBar1.Value += nSize2;
					Application.DoEvents();
				}
			}
			
			//写入文件结束标志
			fsHeadBin.WriteByte( 0xFD );
			FileStream fsPatch = new FileStream( strDir + "\\patch.dnr", FileMode.Create, FileAccess.Write );
			int nTotalHeadLength = (int)fsHeadBin.Length;
			// The head goes at offset 0 and the data directly after it. Offsets stored in records
			// therefore count from the start of the data part, which begins at nTotalHeadLength.
			AppendFile( ref fsHeadBin, ref fsPatch, 0, nTotalHeadLength, 0, false);
			AppendFile( ref fsDataBin, ref fsPatch, 0, (int)fsDataBin.Length, (int)fsPatch.Length, false);
			
			//从第五字节开始的4字节中添写入head.bin的长度 十六进制 倒序写入
			fsPatch.Seek( 4, SeekOrigin.Begin );
			// The head length is written in BitConverter's host order, without the byteReverse
			// used for the record fields.
			fsPatch.Write( BitConverter.GetBytes( nTotalHeadLength ), 0, 4 );

			fsPatch.Flush();
			fsPatch.Close();
			fsHeadBin.Close();
			fsDataBin.Close();
			//删除临时文件
			File.Delete( strHeadPath );
			File.Delete( strDataPath );
			
			System.Windows.Forms.MessageBox.Show( "补丁制作完毕" );
			
			// Disposing closes the form once the message box is dismissed.
			Dispose();
		}
		#endregion
		
		#region 修复链接文件 成功修复返回负链接个数 失败返回链接个数
		/// <summary>
		/// Scans the group of nRelinkedNum + 1 new entries starting at index for the first one with
		/// an old entry of the same name and size whose bytes are identical. On success it writes
		/// records for the whole group and returns -nRelinkedNum; otherwise it writes nothing and
		/// returns nRelinkedNum.
		/// </summary>
		int processRelinkedFiles( ref ArrayList arrayListLBA1, ref ArrayList arrayListLBA2, int index, int nRelinkedNum, String strIsoPath1, String strIsoPath2, ref FileStream fsHeadBin )
		{
			int nTrueLinkedFile = -1;
			//查找正确的链接文件
			for( int i = 0; i <= nRelinkedNum; i++ )
			{
				if( nTrueLinkedFile != -1 )
					break;
				String strLBA2 = arrayListLBA2[index+i].ToString();
				String[] arrStr2Parts = strLBA2.Split('|');
				String strFileName2 = arrStr2Parts[arrStr2Parts.Length-1];
				int nLBA2 = Convert.ToInt32( arrStr2Parts[0], 16 ) * 2048;
				int nSize2 = Convert.ToInt32( arrStr2Parts[1], 16 );
				foreach( String strLBA1 in arrayListLBA1 )
				{
					if( strLBA1.EndsWith( "|" + strFileName2 ) )
					{
						String[] arrStr1Parts = strLBA1.Split('|');
						int nLBA1 = Convert.ToInt32( arrStr1Parts[0], 16 ) * 2048;
						int nSize1 = Convert.ToInt32( arrStr1Parts[1], 16 );
						// Old entries of a different size are never compared. The first
						// byte-identical one ends the search, and a mismatch in any sector
						// abandons the rest of that candidate.
						if( nSize2 == nSize1 )
						{
							FileStream fsOrig1 = new FileStream( strIsoPath1, FileMode.Open, FileAccess.Read );
							FileStream fsOrig2 = new FileStream( strIsoPath2, FileMode.Open, FileAccess.Read );
							fsOrig1.Seek( nLBA1, SeekOrigin.Begin );
							fsOrig2.Seek( nLBA2, SeekOrigin.Begin );
							bool bSame = true;
							int nSector2 = nSize2 / 2048;
							int nReplaced = 0;
							for( int j=0; j<nSector2; j++ )
							{
								int k;
								for( k=0; k<2048; k++ )
								{
									if( fsOrig1.ReadByte() != fsOrig2.ReadByte() )
									{
										bSame = false;
										break;
									}
								}
								if( k != 2048 )
								{
									bSame = false;
									break;
								}
								nReplaced += 2048;
								fsOrig1.Seek( nLBA1 + nReplaced, SeekOrigin.Begin );
								fsOrig2.Seek( nLBA2 + nReplaced, SeekOrigin.Begin );
							}
							//处理尾部的零头
							if( bSame && nSize2 - nReplaced > 0 )
							{
								for( int j=0; j<nSize2 - nReplaced; j++ )
								{
									if( fsOrig1.ReadByte() != fsOrig2.ReadByte() )
									{
										bSame = false;
										break;
									}
								}
							}
							fsOrig1.Close();
							fsOrig2.Close();
							if( bSame )
							{
								nTrueLinkedFile = i;
								break;
							}
						}
					}
				}
			}
			
			//如果修正失败
			if( nTrueLinkedFile == -1 )
			{
				// On failure the caller diffs the group's first entry normally and writes the rest
				// as 0xFE links to it.
				return nRelinkedNum;
			}
			//如果修正成功 重写一定数目的head.bin
			else
			{
				String strLBA2 = arrayListLBA2[index+nTrueLinkedFile].ToString();
				String[] arrStr2Parts = strLBA2.Split('|');
				int nSize2 = Convert.ToInt32( arrStr2Parts[1], 16 );
				String strFileName2 = arrStr2Parts[arrStr2Parts.Length-1];
				
				
				// The true file is marked 0xFF as unchanged. Every other member is written as 0xFE
				// pointing to it, and each member's size is added to the progress bar.
				fsHeadBin.WriteByte( 0xFA );
				fsHeadBin.Write( BitConverter.GetBytes( strFileName2.Length ), 0, 1 );
				fsHeadBin.Write( System.Text.Encoding.ASCII.GetBytes( strFileName2 ), 0,
				                strFileName2.Length );
				fsHeadBin.WriteByte( 0xFF );
				
				progressBar1.Value += nSize2;
				//写入相关链接文件
				for( int i=0; i<= nRelinkedNum; i++ )
				{
					if( i != nTrueLinkedFile )
					{
						String strLBAi = arrayListLBA2[index+i].ToString();
						String[] arrStriParts = strLBAi.Split('|');
						int nSizei = Convert.ToInt32( arrStriParts[1], 16 );
						String strFileNamei = arrStriParts[arrStriParts.Length-1];
						
						fsHeadBin.WriteByte( 0xFA );
						fsHeadBin.Write( BitConverter.GetBytes( strFileNamei.Length ), 0, 1 );
						fsHeadBin.Write( System.Text.Encoding.ASCII.GetBytes( strFileNamei ), 0,
						                strFileNamei.Length );
						fsHeadBin.WriteByte( 0xFE );
						fsHeadBin.Write( BitConverter.GetBytes( strFileName2.Length ), 0, 1 );
						fsHeadBin.Write( System.Text.Encoding.ASCII.GetBytes( strFileName2 ), 0,
						                strFileName2.Length );
						progressBar1.Value += nSizei;
					}
				}
				return 0 - nRelinkedNum;
			}
		}
		#endregion
		
		#region 反转字节序列
		/// <summary>
		/// Reverses a 4-byte array in place, turning BitConverter's little-endian output big-endian
		/// on little-endian hosts. Arrays of any other length are left as they are.
		/// </summary>
		void byteReverse( ref Byte[] b ){
			if( b.Length == 4 )
			{
				Byte temp = b[3];
				Byte temp2 = b[2];
				b[3] = b[0];
				b[0] = temp;
				b[2] = b[1];
				b[1] = temp2;
			}
			return;
		}
		#endregion
		
		#region 拷贝文件函数
		/// <summary>
		/// Copies nLength bytes from fsIn at nSourceLBA to fsOut at nDestLBA in 2048-byte chunks,
		/// then copies the remainder. A length of 5000 gives two full chunks and a 904-byte tail.
		/// Callers here pass fsOut's length as nDestLBA, so each copy appends.
		/// </summary>
		void AppendFile( ref	FileStream fsIn, ref FileStream fsOut,
		                int nSourceLBA, int nLength,
		                int nDestLBA, bool bSector)
		{
			// A NullReferenceException is swallowed, leaving a partial copy; other IO exceptions
			// reach the caller.
			try{
				Byte[] byt = new Byte[2048];
				// With -1 as the source, nothing is sought or read, so zero bytes are written; the
				// buffer starts zeroed and is cleared before the tail.
				if( nSourceLBA != -1 )
				{
					fsIn.Seek(nSourceLBA, SeekOrigin.Begin);
				}
				fsOut.Seek(nDestLBA, SeekOrigin.Begin);
				int i = 0;
				for( i=0; i<nLength/2048; i++)
				{
					if( nSourceLBA != -1 )
					{
						fsIn.Read(byt, 0, 2048);
					}
					fsOut.Write(byt, 0, 2048);
					Application.DoEvents();
				}
				Array.Clear(byt, 0, 2048);
				if( nLength - (i*2048) > 0 )
				{
					if( nSourceLBA != -1 )
					{
						fsIn.Read(byt, 0, nLength - (i*2048) );
					}
					// bSector pads the tail with zeros out to a full 2048-byte sector.
					if(bSector)
					{
						fsOut.Write(byt, 0, 2048);
					}
					else
					{
						fsOut.Write(byt, 0, nLength - (i*2048) );
					}
				}
				fsOut.Flush();
			}catch( NullReferenceException ){
			}
		}
		#endregion 拷贝文件函数
		#region 浏览选择InputDir
		/// <summary>
		/// Cancelling the dialog clears the text box, so a later patch run gets an empty path.
		/// </summary>
		void BtnBrowOldIsoClick(object sender, System.EventArgs e)
		{
			openFileDialog1.FileName = "";
			openFileDialog1.Filter = "*.iso(psp镜像)|*.iso";
			// Show the dialog and get result.
			if (DialogResult.OK == openFileDialog1.ShowDialog())
			{
				txtOldIso.Text = this.openFileDialog1.FileName;
			}
			else
			{
				txtOldIso.Text = "";
			}
		}
		void BtnBrowNewIsoClick(object sender, System.EventArgs e)
		{
			openFileDialog2.FileName = "";
			openFileDialog2.Filter = "*.iso(psp镜像)|*.iso";
			// Show the dialog and get result.
			if (DialogResult.OK == openFileDialog2.ShowDialog())
			{
				txtNewIso.Text = this.openFileDialog2.FileName;
			}
			else
			{
				txtNewIso.Text = "";
			}
		}
		#endregion
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		/// <summary>
		/// Lays out the two path boxes with their browse buttons, the patch button, and a status
		/// strip whose progress bar stays hidden until a run starts.
		/// </summary>
		private void InitializeComponent() {
			this.btnBrowNewIso = new System.Windows.Forms.Button();
			this.btnBrowOldIso = new System.Windows.Forms.Button();
			this.labNewIso = new System.Windows.Forms.Label();
			this.labOldIso = new System.Windows.Forms.Label();
			this.btnMakePatch = new System.Windows.Forms.Button();
			this.txtOldIso = new System.Windows.Forms.TextBox();
			this.txtNewIso = new System.Windows.Forms.TextBox();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.progressBar1 = new System.Windows.Forms.ToolStripProgressBar();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.openFileDialog2 = new System.Windows.Forms.OpenFileDialog();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnBrowNewIso
			// 
			this.btnBrowNewIso.Location = new System.Drawing.Point(245, 40);
			this.btnBrowNewIso.Name = "btnBrowNewIso";
			this.btnBrowNewIso.Size = new System.Drawing.Size(44, 20);
			this.btnBrowNewIso.TabIndex = 14;
			this.btnBrowNewIso.Text = "浏览";
			this.btnBrowNewIso.UseVisualStyleBackColor = true;
			this.btnBrowNewIso.Click += new System.EventHandler(this.BtnBrowNewIsoClick);
			// 
			// btnBrowOldIso
			// 
			this.btnBrowOldIso.Location = new System.Drawing.Point(244, 12);
			this.btnBrowOldIso.Name = "btnBrowOldIso";
			this.btnBrowOldIso.Size = new System.Drawing.Size(44, 20);
			this.btnBrowOldIso.TabIndex = 13;
			this.btnBrowOldIso.Text = "浏览";
			this.btnBrowOldIso.UseVisualStyleBackColor = true;
			this.btnBrowOldIso.Click += new System.EventHandler(this.BtnBrowOldIsoClick);
			// 
			// labNewIso
			// 
			this.labNewIso.Location = new System.Drawing.Point(4, 39);
			this.labNewIso.Name = "labNewIso";
			this.labNewIso.Size = new System.Drawing.Size(45, 21);
			this.labNewIso.TabIndex = 12;
			this.labNewIso.Text = "newIso";
			// 
			// labOldIso
			// 
			this.labOldIso.Location = new System.Drawing.Point(4, 12);
			this.labOldIso.Name = "labOldIso";
			this.labOldIso.Size = new System.Drawing.Size(45, 21);
			this.labOldIso.TabIndex = 11;
			this.labOldIso.Text = "oldIso";
			// 
			// btnMakePatch
			// 
			this.btnMakePatch.Location = new System.Drawing.Point(93, 78);
			this.btnMakePatch.Name = "btnMakePatch";
			this.btnMakePatch.Size = new System.Drawing.Size(96, 27);
			this.btnMakePatch.TabIndex = 10;
			this.btnMakePatch.Text = "生成补丁";
			this.btnMakePatch.UseVisualStyleBackColor = true;
			this.btnMakePatch.Click += new System.EventHandler(this.BtnMakePatchClick);
			// 
			// txtOldIso
			// 
			this.txtOldIso.Location = new System.Drawing.Point(55, 12);
			this.txtOldIso.Name = "txtOldIso";
			this.txtOldIso.Size = new System.Drawing.Size(182, 21);
			this.txtOldIso.TabIndex = 8;
			// 
			// txtNewIso
			// 
			this.txtNewIso.Location = new System.Drawing.Point(55, 39);
			this.txtNewIso.Name = "txtNewIso";
			this.txtNewIso.Size = new System.Drawing.Size(182, 21);
			this.txtNewIso.TabIndex = 9;
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
									this.progressBar1});
			this.statusStrip1.Location = new System.Drawing.Point(0, 107);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(294, 22);
			this.statusStrip1.TabIndex = 15;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// progressBar1
			// 
			this.progressBar1.AutoSize = false;
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(270, 16);
			this.progressBar1.Visible = false;
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.FileName = "openFileDialog1";
			// 
			// openFileDialog2
			// 
			this.openFileDialog2.FileName = "openFileDialog2";
			// 
			// IsoPatchMaker
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(294, 129);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.btnBrowNewIso);
			this.Controls.Add(this.btnBrowOldIso);
			this.Controls.Add(this.labNewIso);
			this.Controls.Add(this.labOldIso);
			this.Controls.Add(this.btnMakePatch);
			this.Controls.Add(this.txtOldIso);
			this.Controls.Add(this.txtNewIso);
			this.Name = "IsoPatchMaker";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "IsoPatchMaker 1.2";
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		
	}
}
