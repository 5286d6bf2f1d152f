/*
 * Turns parsed RTF groups into picture, frame, style and list records. BuildRtfPicture fills a
 * TerFont slot from a picture description and applies scale and crop to its size.
 * BuildRtfPictFrame reads that record's type and size, ties the picture to a ParaFrame slot,
 * copies the shape's position, wrap and fill settings onto it, and marks the RTF state as inside a
 * picture fragment. UpdateRtfStylesheet runs at the end of each stylesheet entry: it reuses or
 * allocates a StyleId slot and records the RTF style number to slot mapping in the group's RtfSID
 * array. ReadRtfList reads a list-table destination word by word into a list of up to nine levels,
 * and FixStyleList later resolves list numbers left on styles that were read before the list
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using tc = TableCs2.tcDeclarations;

namespace CalvoTia
{
  namespace TE
  {
    internal partial class CRtfr : COp
    {

      /****************************************************************************
       * 
       *  CRtfr - Build RTF Picture Frame
       */
      internal bool BuildRtfPictFrame(ref tc.StrRtfGroup group, int pict)
      {
        // PictType, PictWidth and PictHeight are read from TerFont[pict] below, so the picture
        // record must already be built, as BuildRtfPicture does, before this runs.
        int paraId;
        int flags;
        tc.ClsRtf rtf = group.rtf;

        /* Initialize Paraframe */
        if (group.shape.type == (int)SHAPE.TEXTBOX)
        {
          // A text box reuses the frame slot already reserved in TextBoxParaFID instead of
          // allocating one, and only its original shape type is set here, so its other frame
          // fields keep their earlier values.
          paraId = rtf.TextBoxParaFID;
          e.ParaFrame[paraId].OrigShapeType = group.shape.OrigType;
        }
        else
        {
          // Any other shape gets a fresh slot; a negative result means none is free, and the
          // method returns false before touching the picture record.
          if ((paraId = GetParaFrameSlot()) < 0)
            return (false);
          e.ParaFrame[paraId] = new tc.StrParaFrame();
          e.ParaFrame[paraId].InUse = true;
          // New frames start 9 points from the text on each side, stored in twips, with no margin.
          e.ParaFrame[paraId].DistFromTextLeft = PT2TWIPS * 9;
          e.ParaFrame[paraId].DistFromTextRight = PT2TWIPS * 9;
          e.ParaFrame[paraId].margin= 0;
        }
        // The link is read back below, so every later step writes to the same frame slot that the
        // picture points at.
        e.TerFont[pict].ParaFID = paraId;

        /* Primary type */
        if (group.shape.align == (int)ALIGN.CELL)
          e.TerFont[pict].FrameType = (int)SCP.PICT_IN_CELL; /* the whole cell is the frame */
        else if (group.shape.align == (int)HA.TAB)
          e.TerFont[pict].FrameType = (int)SCP.PICT_IN_TAB;  /* the Tab stops define the frame */
        else
          e.TerFont[pict].FrameType = (int)SCP.PICT_IN_PARA; /* user defined */

        // If any bit of the mask 97 is set in the shape's frame flags, the frame type becomes
        // PICT_IN_PARA, overriding the cell and tab choices above.
        if (True(group.shape.FrmFlags & 97))
          e.TerFont[pict].FrameType = (int)SCP.PICT_IN_PARA; /* user defined */

        paraId = e.TerFont[pict].ParaFID;
        e.ParaFrame[paraId].pict = pict;

        // For plain pictures the shape's size replaces the picture size, and only text boxes carry
        // a margin.
        if (e.TerFont[pict].PictType == (int)Constants.PICTURE) 
        {
          e.TerFont[pict].PictWidth = group.shape.width;
          e.TerFont[pict].PictHeight = group.shape.height;

          if (group.shape.type == (int)SHAPE.TEXTBOX) 
            e.ParaFrame[paraId].margin = group.TextBoxMargin;
          else
            e.ParaFrame[paraId].margin = 0;
          e.ParaFrame[paraId].ShapeType = group.shape.type;
        }

        // A non-zero frame type also records the shape type, which covers objects that are not
        // plain pictures.
        if (e.TerFont[pict].FrameType != 0)
          e.ParaFrame[paraId].ShapeType = group.shape.type;

        // Frames other than text boxes enclose the picture plus the margin on both sides. For
        // example, a 2880-twip-wide picture with margin 0 gives a frame 2880 wide. Text boxes keep
        // the size they already had.
        if (group.shape.type != (int)SHAPE.TEXTBOX)
          e.ParaFrame[paraId].width = e.TerFont[pict].PictWidth + 2 * e.ParaFrame[paraId].margin;
        if (group.shape.type != (int)SHAPE.TEXTBOX)
          e.ParaFrame[paraId].height = e.TerFont[pict].PictHeight + 2 * e.ParaFrame[paraId].margin;

        // The minimum height starts equal to the computed height.
        e.ParaFrame[paraId].MinHeight = e.ParaFrame[paraId].height; 
        // Wrap type 1 adds TABLE_WRAP, and 3 or 5 add AROUND_WRAP. Types 2 and 4 are turned into
        // flags2 bits further down, and any other value adds nothing.
        flags = group.shape.FrmFlags;
        if (group.shape.WrapType == 1)
          flags |= ((int)FRF.TABLE_WRAP);
        else if(group.shape.WrapType==3 || group.shape.WrapType==5)
          flags |= ((int)FRF.AROUND_WRAP);

        // Current, original and group positions all start from the shape's coordinates.
        e.ParaFrame[paraId].ParaY = group.shape.y;
        e.ParaFrame[paraId].OrgY = group.shape.y;  
        e.ParaFrame[paraId].GroupY = group.shape.y;

        e.ParaFrame[paraId].x = group.shape.x;
        e.ParaFrame[paraId].OrgX = group.shape.x;
        e.ParaFrame[paraId].GroupX = group.shape.x;
        // With COLUMN_ABS only the current x is moved left by the section's left margin, which is
        // held in inches and converted to twips. OrgX and GroupX keep the unadjusted value.
        if (True(flags & (int)FRF.COLUMN_ABS))
          e.ParaFrame[paraId].x -= InchesToTwips(rtf.sect.LeftMargin);


        e.ParaFrame[paraId].ZOrder = group.shape.ZOrder;
        e.ParaFrame[paraId].BackColor = group.shape.BackColor;
        e.ParaFrame[paraId].FillPattern = group.shape.FillPattern;
        e.ParaFrame[paraId].FillOpacity = group.shape.FillOpacity;
        e.ParaFrame[paraId].LineOpacity = group.shape.LineOpacity;
        // The flags, including the wrap bits added above, replace the frame's flags, and text
        // boxes also get the TEXT bit.
        e.ParaFrame[paraId].flags = flags;
        if (group.shape.type == (int)SHAPE.TEXTBOX)
          e.ParaFrame[paraId].flags |= ((int)FRF.TEXT);
        // flags2 is replaced by the shape's value before the left and right wrap bits are ORed in,
        // so those bits come only from WrapType.
        e.ParaFrame[paraId].flags2 = group.shape.FrmFlags2;

        if (True(group.shape.WrapType == 2))
          e.ParaFrame[paraId].flags2 |= ((int)FRF2.LEFT_WRAPPED);
        if (True(group.shape.WrapType == 4))
          e.ParaFrame[paraId].flags2 |= ((int)FRF2.RIGHT_WRAPPED);

        // This tests the group's FrmFlags2, not the shape's. When OUTLINETEXT is set, line width,
        // colour and the distances from the text come from the shape and replace the 9-point
        // defaults.
        if (True(group.FrmFlags2 & ((int)FRF2.OUTLINETEXT)))
        {
          e.ParaFrame[paraId].LineWdth = group.shape.LineWdth;
          e.ParaFrame[paraId].LineColor = group.shape.LineColor;
          e.ParaFrame[paraId].BackColor = group.shape.BackColor;
          e.ParaFrame[paraId].FillOpacity= group.shape.FillOpacity;
          e.ParaFrame[paraId].LineOpacity= group.shape.LineOpacity;
          e.ParaFrame[paraId].ZOrder = group.shape.ZOrder;
          e.ParaFrame[paraId].DistFromTextLeft = group.shape.DistFromTextLeft;
          e.ParaFrame[paraId].DistFromTextRight = group.shape.DistFromTextRight;
        }

        e.ParaFrame[paraId].ShapeId = group.shape.ShapeId;
        e.ParaFrame[paraId].NextShapeId = group.shape.NextShapeId;

        // Height and width are converted from twips to screen units on their own axes before the
        // picture is sized, then the print size is derived.
        SetPictSize(pict,
                    TwipsToScrY(e.TerFont[pict].PictHeight),
                    TwipsToScrX(e.TerFont[pict].PictWidth), true);

        XlateSizeForPrt (pict); 
        // These RTF state flags tell the reader that a picture frame fragment has begun. PictFID
        // always names the frame, while RtfParaFID is set only for plain pictures.
        rtf.flags |= (int)FRF.FIRST_FRAGMENT;

        if (e.TerFont[pict].PictType == (int)Constants.PICTURE)
          e.RtfParaFID = paraId;

        rtf.flags2 |= (int)RTF2FLAGS.PICT_FRAGMENT;
        rtf.PictFID = paraId;
        return (true);
      } /* BuildRtfPictFrame */


      /**************************************************************************
       * 
       *  BuildRtfPicture - Build Ter Font Record for Upcoming Pict
       */
      internal bool BuildRtfPicture(ref tc.StrRtfGroup group, tc.StrRtfPict pic, int pict)
      {
        // Every path returns true, and the caller chooses the TerFont slot. The raw size, crops
        // and data are copied first, and the displayed size is derived afterwards.
        int PictType;
        tc.ClsRtf rtf = group.rtf;

        /* Initialize Record */
        e.TerFont[pict].InUse = true;
        e.TerFont[pict].PictType = pic.type;
        e.TerFont[pict].MetaType = pic.MetaType;
        e.TerFont[pict].ImageType = pic.ImageType;
        e.TerFont[pict].ObjectType = 0;
        // The picture style is the group's character style bits ORed with the PICTURE type bit.
        e.TerFont[pict].style = (int)TYPE.PICTURE | group.style;
        e.TerFont[pict].AuxId = group.AuxId;
        e.TerFont[pict].PictAlign = pic.align;
        e.TerFont[pict].PictData = pic.data;
        e.TerFont[pict].offset = group.offset;
        e.TerFont[pict].CropLeft = pic.CropLeft;
        e.TerFont[pict].CropRight = pic.CropRight;
        e.TerFont[pict].CropTop = pic.CropTop;
        e.TerFont[pict].CropBot = pic.CropBot;
        // The original size is stored before scaling and cropping, so OrigPictWidth and
        // OrigPictHeight keep the unscaled values.
        e.TerFont[pict].OrigPictWidth = pic.width;
        e.TerFont[pict].OrigPictHeight = pic.height;
        e.TerFont[pict].image = pic.image;
        e.TerFont[pict].hMeta = pic.hMeta;
        e.TerFont[pict].pMem = pic.pMem;

        // Pictures are always left-to-right with normal flow. Below, a default alignment becomes
        // LEFT when the group style carries TA_LEFT.
        e.TerFont[pict].rtlch = false;
        e.TerFont[pict].flow = (int)FLOW.NORMAL;

        /* no paragraph allignment for inline pictures */
        if ((e.TerFont[pict].PictAlign == (int)ALIGN.DEFAULT) && True(group.style & (int)STYLE.TA_LEFT))
          e.TerFont[pict].PictAlign = (int)ALIGN.LEFT;

        // A picture inside a field takes the group's field id, and the field code is copied only
        // when it is non-zero.
        if (True(group.FieldId)) 
        {
          /* bitmap is part of a field */
          e.TerFont[pict].FieldId = group.FieldId;
          if (True(rtf.FieldCode))
            e.TerFont[pict].FieldCode = rtf.FieldCode;
        }

        // The picture type selects the form, drop-down or picture branch below.
        PictType = e.TerFont[pict].PictType;


        /*** Calculate Scales from Crops ***/
        if (True(pic.ScaleY)) 
        {
          // Scales are percentages applied with MulDiv, and the crops are scaled with the size.
          // For example, height 2000 and CropTop 200 at ScaleY 50 become 1000 and 100. A scale of
          // zero leaves the values unscaled.
          pic.height = MulDiv(pic.height, pic.ScaleY, 100);
          pic.CropTop = MulDiv(pic.CropTop, pic.ScaleY, 100);
          pic.CropBot = MulDiv(pic.CropBot, pic.ScaleY, 100);
        }
 
        if (True(pic.ScaleX)) 
        {
          pic.width = MulDiv(pic.width, pic.ScaleX, 100);
          pic.CropLeft = MulDiv(pic.CropLeft, pic.ScaleX, 100);
          pic.CropRight = MulDiv(pic.CropRight, pic.ScaleX, 100);
        }

        /* adjust bitmap size for crops */
        if (pic.CropTop != 0)
          pic.height -= pic.CropTop;

        // Crops are subtracted after scaling: height 1000 with CropTop 100 and CropBot 50 leaves
        // 850. A negative crop enlarges the size.
        if (pic.CropBot != 0)
          pic.height -= pic.CropBot;

        if (pic.CropLeft != 0)
          pic.width -= pic.CropLeft;

        if (pic.CropRight != 0)
          pic.width -= pic.CropRight;

        // The scaled and cropped size becomes the picture's display size in twips.
        e.TerFont[pict].PictHeight = pic.height;
        e.TerFont[pict].PictWidth = pic.width;

        // A horizontal rule takes the width of one text column. For example, 8.5-inch paper with
        // 1-inch margins gives 6.5 inches, and two columns with a 0.5-inch gap give (6.5 - 0.5) /
        // 2 = 3 inches before conversion to twips.
        if (pic.IsHRule)
        {
          /* adjust Width for page width */
          double width = rtf.sect.PprWidth;
          // When the section is not portrait, the larger of paper width and height is used as the
          // width.
          if (!rtf.sect.IsPortrait)
            width = Math.Max(rtf.sect.PprWidth, rtf.sect.PprHeight);
          width = width - rtf.sect.LeftMargin - rtf.sect.RightMargin;
          if (rtf.sect.columns > 1)
            width = (width - (rtf.sect.columns - 1) * rtf.sect.ColumnSpace) / rtf.sect.columns;
          e.TerFont[pict].PictWidth = InchesToTwips(width);
        }

        /* create form structures for controls & realize */
        if (PictType == (int)Constants.FORM)
        {
          // A form control without a form object gets an empty one, so RealizeControl always has a
          // form to work on.
          if (pic.form == null)
            e.TerFont[pict].form = new tc.ClsForm();
          else
            e.TerFont[pict].form = pic.form;
          RealizeControl(pict, null);
          XlateSizeForPrt(pict);
        }
        else if (PictType == (int)Constants.DROPDOWNPICKER)
        {
          // The drop-down's form id replaces any field id set above, and the FILTER id decides
          // whether the control is realized.
          e.TerFont[pict].form = pic.form;
          e.TerFont[pict].FieldId = pic.FormId;

          // For the FILTER id the slot is only remembered in rtf.pict and is not realized or sized
          // here.
          if (e.TerFont[pict].FieldId == (int)Fields.FILTER)
            rtf.pict = pict; /* Filter Pictures Only */
          else
          {
            RealizeControl(pict, null);
            XlateSizeForPrt(pict);
          }
        }
        else
        {
          /* Pictures, HRR, MTF, WMF */
          e.TerFont[pict].bmWidth = pic.OrigWidth;
          // Other pictures keep the bitmap's original pixel size and are sized from their twips
          // size converted to screen units.
          e.TerFont[pict].bmHeight = pic.OrigHeight;
          SetPictSize(pict,
                      TwipsToScrY(e.TerFont[pict].PictHeight), 
                      TwipsToScrX(e.TerFont[pict].PictWidth), true);
          XlateSizeForPrt(pict);
        }

        // The chosen slot is recorded in the picture description.
        pic.PictId = pict;
        return (true);
      }

      /// <summary>
      /// Returns false only when the style map cannot grow or no style slot is free. Every other
      /// path, including skipped entries, returns true.
      /// </summary>
      internal bool UpdateRtfStylesheet(tc.ClsRtf rtf)
      {
        /*--------------------------------------------------------------------------
         * 
         * Description: End of Stylesheet (full or destin) -- Create a new RTF Stylesheet, 
         *              if needed.  Update Terminal unless it's a previous sid.
         */

        int i, GroupLevel;
        int type = (int)STYPE.PARAGRAPH;
        int index;
        // rtfgroup owns the RtfSID map from RTF style numbers to StyleId slots, and GroupLevel
        // receives its level for the write-back when the map grows.
        tc.StrRtfGroup rtfgroup = GetRtfGroup(rtf, out GroupLevel);

        // Groups flagged with SID_INFO are skipped entirely, and their collected text stays in the
        // buffer.
        if (True(rtf.group[rtf.GroupLevel].gflags2 & (int)G2__.SID_INFO))
          return (true); /* B5.30 Ignore... no support for this sid info */

        /* Update Name */
        string name=rtf.OutBuf.Trim();
        // The style name is the trimmed collected text without one trailing ';', so "Heading 1;"
        // becomes "Heading 1". The buffer is then emptied for the next entry.
        int len = name.Length;
        if (len > 0 && name[len - 1] == ';')
          len--;
        name = name.Substring(0, len);

        rtf.OutBufLen = 0; 
        rtf.OutBuf = "";

        tc.StrRtfGroup group = rtf.group[rtf.GroupLevel];
        // A CHARSTYLE group defines a character style numbered by CharStyId, and any other group
        // defines a paragraph style numbered by ParaStyId.
        if (True(group.gflags & (int)G1__.CHARSTYLE))
          type = (int)STYPE.CHARACTER;


        if (type == (int)STYPE.PARAGRAPH)
          index = group.ParaStyId;
        else
          index = group.CharStyId;

        // Negative numbers and int.MaxValue cannot index the map, so such entries are dropped.
        if (index < 0 || index == int.MaxValue)
          return (true); /* style number out of range, ignore this entry */

        // The map grows to index + 1, and the new entries are set to -1. For example, with
        // MaxRtfSID 10 and index 14, entries 10 to 14 become -1 and MaxRtfSID becomes 15.
        if (index >= rtfgroup.MaxRtfSID)
        {
          /* extend array */
          if ((rtfgroup.RtfSID = ReAlloc(rtfgroup.RtfSID, index + 1)) == null)
          {
            PrintError((int)Errs.NOMEMORY, "UpdateRtfStyleSheet");
            return (false);
          }
          for (i = rtfgroup.MaxRtfSID; i <= index; i++)
            rtfgroup.RtfSID[i] = -1;

          rtfgroup.MaxRtfSID = index + 1;
          rtf.group[GroupLevel] = rtfgroup;
        }

        /* Existing ID... Overwrite with new information, unless it's 
         *  Normal (B4.23)
         */
        for (i = 0; i < e.TotalSID; i++)
          if (e.StyleId[i].InUse &&
              e.StyleId[i].type == type &&
              strcmpi(name, e.StyleId[i].name) == 0)
          {
            break;
          }

        /* Free Stylesheet Slot */
        if (i < e.TotalSID)
        {
          // An existing style of the same type and case-insensitive name is reused. Its record is
          // rewritten only when its slot is at most SID.NORMAL and RtfInput is below 2; otherwise
          // just the mapping is recorded.
          rtfgroup.RtfSID[index] = i;
          if (i > (int)SID.NORMAL || e.RtfInput >= 2) //Normal Style is at index 1 for RTF but newly added at 0 for Word2007+
            return (true);
        }
        else
        {
          // No match takes a fresh slot with a new record, and failure to find one ends the method
          // with false.
          if ((i = GetStyleIdSlot()) < 0)
            return (false);
          e.StyleId[i] = NewStyleId();
        }
        // The shared path records the slot and RTF number on both sides, so the map and the style
        // agree.
        e.StyleId[i].InUse = true;
        e.StyleId[i].type = type;
        e.StyleId[i].RtfIndex = index;
        rtfgroup.RtfSID[index] = i;

        /* Transfer Values to Style Record */
        e.StyleId[i].name = name;
        e.StyleId[i].next = group.NextStyId;
        e.StyleId[i].TypeFace = group.TypeFace;
        e.StyleId[i].TypeFaceDB = group.TypeFaceDB;
        e.StyleId[i].TypeFaceHi = group.TypeFaceHi;
        e.StyleId[i].TypeFaceCs = group.TypeFaceCs;
        e.StyleId[i].FontFamily = 0;
        // The size is PointSize2 times 10, so 24 is stored as 240.
        e.StyleId[i].TwipsSize = group.PointSize2 * 10;
        e.StyleId[i].style = group.style;
        e.StyleId[i].TextColor = group.TextColor;
        e.StyleId[i].TextBkColor = group.TextBkColor;
        e.StyleId[i].UlineColor = group.UlineColor;
        e.StyleId[i].expand = group.expand;
        e.StyleId[i].CharScaleX = group.CharScaleX;
        e.StyleId[i].offset = group.offset;
        e.StyleId[i].lang = group.lang;


        e.StyleId[i].LeftIndentTwips = group.LeftIndent;
        e.StyleId[i].RightIndentTwips = group.RightIndent;
        e.StyleId[i].FirstIndentTwips = group.FirstIndent;

        e.StyleId[i].ParaFlags = group.flags;
        // Only the paragraph flag bits in PFLAG_STYLES are kept on the style.
        e.StyleId[i].pflags = group.pflags & PFLAG_STYLES;
        e.StyleId[i].shading = group.ParShading;
        e.StyleId[i].ParaFlow = group.flow;
        e.StyleId[i].SpaceBefore = group.SpaceBefore;
        e.StyleId[i].SpaceAfter = group.SpaceAfter;
        e.StyleId[i].SpaceBetween = group.SpaceBetween;
        e.StyleId[i].LineSpacing = group.LineSpacing;

        e.StyleId[i].ParaBkColor = group.ParaBkColor;
        e.StyleId[i].ParaBorderColor = group.ParaBorderColor;

        e.StyleId[i].OutlineLevel = group.OutlineLevel;

        e.StyleId[i].LeftIndentNoList = group.LeftIndentNoList;
        e.StyleId[i].FirstIndentNoList = group.FirstIndentNoList;

        // Frame geometry and frame flags are copied only for paragraph styles read from XML input.
        if (rtf.InXml && type == (int)STYPE.PARAGRAPH)
        {
          e.StyleId[i].x = group.ParaFrameInfo.x;
          e.StyleId[i].y = group.ParaFrameInfo.y;
          e.StyleId[i].width = group.ParaFrameInfo.width;
          e.StyleId[i].height = group.ParaFrameInfo.height;
          e.StyleId[i].DistFromTextLeft = group.ParaFrameInfo.DistFromTextLeft;
          e.StyleId[i].DistFromTextRight = group.ParaFrameInfo.DistFromTextRight;
          e.StyleId[i].ZOrder = group.ParaFrameInfo.ZOrder;
          e.StyleId[i].FrmFlags = group.FrmFlags;
          e.StyleId[i].FrmFlags2 = group.FrmFlags2;
        }

        // Character styles have their flags replaced by CHARACTER, while paragraph styles keep the
        // flags already in the record. The outline-level and hidden bits are then ORed onto either
        // kind.
        if (type == (int)STYPE.CHARACTER)
          e.StyleId[i].flags = (int)SSF.CHARACTER;

        if (True(group.gflags2 & (int)G2__.OUTLINE_LEVEL))
          e.StyleId[i].flags |= (int)SSF.OUTLINELVLSET;

        if (True(group.gflags2 & (int)G2__.HIDDEN))
          e.StyleId[i].flags |= (int)SSF.STYLEHIDDEN;

        // A list number above 0 turns the group into a hierarchical bullet with a fresh bullet
        // record, which replaces any bullet it had.
        if (group.RtfLs > 0)
        {
          /* check for list overrides, style lists given priority */
          group.flags |= (int)PP.BULLET;
          group.blt = new tc.StrBlt().init();

          group.blt.NumberType = (int)BLT.HIERLIST;
        }
        // The RTF list number can be mapped only once the list table has been read; until then ls
        // is 0.
        if (rtf.ListRead)
          group.blt.ls = RtfLsToLsOr(rtf, group.RtfLs);
        else
          group.blt.ls = 0;

        group.blt.lvl = group.ListLvl;
        // A bullet record is created only when the group has the BULLET flag, whether that flag
        // was set here or earlier.
        if (True(group.flags & (int)PP.BULLET))
          e.StyleId[i].BltId = NewBltId(0, group.blt);
        // RtfLs is -1 once the list has been mapped. Otherwise the raw number is kept so that
        // FixStyleList can map it later.
        if (rtf.ListRead)
          e.StyleId[i].RtfLs = -1;
        else
          e.StyleId[i].RtfLs = group.RtfLs;
        // XML input always keeps the raw list number and also stores the list level.
        if (rtf.InXml)
        {
          e.StyleId[i].RtfLs = group.RtfLs;//otherwise test case styles.xml explicitly referring to style lvl no picked up
          e.StyleId[i].lvl = group.ListLvl;
        }
        e.StyleId[i].ParaMask = group.ParaMask;
        e.StyleId[i].ParaMask2 = group.ParaMask2;
        e.StyleId[i].StyleMask = group.StyleMask;
        e.StyleId[i].CharMask = group.CharMask;

        // The group's tab settings become a tab record referenced by the style.
        e.StyleId[i].TabId = NewTabId(0, group.tab);

        // group is a copy of the current group, so the flag and bullet changes above are stored
        // back into the group array.
        rtf.group[rtf.GroupLevel] = group;
        return (true);
      }

      /*
      *----------------------------------------------------------------------------
      *
      **  Description: FixStyleList - Fix List Ls -> Or to work with new FixListIfNewRTF()
      */

      internal bool FixStyleList(tc.ClsRtf rtf)
      {
        // This starting bullet record is replaced by each style's own record inside the loop.
        tc.StrBlt blt;
        int i, ls;
        blt = new tc.StrBlt().init();
        for (i = 0; i < e.TotalSID; i++)
        {
          // Only styles in use that still carry a raw list number above 0, left by
          // UpdateRtfStylesheet before the list table was read, are processed.
          if (!e.StyleId[i].InUse || e.StyleId[i].RtfLs <= 0)
            continue;

          // The style's current bullet record gets the mapped list number. If the number maps to
          // 0, the style is left as it was and keeps its raw RtfLs.
          int BltId = e.StyleId[i].BltId;
          blt = e.TerBlt[BltId];
          ls = e.StyleId[i].RtfLs;
          blt.ls = RtfLsToLsOr(rtf, ls);

          if (blt.ls == 0)
            continue;
          // A mapped list produces a new bullet record, and RtfLs is set to -1 so the style is not
          // processed again. The method always returns true.
          e.StyleId[i].BltId = NewBltId(0, blt);
          e.StyleId[i].ParaFlags |= (int)PP.BULLET;
          e.StyleId[i].RtfLs = -1;
        }
        return (true);
      }

      /*
      *----------------------------------------------------------------------------
      *
      **  Description: ReadRtfList - Read RTF List
      */ //  6.2.8.2 List Table pg 33
      internal int ReadRtfList(tc.ClsRtf rtf)
      {
        // Returns 0 once the group that was open on entry closes, 1 on a read failure, 2 when no
        // list slot is free, or any non-zero code from ProcessRtfControl.
        int i;
        int GroupLevel = rtf.GroupLevel;
        // DestLevel, LevelDest and ListDest hold the group levels where the list, the list level
        // and the level text started. A close below each level ends that part.
        int list = -1;
        int LevelCount = 0;
        int DestLevel = 0;
        bool InNumberText = false;
        bool LevelDesc = false;
        bool StartList = false;
        int ListLevel = 0;
        int ListDest = 0;
        int LevelDest = 0;
        // ch counts the characters of level text seen, including any past the 49 that are stored.
        int ch = 0;

        /* initialize blt variables */
        tc.StrList List = new tc.StrList();
        // ListLevel1 is the level being filled, and it is stored into the list when its listlevel
        // group closes.
        tc.StrListLevel ListLevel1 = new tc.StrListLevel().init();

        GroupLevel = rtf.GroupLevel;
        while (true)
        {
          if (!GetRtfWord(rtf))
            return (1); /* file input prob'ly error */

          if (rtf.GroupBegin)
          {
          }
          else if (rtf.GroupEnd)
          {
            // When the leveltext group closes, a trailing '\0' is dropped from TEXT levels with
            // more than 2 characters. The count in text[0] is then capped at ch - 1: with ch 3 and
            // a count of 5, the count becomes 2.
            if (rtf.GroupLevel < ListDest)
            {
              /* ensure not a single character */
              if (ListLevel1.NumType == (int)BLT.TEXT &&
                  ch > 2 && ListLevel1.text[ch - 1] == '\0')
                ch--;

              /*adjust for nonlevel text */
              if (ch > 0 && ch - 1 < ListLevel1.text[0])
                ListLevel1.text[0] = (char)(ch - 1);

              InNumberText = false;
            }
            // The list is stored only if a slot was found through listid. Without one it is
            // dropped when its group closes.
            if (StartList && rtf.GroupLevel < DestLevel)
            {
              if (list >= 0)
                e.list[list] = List;
              StartList = false;
              list = -1;
            }

            // Font settings come from the just-closed child group at GroupLevel + 1. A plain font
            // gives FontId 0.
            if (LevelDesc && (rtf.GroupLevel < LevelDest))
            {
              LevelDesc = false;
              if (IsRtfPlainFont(rtf, ref rtf.group[rtf.GroupLevel + 1]))
                ListLevel1.FontId = 0;
              else
              {
                if (ListLevel1.NumType == (int)BLT.TEXT && ListLevel1.text.Length >= 2)
                {
                  /* check for wingdings symbol */
                  char c = ListLevel1.text[1];
                  // A second character at or above PS_JOIN_MASK in a Wingdings typeface sets the
                  // other typefaces to Wingdings as well and marks the typeface as set.
                  if (c >= Constants.PS_JOIN_MASK &&
                     strcmpi(rtf.group[rtf.GroupLevel + 1].TypeFace, "Wingdings") == 0)
                  {
                    /* change character set */
                    rtf.group[rtf.GroupLevel + 1].TypeFaceDB = "Wingdings";
                    rtf.group[rtf.GroupLevel + 1].TypeFaceHi = "Wingdings";
                    rtf.group[rtf.GroupLevel + 1].TypeFaceCs = "Wingdings";
                    rtf.group[rtf.GroupLevel + 1].CharMask |= (int)CRM.TYPEFACE;
                  }
                }
                ListLevel1.FontId = GetRtfFontId(rtf, ref rtf.group[rtf.GroupLevel + 1]);
              }
              ListLevel1.FontStylesOff = rtf.group[rtf.GroupLevel + 1].StyleOff;
              ListLevel1.StyleMask = rtf.group[rtf.GroupLevel + 1].StyleMask;
              ListLevel1.CharMask = rtf.group[rtf.GroupLevel + 1].CharMask;
              List.level[ListLevel] = ListLevel1;

            }
            // Closing the group that was open on entry ends the read.
            if (rtf.GroupLevel < GroupLevel)
              break;
          }
          else if (rtf.IsControlWord)
          {
            // Each list starts with nine empty levels, and ListLevel starts at -1 so the first
            // listlevel word selects level 0.
            if (strcmpi(rtf.CurWord, "list") == 0)
            {
              List = new tc.StrList();
              StartList = true;
              DestLevel = rtf.GroupLevel;
              List.InUse = true;
              List.LevelCount = LevelCount = 9;
              List.level = new tc.StrListLevel[LevelCount];
              for (i = 0; i < LevelCount; i++)
                List.level[i] = new tc.StrListLevel().init();
              ListLevel = -1;/* for first level */
            }
            else if (strcmpi(rtf.CurWord, "listtemplateid") == 0)
            {
              List.TmplId = rtf.IntParam;
            }
            else if (strcmpi(rtf.CurWord, "listrestarthdn") == 0)
            {
              // A non-zero parameter marks the list with OVERRIDE.
              if (True(rtf.IntParam))
                List.flags |= (int)LF.OVERRIDE;
            }
            else if (strcmpi(rtf.CurWord, "listsimple") == 0 || strcmpi(rtf.CurWord, "listhybrid") == 0)
            {
              /* set number of levels */
              if (strcmpi(rtf.CurWord, "listhybrid") == 0)
                LevelCount = 9;
              else if (rtf.param == "0")
                LevelCount = 9;
              else
                LevelCount = 1;

              if (List.LevelCount != LevelCount)
              {
                List.level = new tc.StrListLevel[LevelCount];
                for (i = 0; i < LevelCount; i++)
                  List.level[i] = new tc.StrListLevel().init();
              }

              List.LevelCount = LevelCount;
            }
            else if (strcmpi(rtf.CurWord, "listname") == 0)
            {
              // Anything else inside the name group is skipped, and one trailing ';' is dropped
              // from the name.
              string name;
              /* ignore anything else within name  B4.00 */
              ReadRtfGroupText(rtf, out name);
              int len = name.Length;
              if (len > 0 && name[len - 1] == ';')
                name = name.Substring(0, len - 1); /* ignore ending ';' */
              List.name = name;
            }
            else if (strcmpi(rtf.CurWord, "listid") == 0)
            {
              // The id is kept as RtfId, while id itself may be changed below.
              List.id = List.RtfId = rtf.IntParam;
              List.flags |= (int)LF.RTFID; /* 5.26 RTFID */
              // Here && binds before ||. In this branch id is raised until no list in use has it
              // with a different template: ids 5 and 6 taken that way make 5 become 7. The search
              // then ends past TotalLists, so a new slot is always taken.
              if (e.RtfInput >= 2 && True(e.TerFlags9 & (int)ITF9.NO_RTF_GROWTH) || rtf.InContainer)
              {
                /* ensure unique list id */
                while (true)
                {
                  for (i = 1; i < e.TotalLists; i++)
                    if (e.list[i].InUse &&
                        e.list[i].id == List.id &&
                        e.list[i].TmplId != List.TmplId)
                      break;

                  if (i >= e.TotalLists)
                    break;
                  List.id++;
                }
              }
              else
              {
                // Otherwise an existing list is matched by same content and template without an
                // RTF id when RtfInput is at least 2, or else by id. Searches start at slot 1, so
                // slot 0 is never matched.
                if (e.RtfInput >= 2)
                {
                  /* check for identical list */
                  for (i = 1; i < e.TotalLists; i++)
                  {
                    if (e.list[i].InUse &&
                        False(e.list[i].flags & (int)LF.RTFID) &&
                        e.list[i].TmplId == List.TmplId &&
                        IsSameList(e.list[i], List))
                    {
                      break;
                    }
                  }
                }
                else
                {
                  for (i = 1; i < e.TotalLists; i++)
                    if (e.list[i].InUse && e.list[i].id == List.id)
                      break;
                }
              }
              // A matched list is freed and its slot reused, and a new slot is taken only when
              // nothing matched.
              if (i < e.TotalLists)
              {
                list = i;    /* overwrite found list */
                FreeList(list);
              }
              else if ((list = GetListSlot()) < 0)
                return (2);
            }

            /*** Levels ***/
            else if (strcmpi(rtf.CurWord, "listlevel") == 0)
            {
              // Levels past LevelCount are ignored, and so are the level words that follow them,
              // because of the range checks.
              ListLevel++;
              if (ListLevel >= 0 && ListLevel < LevelCount)
              {
                ListLevel1 = List.level[ListLevel];
                ListLevel1.start = 1;
                InNumberText = false;
                LevelDesc = true;
                LevelDest = rtf.GroupLevel;

                // Each level starts from the default font, with the size from style 0 when one is
                // set (240 gives 24). The masks are cleared so only the level's own character
                // settings are recorded.
                SetRtfFontDefault(rtf, rtf.group);
                /* If default point size spec'd, use it */
                if (e.TotalSID > 0 && e.StyleId[0].TwipsSize != 0)
                  rtf.group[rtf.GroupLevel].PointSize2 = e.StyleId[0].TwipsSize / 10;
                rtf.group[rtf.GroupLevel].StyleMask = 0; /* 13.04 Charmask */
                rtf.group[rtf.GroupLevel].CharMask = 0; /* 13.04 Charmask */
              }
            }
            else if (strcmpi(rtf.CurWord, "levelstartat") == 0)
            {
              if (ListLevel >= 0 && ListLevel < LevelCount)
                ListLevel1.start = rtf.IntParam;
            }
            else if (strcmpi(rtf.CurWord, "levelnfc") == 0)
            {
              if (ListLevel >= 0 && ListLevel < LevelCount)
                ListLevel1.NumType = rtf.IntParam;
            }
            else if (strcmpi(rtf.CurWord, "levelnfcn") == 0)
            {
              if (ListLevel >= 0 && ListLevel < LevelCount)
                ListLevel1.NumType = rtf.IntParam;
            }
            else if (strcmpi(rtf.CurWord, "leveljc") == 0)
            {
              if (ListLevel >= 0 && ListLevel < LevelCount)
              {
                // Justification bits are cleared first; 1 selects centre, 2 right, and any other
                // value leaves none set.
                tc.ResetUintFlag(ref ListLevel1.flags, Constants.PFLAG_JUSTIFY_MASK);
                if (rtf.IntParam == 1)
                  ListLevel1.flags |= (int)U__.CENTER;
                else if (rtf.IntParam == 2)
                  ListLevel1.flags |= (int)U__.RIGHT;
              }
            }
            else if (strcmpi(rtf.CurWord, "levelfollow") == 0)
            {
              if (ListLevel >= 0 && ListLevel < LevelCount)
                ListLevel1.CharAft = rtf.IntParam;
            }
            else if (strcmpi(rtf.CurWord, "levelindent") == 0)
            {
              if (ListLevel >= 0 && ListLevel < LevelCount)
                ListLevel1.MinIndent = rtf.IntParam;
            }
            else if (strcmpi(rtf.CurWord, "levelold") == 0)
            {
              if (ListLevel >= 0 && ListLevel < LevelCount && rtf.IntParam > 0)
                ListLevel1.flags |= (int)BF.OLD;
            }
            else if (strcmpi(rtf.CurWord, "levellegal") == 0)
            {
              if (ListLevel >= 0 && ListLevel < LevelCount && rtf.IntParam > 0)
                ListLevel1.flags |= (int)BF.HYBRID;
            }
            else if (strcmpi(rtf.CurWord, "levelnorestart") == 0)
            {
              if (ListLevel >= 0 && ListLevel < LevelCount)
                ListLevel1.flags |= (int)BF.NO_RESTART;
            }
            else if (strcmpi(rtf.CurWord, "s") == 0)
            {
              if (ListLevel >= 0 && ListLevel < LevelCount)
                ListLevel1.ParaStyId= rtf.IntParam;
            }
            else if (strcmpi(rtf.CurWord, "leveltext") == 0)
            {
              // NO_TEXTSTRUCT is set even for an out-of-range level, but text is captured only for
              // a level in range. The count restarts for each level text.
              rtf.group[rtf.GroupLevel].gflags |= (int)G1__.NO_TEXTSTRUCT;
              if (ListLevel >= 0 && ListLevel < LevelCount)
              {
                InNumberText = true;
                ListDest = rtf.GroupLevel;
                ch = 0;
              }
            }
            else if (strcmpi(rtf.CurWord, "levelnumbers") == 0)
            {
              /* fancy stuff like \'02\'00, ignore for *over-write* mode*/
              rtf.group[rtf.GroupLevel].gflags |= (int)G1__.NO_NUMTEXT;
            }
            else
            {
              // All other control words go to the general handler, and a non-zero result aborts
              // the read with that code.
              i = ProcessRtfControl(rtf);
              if (i != 0)
                return (i);
            }
          } /* End Control Word Section */
          else
          {
            // Level text takes the buffered characters and then the current word from IgnoreCount
            // on. Only the first 49 go into indices 0 to 48, while ch keeps counting.
            if (InNumberText)
            {
              if (rtf.OutBufLen > 0)
              {
                for (i = 0; i < rtf.OutBufLen; i++, ch++)
                {
                  if (ch < 49)
                    ListLevel1.text[ch] = rtf.OutBuf[i];
                }
              }

              i = rtf.group[rtf.GroupLevel].IgnoreCount; /* upCase test B4.38 */
              for (; i < rtf.WordLen; i++, ch++)
                if (ch < 49)
                  ListLevel1.text[ch] = rtf.CurWord[i];

              rtf.OutBuf = "";
              rtf.OutBufLen = 0;
              rtf.group[rtf.GroupLevel].IgnoreCount = 0;
              // A count of 50 or more is cut back to 49, for example 60 becomes 49, and the
              // terminator is written at that position.
              if (ch >= 50)
                ch = 49;

              ListLevel1.text[ch] = '\0';
            }
            else
            {
              /* discard the text */
              rtf.OutBuf = "";
              rtf.OutBufLen = 0;
              rtf.group[rtf.GroupLevel].IgnoreCount = 0;
              rtf.OutBufHasUnicode = false;
            }
          }
        }
        return (0);
      }
    }
  }
}
