/*
 * Decodes the bytes to a string, strips the HTML markup, and trims the surrounding whitespace.
 */
using WelneDex;

namespace FileToText
{
    public class HTML
    {
        public static string GetHTML(byte[] data)
        {
            return WebUtilities.HTMLStrip(Utilities.GetStringFromByteArray(data)).Trim();
        }
    }
}
