using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using FileToText;
using Fluency;
using FluencyFlow.Core;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Tests
{
    public class FileToTextTests
    {
        private const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
        private const string A = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"";
        private const string P = "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";

        private const string Xliff = "<?xml version=\"1.0\"?><xliff version=\"1.2\"><file original=\"a.txt\" source-language=\"en-US\" target-language=\"de-DE\"><body>"
            + "<trans-unit id=\"1\"><source>Hello world</source></trans-unit><trans-unit id=\"2\" translate=\"no\"><source>Skip</source></trans-unit>"
            + "<trans-unit id=\"3\"><source>Ignored</source><seg-source><mrk mtype=\"seg\">Second</mrk></seg-source></trans-unit></body></file></xliff>";

        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        private static string Text(string text, string extension) => GetTextUtility.GetText(Bytes(text), extension).Text;

        private static string Normal(string text) => string.Join("\n", text.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l != ""));

        private static byte[] Zip(params object[] namesAndTexts)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipOutputStream zip = new ZipOutputStream(stream))
                {
                    for (int i = 0; i < namesAndTexts.Length; i += 2)
                    {
                        zip.PutNextEntry(new ZipEntry((string)namesAndTexts[i]));
                        byte[] data = namesAndTexts[i + 1] as byte[] ?? Bytes((string)namesAndTexts[i + 1]);
                        zip.Write(data, 0, data.Length);
                    }
                }
                return stream.ToArray();
            }
        }

        private static byte[] Ftfx(string text)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new XmlSerializer(typeof(FluencyTranslationFile)).Serialize(stream, new FluencyTranslationFile { SrcText = text, SrcLang = "eng", SrcLoc = "US", TarLang = "deu", TarLoc = "DE", SourceCount = 3 });
                return stream.ToArray();
            }
        }

        [Theory]
        [InlineData(".VCF", "greeting=Hello world\nfarewell=Goodbye", "Hello world\nGoodbye", GetTextResult.FileType.TXT)]
        [InlineData("rtf", @"{\rtf1\ansi Hello {\b bold} world.\par Second line.}", "Hello bold world.\nSecond line.", GetTextResult.FileType.RTF)]
        [InlineData("html", "<html><body><p>Hello &amp; welcome</p></body></html>", "Hello & welcome", GetTextResult.FileType.HTML)]
        [InlineData("inx", "<Doc><pcnt>c_Hello world</pcnt><pcnt>c_Second<?ACE 7?>line</pcnt></Doc>", "Hello world Second line", GetTextResult.FileType.INX)]
        [InlineData("mif", "<MIFFile 9.00>\n<TextFlow\n <Para\n  <ParaLine\n   <String `Hello world'>\n  > # end of ParaLine\n > # end of Para\n <Para\n  <ParaLine\n   <String `Second'>\n  > # end of ParaLine\n > # end of Para\n> # end of TextFlow\n", "Hello world\nSecond", GetTextResult.FileType.MIF)]
        [InlineData("po", "msgid \"\"\nmsgstr \"Content-Type: text/plain\"\n\nmsgid \"Hello world\"\nmsgstr \"Hallo Welt\"\n", "Hello world", GetTextResult.FileType.PO)]
        [InlineData("strings", "/* greeting */\n\"greeting\" = \"Hello world\";\n\"bye\" = \"Goodbye\";\n", "Hello world\nGoodbye", GetTextResult.FileType.STRINGS)]
        [InlineData("yml", "greeting: Hello world\nitems:\n  - One\n  - Two\n", "Hello world\nOne\nTwo", GetTextResult.FileType.YML)]
        [InlineData("json", "{\"greeting\": \"Hello world\", \"items\": [\"One\", \"Two\"], \"count\": 3}", "Hello world\nOne\nTwo", GetTextResult.FileType.JSON)]
        [InlineData("resx", "<root><!-- <data name=\"c\"><value>Comment</value></data> --><data name=\"a\"><value>Hello world</value></data><data name=\"i\" type=\"System.Drawing.Bitmap\"><value>AAAA</value></data><data name=\"b\"><value>Second</value></data></root>", "Hello world\nSecond", GetTextResult.FileType.RESX)]
        [InlineData("properties", "# comment\ngreeting = Hello world\nlong=first \\\n   second\n", "Hello world\nfirst second", GetTextResult.FileType.PROPERTIES)]
        [InlineData("rc", "#include \"res.h\"\nSTRINGTABLE\nBEGIN\n    IDS_HELLO \"Hello world\"\n    IDS_TAB \"Second\\tline\"\nEND\n", "Hello world\nSecond line", GetTextResult.FileType.RC)]
        [InlineData("ttx", "<Body><Tu><Tuv Lang=\"EN-US\">Hello <df Bold=\"on\">world</df></Tuv><Tuv Lang=\"DE-DE\">Hallo Welt</Tuv></Tu><Tu><Tuv Lang=\"EN-US\">Second</Tuv><Tuv Lang=\"DE-DE\">Zweite</Tuv></Tu></Body>", "Hello world\nSecond", GetTextResult.FileType.TTX)]
        [InlineData("srt", "1\n00:00:01,000 --> 00:00:02,000\nHello &amp;\nworld\n\n2\n00:00:03,000 --> 00:00:04,000\nSecond\n", "Hello & world\nSecond", GetTextResult.FileType.SRT)]
        [InlineData("vtt", "WEBVTT\n\n00:01.000 --> 00:02.000\nHello world\n\n00:03.000 --> 00:04.000\nSecond\n", "Hello world\nSecond", GetTextResult.FileType.VTT)]
        [InlineData("ass", "[Script Info]\nTitle: x\n\n[Events]\nFormat: Layer, Start, End, Style, Text\nDialogue: 0,0:00:01.00,0:00:02.00,Default,{\\b1}Hello, world\nDialogue: 0,0:00:03.00,0:00:04.00,Default,Second\n", "Hello, world\nSecond", GetTextResult.FileType.SSA)]
        [InlineData("stl", "00:00:01:00 , 00:00:02:00 , Hello world\n00:00:03:00 , 00:00:04:00 , Second\n", "Hello world\nSecond", GetTextResult.FileType.STL)]
        [InlineData("ttml", "<tt><body><div><p begin=\"1s\">Hello &amp; world</p><p>Second</p></div></body></tt>", "Hello & world Second", GetTextResult.FileType.TTML)]
        [InlineData("sub", "{0}{25}Hello world\n{26}{50}{y:i}Second\n", "Hello world\nSecond", GetTextResult.FileType.SUB)]
        [InlineData("sbv", "0:00:01.000,0:00:02.000\nHello world\n\n0:00:03.000,0:00:04.000\nSecond\n", "Hello world\nSecond", GetTextResult.FileType.SBV)]
        [InlineData("xliff", Xliff, "Hello world\nSecond", GetTextResult.FileType.XLIFF)]
        [InlineData("xml", "<root><title>Hello world</title><p>Bold <b>text</b> here</p><x translate=\"no\">Skip</x></root>", "Hello world\nBold {T0}text{T1} here", GetTextResult.FileType.XML)]
        [InlineData("svg", "<svg xmlns=\"http://www.w3.org/2000/svg\"><text x=\"1\">Hello <tspan>world</tspan></text><rect/><text>Second</text></svg>", "Hello {T0}world{T1}{T2}\nSecond", GetTextResult.FileType.SVG)]
        public void TextFormats(string extension, string input, string expected, GetTextResult.FileType type)
        {
            GetTextResult result = GetTextUtility.GetText(Bytes(input), extension);
            Assert.Equal(type, result.FileExtension);
            Assert.Equal(expected, Normal(result.Text));
        }

        [Fact]
        public void FluencyFileGivesItsSourceText()
        {
            GetTextResult result = GetTextUtility.GetText(Ftfx("Hello world\nSecond"), "ftfx");
            Assert.Equal(GetTextResult.FileType.FTFX, result.FileExtension);
            Assert.Equal("Hello world\nSecond", result.Text);
            Assert.Equal("", Text("not a Fluency file", "ftfx"));
        }

        [Fact]
        public void IdmlReadsTheStories()
        {
            byte[] idml = Zip("mimetype", "application/vnd.adobe.indesign-idml-package",
                "Stories/Story_u1.xml", "<?xml version=\"1.0\"?><idPkg:Story xmlns:idPkg=\"x\"><Story><ParagraphStyleRange><CharacterStyleRange><Content>Hello world</Content></CharacterStyleRange><CharacterStyleRange><Content>Second</Content></CharacterStyleRange></ParagraphStyleRange></Story></idPkg:Story>",
                "Spreads/Spread_u2.xml", "<Spread><Content>Not a story</Content></Spread>");
            GetTextResult result = GetTextUtility.GetText(idml, "idml");
            Assert.Equal(GetTextResult.FileType.IDML, result.FileExtension);
            Assert.Equal("Hello world\nSecond", Normal(result.Text));
        }

        [Fact]
        public void HelpAndManualReadsEachTopic()
        {
            byte[] hmxz = Zip("project.hmxp", "<helpproject><title>Manual</title></helpproject>",
                "Topics/intro.xml", "<topic><body><para>Hello world</para></body></topic>",
                "Baggage/logo.png", "PNG");
            GetTextResult result = GetTextUtility.GetText(hmxz, "hmxz");
            Assert.Equal(GetTextResult.FileType.HMXZ, result.FileExtension);
            Assert.Equal(new[] { "Hello world", "Manual" }, Normal(result.Text).Split('\n').OrderBy(l => l));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void XlsxReadsSharedStringsAndFlagsAmazonSheets(bool amazon)
        {
            string extra = amazon ? "<si><t>Parent SKU</t></si><si><t>ASINS do not change</t></si><si><t>GCID, UPC</t></si>" : "";
            byte[] xlsx = Zip("[Content_Types].xml", "<Types/>",
                "xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>Hello world</t></si><si><t> </t></si><si><r><t>Rich</t></r></si><si><t>Second</t></si>" + extra + "</sst>",
                "xl/worksheets/sheet1.xml", "<worksheet><sheetData><row><c><v>42</v></c></row></sheetData></worksheet>");
            GetTextResult result = GetTextUtility.GetText(xlsx, "xlsx");
            Assert.Equal(GetTextResult.FileType.Excel, result.FileExtension);
            Assert.Equal(amazon, result.IsAmazonExcel);
            Assert.Equal("Hello world\nSecond" + (amazon ? "\nParent SKU\nASINS do not change\nGCID, UPC" : ""), Normal(result.Text));
        }

        [Fact]
        public void DocxReadsParagraphsOncePerLine()
        {
            string mc = "xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\"";
            byte[] docx = Zip("[Content_Types].xml", "<Types/>",
                "word/styles.xml", "<w:styles " + W + "><w:p><w:r><w:t>Style text</w:t></w:r></w:p></w:styles>",
                "word/footer1.xml", "<w:ftr " + W + "><w:p><w:r><w:t>Footer</w:t></w:r></w:p></w:ftr>",
                "word/document.xml", "<w:document " + W + " " + A + " " + mc + "><w:body>"
                    + "<w:p><w:r><w:t xml:space=\"preserve\">Hello </w:t></w:r><w:r><w:t>world</w:t></w:r></w:p><w:p/>"
                    + "<w:p><w:r><w:t>Before</w:t></w:r><w:r><mc:AlternateContent><mc:Choice><w:txbxContent><w:p><w:r><w:t>In a box</w:t></w:r></w:p></w:txbxContent></mc:Choice>"
                    + "<mc:Fallback><w:txbxContent><w:p><w:r><w:t>In a box</w:t></w:r></w:p></w:txbxContent></mc:Fallback></mc:AlternateContent></w:r><w:r><w:t> after</w:t></w:r></w:p>"
                    + "<w:p><w:r><a:graphic><a:p><a:r><a:t>Shape text</a:t></a:r></a:p></a:graphic></w:r></w:p></w:body></w:document>");
            GetTextResult result = GetTextUtility.GetText(docx, "docx");
            Assert.Equal(GetTextResult.FileType.DOCX, result.FileExtension);
            Assert.Equal("Hello world\nBefore after\nIn a box\nShape text\nFooter", result.Text);
        }

        [Fact]
        public void PptxReadsSlidesInOrderAndDropsMasterPrompts()
        {
            string shape = "<p:sp><p:nvSpPr><p:nvPr>{0}</p:nvPr></p:nvSpPr><p:txBody><a:p><a:r><a:t>{1}</a:t></a:r></a:p></p:txBody></p:sp>";
            string Slide(string root, params string[] shapes) => "<p:" + root + " " + P + " " + A + "><p:cSld><p:spTree>" + string.Concat(shapes) + "</p:spTree></p:cSld></p:" + root + ">";
            byte[] pptx = Zip("[Content_Types].xml", "<Types/>",
                "ppt/presentation.xml", Slide("presentation", string.Format(shape, "", "Settings")),
                "ppt/slides/slide10.xml", Slide("sld", string.Format(shape, "", "Tenth")),
                "ppt/slides/slide2.xml", Slide("sld", string.Format(shape, "<p:ph type=\"title\"/>", "Second")),
                "ppt/theme/theme1.xml", "<a:theme " + A + "><a:p><a:r><a:t>Theme</a:t></a:r></a:p></a:theme>",
                "ppt/slideLayouts/slideLayout1.xml", Slide("sldLayout", string.Format(shape, "<p:ph type=\"title\"/>", "Click to edit"), string.Format(shape, "<p:ph type=\"ftr\"/>", "Footer"), string.Format(shape, "<p:ph idx=\"3\"/>", "Prompt"), string.Format(shape, "", "Drawn")));
            GetTextResult result = GetTextUtility.GetText(pptx, "pptx");
            Assert.Equal(GetTextResult.FileType.PPTX, result.FileExtension);
            Assert.Equal("Second\nTenth\nFooter\nDrawn", result.Text);
        }

        [Fact]
        public void EmbeddedImagesAreReadWithOcr()
        {
            byte[] docx = Zip("word/document.xml", "<w:document " + W + "><w:body><w:p><w:r><w:t>Caption</w:t></w:r></w:p></w:body></w:document>",
                "word/media/image1.png", PdfOcrTests.Picture(ImageFormat.Png));
            GetTextResult result = GetTextUtility.GetText(docx, "docx", new List<string> { "eng" }, false, true);
            Assert.Equal("Caption\nQuick brown foxes jump", Normal(result.Text));
            Assert.True(result.IsOCRResult);
            Assert.Equal(1, result.ImageCount);
        }

        [Fact]
        public void DamagedDocxGivesAnEmptyResult()
        {
            byte[] docx = Zip("word/document.xml", "<w:document " + W + "><w:body><w:p><w:r><w:t>Hello</w:t></w:r></w:p></w:body></w:document>");
            GetTextResult result = GetTextUtility.GetText(docx.Take(docx.Length / 2).ToArray(), "docx");
            Assert.Equal(GetTextResult.FileType.DOCX, result.FileExtension);
            Assert.Equal("", result.Text);
        }

        [Fact]
        public void LanguagePairFromFtfxAndXliff()
        {
            WSTFile3 ftfx = GetTextUtility.GetLanguagePair(new WSTFile3 { Filename = "a.ftfx", OriginalFile = Ftfx("Hello world") });
            Assert.Equal(new object[] { "eng", "US", "deu", "DE", 3, 11 }, new object[] { ftfx.SrcLang, ftfx.SrcLoc, ftfx.TarLang, ftfx.TarLoc, ftfx.WordCount, ftfx.CharacterCount });
            WSTFile3 xliff = GetTextUtility.GetLanguagePair(new WSTFile3 { Filename = "a.sdlxliff", OriginalFile = Bytes(Xliff) });
            Assert.Equal(new[] { "ENG", "US", "DEU", "DE" }, new[] { xliff.SrcLang, xliff.SrcLoc, xliff.TarLang, xliff.TarLoc });
        }

        [Fact]
        public void UnknownExtensionGivesBlankTextAndNoType()
        {
            GetTextResult result = GetTextUtility.GetText(Bytes("Hello"), "xyz");
            Assert.Equal("", result.Text);
            Assert.Equal(GetTextResult.FileType.None, result.FileExtension);
        }
    }
}
