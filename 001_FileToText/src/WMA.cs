/*
 * Reports the length in seconds of WMA audio by writing the bytes to a .wma file for NAudio's
 * MediaFoundationReader; no text is extracted.
 */
using System;
using NAudio.Wave;

namespace FileToText
{
    using WelneDex;
    public class WMA
    {
        public static GetTextResult GetWMAAudio(byte[] data)
        {
            GetTextResult r = new GetTextResult();
            r.IsMediaTranscription = true;
            String path = GetTextUtility.SaveOutFile(data, ".wma");
            try
            {
                using (MediaFoundationReader reader = new MediaFoundationReader(path))
                    r.MediaLength = reader.TotalTime.TotalSeconds;
            }
            finally
            {
                // Runs even when reading throws, so the written file is removed.
                Utilities.DeleteFile(path);

            }

            return r;

        }

    }
}
