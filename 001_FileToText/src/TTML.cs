using System;
using WelneDex;

namespace FileToText
{
    public class TTML
    {
        /// <summary>
        /// Replaces each tag with a space so words on either side stay apart, then decodes
        /// entities, so escaped brackets stay text.
        /// </summary>
        public static string GetTTML(byte[] data)
        {
            string tempData = Utilities.GetStringFromByteArray(data);
            tempData = XMLUtilities.XmlTags.Replace(tempData.Trim(), " ");
            tempData = WebUtilities.HTMLDecode(tempData);
            return tempData;
        }
    }
}
