namespace FileToText
{
    using System;
    using System.Linq;

    /// <summary>
    /// Used to store the image and text results of performing OCR on an image.
    /// </summary>
    public class OCRPage
    {
        /// <summary>
        /// Location of the temporary image file.
        /// </summary>
        public string ImageLocation
        {
            get { return _imageLocation; }
            set { _imageLocation = value; }
        }

        /// <summary>
        /// The string from performing OCR on an image.
        /// </summary>
        public string ImageText
        {
            get { return _imageText; }
            set { _imageText = value; }
        }

        /// <summary>
        /// The in-memory indexed PDF of an OCRd image.
        /// </summary>
        public Byte[] IndexedPDF { get; set; } = null;

        #region Private backing store
        /// <summary>
        /// Both strings start empty rather than null, so callers can test or join them without null
        /// checks.
        /// </summary>
        private string _imageLocation = "";
        private string _imageText = "";
        #endregion
    }
}
