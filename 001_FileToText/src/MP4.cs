/*
 * Reads how long an MP4 video is, in seconds. It writes the bytes to a temporary .mp4 file, reads
 * the duration with TagLib, and then deletes the file even if TagLib throws.
 */
using System.IO;
using TagLib;
using WelneDex;
namespace FileToText
{
    public class MP4
    {
        public static GetTextResult GetMP4Length(byte[] data)
        {
            GetTextResult result = new GetTextResult();
            result.IsMediaTranscription = true;

            string tempFile = GetTextUtility.SaveOutFile(data, ".mp4");

            try
            {
                TagLib.File mediaFile = TagLib.File.Create(tempFile);
                result.MediaLength = mediaFile.Properties.Duration.TotalSeconds;
            }
            finally
            {
                Utilities.DeleteFile(tempFile);
            }
            return result;
        }
    }
}
