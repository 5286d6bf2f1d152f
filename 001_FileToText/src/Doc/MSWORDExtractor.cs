using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OpenMcdf;

namespace FileToText.Doc
{
    /// <summary>
    /// Reads the plain text of a Word 97-2003 binary document: the compound file's WordDocument
    /// stream holds the FIB and the characters, the table stream holds the piece table (CLX).
    /// Cell and row ends stay as '\a'. A file that cannot be read gives an empty string.
    /// </summary>
    public class MSWORDExtractor : IDisposable
    {
        // Bytes 0x80-0x9F of compressed pieces that do not map to the same code point.
        private const string _compressedHighChars =
            "\u0080\u0081\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\u008D\u008E\u008F" +
            "\u0090\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\u009D\u009E\u0178";

        private RootStorage _storage;

        public MSWORDExtractor(string filename)
        {
            try
            {
                _storage = RootStorage.OpenRead(filename);
            }
            catch (Exception)
            {
                _storage = null;
            }
        }

        public string LoadText()
        {
            if (_storage == null) return "";
            try
            {
                byte[] wordDocument = ReadStream("WordDocument");
                if (BitConverter.ToUInt16(wordDocument, 0) != 0xA5EC) return "";
                ushort flags = BitConverter.ToUInt16(wordDocument, 0x0A);
                // fEncrypted
                if ((flags & 0x0100) != 0) return "";
                byte[] table = ReadStream((flags & 0x0200) != 0 ? "1Table" : "0Table");

                // FibBase (32 bytes), then csw and FibRgW97, cslw and FibRgLw97, cbRgFcLcb and FibRgFcLcb97.
                int pos = 32;
                pos += 2 + BitConverter.ToUInt16(wordDocument, pos) * 2;
                int rgLw = pos + 2;
                int ccpText = BitConverter.ToInt32(wordDocument, rgLw + 3 * 4);
                pos += 2 + BitConverter.ToUInt16(wordDocument, pos) * 4;
                int rgFcLcb = pos + 2;
                int fcClx = BitConverter.ToInt32(wordDocument, rgFcLcb + 33 * 8);
                int lcbClx = BitConverter.ToInt32(wordDocument, rgFcLcb + 33 * 8 + 4);

                // The CLX is a run of Prc (0x01) followed by one Pcdt (0x02) holding the PlcPcd.
                int clx = fcClx;
                while (table[clx] == 0x01)
                {
                    clx += 3 + BitConverter.ToInt16(table, clx + 1);
                }
                if (table[clx] != 0x02) return "";
                int lcbPlcPcd = BitConverter.ToInt32(table, clx + 1);
                int plcPcd = clx + 5;
                if (plcPcd + lcbPlcPcd > fcClx + lcbClx) return "";
                int pieces = (lcbPlcPcd - 4) / 12;

                StringBuilder text = new StringBuilder(ccpText);
                for (int i = 0; i < pieces; i++)
                {
                    int cpStart = BitConverter.ToInt32(table, plcPcd + i * 4);
                    int cpEnd = Math.Min(BitConverter.ToInt32(table, plcPcd + (i + 1) * 4), ccpText);
                    if (cpStart >= cpEnd) continue;
                    uint fcCompressed = BitConverter.ToUInt32(table, plcPcd + (pieces + 1) * 4 + i * 8 + 2);
                    int fc = (int)(fcCompressed & 0x3FFFFFFF);
                    if ((fcCompressed & 0x40000000) != 0)
                    {
                        fc /= 2;
                        for (int c = 0; c < cpEnd - cpStart; c++)
                        {
                            byte b = wordDocument[fc + c];
                            text.Append(b >= 0x80 && b <= 0x9F ? _compressedHighChars[b - 0x80] : (char)b);
                        }
                    }
                    else
                    {
                        text.Append(Encoding.Unicode.GetString(wordDocument, fc, (cpEnd - cpStart) * 2));
                    }
                }
                return PlainText(text.ToString());
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Keeps field results and drops field codes; paragraph, line and page breaks become new
        /// lines; anchors of pictures, notes and objects are dropped.
        /// </summary>
        private static string PlainText(string raw)
        {
            StringBuilder text = new StringBuilder(raw.Length);
            // One entry per open field: true once its separator is passed.
            Stack<bool> fields = new Stack<bool>();
            int hiddenFields = 0;
            foreach (char c in raw)
            {
                switch (c)
                {
                    case '\u0013':
                        fields.Push(false);
                        hiddenFields++;
                        continue;
                    case '\u0014':
                        if (fields.Count > 0 && !fields.Peek())
                        {
                            fields.Pop();
                            fields.Push(true);
                            hiddenFields--;
                        }
                        continue;
                    case '\u0015':
                        if (fields.Count > 0 && !fields.Pop()) hiddenFields--;
                        continue;
                }
                if (hiddenFields > 0) continue;
                switch (c)
                {
                    case '\r':
                    case '\v':
                    case '\f':
                        text.Append("\r\n");
                        break;
                    case '\u001E':
                        text.Append('-');
                        break;
                    case '\a':
                    case '\t':
                        text.Append(c);
                        break;
                    default:
                        if (c >= ' ') text.Append(c);
                        break;
                }
            }
            return text.ToString();
        }

        private byte[] ReadStream(string name)
        {
            using (CfbStream stream = _storage.OpenStream(name))
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        public void Dispose()
        {
            if (_storage != null)
            {
                _storage.Dispose();
                _storage = null;
            }
        }
    }
}
