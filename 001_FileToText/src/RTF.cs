/*
 * Converts RTF bytes to plain text by loading the markup into a RichTextBox, reading its Text and
 * trimming it.
 */
using WelneDex;
using System.Windows.Forms;
using System;

namespace FileToText
{
    public class RTF
    {
        public static GetTextResult GetRTF(byte[] data)
        {
            GetTextResult result = new GetTextResult();
            using (RichTextBox tempText = new RichTextBox())
            {
                string fileText = Utilities.GetStringFromByteArray(data);
                tempText.Rtf = fileText;

                result.Text = tempText.Text.Trim();
            }

            return result;
        }
    }
}
