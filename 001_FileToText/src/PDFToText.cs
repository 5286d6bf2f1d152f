using System;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf.parser;
using WelneDex;
using iTextSharp.text.pdf;

namespace FileToText
{
    /// <summary>
    /// Class to gather text from PDF files.
    /// </summary>
    public class PDFToText
    {
        /// <summary>
        /// Extract text from given PDF file.
        /// </summary>
        /// <param name="inFileName">PDF with searchable/gatherable text in it.</param>
        /// <returns>Text of all pages, or an empty string on failure.</returns>
        public string ExtractText(string inFileName)
        {
            // A marker is needed because blank-line paragraph breaks ("\n \n") must survive while
            // all other line breaks become spaces; the marker is turned back into "\n" at the end.
            string hiddenSeparator = "‡‡‡";
            StringBuilder text = new StringBuilder();
            try
            {
                using (PdfReader reader = new PdfReader(inFileName))
                {
                    for (int i = 1; i <= reader.NumberOfPages; i++)
                    {
                        ITextExtractionStrategy strategy = new SimpleTextExtractionStrategy();
                        string currentText = PdfTextExtractor.GetTextFromPage(reader, i, strategy);
                        string orig = currentText;
                        // This round-trips the text through the system ANSI code page. If that
                        // introduces a "?", which means a character was lost, the original
                        // extraction is kept instead.
                        currentText = Encoding.UTF8.GetString(Encoding.Convert(
                            Encoding.Default,
                            Encoding.UTF8,
                            Encoding.Default.GetBytes(currentText))) + " ";
                        if (currentText.Count(c => c == '?') > orig.Count(c => c == '?'))
                        {
                            text.Append(orig + " ");
                        }
                        else
                        {
                            text.Append(currentText);
                        }
                    }
                }
                // The order of replacements matters: two-character breaks must be handled before
                // single "\n" or "\r", or they would become double spaces.
                return text.ToString().
                    Replace("\n \n", hiddenSeparator).
                    Replace(" \n\r", " ").
                    Replace(" \r\n", " ").
                    Replace(" \n", " ").
                    Replace(" \r", " ").
                    Replace("\n\r", " ").
                    Replace("\r\n", " ").
                    Replace("\n", " ").
                    Replace("\r", " ").
                    Replace("- ", "").
                    Replace(hiddenSeparator, "\n");
            }
            catch
            {
            }
            return "";
        }

        private static int _numberOfCharsToKeep = 15;
    }
}
