/*
 * Builds the text of one set by joining its lines with single spaces, then freezes that text when
 * Finish is called.
 */
using System;
using System.Text;

namespace BelneLia.Adb.CsLayer
{
    public class SummarySet
    {
        public static char[] blankSeparator = new char[] { ' ' };
        private StringBuilder _buildingString;

        public string SetAsString { get; protected set; }
        public AdbSummaryFileReader Reader { get; protected set; }

        public SummarySet(AdbSummaryFileReader rdr, string line1)
        {
            Reader = rdr;
            _buildingString = new StringBuilder(line1);
        }

        /// <summary>
        /// Lines appended after Finish are ignored, because the builder is null by then.
        /// </summary>
        public void Append(string line)
        {
            if (_buildingString != null)
            {
                _buildingString.Append(" ");
                _buildingString.Append(line);
            }
        }

        /// <summary>
        /// A second call to Finish throws NullReferenceException, since the builder was already set
        /// to null.
        /// </summary>
        public virtual void Finish()
        {
            SetAsString = _buildingString.ToString();
            _buildingString = null;
        }

        /// <summary>
        /// Needs Finish to have run first. It returns the second blank-separated word, and the
        /// split limit of 3 leaves the rest of the text unsplit; fewer than two words throws
        /// IndexOutOfRangeException.
        /// </summary>
        protected string FindSimpleHeader()
        {
            return SetAsString.Split(blankSeparator, 3, StringSplitOptions.RemoveEmptyEntries)[1];
        }
    };
}
