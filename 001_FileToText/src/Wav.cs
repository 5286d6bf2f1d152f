/*
 * Reports the length in seconds of WAV audio, read by NAudio's WaveFileReader straight from the
 * bytes in memory, so no file is written and no text is extracted.
 */
using NAudio.Wave;
using System.IO;

namespace FileToText
{
    using WelneDex;

    public class Wav
    {
        public static GetTextResult GetWavAudio(byte[] data)
        {
            GetTextResult r = new GetTextResult();
            r.IsMediaTranscription = true;

            using (Stream memStream = new MemoryStream(data))
            {
                WaveFileReader reader = new WaveFileReader(memStream);
                r.MediaLength = reader.TotalTime.TotalSeconds;
            }

            return r;
        }
    }
}
