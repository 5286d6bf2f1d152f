// Stand-in for the licensed word-processing engine, which is not rebuilt: the enums and constants CRtfr uses, with fixed values.
using System;

namespace CalvoTia
{
  namespace TE
  {
    enum SHAPE { TEXTBOX = 1 }
    /// <summary>
    /// Values follow declaration order: DEFAULT 0, LEFT 1, CELL 2.
    /// </summary>
    enum ALIGN { DEFAULT, LEFT, CELL }
    enum HA { TAB = 3 }
    /// <summary>
    /// PICT_IN_CELL and PICT_IN_TAB continue from the explicit 1, giving 2 and 3.
    /// </summary>
    enum SCP { PICT_IN_PARA = 1, PICT_IN_CELL, PICT_IN_TAB }
    /// <summary>
    /// Each member is a separate bit, so members can be combined. For example, TABLE_WRAP | TEXT is
    /// 0x900.
    /// </summary>
    [Flags] enum FRF { TABLE_WRAP = 0x100, AROUND_WRAP = 0x200, COLUMN_ABS = 0x400, TEXT = 0x800, FIRST_FRAGMENT = 0x1000 }
    [Flags] enum FRF2 { LEFT_WRAPPED = 1, RIGHT_WRAPPED = 2, OUTLINETEXT = 4 }
    [Flags] enum RTF2FLAGS { PICT_FRAGMENT = 1 }
    [Flags] enum TYPE { PICTURE = 0x100000 }
    enum FLOW { NORMAL }
    [Flags] enum STYLE { TA_LEFT = 1 }
    enum Fields { FILTER = 1 }
    enum STYPE { PARAGRAPH = 1, CHARACTER = 2 }
    [Flags] enum G1__ { CHARSTYLE = 1, NO_TEXTSTRUCT = 2, NO_NUMTEXT = 4 }
    [Flags] enum G2__ { SID_INFO = 1, OUTLINE_LEVEL = 2, HIDDEN = 4 }
    /// <summary>
    /// PrintError casts its code to Errs for the trace text, so only code 1 prints as a name; any
    /// other code prints as its number.
    /// </summary>
    enum Errs { NOMEMORY = 1 }
    enum SID { NORMAL = 1 }
    [Flags] enum SSF { CHARACTER = 1, OUTLINELVLSET = 2, STYLEHIDDEN = 4 }
    [Flags] enum PP { BULLET = 1 }
    enum BLT { TEXT = 23, HIERLIST = 100 }
    [Flags] enum CRM { TYPEFACE = 1 }
    [Flags] enum LF { OVERRIDE = 1, RTFID = 2 }
    [Flags] enum ITF9 { NO_RTF_GROWTH = 1 }
    [Flags] enum U__ { CENTER = 1, RIGHT = 2 }
    [Flags] enum BF { OLD = 4, HYBRID = 8, NO_RESTART = 16 }

    static class Constants
    {
      public const int PICTURE = 1, FORM = 2, DROPDOWNPICKER = 3;
      /// <summary>
      /// Covers bits 12 to 15.
      /// </summary>
      public const int PS_JOIN_MASK = 0xF000;
      /// <summary>
      /// Selects the low two bits; COp uses this mask as PFLAG_STYLES.
      /// </summary>
      public const int PFLAG_JUSTIFY_MASK = 3;
    }
  }
}
