/*
 * Walks a disc image's directory sectors in file order and turns each directory record into either
 * a path mapping or an output line. checkHeader finds the first sector-aligned record of the
 * expected shape and sets bUltraIso. extractLBA reads records one by one, using checkLBA and
 * checkBlockHeader to tell a directory's opening "." record from an entry, and addFileOrDir to
 * decode entries. Directory paths live in a dictionary keyed by the low 16 bits of each
 * directory's start sector, so a directory's entry in its parent must be read before its own
 * sector is reached. extractDirInfo repeats the walk to find where each directory's entries start
 * and end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections;


namespace LBAExtract
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Set by each walk from checkHeader: false when the first record found is 0x30 (48) bytes
        /// long, true for 0x22 (34). It picks the minimum record length and how far to skip past
        /// "." and "..".
        /// </summary>
        private bool bUltraIso = false;

        public Form1()
        {
            InitializeComponent();
        }

        private void btnBrow_Click(object sender, EventArgs e)
        {
            openFileDialog.FileName = "";
            openFileDialog.Filter = "PSP镜像文件(*.iso)|*.iso";
            DialogResult r = openFileDialog.ShowDialog();
            // Cancelling clears the path and disables extraction, so the button is enabled only
            // while a chosen path is shown.
            if (r == System.Windows.Forms.DialogResult.OK)
            {
                txtISO.Text = openFileDialog.FileName;
                btnExtract.Enabled = true;
            }
            else
            {
                txtISO.Text = "";
                btnExtract.Enabled = false;
            }
        }

        /// <summary>
        /// Returns the sorted "sector|size|offset|path" lines for every file entry, or null with a
        /// message when no record matches. The walk stops at the first byte that is not a valid
        /// record, at a directory start whose key is unknown, or at an entry addFileOrDir can't
        /// decode.
        /// </summary>
        public ArrayList extractLBA(string path)
        {
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            ArrayList l = new ArrayList();
            int nCurrByte = 0;
            string dir = "";
            Dictionary<int, string> dNumDir = new Dictionary<int, string>();

            // When a match is found, this first call leaves the stream at the matched record's
            // start.
            if (checkHeader(ref fs) == 0)
            {
                fs.Close();
                MessageBox.Show("不是标准的PSPISO镜像!");
                return null;
            }

            // The stream already sits on the match, so this second call reads the same 16 bytes at
            // once and returns the same kind without moving.
            if (checkHeader(ref fs) == 1)
            {
                bUltraIso = false;   
            }
            else
            {
                bUltraIso = true;
            }

            // Bytes 2–3 of the first record, read as a little-endian short, become the root's key.
            // Seeking back 4 returns to the record's length byte, so the loop sees this "." record
            // first.
            fs.Seek(2, SeekOrigin.Current);
            byte[] temp = new byte[2];
            fs.Read(temp, 0, 2);
            int fatherDirNum = BitConverter.ToInt16(temp, 0);

            dir = "\\";
            dNumDir.Add(fatherDirNum, dir);
            fs.Seek(-4, SeekOrigin.Current);
            // Each pass reads a record's length byte; zero bytes are padding at a sector's end and
            // are stepped over one at a time.
            while ((nCurrByte = fs.ReadByte()) != -1)
            {
                if (nCurrByte == 0) continue;

                // Records shorter than 48 bytes (34 under bUltraIso) end the walk; && binds
                // tighter than ||, so each layout is tested against its own threshold.
                if (!bUltraIso&&nCurrByte >= 48 || bUltraIso && nCurrByte >= 34)
                {
                    // checkLBA leaves the stream back on the length byte, so the helpers below
                    // read the record from its start.
                    if (checkLBA(ref fs))
                    {
                        if (checkBlockHeader(ref fs))
                        {
                            // Switches the current directory to the one whose key is at bytes 2–3
                            // of this "." record; an unknown key ends the walk.
                            fs.Seek(2, SeekOrigin.Current);

                            fs.Read(temp, 0, 2);
                            fatherDirNum = BitConverter.ToInt16(temp, 0);

                            try
                            {
                                dir = dNumDir[fatherDirNum];
                            }
                            catch (Exception)
                            {
                                break;
                            }
                            // The stream is at record start +4 here; skipping 64 or 92 lands at
                            // +68 = 2×34 or +96 = 2×48, just past fixed-size "." and ".." records.
                            if (bUltraIso)
                            {
                                fs.Seek(64, SeekOrigin.Current);
                            }
                            else
                            {
                                fs.Seek(92, SeekOrigin.Current);
                            }

                        }
                        else
                        {
                            // Any other record is an entry of the current directory; a decode
                            // failure ends the walk.
                            if (!addFileOrDir(ref fs, ref l, nCurrByte, ref dNumDir, dir))
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        break;//不再是LBA 直接跳出
                    }
                }
                else
                {
                    break;
                }
            }
            // Each line begins with an 8-digit uppercase hex sector, so sorting the strings orders
            // entries by start sector, then by size.
            l.Sort();
            fs.Close();

            return l;
        }

        //判断是否是LBA头
        private bool checkLBA(ref FileStream fs)
        {
            // Called one byte past the length byte: it reads record bytes 1–5, then seeks back 6
            // to the length byte. It accepts when bytes 1 and 5 are zero, bytes 2–4 are not all
            // zero, and byte 4 is below 0x10. The little-endian sector at bytes 2–5 then lies
            // between 1 and 0xFFFFF.
            byte[] block = new byte[5];
            fs.Read(block, 0, block.Length);
            fs.Seek(-6, SeekOrigin.Current);
            if (block[0] == 0 && block[4] == 0 && (block[1] != 0 || block[2] != 0 || block[3] != 0) && block[3] < 0x10)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 检查文件头
        /// </summary>
        /// <returns>0表示不匹配 1表示Nero 2表示UltraIso</returns>
        private int checkHeader(ref FileStream fs)
        {
            // Tests 16 bytes at each step; 16 read plus 2032 skipped keeps every test on a
            // 2048-byte boundary from the starting position.
            byte[] temp = new byte[16];
            //检查文件头
            while (fs.Read(temp, 0, 16) == 16)
            {
                // Requires length 0x30 or 0x22, and a sector at bytes 2–5 that fits in one byte,
                // with its big-endian copy in byte 9. The little-endian size at bytes 10–13 must
                // be 0x800 or 0x1800, i.e. 2048 or 6144 bytes.
                if (((temp[0] == 0x30 || temp[0] == 0x22) && (
                    temp[1] == 0x00 && temp[2] != 0x00 && temp[3] == 0x00 && temp[4] == 0x00 && temp[5] == 0x00 && temp[6] == 0x00 && temp[7] == 0x00 && temp[8] == 0x00 && temp[9] != 0x00 && temp[10] == 0x00)
                    && (temp[11] == 0x08 || temp[11] == 0x18) &&
                    (temp[12] == 0x00 && temp[13] == 0x00 && temp[14] == 0x00)
                    ) && temp[15] == 0x00
                   )
                {

                    fs.Seek(-16, SeekOrigin.Current);

                    if (temp[0] == 0x30)
                    {
                        return 1;
                    }
                    return 2;
                }
                else
                {
                    fs.Seek(2032, SeekOrigin.Current);
                }
            }

            // Fewer than 16 bytes left means no match; the stream is then at the end of the file.
            return 0;
        }

        private bool checkBlockHeader(ref FileStream fs)
        {
            // Only a record that starts on a 2048-byte boundary can open a directory.
            if (fs.Position % 2048 != 0)
            {
                return false;
            }

            byte[] temp = new byte[34];
            fs.Read(temp, 0, 34);
            fs.Seek(-34, SeekOrigin.Current);

            // A name length of 1 (byte 32) with a single zero name byte (byte 33) marks the "."
            // record. The stream is left where it was.
            if (temp[32] == 0x01 && temp[33] == 0x00)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <returns>false代表结束了</returns>
        private bool addFileOrDir(ref FileStream fs, ref ArrayList arrayListLBA, int blockSize, ref Dictionary<int, string> dNumDir, string fatherDir)
        {
            try
            {
                // blockSize is the record's length byte, so this reads the whole record from its
                // start and leaves the stream just past it for the loop's next length byte.
                byte[] block = new byte[blockSize];
                fs.Read(block, 0, blockSize);
                // A flags byte (25) of exactly 0x02 marks a subdirectory. It is stored under the
                // short at bytes 2–3 with the path fatherDir + name + "\\", and no output line is
                // written. A repeated key makes Add throw, which returns false.
                if (block[25] == 0x02)
                {
                    // A name longer than the record makes Array.Copy throw, which returns false.
                    int iLength = block[32];
                    byte[] tmp = new byte[iLength];
                    Array.Copy(block, 33, tmp, 0, iLength);
                    // Names are decoded with the system's default ANSI code page.
                    string dirName = Encoding.Default.GetString(tmp).Trim();
                    int currDirNum = BitConverter.ToInt16(block, 2);
                    dNumDir.Add(currDirNum, fatherDir + dirName + "\\");
                }
                else
                {
                    // Sector (bytes 2–5) and size (bytes 10–13) become 8 uppercase hex digits.
                    // seek is the image offset of the sector field, record start + 2: a 48-byte
                    // record at 0x8060 leaves Position 0x8090, giving 0x8090 − 48 + 2 = 00008062.
                    string lba = BitConverter.ToInt32(block, 2).ToString("X8");
                    string length = BitConverter.ToInt32(block, 10).ToString("X8");
                    string seek = (fs.Position - blockSize + 2).ToString("X8");
                    int iLength = block[32];
                    byte[] tmp = new byte[iLength];
                    Array.Copy(block, 33, tmp, 0, iLength);
                    string fileName = Encoding.Default.GetString(tmp).Trim();

                    // Drops the ";1" version suffix, so "A.BIN;1" is listed as A.BIN.
                    if (fileName.EndsWith(";1"))
                    {
                        fileName = fileName.Substring(0, fileName.Length - 2);
                    }

                    arrayListLBA.Add(lba + "|" + length + "|" + seek + "|" + fatherDir + fileName);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void btnExtract_Click(object sender, EventArgs e)
        {

            // A null result means no record matched, so extraction stays off until another file is
            // chosen.
            ArrayList l = extractLBA(txtISO.Text);
            if (l == null)
            {
                btnExtract.Enabled = false;
            }
            else
            {
                StringBuilder sbText = new StringBuilder();
                string name = Path.GetFileNameWithoutExtension(txtISO.Text);
                string dir = Path.GetDirectoryName(txtISO.Text);
                // Writes <image name>_LBA.TXT into the image's folder, overwriting any earlier
                // copy, with one CRLF-terminated entry per line; this StreamWriter constructor
                // writes UTF-8.
                StreamWriter sw = new StreamWriter(dir + "\\" + name + "_LBA.TXT");
                foreach (string s in l)
                {
                    sbText.Append(s + "\r\n");
                }


                sw.Write(sbText.ToString());
                sw.Flush();
                sw.Close();
                MessageBox.Show(name + "_LBA.TXT导出完毕！");
            }
        }

        private void Form1DragDrop(object sender, DragEventArgs e)
        {
            // Only the first dropped file is used. The name test checks the last three letters,
            // ignoring case. Anything else is ignored and the current path is kept.
            string path = ((Array)e.Data.GetData(DataFormats.FileDrop)).GetValue(0).ToString();
            if (File.Exists(path) && path.ToLower().EndsWith("iso"))
            {
                txtISO.Text = path;
                btnExtract.Enabled = true;
            }
        }

        private void Form1DragEnter(object sender, DragEventArgs e)
        {
            // Any file drag is accepted here; DragDrop does the filtering.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.All;
            else
                e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Image offsets for one directory: nStartPosition is its first entry after "." and "..",
        /// and nEndPosition is just past the last entry read. nRest is the gap from there to the
        /// next "." record or to where the walk stopped.
        /// </summary>
        public class DirInfo {
            public int nStartPosition;
            public int nEndPosition;
            public int nRest;
        }

        /// <summary>
        /// PSPD1专用(读取目录信息)
        /// </summary>
        public Dictionary<string, DirInfo> extractDirInfo(string path)
        {
            Dictionary<string, DirInfo> lDirInfo = new Dictionary<string, DirInfo>();
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            ArrayList l = new ArrayList();
            int nCurrByte = 0;
            string dir = "";
            DirInfo currdi = null;
            int nStartPosition = 0;
            Dictionary<int, string> dNumDir = new Dictionary<int, string>();

            if (checkHeader(ref fs) == 0)
            {
                fs.Close();
                MessageBox.Show("不是标准的PSPISO镜像!");
                return null;
            }

            if (checkHeader(ref fs) == 1)
            {
                bUltraIso = false;
            }
            else
            {
                bUltraIso = true;
            }

            fs.Seek(2, SeekOrigin.Current);
            byte[] temp = new byte[2];
            fs.Read(temp, 0, 2);
            int fatherDirNum = BitConverter.ToInt16(temp, 0);

            dir = "\\";
            dNumDir.Add(fatherDirNum, dir);
            fs.Seek(-4, SeekOrigin.Current);
            while ((nCurrByte = fs.ReadByte()) != -1)
            {
                if (nCurrByte == 0) continue;

                if (!bUltraIso && nCurrByte >= 48 || bUltraIso && nCurrByte >= 34)
                {
                    if (checkLBA(ref fs))
                    {
                        if (checkBlockHeader(ref fs))
                        {

                            // A new "." record closes the previous directory. The stream is back
                            // on this record, so nRest is the padding after the last entry: an end
                            // of 0x8A40 and a record at 0x9000 give 0x5C0. fatherDirNum still
                            // holds the previous key and is updated only afterwards. Only the
                            // first DirInfo per path is kept.
                            if (nStartPosition > 0)
                            {
                                currdi.nEndPosition = nStartPosition;
                                currdi.nRest = (int)fs.Position - nStartPosition;
                                if (!lDirInfo.ContainsKey(dNumDir[fatherDirNum]))
                                {
                                    lDirInfo.Add(dNumDir[fatherDirNum], currdi);
                                }
                            }

                            fs.Seek(2, SeekOrigin.Current);

                            fs.Read(temp, 0, 2);
                            fatherDirNum = BitConverter.ToInt16(temp, 0);

                            try
                            {
                                dir = dNumDir[fatherDirNum];
                            }
                            catch (Exception)
                            {
                                break;
                            }
                            if (bUltraIso)
                            {
                                fs.Seek(64, SeekOrigin.Current);
                            }
                            else
                            {
                                fs.Seek(92, SeekOrigin.Current);
                            }


                            // The new directory's entries begin right after its "." and ".."
                            // records.
                            currdi = new DirInfo();
                            currdi.nStartPosition = (int)fs.Position;
                            nStartPosition = (int)fs.Position;
                        }
                        else
                        {
                            if (!addFileOrDir(ref fs, ref l, nCurrByte, ref dNumDir, dir))
                            {
                                currdi.nEndPosition = nStartPosition;
                                // After a failed decode the stream is usually a whole record past
                                // its start, so subtracting nCurrByte measures up to the failing
                                // record.
                                currdi.nRest = (int)fs.Position - nCurrByte - nStartPosition;
                                if (!lDirInfo.ContainsKey(dNumDir[fatherDirNum]))
                                {
                                    lDirInfo.Add(dNumDir[fatherDirNum], currdi);
                                }
                                break;
                            }
                            // Marks the end of the entry just decoded.
                            nStartPosition = (int)fs.Position;
                        }
                    }
                    else
                    {
                        // checkLBA left the stream on the length byte, so the gap runs up to the
                        // rejected record.
                        currdi.nEndPosition = nStartPosition;
                        currdi.nRest = (int)fs.Position - nStartPosition;
                        if (!lDirInfo.ContainsKey(dNumDir[fatherDirNum]))
                        {
                            lDirInfo.Add(dNumDir[fatherDirNum], currdi);
                        }
                        break;//不再是LBA 直接跳出
                    }
                }
                else
                {
                    // Here the stream is one byte past the rejected length byte, so nRest includes
                    // that byte.
                    currdi.nEndPosition = nStartPosition;
                    currdi.nRest = (int)fs.Position - nStartPosition;
                    if (!lDirInfo.ContainsKey(dNumDir[fatherDirNum]))
                    {
                        lDirInfo.Add(dNumDir[fatherDirNum], currdi);
                    }
                    break;
                }
            }
            fs.Close();

            return lDirInfo;
        }

    }
}
