// Stand-in for the licensed word-processing engine, which is not rebuilt: the base operation class and document state that CRtfr needs.
using System;
using System.Diagnostics;
using tc = TableCs2.tcDeclarations;

namespace CalvoTia
{
  namespace TE
  {
    /// <summary>The document tables of one editor instance.</summary>
    internal class TerState
    {
      public tc.StrParaFrame[] ParaFrame = new tc.StrParaFrame[0];
      public tc.StrFont[] TerFont = new tc.StrFont[0];
      public tc.StrStyleId[] StyleId = new tc.StrStyleId[0];
      public tc.StrBlt[] TerBlt = new tc.StrBlt[0];
      public tc.StrList[] list = new tc.StrList[0];
      public int TotalParaFrames, TotalFonts, TotalSID, TotalBlts, TotalLists;
      public int RtfParaFID, RtfInput, TerFlags9;
    }

    /// <summary>
    /// Base of the engine's operation classes: the document state and the unit and table helpers they share.
    /// </summary>
    internal class COp
    {
      protected const int PT2TWIPS = 20;
      protected const int PFLAG_STYLES = Constants.PFLAG_JUSTIFY_MASK;
      private const int SCREEN_DPI = 96;

      protected TerState e = new TerState();

      protected bool True(int value) { return value != 0; }
      protected bool True(bool value) { return value; }
      protected bool True(string value) { return !string.IsNullOrEmpty(value); }
      protected bool False(int value) { return value == 0; }

      protected int InchesToTwips(double inches)
      {
        return (int)Math.Round(inches * 1440);
      }

      protected int MulDiv(int number, int numerator, int denominator)
      {
        if (denominator == 0)
          return -1;
        return (int)Math.Round((double)((long)number * numerator) / denominator, MidpointRounding.AwayFromZero);
      }

      protected int TwipsToScrX(int twips) { return MulDiv(twips, SCREEN_DPI, 1440); }
      protected int TwipsToScrY(int twips) { return MulDiv(twips, SCREEN_DPI, 1440); }

      protected int strcmpi(string a, string b)
      {
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>The array resized to count elements, or null when no memory is left.</summary>
      protected T[] ReAlloc<T>(T[] array, int count)
      {
        try
        {
          Array.Resize(ref array, count);
          return array;
        }
        catch (OutOfMemoryException)
        {
          return null;
        }
      }

      protected void PrintError(int code, string where)
      {
        Trace.TraceError("{0}: error {1} ({2})", where, code, (Errs)code);
      }

      /// <summary>The first free slot of a table from index first on, growing the table when full; -1 when it cannot grow.</summary>
      private int GetSlot<T>(ref T[] table, ref int total, int first, Func<T, bool> inUse)
      {
        if (total < first)
          total = first;
        for (int i = first; i < total; i++)
          if (!inUse(table[i]))
            return i;
        if (total >= table.Length)
        {
          T[] grown = ReAlloc(table, Math.Max(16, table.Length * 2));
          if (grown == null)
            return -1;
          table = grown;
        }
        return total++;
      }

      protected int GetParaFrameSlot() { return GetSlot(ref e.ParaFrame, ref e.TotalParaFrames, 0, f => f.InUse); }
      protected int GetStyleIdSlot() { return GetSlot(ref e.StyleId, ref e.TotalSID, 0, s => s.InUse); }
      protected int GetListSlot() { return GetSlot(ref e.list, ref e.TotalLists, 1, l => l.InUse); }
      protected int GetFontSlot() { return GetSlot(ref e.TerFont, ref e.TotalFonts, 0, f => f.InUse); }

      protected tc.StrStyleId NewStyleId()
      {
        return new tc.StrStyleId { next = -1, RtfLs = -1 };
      }

      /// <summary>The id of a bullet equal to blt, added when there is none yet. Id 0 means no bullet.</summary>
      protected int NewBltId(int hWnd, tc.StrBlt blt)
      {
        for (int i = 1; i < e.TotalBlts; i++)
          if (e.TerBlt[i].NumberType == blt.NumberType && e.TerBlt[i].ls == blt.ls && e.TerBlt[i].lvl == blt.lvl)
            return i;
        int id = GetSlot(ref e.TerBlt, ref e.TotalBlts, 1, b => true);
        if (id > 0)
          e.TerBlt[id] = blt;
        return id;
      }

      /// <summary>A tab table carries no stops of its own here, so every one is the default table, id 0.</summary>
      protected int NewTabId(int hWnd, tc.StrTab tab)
      {
        return 0;
      }

      protected bool IsSameList(tc.StrList a, tc.StrList b)
      {
        if (a.LevelCount != b.LevelCount || a.level == null || b.level == null)
          return false;
        for (int i = 0; i < a.LevelCount; i++)
        {
          tc.StrListLevel x = a.level[i], y = b.level[i];
          if (x.NumType != y.NumType || x.start != y.start || x.flags != y.flags || x.FontId != y.FontId
              || x.CharAft != y.CharAft || x.MinIndent != y.MinIndent || x.ParaStyId != y.ParaStyId)
            return false;
          if (x.text[0] != y.text[0] || new string(x.text, 1, x.text[0]) != new string(y.text, 1, y.text[0]))
            return false;
        }
        return true;
      }

      protected void FreeList(int list)
      {
        e.list[list] = new tc.StrList();
      }

      /// <summary>Sets the picture's size in screen units.</summary>
      protected void SetPictSize(int pict, int height, int width, bool redraw)
      {
        e.TerFont[pict].ScrHeight = height;
        e.TerFont[pict].ScrWidth = width;
      }

      /// <summary>No printer is attached, so printing uses the twips sizes as they are.</summary>
      protected void XlateSizeForPrt(int pict)
      {
      }

      /// <summary>Controls get no window of their own here (the editor runs without a window).</summary>
      protected void RealizeControl(int pict, object parent)
      {
      }
    }
  }
}
