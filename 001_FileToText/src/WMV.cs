/*
 * Reports the duration in seconds of WMV video by writing the bytes to a .wmv file and reading its
 * properties with TagLib; no text is extracted.
 */
using System;
using System.IO;
using NAudio.Wave;



namespace FileToText
{
    using WelneDex;    
    using TagLib;

    public class WMV
    {                   
        public static GetTextResult GetWMVLength(byte[] data)
        {
            GetTextResult r = new GetTextResult();
            r.IsMediaTranscription = true;
            String path = GetTextUtility.SaveOutFile(data, ".wmv");
            try
            {
                TagLib.File mediaFile = TagLib.File.Create(path);
                r.MediaLength = mediaFile.Properties.Duration.TotalSeconds;
            }
            finally
            {
                // Deleted whether or not TagLib could read the file.
                Utilities.DeleteFile(path);
            }
            return r;
        }
    }
}
