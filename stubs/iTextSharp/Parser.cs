// Stand-in for iTextSharp 5 (iTextSharp.text.pdf.parser: content parsing, text extraction and page images),
// which is not served; the text and images of each page come from PdfPig.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Tokens;

namespace iTextSharp.text.pdf.parser
{
    public interface IRenderListener
    {
        void BeginTextBlock();
        void EndTextBlock();
        void RenderImage(ImageRenderInfo renderInfo);
        void RenderText(TextRenderInfo renderInfo);
    }

    public interface ITextExtractionStrategy : IRenderListener
    {
        string GetResultantText();
    }

    public class TextRenderInfo
    {
        internal TextRenderInfo(string text)
        {
            Text = text;
        }

        internal string Text { get; }
    }

    public class ImageRenderInfo
    {
        private readonly IPdfImage image;

        internal ImageRenderInfo(IPdfImage image)
        {
            this.image = image;
        }

        public PdfImageObject GetImage()
        {
            return new PdfImageObject(image);
        }
    }

    public class PdfImageObject
    {
        private readonly IPdfImage image;

        internal PdfImageObject(IPdfImage image)
        {
            this.image = image;
        }

        public PdfObject Get(PdfName key)
        {
            IToken token;
            if (!image.ImageDictionary.TryGet(NameToken.Create(key.Name), out token))
                return null;
            NameToken name = token as NameToken;
            // Unlike iTextSharp, which returns the actual value object (number, array,
            // dictionary), this stub returns a bare PdfObject for any value that is not a name.
            return name != null ? PdfName.Of(name.Data) : new PdfObject();
        }

        public Image GetDrawingImage()
        {
            byte[] bytes;
            if (Get(PdfName.FILTER) == PdfName.DCTDECODE)
                bytes = image.RawMemory.ToArray();
            else if (!image.TryGetPng(out bytes))
                throw new NotSupportedException("The image cannot be decoded.");
            return Image.FromStream(new MemoryStream(bytes));
        }

        public class ImageBytesType
        {
            public static readonly ImageBytesType PNG = new ImageBytesType("png");
            public static readonly ImageBytesType JPG = new ImageBytesType("jpg");
            public static readonly ImageBytesType JP2 = new ImageBytesType("jp2");
            public static readonly ImageBytesType CCITT = new ImageBytesType("tif");

            private ImageBytesType(string fileExtension)
            {
                FileExtension = fileExtension;
            }

            public string FileExtension { get; }
        }
    }

    public class PdfReaderContentParser
    {
        private readonly PdfReader reader;

        public PdfReaderContentParser(PdfReader reader)
        {
            this.reader = reader;
        }

        public E ProcessContent<E>(int pageNumber, E listener) where E : IRenderListener
        {
            Page page = reader.Document.GetPage(pageNumber);
            listener.BeginTextBlock();
            // iTextSharp reports each text chunk and each image in content-stream order. This stub
            // sends the whole page text from PdfPig as a single RenderText call and reports every
            // image afterwards.
            listener.RenderText(new TextRenderInfo(ContentOrderTextExtractor.GetText(page)));
            listener.EndTextBlock();
            foreach (IPdfImage image in page.GetImages())
                listener.RenderImage(new ImageRenderInfo(image));
            return listener;
        }
    }

    public class SimpleTextExtractionStrategy : ITextExtractionStrategy
    {
        private readonly StringBuilder result = new StringBuilder();

        public void BeginTextBlock() { }
        public void EndTextBlock() { }
        public void RenderImage(ImageRenderInfo renderInfo) { }

        public void RenderText(TextRenderInfo renderInfo)
        {
            // This stub joins chunks with a newline only. iTextSharp's strategy places spaces and
            // newlines by text position.
            if (result.Length > 0 && renderInfo.Text.Length > 0)
                result.Append('\n');
            result.Append(renderInfo.Text);
        }

        public string GetResultantText()
        {
            return result.ToString();
        }
    }

    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfReader reader, int pageNumber, ITextExtractionStrategy strategy)
        {
            return new PdfReaderContentParser(reader).ProcessContent(pageNumber, strategy).GetResultantText();
        }
    }
}
