/*
 * Bundles a project file with its client name, its source text and the list of its sentences,
 * which the constructor starts empty.
 */
using System.Collections.Generic;
using FluencyFlow.Core;
using WelneDex.LanguageFunctions;

namespace FluencyFlow.Core.ProjectsQueues
{
    public class AnalysisClass
    {
        public WSTFile3 WSTFile { get; set; }
        public string Client { get; set; } = "";
        public string SrcText { get; set; } = "";
        public List<HomoSegment> Sentences { get; set; }

        public AnalysisClass()
        {
            Sentences = new List<HomoSegment>();
        }
    }
}
