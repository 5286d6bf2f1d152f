/*
 * Pulls the text out of the decoded markup. It finds each ">c_" marker and takes the text after it
 * up to the next "</". The pieces are joined with single spaces, and every "<?...?>" processing
 * instruction in the collected text is replaced by a space.
 */
using System;
using WelneDex;

namespace FileToText
{
    public class INX
    {
        public static string GetINX(byte[] data)
        {
            string tempdat = Utilities.GetStringFromByteArray(data);
            string temptext = "";
            string iterat="";

            //do cleaning here
            iterat = tempdat;
            int intCodesLeft = 0;
            string preiterat = "";
            while (iterat.Contains(">c_"))
            {
                preiterat += iterat.Substring(0, iterat.IndexOf(">c_") + 3);
                iterat = iterat.Remove(0, iterat.IndexOf(">c_") + 3);
                intCodesLeft += 1;
                temptext += " ";
                preiterat = "";
                // The piece runs from just after the marker to the next "</"; for example,
                // ">c_Hello</" adds " Hello".
                temptext += iterat.Substring(0, iterat.IndexOf("</"));
                while (temptext.Contains("<?"))
                {
                    // Replace changes every occurrence of that exact instruction in the whole
                    // collected text at once. The loop repeats until no "<?" remains.
                    temptext = temptext.Replace(temptext.Substring(temptext.IndexOf("<?"), temptext.IndexOf("?>") - temptext.IndexOf("<?") + 2), " ");
                    intCodesLeft += 1;
                }
                // The remaining text restarts at "</", so the next search begins after the piece
                // just taken.
                iterat = iterat.Substring(iterat.IndexOf("</"), iterat.Length - iterat.IndexOf("</"));
            }
            preiterat += iterat.Substring(0, iterat.Length);
            intCodesLeft += 1;

            //final cleanup
            iterat = "";
            temptext += " ";
            return temptext;
        }
    }
}
