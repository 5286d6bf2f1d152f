using Fluency;
using FluencyCore;

namespace FluencyFlow.Core
{
    /// <summary>
    /// A Fluency translation file (.ftf/.ftfx) opened from its bytes.
    /// </summary>
    public class FluencyFile
    {
        /// <summary>
        /// The loaded document; null until a document loads.
        /// </summary>
        public FluencyTranslationFile FluencyDocument { get; private set; }

        public void LoadDocument(byte[] data)
        {
            try
            {
                FluencyDocument = FileSerializer.Load<FluencyTranslationFile>(data);
            }
            catch
            {
                FluencyDocument = null;
            }
        }
    }
}
