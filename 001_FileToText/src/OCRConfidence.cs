/*
 * Finds which OCR language fits an image best by OCRing one copy of the image per candidate
 * language and ranking the confidences. GetOCRConfidenceLevels does the work in parallel and
 * returns the scores sorted from highest to lowest. The other two methods read the top of that
 * list: one takes the best language, the other up to two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using WelneDex;

namespace FileToText
{
    public class OCRConfidence
    {
        public static string GetConfidenceLanguage(string imageFilename)
        {
            return GetOCRConfidenceLevels(imageFilename, false)[0].Word.Trim();
        }

        public static List<string> GetConfidenceLanguages(string imageFilename)
        {
            List<Strecimal> results = GetOCRConfidenceLevels(imageFilename, false);
            List<string> langs = new List<string>();
            // When the two best languages are both Chinese variants (zhs and zht), the second
            // one's score is zeroed, so the check below drops it and only one Chinese script is
            // returned.
            if (results[0].Word.StartsWith("zh") && results[1].Word.StartsWith("zh"))
            {
                results[1].Index = 0;
            }
            // With three or more results, the best language is kept and the runner-up only if it
            // scores at least 80; with fewer results the list stays empty.
            if (results.Count > 2)
            {
                for (int i = 0; i < 2; i++)
                {
                    if (i > 0 && results[i].Index < 80)
                        continue;
                    langs.Add(results[i].Word);
                }
            }
            return langs;
        }

        public static List<Strecimal> GetOCRConfidenceLevels(string imageFilename, bool doExtensiveCheck = false)
        {
            List<Strecimal> results = new List<Strecimal>();
            List<string> langList;
            if (doExtensiveCheck)
            {
                // The extensive check tries every traineddata file found; the paths are cut down
                // to language codes inside the loop.
                langList = new List<string>(Directory.GetFiles(Path.Combine(GetTextUtility.AssemblyDirectory, "Tesseract\\tessdata"), "*.traineddata", SearchOption.TopDirectoryOnly));
            }
            else
            {
                langList = new List<string>() { "eng", "afr", "ara", "ben", "bul", "deu", "ell", "fas", "fra", "heb", "jpn", "kor", "pan", "pas", "por", "spa", "tha", "rus", "zhs", "zht" };
            }
            ParallelOptions po = new ParallelOptions();
            po.MaxDegreeOfParallelism = SystemInfo.CoreCount;
            System.Threading.Tasks.Parallel.ForEach(langList, po, lang =>
            {
                string lang2 = Path.GetFileNameWithoutExtension(lang).Replace("chi_sim", "zhs").Replace("chi_tra", "zht");
                // Each language works on its own copy named after it, e.g. scan.png becomes
                // scanzhs.png, so parallel runs don't write the same file.
                string imageFilename2 = Path.Combine(Path.GetDirectoryName(imageFilename), Path.GetFileNameWithoutExtension(imageFilename) + lang2) + Path.GetExtension(imageFilename);
                File.Copy(imageFilename, imageFilename2, true);
                TesseractOCR ocr = new TesseractOCR(new List<string>() { lang2 });
                string hocr = ocr.OCRImage(imageFilename2, TesseractOCR.OCR_OUTPUT.HOCR);
                // List<T> is not thread-safe, so adds from the parallel workers are serialized.
                lock (results)
                {
                    results.Add(new Strecimal(ocr.OCRGetConfidence(hocr), lang2));
                }
                return;
            });
            results = results.OrderByDescending(res => res.Index).ToList();
            return results;
        }
    }
}
