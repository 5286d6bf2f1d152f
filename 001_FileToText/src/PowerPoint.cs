using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using FileFormat.DAL.OfficeOpen;
using FileToText.FileClasses;
using WelneDex;

namespace FileToText
{
    /// <summary>
    /// Reads PPTX text through the shared Office Open reader, filtering placeholder paragraphs on
    /// masters and layouts.
    /// </summary>
    public class PowerPoint : OfficeOpenReader
    {
        public PowerPoint(byte[] data, bool doOCR, List<string> sourceLanguageCodes) : base(data, doOCR, sourceLanguageCodes) { }

        public static GetTextResult GetPPTX(byte[] data, bool doOCR, List<string>sourceLanguageCodes)
        {
            using (PowerPoint pptx = new PowerPoint(data, doOCR, sourceLanguageCodes))
            {
                // An unreadable package gives an empty result rather than an exception.
                if (pptx.Ready == false)
                    return new GetTextResult();
                return pptx.GetText();
            }

        }

        private static readonly ReadOnlyCollection<XNamespace> expected = new List<XNamespace>() { XNamespace.Get("http://schemas.openxmlformats.org/drawingml/2006/main") }.AsReadOnly();
        protected override ReadOnlyCollection<XNamespace> ExpectedParagraphNamespaces { get { return expected; } }

        /// <summary>
        /// parent should be the `p:sp` shape that holds the paragraph.
        /// </summary>
        /// <returns>true to keep the paragraph, false to skip it, null when undecided</returns>
        internal static bool? ParagraphOkInternal(XDocument xdoc, XElement parent)
        {
            // Related files which need nothing done: notesSlide, slide
            // Related files with formatting that needs to be located: slideMaster, notesMaster, handoutMaster, slideLayout
            // Other file types that may or may not need filtering: theme, viewProps

            if (xdoc.Root.Name.LocalName.IsNot("sldLayout", "notesMaster", "sldMaster", "handoutMaster"))
                return true;
            // Only master, layout and notes master files reach here; on them, a missing shape
            // leaves the choice to the caller.
            if (parent == null)
                return null;
            XElement nvPr = parent.XPathSelectElement("p:nvSpPr/p:nvPr", Namespaces.RESOLVER);
            if (nvPr == null)
                return true;
            // Shapes drawn by the user on a master or layout are real content and are kept.
            if ((bool?)nvPr.Attribute("userDrawn") == true)
                return true;
            string type = (from XAttribute attrib in (System.Collections.IEnumerable)nvPr.XPathEvaluate("p:ph/@type", Namespaces.RESOLVER) select attrib.Value).FirstOrDefault();
            ST_PlaceholderType pht;
            // An unknown or absent placeholder type is kept only when the placeholder has no idx
            // either.
            if (type == null || !Enum.TryParse<ST_PlaceholderType>(type, out pht))
                return (from XAttribute attrib in (System.Collections.IEnumerable)nvPr.XPathEvaluate("p:ph/@idx", Namespaces.RESOLVER)
                        select (uint?)attrib).FirstOrDefault() == null;
            switch (pht)
            {
                // Text placeholders on masters and layouts are template prompts, which the slides
                // fill in themselves.
                case ST_PlaceholderType.body:
                case ST_PlaceholderType.ctrTitle:
                case ST_PlaceholderType.subTitle:
                case ST_PlaceholderType.tbl:
                case ST_PlaceholderType.title:
                    return false;

                // Graphic placeholders hold prompt text only.
                case ST_PlaceholderType.chart:
                case ST_PlaceholderType.clipArt:
                case ST_PlaceholderType.dgm:
                case ST_PlaceholderType.pic:
                case ST_PlaceholderType.sldImg:
                    return false;

                case ST_PlaceholderType.media:
                case ST_PlaceholderType.obj:
                    return null;

                // Date, footer, header and slide number placeholders show their master text on
                // slides, so it is kept.
                case ST_PlaceholderType.dt:
                case ST_PlaceholderType.ftr:
                case ST_PlaceholderType.hdr:
                case ST_PlaceholderType.sldNum:
                    return true;
                default:
                    return null;
            }
        }

        protected override bool ParagraphOk(XDocument xdoc, XElement item)
        {
            // The nearest enclosing shape decides; an undecided result is treated as keep.
            bool? rc = ParagraphOkInternal(xdoc, item.Ancestors(Namespaces.GetPName("sp")).FirstOrDefault());
            if (rc == null)
                return true;
            return rc.Value;
        }
        
        protected override string Subfolder { get { return "PPTX"; } }
        protected override string FileTypeRoot { get { return "ppt"; } }
        protected override bool IsPptx { get { return true; } }

        protected override bool ShouldSkip(string file)
        {
            // These are merely config files, too, in there own way, but they should be regarded as noise for this purpose.
            string bn = Path.GetFileName(file);
            // presentation.xml and tableStyles.xml hold settings, not text.
            if (bn == "presentation.xml" || bn == "tableStyles.xml")
                return true;
            return false;
        }
        
        /// <summary>
        /// theme.xml is not content, but calling `.Descendants()` yields `a:t` items from it (xlsx & pptx),
        /// so it has to be skipped explicitly.
        /// </summary>
        protected override bool ShouldSkip(XDocument xDoc)
        {
            return xDoc.Root.Name.LocalName == "theme";
        }

        private enum ST_PlaceholderType { body, chart, clipArt, ctrTitle, dgm, dt, ftr, hdr, media, obj, pic, sldImg, sldNum, subTitle, tbl, title }

    }
}
