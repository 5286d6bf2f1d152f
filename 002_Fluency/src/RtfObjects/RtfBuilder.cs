/*
 * Accumulates RTF text in one StringBuilder. Each public append method returns the builder so
 * calls can be chained, and ToString returns everything appended so far.
 */
using System.Globalization;
using System.Text;

namespace RtfObjects
{
    /// <summary>
    /// Builds RTF markup piece by piece.
    /// </summary>
    public class RtfBuilder
    {
        private readonly StringBuilder rtf = new StringBuilder();

        public RtfBuilder(RtfOptions options)
        {
        }

        /// <summary>
        /// Appends the item's latent style exception entry, e.g.
        /// <c>\lsdsemihidden1 \lsdunhideused1 \lsdqformat1 \lsdpriority9 \lsdlocked0 heading 1;</c>.
        /// </summary>
        public RtfBuilder AppendStyleRestrictionItem(StyleRestrictionsItem item)
        {
            AppendControlWord("lsdsemihidden", item.Hidden ? 1 : 0);
            AppendControlWord("lsdunhideused", item.HideUntilUsed ? 1 : 0);
            AppendControlWord("lsdqformat", item.Important ? 1 : 0);
            AppendControlWord("lsdpriority", item.Priority);
            AppendControlWord("lsdlocked", item.Locked ? 1 : 0);
            AppendText(item.StyleName);
            rtf.Append(';');
            return this;
        }

        /// <summary>
        /// Writes a backslash, the word, the number in invariant digits and a space as the
        /// delimiter. For example, ("lsdpriority", 9) gives "\lsdpriority9 ".
        /// </summary>
        private void AppendControlWord(string word, int value)
        {
            rtf.Append('\\').Append(word).Append(value.ToString(CultureInfo.InvariantCulture)).Append(' ');
        }

        private void AppendText(string text)
        {
            if (text == null)
                return;
            foreach (char c in text)
            {
                if (c == '\\' || c == '{' || c == '}')
                    rtf.Append('\\').Append(c);
                else if (c < 0x20 || c == ';')
                    rtf.Append("\\'").Append(((int)c).ToString("x2"));
                else if (c > 0x7f)
                    rtf.Append("\\u").Append(((short)c).ToString(CultureInfo.InvariantCulture)).Append('?');
                else
                    rtf.Append(c);
            }
        }

        public override string ToString()
        {
            return rtf.ToString();
        }
    }
}
