/*
 * Holds one label/value pair with its field type and column id, and renders it as an HTML table
 * row; WalletObject.ExportHTML writes one such row per preview item inside its table.
 */
using System;
using System.Text;


namespace Galvira.SubWallet.Model
{
    // ========================================================================
    // WalletPreviewItem - used by the Preview feature and by ExportHTML
    // ========================================================================

    /// <summary>
    /// A WalletPreviewItem represents a label-value pair for the Preview feature, and also
    /// for writing HTML output from ExportHTML.
    /// </summary>

    public class WalletPreviewItem
    {
        /// <summary>
        /// Backing fields may be null; the Label, Value and Id getters turn null into an empty
        /// string, so callers, ToString and ToHtmlTableRow never see null.
        /// </summary>
        private string                      m_sLabel;
        private string                      m_sValue;
        private WalletFieldType             m_nType;
        private string                      m_sId;


        public WalletPreviewItem()
        {
        }

        public WalletPreviewItem(string sLabel, string sValue)
        {
            m_sLabel = sLabel;
            m_sValue = sValue;
        }

        public WalletPreviewItem(string sLabel, string sValue, WalletFieldType nType)
        {
            m_sLabel = sLabel;
            m_sValue = sValue;
            m_nType = nType;
        }

        public string Label
        {
            get { return ((m_sLabel == null) ? string.Empty : m_sLabel); }
            set { m_sLabel = value; }
        }

        public string Id
        {
            get { return ((m_sId == null) ? string.Empty : m_sId); }
            set { m_sId = value; }
        }

        public string Value
        {
            get { return ((m_sValue == null) ? string.Empty : m_sValue); }
            set { m_sValue = value; }
        }

        public WalletFieldType Type
        {
            get { return (m_nType); }
            set { m_nType = value; }
        }

        public string ToHtmlTableRow()
        {
            StringBuilder aBuilder = new StringBuilder();
            aBuilder.Append("<tr><th>");
            // Label and value are HTML-encoded so characters such as < or & in user data show as
            // text instead of breaking the row markup.
            aBuilder.Append(System.Net.WebUtility.HtmlEncode(Label));
            aBuilder.Append("</th>");
            // Password values get a cell with class password so a stylesheet can treat them apart;
            // the value itself is still written, encoded, like any other.
            if (m_nType == WalletFieldType.Password)
            {
                aBuilder.Append("<td class=\"password\">");
            }
            else
            {
                aBuilder.Append("<td>");
            }
            aBuilder.Append(System.Net.WebUtility.HtmlEncode(Value));
            aBuilder.Append("</td></tr>");
            return (aBuilder.ToString());
        }

        public override string ToString()
        {
            // Produces a debugging string of the form [Label=Value] from the null-safe getters.
            return ("[" + Label + "=" + Value + "]");
        }
    }
}
