using System;
using WelneDex;

namespace FileToText
{
    public class TTML
    {
        /// <summary>
        /// Decodes entities before stripping tags, then replaces each tag with a space so words on
        /// either side stay apart.
        /// </summary>
        public static string GetTTML(byte[] data)
        {
            string tempData = Utilities.GetStringFromByteArray(data);
            tempData = WebUtilities.HTMLDecode(tempData.Trim());
            tempData = XMLUtilities.XmlTags.Replace(tempData, " ");
            return tempData;
        }
    }
}
