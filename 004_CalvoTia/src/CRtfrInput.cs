// Stand-in for the licensed word-processing engine, which is not rebuilt: the RTF word reader and the other CRtfr members it would give.
using System.Globalization;
using System.Text;
using tc = TableCs2.tcDeclarations;

namespace CalvoTia
{
  namespace TE
  {
    internal partial class CRtfr
    {
      /// <summary>
      /// Reads the next RTF word into rtf: a group start or end, a control word (CurWord, param,
      /// IntParam) or a run of text (CurWord). A new group starts as a copy of its parent. Returns
      /// false at the end of the input.
      /// </summary>
      internal bool GetRtfWord(tc.ClsRtf rtf)
      {
        string input = rtf.InBuf;
        rtf.GroupBegin = rtf.GroupEnd = rtf.IsControlWord = false;
        rtf.CurWord = rtf.param = "";
        rtf.WordLen = rtf.IntParam = 0;

        while (rtf.InBufPos < input.Length && (input[rtf.InBufPos] == '\r' || input[rtf.InBufPos] == '\n'))
          rtf.InBufPos++;
        if (rtf.InBufPos >= input.Length)
          return false;

        char c = input[rtf.InBufPos++];
        if (c == '{')
        {
          rtf.GroupBegin = true;
          rtf.GroupLevel++;
          if (rtf.GroupLevel >= rtf.group.Length && (rtf.group = ReAlloc(rtf.group, rtf.group.Length * 2)) == null)
            return false;
          rtf.group[rtf.GroupLevel] = rtf.group[rtf.GroupLevel - 1];
          rtf.group[rtf.GroupLevel].IgnoreCount = 0;
        }
        else if (c == '}')
        {
          rtf.GroupEnd = true;
          rtf.GroupLevel--;
        }
        else if (c == '\\' && rtf.InBufPos < input.Length)
        {
          c = input[rtf.InBufPos];
          if (char.IsLetter(c))
          {
            int start = rtf.InBufPos;
            while (rtf.InBufPos < input.Length && char.IsLetter(input[rtf.InBufPos]))
              rtf.InBufPos++;
            rtf.CurWord = input.Substring(start, rtf.InBufPos - start);
            start = rtf.InBufPos;
            if (rtf.InBufPos < input.Length && input[rtf.InBufPos] == '-')
              rtf.InBufPos++;
            while (rtf.InBufPos < input.Length && char.IsDigit(input[rtf.InBufPos]))
              rtf.InBufPos++;
            rtf.param = input.Substring(start, rtf.InBufPos - start);
            int.TryParse(rtf.param, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out rtf.IntParam);
            if (rtf.InBufPos < input.Length && input[rtf.InBufPos] == ' ')
              rtf.InBufPos++;

            if (rtf.CurWord == "u" && rtf.param.Length > 0)
            {
              // a Unicode character, followed by one fallback character that is skipped
              rtf.CurWord = ((char)(ushort)(short)rtf.IntParam).ToString();
              rtf.param = "";
              rtf.IntParam = 0;
              if (rtf.InBufPos < input.Length && input[rtf.InBufPos] == '\\' && rtf.InBufPos + 1 < input.Length && input[rtf.InBufPos + 1] == '\'')
                rtf.InBufPos += 4;
              else if (rtf.InBufPos < input.Length && input[rtf.InBufPos] != '\\' && input[rtf.InBufPos] != '{' && input[rtf.InBufPos] != '}')
                rtf.InBufPos++;
            }
            else
              rtf.IsControlWord = true;
          }
          else if (c == '\'' && rtf.InBufPos + 2 < input.Length)
          {
            int code;
            int.TryParse(input.Substring(rtf.InBufPos + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code);
            rtf.CurWord = Encoding.GetEncoding(1252).GetString(new[] { (byte)code });
            rtf.InBufPos += 3;
          }
          else
          {
            rtf.InBufPos++;
            rtf.CurWord = c.ToString();
            rtf.IsControlWord = !(c == '\\' || c == '{' || c == '}');
          }
        }
        else
        {
          int start = rtf.InBufPos - 1;
          while (rtf.InBufPos < input.Length && "\\{}\r\n".IndexOf(input[rtf.InBufPos]) < 0)
            rtf.InBufPos++;
          rtf.CurWord = input.Substring(start, rtf.InBufPos - start);
        }
        rtf.WordLen = rtf.CurWord.Length;
        return true;
      }

      /// <summary>Reads the text of the current group up to its end; control words in it are skipped.</summary>
      internal void ReadRtfGroupText(tc.ClsRtf rtf, out string text)
      {
        StringBuilder sb = new StringBuilder();
        int level = rtf.GroupLevel;
        while (rtf.GroupLevel >= level && GetRtfWord(rtf))
        {
          if (!rtf.GroupBegin && !rtf.GroupEnd && !rtf.IsControlWord)
            sb.Append(rtf.CurWord);
        }
        text = sb.ToString();
      }

      /// <summary>Applies a formatting control word to the current group. Returns 0, or an abort code.</summary>
      internal int ProcessRtfControl(tc.ClsRtf rtf)
      {
        if (strcmpi(rtf.CurWord, "fs") == 0)
          rtf.group[rtf.GroupLevel].PointSize2 = rtf.IntParam;
        else if (strcmpi(rtf.CurWord, "plain") == 0)
          SetRtfFontDefault(rtf, rtf.group);
        return 0;
      }

      /// <summary>Resets the character formatting of the current group to the document default (12 pt, default face).</summary>
      internal void SetRtfFontDefault(tc.ClsRtf rtf, tc.StrRtfGroup[] group)
      {
        int level = rtf.GroupLevel;
        group[level].TypeFace = group[level].TypeFaceDB = group[level].TypeFaceHi = group[level].TypeFaceCs = null;
        group[level].PointSize2 = 24;
        group[level].style = 0;
        group[level].StyleOff = 0;
        group[level].expand = 0;
        group[level].offset = 0;
      }

      /// <summary>True when the group sets no face and no character style of its own.</summary>
      internal bool IsRtfPlainFont(tc.ClsRtf rtf, ref tc.StrRtfGroup group)
      {
        return string.IsNullOrEmpty(group.TypeFace) && group.style == 0 && group.CharMask == 0;
      }

      /// <summary>The id of the font record matching the group's face, size and style, added when there is none yet.</summary>
      internal int GetRtfFontId(tc.ClsRtf rtf, ref tc.StrRtfGroup group)
      {
        int size = group.PointSize2 * 10;
        for (int i = 0; i < e.TotalFonts; i++)
          if (e.TerFont[i].InUse && e.TerFont[i].PictType == 0 && e.TerFont[i].TwipsSize == size
              && e.TerFont[i].style == group.style && strcmpi(e.TerFont[i].TypeFace ?? "", group.TypeFace ?? "") == 0)
            return i;

        int font = GetFontSlot();
        if (font < 0)
          return 0;
        e.TerFont[font] = new tc.StrFont { InUse = true, TypeFace = group.TypeFace, TwipsSize = size, style = group.style };
        return font;
      }

      /// <summary>The document group, which owns the map from RTF style numbers to style slots (RtfSID).</summary>
      internal tc.StrRtfGroup GetRtfGroup(tc.ClsRtf rtf, out int level)
      {
        level = 0;
        return rtf.group[level];
      }

      /// <summary>The list slot for an RTF \ls number: lists are kept in the order they were read, from slot 1. 0 when there is none.</summary>
      internal int RtfLsToLsOr(tc.ClsRtf rtf, int ls)
      {
        if (ls > 0 && ls < e.TotalLists && e.list[ls].InUse)
          return ls;
        return 0;
      }
    }
  }
}
