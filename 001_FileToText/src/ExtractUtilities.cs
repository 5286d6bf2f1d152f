/*
 * Converts the audio of a media file to PCM and writes it as a WAV file beside the input, with the
 * same name and a .wav extension, then returns that path. ExtractImagesFromVideo always returns
 * false.
 */
using NAudio.Wave;
using System.IO;

namespace FileToText
{
    public class ExtractUtilities
    {
        public static bool ExtractImagesFromVideo(string filename)
        {
            return false;
        }

        public static string ExtractAudioFileFromVideo(string filename)
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open))
            {
                using (WaveStream waveStream = WaveFormatConversionStream.CreatePcmStream(new StreamMediaFoundationReader(fs)))
                {
                    WaveStream blockAlignedStream = new BlockAlignReductionStream(waveStream);
                    string outfilename = Path.ChangeExtension(filename, "wav");
                    WaveFileWriter.CreateWaveFile(outfilename, blockAlignedStream);
                    return outfilename;
                }
            }
        }
    }
}
