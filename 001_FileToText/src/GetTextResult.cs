/*
 * Result record for one file: extracted text plus counts, flags and error details, with Text
 * starting empty and Pages starting as an empty list.
 */
using System.Collections.Generic;

namespace FileToText
{
    /// <summary>
    /// Text and facts gathered from one file by GetTextUtility.GetText.
    /// </summary>
    public class GetTextResult
    {
        /// <summary>
        /// None is zero, so a result whose type is never set reads as None. Excel is another name
        /// for the XLSX value, so the two compare equal.
        /// </summary>
        public enum FileType
        {
            None = 0,
            TXT, RTF, DOC, DOCX, PDF, XLSX, PPTX, HTML, INX, IDML, MIF, HMXZ, PO, STRINGS, YML, JSON, RESX, PROPERTIES, RC, TTX, XLIFF, FTFX, XML, SVG,
            JPG, TIF, GIF, PNG, BMP, MP3, WAV, WMA, MP4, WMV, AVI, SRT, VTT, SSA, STL, TTML, SUB, SBV,
            Excel = XLSX
        }

        public string Text { get; set; } = "";
        public FileType FileExtension { get; set; }
        public int ImageCount { get; set; }
        public int PageCount { get; set; }
        public bool IsOCRResult { get; set; }
        public List<OCRPage> Pages { get; set; } = new List<OCRPage>();
        public bool IsError { get; set; }
        public string ErrorData { get; set; }
        public bool IsAmazonExcel { get; set; }
        public bool IsMediaTranscription { get; set; }
        public double MediaLength { get; set; }
    }
}
