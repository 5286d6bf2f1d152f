/*
 * Runs the Tesseract executable from the Tesseract folder beside the assembly. The constructor
 * turns each language code into its long form through LanguageResource and drops any language
 * without a .traineddata file. OCRImage and IndexImage each start a hidden process that writes its
 * output beside the image, under the image's name. They read that output and then delete both the
 * output and the input image. OCRImage returns text or hOCR with fixed notice phrases removed, and
 * IndexImage returns PDF bytes. With no usable language left, no process starts. OCRGetConfidence
 * averages the word confidences in hOCR text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelneDex;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace FileToText
{
    public class TesseractOCR
    {
        public enum OCR_OUTPUT
        {
            TXT = 1,
            PDF = 2,
            HOCR = 3
        }

        /// <summary>
        /// Matches an hOCR word confidence such as "x_wconf 87".
        /// </summary>
        private static Regex _confidenceReg = new Regex("x_wconf [0-9]+",RegexOptions.Compiled);

        private List<string> _languageCodes;
        private string _tessAppPath;
        private string _tessDataPath;
        private string _tessConfigPath;

        public TesseractOCR(List<string> languageCodes)
        {
            _tessAppPath = Path.Combine(GetTextUtility.AssemblyDirectory, "Tesseract\\tesseract.exe");
            _tessDataPath = Path.Combine(GetTextUtility.AssemblyDirectory, "Tesseract", "tessdata");
            _tessConfigPath = Path.Combine(_tessDataPath, "tessconfigs");
            // The caller's list object is kept, not copied, so the conversion and removal below
            // also change the caller's list.
            _languageCodes = languageCodes;
            for (int i = 0; i < _languageCodes.Count; i++)
            {
                _languageCodes[i] = LanguageResource.GetLongCodeFromLanguage(_languageCodes[i]);
            }

            //remove languages not available
            for (int i = _languageCodes.Count - 1; i > -1; i--)
            {
                // The list is walked from the end, so RemoveAt never shifts an index that has not
                // yet been checked.
                if (!CheckOCRExists(_languageCodes[i]))
                {
                    _languageCodes.RemoveAt(i);
                }
            }
        }

        public string OCRImage(string filename, OCR_OUTPUT output = OCR_OUTPUT.TXT)
        {
            string content = "";

            // With no languages, no process runs and the empty string is returned.
            if (_languageCodes.Count > 0)
            {
                string command = _tessAppPath;
                // The second path is the output base without an extension, and Tesseract adds its
                // own extension. For example, C:\t\p1.png gives C:\t\p1 and then C:\t\p1.txt.
                // "--psm 1" selects automatic page segmentation with orientation and script
                // detection.
                string arguments = "\"" + filename + "\" \"" + Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename)) + "\" -l " + GetLanguageList(_languageCodes) + " --psm 1";
                string outname = "";

                switch (output)
                {
                    case OCR_OUTPUT.HOCR:
                        arguments += " \"" + Path.Combine(_tessConfigPath, "hocr") + "\"";
                        outname = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".hocr");
                        break;
                    case OCR_OUTPUT.PDF:
                        arguments += " \"" + Path.Combine(_tessConfigPath, "pdf") + "\"";
                        outname = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".pdf");
                        break;
                    case OCR_OUTPUT.TXT:
                        outname = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".txt");
                        break;
                }

                // An old output is removed first, so the File.Exists check after the run can only
                // find a file this run wrote.
                Utilities.DeleteFile(outname);
                Process process = new Process();
                process.StartInfo.FileName = command;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden; 
                try
                {
                    process.Start();
                    // There is no timeout and the exit code is ignored. Success is judged only by
                    // whether the output file exists.
                    process.WaitForExit();
                    if (File.Exists(outname))
                    {
                        using (StreamReader reader = new StreamReader(outname, true))
                        {
                            content = reader.ReadToEnd();
                            reader.Close();
                        }
                    }
                }
                catch (Exception error)
                {
                    // The full command line is logged, and content stays empty.
                    GetTextUtility.LogError("Error at Tesseract: " + error.ToString() + " " + command + " " + arguments);
                }
                finally
                {
                    process.Dispose();
                    Utilities.DeleteFile(outname);
                    // The input image is deleted as well, so the caller's file is gone after this
                    // call.
                    Utilities.DeleteFile(filename);
                }
            }

            // Longer phrases are removed before the shorter phrases they contain, so no leftover
            // fragments remain. OCR output with no such phrase is left unchanged.
            content = content.Replace("Converted by PDF Focus .Net 6.6.9.11.", "");
            content = content.Replace("Converted by PDF Focus .Net", "");
            content = content.Replace("PDF Focus .Net", "");
            content = content.Replace("(Licensed version doesn't display this notice and converts the whole PDF document!)", "");
            content = content.Replace("Licensed version doesn't display this notice and converts the whole PDF document", "");
            content = content.Replace("Licensed version doesn't display this notice", "");
            content = content.Replace("converts the whole PDF document", "");

            return content;
        }

        public byte[] IndexImage(string filename)
        {
            if (_languageCodes.Count > 0)
            {
                string command = _tessAppPath;
                // The arguments match the PDF case of OCRImage: same output base, languages,
                // segmentation mode and pdf config.
                string arguments = "\"" + filename + "\" \"" + Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename)) + "\" -l ";
                arguments += GetLanguageList(_languageCodes) + " --psm 1";
                arguments += " \"" + Path.Combine(_tessConfigPath, "pdf") + "\"";
                string outname = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".pdf");

                // IndexImage reads only the shared language list. Each call writes its own output
                // file, named after its own image.
                Utilities.DeleteFile(outname);
                Process process = new Process();
                process.StartInfo.FileName = command;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden; 
                try
                {
                    process.Start();
                    process.WaitForExit();
                    if (File.Exists(outname))
                    {
                        // The bytes are read before the finally block deletes the output PDF and
                        // the image.
                        return File.ReadAllBytes(outname);
                    }
                }
                catch (Exception error)
                {
                    GetTextUtility.LogError("Error at Tesseract: " + error.ToString() + " " + command + " " + arguments);
                }
                finally
                {
                    process.Dispose();
                    Utilities.DeleteFile(outname);
                    Utilities.DeleteFile(filename);
                }
            }

            // Null comes back when there are no languages, no output file was written, or the run
            // threw.
            return null;
        }

        private bool CheckOCRExists(string languageCode)
        {
            bool result = false;

            // A null or empty code counts as not installed and is removed by the constructor.
            if (languageCode != null && languageCode != "")
            {
                // The data file name comes from GetLangName; for example, "zhs" checks for
                // chi_sim.traineddata.
                if (File.Exists(Path.Combine(_tessDataPath, GetLangName(languageCode) + ".traineddata")))
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
          
            return result;
        }

        private string GetLanguageList(List<string> languageCodes)
        {
            string returnval = "";

            foreach (string code in languageCodes)
            {
                returnval += GetLangName(code) + "+";
            }

            // Codes are joined with "+" and the trailing one is cut; for example, eng and deu give
            // "eng+deu". Both callers check Count > 0 first, so the string is never empty here.
            return returnval.Substring(0, returnval.Length - 1);
        }

        private string GetLangName(string languageCode)
        {
            // The match is on the trimmed, lowercased code. Other codes are returned lowercased
            // but not trimmed.
            switch (languageCode.ToLower().Trim())
            {
                case "zhs":
                    return "chi_sim";
                case "zht":
                    return "chi_tra";
                default:
                    return languageCode.ToLower();
            }
        }

        public decimal OCRGetConfidence(string content)
        {
            if (String.IsNullOrWhiteSpace(content))
            {
                return 0;
            }
            MatchCollection matches = _confidenceReg.Matches(content);
            int confidenceSum = 0;
            foreach (Match m in matches)
            {
                try
                {
                    // The number after the last space is taken; for example, "x_wconf 87" adds 87.
                    // A value that fails to parse is skipped but still counted in the divisor.
                    confidenceSum += int.Parse(m.Value.Substring(m.Value.LastIndexOf(' ')).Trim());
                }
                catch { }
            }
            try
            {
                // This is integer division; for example, 87, 90 and 95 sum to 272, and 272/3 gives
                // 90. With no matches, the division by zero is caught and 0 is returned.
                return confidenceSum /matches.Count;
            }
            catch
            {
                return 0;
            }
        }
    }
}
