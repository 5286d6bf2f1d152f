/*
 * Reads how long a video is, in seconds. It writes the bytes to a temporary .avi file, reads the
 * duration with TagLib, and then deletes the file even if TagLib throws.
 */
using System.IO;
using TagLib;
using WelneDex;
namespace FileToText
{
    public class AVI
    {
        public static GetTextResult GetAVILength(byte[] data)
        {
            GetTextResult result = new GetTextResult();
            result.IsMediaTranscription = true;

            string tempFile = GetTextUtility.SaveOutFile(data, ".avi");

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
