/*
 * Loads the bytes as a FluencyFile and returns its document's source text, or an empty string when
 * no document was loaded.
 */
using FluencyFlow.Core;
using WelneDex;

namespace FileToText
{
    public class FTF
    {
        public static string GetFTF(byte[] data)
        {            
            FluencyFile fd = new FluencyFile();
            fd.LoadDocument(data);
            string tstr = "";
            if (fd.FluencyDocument != null)
            {
                tstr = fd.FluencyDocument.SrcText;
            }

            return tstr;
        }
    }
}
