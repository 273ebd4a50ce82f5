/*
 * Stores a named, timestamped marker with its text and renders it as one pipe-delimited row: the
 * first two columns are left empty, the third is the fixed label "Marker", and the row ends with a
 * trailing pipe.
 */
using System;

namespace Obrivan.Controls.Logging
{
    /// <summary>
    /// Class representing a single marker element
    /// </summary>
    [Serializable]
    public class MarkerItem
    {
        private string m_Name;
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }        
        }

        private string m_Text;
        public string MarkerText
        {
            get { return m_Text; }
            set { m_Text = value; }
        }

        private DateTime m_LogTime;
        public DateTime Timestamp
        {
            get { return m_LogTime; }
            set { m_LogTime = value; }
        }

        public override string ToString()
        {
            // The timestamp uses the current culture's default DateTime format, and Name does not
            // appear in the row.
            return string.Format(
                "{0} | {1} | {2} | {3} | {4} |",
                string.Empty,
                string.Empty,
                "Marker",
                this.Timestamp,
                this.MarkerText);
        }
    }
}
