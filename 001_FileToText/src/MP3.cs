using NAudio.Wave;
using System.IO;

namespace FileToText
{
    public class MP3
    {
        /// <summary>
        /// Reads only the duration; the reader is disposed with the stream.
        /// </summary>
        public static GetTextResult GetMP3Audio(byte[] data)
        {
            GetTextResult result = new GetTextResult();
            result.IsMediaTranscription = true;
            using (Stream stream = new MemoryStream(data))
            {
                using (Mp3FileReader reader = new Mp3FileReader(stream))
                    result.MediaLength = reader.TotalTime.TotalSeconds;
            }
            return result;
        }
    }
}
