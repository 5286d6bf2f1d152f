/*
 * Analyzes projects in the Analyzing state and fills in each file's word, character, repetition
 * and translation-memory match counts. ProcessFlowBidding loads the projects, and ProcessProject
 * cuts each project's files into groups by language set. ProcessLanguagePair then runs text
 * extraction for a group in parallel, then the cross-file repetition scan, then the TM lookup, and
 * finally folds repetitions into the 100% bucket and saves each file. Afterwards each project's
 * totals are rebuilt from its files, it moves to DataEntry and it is saved.
 * ProcessFlowProjectMaintenance is a separate entry point that purges temporary projects and
 * archives projects.
 */
using Fluency;
using Fluency.Enterprise;
using FluencyFlow.Core;
using FluencyFlow.DAL;
using System.Collections.Generic;
using WelneDex;
using System.IO;
using FileToText;
using WelneDex.WSRegEx;
using System;
using FluencyFlow.Core.ProjectsQueues;
using System.Linq;
using System.Threading.Tasks;
using WelneDex.LanguageFunctions;

namespace FluencyServer
{
    /// <summary>
    /// Handles the processing of Projects
    /// </summary>
    public class FlowProjectProcessor
    {
        /// <summary>
        /// Extensions are padded with a space on both sides, so the Contains check in ProcessFile
        /// matches whole extensions only: " doc " is not found inside " docx ".
        /// </summary>
        private const string SUPPORTED_FORMATS = " doc docx txt rtf html htm idml pdf xlf xliff sdlxliff ttx pptx jpg gif png tif tiff xlsx hmxz xml mp3 mp4 wmv avi wav wma po strings srt vtt ass ssa stl ttml sub sbv ";
        #region Class Properties

        private DAL _systemDal;
        /// <summary>
        /// The same options limit every Parallel.ForEach here, including the nested loop in
        /// ProcessTM.
        /// </summary>
        private ParallelOptions _parallelOptions = new ParallelOptions();

        #endregion // Class Properties

        #region Methods

        #region Constructors

        public FlowProjectProcessor(DAL systemDal)
        {
            try
            {
                _systemDal = systemDal;
                // This uses half the core count, so 8 cores gives 4. ParallelOptions rejects a
                // value of 0; the catch then leaves the default limit in place, with _systemDal
                // already assigned.
                _parallelOptions.MaxDegreeOfParallelism = _systemDal.CoreCount / 2;
            }
            catch { }
        }

        #endregion // Constructors

        #region Process

        /// <summary>
        /// Processes the flow bidding.
        /// </summary>
        public void ProcessFlowBidding()
        {
            // Extraction logging is turned on only at the HighLogging level.
            GetTextUtility.DoLogging = _systemDal.ServerSettings._loggingLevel == Fluency.ServerConfig.LoggingLevel.HighLogging;
            GetProjectParams getParams = new GetProjectParams();
            getParams.ProjState = ProjectState.Analyzing;
            WSTProject3List projects = DALOps.WSTProjectGetFullProjects(getParams);
            foreach (WSTProject3 project in projects)
            {
                // A project with no files skips analysis but is still moved to DataEntry and
                // saved. ProcessProject needs this check because it reads the first sorted file.
                if (project.Files.Count > 0)
                {
                    DALOps.SecurityAuditEntry("FluencyServer", project.ProjectID, Fluency.Enterprise.QueryType.UpdateProject, "Scanning project for TMs and Repetitions: " + project.ProjectName);
                    ProcessProject(project.Files, project.ClientName);

                    // Totals are rebuilt from the per-file counts, so files of 120 and 80 words
                    // give 200. Files that ProcessFile skipped add their earlier counts.
                    project.WordCount = 0;
                    project.CharacterCount = 0;
                    foreach (WSTFile3 fil in project.Files)
                    {
                        project.WordCount += fil.WordCount;
                        project.CharacterCount += fil.CharacterCount;
                    }
                    project.FileCount = project.Files.Count;
                }

                // Only projects still in Analyzing change state, but every project has its flag
                // cleared and is saved.
                if (project.ProgressState == ProjectState.Analyzing)
                {
                    project.ProgressState = ProjectState.DataEntry;
                }
                project.ProcessTMRepetitions = false;

                DALOps.WSTProjectUpdate(project, false);
            }
        }

        /// <summary>
        /// Processes the project.
        /// </summary>
        private void ProcessProject(List<WSTFile3> files, string client)
        {
            // Sorting by language set puts files of one pair next to each other, so a single pass
            // can cut the list into consecutive groups.
            List<WSTFile3> sorted = files.OrderBy(fil => fil.LanguageSet).ToList();
            List<AnalysisClass> analysisFiles = new List<AnalysisClass>();
            AnalysisClass analysisFile = new AnalysisClass();
            // For sets A, A, B, the group [A, A] is processed when the B file appears, and [B] is
            // processed after the loop.
            string currPair = sorted[0].LanguageSet;
            foreach (WSTFile3 file in sorted)
            {
                if (file.LanguageSet == currPair)
                {
                    // same language pair
                    analysisFile = new AnalysisClass();
                    analysisFile.WSTFile = file;
                    analysisFile.Client = client;
                    analysisFiles.Add(analysisFile);
                    continue;
                }

                //end, process set
                ProcessLanguagePair(analysisFiles);
                analysisFiles = new List<AnalysisClass>();
                // new set
                currPair = file.LanguageSet;
                analysisFile = new AnalysisClass();
                analysisFile.WSTFile = file;
                analysisFile.Client = client;
                analysisFiles.Add(analysisFile);
            }
            // The last group is never processed inside the loop, because a group is only processed
            // when a different set appears.
            if (analysisFiles.Count > 0)
            {
                //leftovers, process set
                ProcessLanguagePair(analysisFiles);
            }
        }

        /// <summary>
        /// Processes the language pair.
        /// </summary>
        private void ProcessLanguagePair(List<AnalysisClass> analysisFiles)
        {
            // Each ProcessFile call writes only to its own AnalysisClass, so this loop needs no
            // locking.
            Parallel.ForEach(analysisFiles, _parallelOptions, file =>
            {
                ProcessFile(file);
            });

            // Repetitions must be marked before ProcessTM runs. ProcessTM skips sentences marked
            // as repetitions, so each is counted once rather than also as a TM match.
            ProcessHomo(analysisFiles);
            ProcessTM(analysisFiles);

            foreach (AnalysisClass file in analysisFiles)
            {
                // Repetitions are folded into the 100% bucket and zeroed: Tm100 40 with
                // Repetitions 15 becomes Tm100 55 with Repetitions 0.
                file.WSTFile.Tm100 += file.WSTFile.Repetitions;
                file.WSTFile.Repetitions = 0;

                // A negative TranslatorWords is added only when Tm100 exceeds its size, so Tm100
                // stays positive: 55 with -20 gives 35, while -60 leaves 55.
                if (file.WSTFile.TranslatorWords < 0 && file.WSTFile.Tm100 > Math.Abs(file.WSTFile.TranslatorWords))
                {
                    file.WSTFile.Tm100 += file.WSTFile.TranslatorWords;
                }
            }

            foreach (AnalysisClass file in analysisFiles)
            {
                // Files are saved only after every count in the group is final.
                DALOps.WSTFileUpdateFileAndAllFileItemsUnitCount(file.WSTFile);
            }
        }

        /// <summary>
        /// Processes the file.
        /// </summary>
        private void ProcessFile(AnalysisClass analysisFile)
        {
            // The extension is normalized, so "Report.DOCX" gives " docx ". A file with no
            // extension gives two spaces, which the list never contains, so the file is skipped.
            string ext = " " + Path.GetExtension(analysisFile.WSTFile.Filename).Replace(".", "").Trim().ToLower() + " ";

            if (SUPPORTED_FORMATS.Contains(ext))
            {
                WSTFile3 orgFil = DALOps.WSTFileGetForID(analysisFile.WSTFile.FileID, true, false);
                // A file without stored original content is logged and keeps its earlier counts.
                if (orgFil.OriginalFile == null)
                {
                    _systemDal.SaveErrorLog("FlowProjectProcessor: no original file available for: " + orgFil.Filename);
                    return;
                }
                // OCR use follows the server's ProcessFlowOCR setting, and the source language is
                // passed in the form GetLanguageFromLongCode returns.
                GetTextResult txtRes = GetTextUtility.GetText(orgFil.OriginalFile, ext.Trim(), new List<string>() { LanguageResource.GetLanguageFromLongCode(analysisFile.WSTFile.SrcLang) }, _systemDal.ServerSettings.ProcessFlowOCR);
                if (string.IsNullOrEmpty(txtRes.Text))
                {
                    return;
                }

                // Excel results go on only when flagged IsAmazonExcel. This return and the
                // empty-text return both come before the reset below, so earlier counts stay.
                if (txtRes.FileExtension == GetTextResult.FileType.Excel && !(txtRes.IsAmazonExcel))
                {
                    return;
                }

                // The match buckets are zeroed so that re-analysis starts fresh; ProcessHomo and
                // ProcessTM add to them afterwards.
                analysisFile.WSTFile.Repetitions = 0;
                analysisFile.WSTFile.Tm100 = 0;
                analysisFile.WSTFile.Tm95 = 0;
                analysisFile.WSTFile.Tm85 = 0;
                analysisFile.WSTFile.Tm75 = 0;
                analysisFile.WSTFile.Tm50 = 0;

                analysisFile.SrcText = txtRes.Text;
                analysisFile.WSTFile.WordCount = Words.WordCountSpecific(analysisFile.WSTFile.SrcLang, txtRes.Text);
                // The word count is raised 2%, or 5% for OCR text, so 1000 words become 1020 or
                // 1050. Convert.ToInt32 rounds to the nearest whole number.
                double multiplier = 1.02;
                if (txtRes.IsOCRResult)
                {
                    multiplier = 1.05;
                }
                // For spaced languages, the character count is the text length scaled the same
                // way, so 500 characters become 510. Otherwise the character count equals the
                // scaled word count.
                if (LanguageResource.isLanguageHaveSpace(analysisFile.WSTFile.SrcLang))
                {
                    analysisFile.WSTFile.WordCount = Convert.ToInt32(analysisFile.WSTFile.WordCount * multiplier);
                    analysisFile.WSTFile.CharacterCount = Convert.ToInt32(txtRes.Text.Length * multiplier);
                }
                else
                {
                    analysisFile.WSTFile.WordCount = Convert.ToInt32(analysisFile.WSTFile.WordCount * multiplier);
                    analysisFile.WSTFile.CharacterCount = analysisFile.WSTFile.WordCount;
                }

                // A sentence is kept for repetition and TM analysis only if it is non-blank, still
                // has text as a HomoSegment, and satisfies MatchWords.
                foreach (string phrase in WelneDex.Sentence.GetSentences(txtRes.Text))
                {
                    if (!string.IsNullOrWhiteSpace(phrase))
                    {
                        HomoSegment seg = new HomoSegment(phrase);
                        if (!string.IsNullOrEmpty(seg.Text))
                        {
                            if (MatchWords.IsMatch(seg.Text))
                            {
                                analysisFile.Sentences.Add(seg);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes the homo.
        /// </summary>
        private void ProcessHomo(List<AnalysisClass> analysisFiles)
        {
            // Each sentence not yet marked as a repetition is compared with every sentence in the
            // group's files that is neither analyzed nor repeated. Setting HomoAnalyzed first
            // keeps a sentence from matching itself. If a sentence appears once in file 1 and
            // twice in file 2, the first occurrence stays unmarked and the other two are counted
            // in file 2's Repetitions.
            foreach (AnalysisClass analysisFile in analysisFiles)
            {
                foreach (HomoSegment seg in analysisFile.Sentences)
                {
                    if (!seg.IsHomoRepitition)
                    {
                        seg.HomoAnalyzed = true;
                        for (int anlFilCount = 0; anlFilCount < analysisFiles.Count; anlFilCount++)
                        {
                            for (int segPositionCount = 0; segPositionCount < analysisFiles[anlFilCount].Sentences.Count; segPositionCount++)
                            {
                                if (!analysisFiles[anlFilCount].Sentences[segPositionCount].HomoAnalyzed &&
                                    !analysisFiles[anlFilCount].Sentences[segPositionCount].IsHomoRepitition)
                                {
                                    if (seg.Text == analysisFiles[anlFilCount].Sentences[segPositionCount].Text)
                                    {
                                        analysisFiles[anlFilCount].Sentences[segPositionCount].IsHomoRepitition = true;
                                        // Matching compares Text, but the repeated words are
                                        // counted from OrgText.
                                        analysisFiles[anlFilCount].WSTFile.Repetitions += Words.WordCountSpecific(analysisFiles[anlFilCount].WSTFile.SrcLang, analysisFiles[anlFilCount].Sentences[segPositionCount].OrgText);
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Processes the TM.
        /// </summary>
        private void ProcessTM(List<AnalysisClass> analysisFiles)
        {
            // Files are searched in parallel; a file with more than 30 sentences also searches its
            // sentences in parallel. A score of exactly 1 adds the sentence's words to Tm100, a
            // score from .95 to below 1 adds them to Tm95, and lower scores add nothing.
            Parallel.ForEach(analysisFiles, _parallelOptions, analysisFile =>
            {
                if (analysisFile.Sentences.Count > 30)
                {
                    Parallel.ForEach(analysisFile.Sentences, _parallelOptions, seg =>
                    {
                        if (!seg.IsHomoRepitition)
                        {
                            // A new OperationProcessor for each lookup means no instance is shared
                            // between parallel iterations.
                            OperationProcessor proc = new OperationProcessor(_systemDal);
                            double match = proc.SearchTMForFlow(seg.Text, analysisFile.WSTFile.SrcLang, analysisFile.WSTFile.TarLang, analysisFile.Client, 1);
                            if (match >= .95)
                            {
                                // The lock stops concurrent sentence iterations from losing
                                // increments to the same file's counters.
                                lock (analysisFile.WSTFile)
                                {
                                    if (match == 1)
                                    {
                                        analysisFile.WSTFile.Tm100 += Words.WordCountSpecific(analysisFile.WSTFile.SrcLang, seg.Text);
                                    }
                                    else
                                    {
                                        analysisFile.WSTFile.Tm95 += Words.WordCountSpecific(analysisFile.WSTFile.SrcLang, seg.Text);
                                    }
                                }
                            }
                        }
                    });
                }
                else
                {
                    foreach (HomoSegment seg in analysisFile.Sentences)
                    {
                        if (!seg.IsHomoRepitition)
                        {
                            OperationProcessor proc = new OperationProcessor(_systemDal);
                            double match = proc.SearchTMForFlow(seg.Text, analysisFile.WSTFile.SrcLang, analysisFile.WSTFile.TarLang, analysisFile.Client, 1);
                            if (match >= .95)
                            {
                                lock (analysisFile.WSTFile)
                                {
                                    if (match == 1)
                                    {
                                        analysisFile.WSTFile.Tm100 += Words.WordCountSpecific(analysisFile.WSTFile.SrcLang, seg.Text);
                                    }
                                    else
                                    {
                                        analysisFile.WSTFile.Tm95 += Words.WordCountSpecific(analysisFile.WSTFile.SrcLang, seg.Text);
                                    }
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// This runs apart from the analysis pass, with purging before archiving.
        /// </summary>
        public void ProcessFlowProjectMaintenance()
        {
            DALOps.WSTProjectPurgeTempProjects();
            DALOps.WSTProjectArchiveProjects();
        }

        #endregion // Process

        #endregion // Methods
    }
}
