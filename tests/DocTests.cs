using System;
using System.IO;
using System.Text;
using FileToText;
using Xunit;

namespace Tests
{
    public class DocTests
    {
        private static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));

        // sample.doc was saved by LibreOffice (UTF-16 piece); sample8bit.doc holds the same text in a compressed 8-bit piece.
        [Theory]
        [InlineData("sample.doc")]
        [InlineData("sample8bit.doc")]
        public void DocTextHasParagraphsAndTableCells(string name)
        {
            GetTextResult result = GetTextUtility.GetText(Data(name), "doc");

            Assert.Equal("The harbour office in Lisbon opens at nine.\r\nSecond paragraph: café prices rose – sharply.\r\nName Qty  Apples 12", result.Text);
            Assert.Equal(GetTextResult.FileType.DOC, result.FileExtension);
        }

        [Fact]
        public void UnreadableDocGivesBlankText()
        {
            Assert.Equal("", GetTextUtility.GetText(Encoding.UTF8.GetBytes("not a word document"), "doc").Text);
        }

        // The word-processing engine is licensed and no valid key exists: its refusal is answered with null.
        [Fact]
        public void RtfFromDocIsRefusedByTheEngineLicence()
        {
            Assert.Null(MSWord.GetRtfFromDoc(Data("sample.doc")));
        }
    }
}
