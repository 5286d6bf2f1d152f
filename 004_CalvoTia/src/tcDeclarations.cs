// Stand-in for the licensed word-processing engine, which is not rebuilt: the engine tables that CRtfr fills.
using System;

namespace TableCs2
{
  /// <summary>
  /// The engine tables that the RTF reader fills: groups, pictures, frames, styles, lists and bullets.
  /// </summary>
  internal class tcDeclarations
  {
    /// <summary>
    /// Clears the bits of mask in flags and leaves the rest. For example, flags 0b1011 with mask
    /// 0b0011 gives 0b1000.
    /// </summary>
    internal static void ResetUintFlag(ref int flags, int mask)
    {
      flags &= ~mask;
    }

    public class ClsForm
    {
    }

    /// <summary>State of one RTF read: the input, the current word and the group stack.</summary>
    public class ClsRtf
    {
      /// <summary>
      /// GetRtfWord reads the whole RTF input from this string, and InBufPos is the index of the
      /// next unread character.
      /// </summary>
      public string InBuf = "";
      public int InBufPos;

      /// <summary>
      /// Starts with one entry for level 0. On '{', GetRtfWord doubles the array when GroupLevel
      /// reaches its length, then copies the parent entry into the new level.
      /// </summary>
      public StrRtfGroup[] group = new StrRtfGroup[1];
      public int GroupLevel;
      public bool GroupBegin, GroupEnd, IsControlWord;
      public string CurWord = "";
      /// <summary>
      /// IntParam is 0 when there is no numeric parameter or it fails to parse, because TryParse
      /// writes 0 on failure. WordLen is CurWord.Length.
      /// </summary>
      public int WordLen, IntParam;
      public string param = "";

      public string OutBuf = "";
      public int OutBufLen;
      public bool OutBufHasUnicode;

      public StrRtfSect sect;
      public int TextBoxParaFID, PictFID, pict, flags, flags2;
      public string FieldCode;
      public bool InXml, ListRead, InContainer;
    }

    /// <summary>Section layout; measures in inches.</summary>
    public struct StrRtfSect
    {
      /// <summary>
      /// COp.InchesToTwips turns these into twips at 1440 per inch; for example, 1.25 inches gives
      /// 1800.
      /// </summary>
      public double LeftMargin, RightMargin, PprWidth, PprHeight, ColumnSpace;
      public bool IsPortrait;
      public int columns;
    }

    public struct StrRtfShape
    {
      public int type, OrigType, align, FrmFlags, FrmFlags2, WrapType, width, height, x, y, ZOrder;
      public int BackColor, LineColor, FillPattern, FillOpacity, LineOpacity, LineWdth;
      public int DistFromTextLeft, DistFromTextRight, ShapeId, NextShapeId;
    }

    public struct StrFrameInfo
    {
      public int x, y, width, height, DistFromTextLeft, DistFromTextRight, ZOrder;
    }

    public struct StrTab
    {
    }

    /// <summary>The formatting in force inside one RTF group; a new group starts as a copy of its parent.</summary>
    public struct StrRtfGroup
    {
      /// <summary>
      /// Copying a group to a child level copies value fields. The class and array fields (rtf,
      /// RtfSID) stay shared, so writes into RtfSID elements are seen by every level.
      /// </summary>
      public ClsRtf rtf;
      public StrRtfShape shape;
      public StrFrameInfo ParaFrameInfo;
      public int TextBoxMargin, FrmFlags, FrmFlags2, style, AuxId, offset, FieldId;
      public int gflags, gflags2, ParaStyId, CharStyId, NextStyId;
      public int MaxRtfSID;
      /// <summary>
      /// GetRtfGroup always returns level 0, whose RtfSID is the document map.
      /// </summary>
      public int[] RtfSID;
      public string TypeFace, TypeFaceDB, TypeFaceHi, TypeFaceCs;
      /// <summary>
      /// PointSize2 is in half points. SetRtfFontDefault sets 24 for 12 pt, and GetRtfFontId
      /// multiplies it by 10, so 24 becomes a TwipsSize of 240.
      /// </summary>
      public int PointSize2, TextColor, TextBkColor, UlineColor, expand, CharScaleX, lang;
      public int LeftIndent, RightIndent, FirstIndent, flags, pflags, ParShading, flow;
      public int SpaceBefore, SpaceAfter, SpaceBetween, LineSpacing, ParaBkColor, ParaBorderColor, OutlineLevel;
      public int LeftIndentNoList, FirstIndentNoList, RtfLs, ListLvl;
      public StrBlt blt;
      public StrTab tab;
      /// <summary>
      /// GetRtfWord resets IgnoreCount to 0 for each new group instead of inheriting it.
      /// </summary>
      public int ParaMask, ParaMask2, StyleMask, CharMask, StyleOff, IgnoreCount;
    }

    public struct StrParaFrame
    {
      /// <summary>
      /// GetSlot reuses any slot with InUse false before growing the table.
      /// </summary>
      public bool InUse;
      public int OrigShapeType, ShapeType, pict, margin;
      public int DistFromTextLeft, DistFromTextRight, width, height, MinHeight;
      public int ParaY, OrgY, GroupY, x, OrgX, GroupX, ZOrder;
      public int BackColor, LineColor, FillPattern, FillOpacity, LineOpacity, LineWdth, flags, flags2, ShapeId, NextShapeId;
    }

    public struct StrRtfPict
    {
      public int type, MetaType, ImageType, align, width, height, OrigWidth, OrigHeight;
      public byte[] data;
      public object image;
      public IntPtr hMeta, pMem;
      public int CropLeft, CropRight, CropTop, CropBot, ScaleX, ScaleY, FormId, PictId;
      public bool IsHRule;
      public ClsForm form;
    }

    /// <summary>
    /// NewBltId treats two bullets as equal when NumberType, ls and lvl all match. Id 0 is never
    /// handed out, because it means no bullet.
    /// </summary>
    public struct StrBlt
    {
      public int NumberType, ls, lvl;

      /// <summary>
      /// Returns an unchanged copy.
      /// </summary>
      public StrBlt init()
      {
        return this;
      }
    }

    public struct StrList
    {
      public bool InUse;
      /// <summary>
      /// IsSameList first requires equal LevelCount and non-null level arrays, then reads the first
      /// LevelCount entries of each.
      /// </summary>
      public int LevelCount, TmplId, flags, id, RtfId;
      public string name;
      public StrListLevel[] level;
    }

    public struct StrListLevel
    {
      /// <summary>
      /// IsSameList compares every field here except FontStylesOff, StyleMask and CharMask, and it
      /// also compares the level text.
      /// </summary>
      public int NumType, FontId, FontStylesOff, StyleMask, CharMask, start, flags, ParaStyId, CharAft, MinIndent;
      /// <summary>Level text; text[0] holds its length.</summary>
      public char[] text;

      /// <summary>
      /// Gives text 50 chars. text[0] holds the length and starts at 0, which leaves room for 49
      /// characters. Called on a variable, it sets that variable's array and returns a copy sharing
      /// it.
      /// </summary>
      public StrListLevel init()
      {
        text = new char[50];
        return this;
      }
    }

    /// <summary>A character format, or a picture or control when PictType is set.</summary>
    public struct StrFont
    {
      /// <summary>
      /// GetRtfFontId reuses a record only when it is InUse, PictType is 0, and TwipsSize, style
      /// and TypeFace (case-insensitive) all match.
      /// </summary>
      public bool InUse, rtlch;
      public string TypeFace;
      public int TwipsSize;
      public int ParaFID, FrameType, PictType, PictWidth, PictHeight, MetaType, ImageType, ObjectType;
      public int style, AuxId, PictAlign, offset, CropLeft, CropRight, CropTop, CropBot, OrigPictWidth, OrigPictHeight;
      public int ScrWidth, ScrHeight;
      public byte[] PictData;
      public object image;
      public IntPtr hMeta, pMem;
      public int flow, FieldId;
      public string FieldCode;
      public ClsForm form;
      public int bmWidth, bmHeight;
    }

    /// <summary>
    /// COp.NewStyleId creates these with next and RtfLs set to -1 instead of the default 0.
    /// </summary>
    public struct StrStyleId
    {
      public bool InUse;
      public int type, RtfIndex, next;
      public string name, TypeFace, TypeFaceDB, TypeFaceHi, TypeFaceCs;
      public int FontFamily, TwipsSize, style, TextColor, TextBkColor, UlineColor, expand, CharScaleX, offset, lang;
      public int LeftIndentTwips, RightIndentTwips, FirstIndentTwips, ParaFlags, pflags, shading, ParaFlow;
      public int SpaceBefore, SpaceAfter, SpaceBetween, LineSpacing, ParaBkColor, ParaBorderColor, OutlineLevel;
      public int LeftIndentNoList, FirstIndentNoList, x, y, width, height, DistFromTextLeft, DistFromTextRight, ZOrder;
      public int FrmFlags, FrmFlags2, flags, BltId, RtfLs, lvl, ParaMask, ParaMask2, StyleMask, CharMask, TabId;
    }
  }
}
