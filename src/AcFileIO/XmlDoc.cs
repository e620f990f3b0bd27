/*
 * Loads an XML settings file, then answers XPath text queries against it and extracts the text
 * that follows a keyword. GetText works only after a successful Load, and a failed Load logs the
 * exception and keeps any earlier document.
 */
using System;
using System.Xml;

namespace Lorvolin.Bus.AdminConsole.AcFileIO
{
    /// <summary>
    /// XML設定ファイルの読み込み
    /// </summary>
    public class XmlDoc
    {
        private XmlDocument m_pXmlDocument = null;

        /// <summary>
        /// ファイルを読み込む
        /// </summary>
        /// <returns>true:成功</returns>
        public bool Load(string strPathFile)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(strPathFile);
                // Assigned only after Load succeeds, so a bad file does not discard the document
                // already held.
                m_pXmlDocument = xmlDocument;
                return true;
            }
            catch (Exception ex)
            {
                AcCommon.SharedInstance.AppLog.Write(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// XPathで示す要素のテキストを取得する
        /// </summary>
        /// <returns>true:要素あり</returns>
        public bool GetText(string strXPath, ref string strText)
        {
            // Before any successful Load, and when the XPath matches nothing, strText is left as
            // the caller passed it.
            if (null == m_pXmlDocument)
            {
                return false;
            }
            XmlNode xmlNode = m_pXmlDocument.SelectSingleNode(strXPath);
            if (null == xmlNode)
            {
                return false;
            }
            strText = xmlNode.InnerText;
            return true;
        }

        /// <summary>
        /// テキスト中のキーワードの後ろの文字列を取得する (キーワードがなければ空文字列)
        /// </summary>
        public string GetKeywordString(string strKeyword, string strText)
        {
            // Ordinal match on the first occurrence; for example, keyword "Model:" in "Model:
            // AB-12 " returns "AB-12" after trimming.
            int nIndex = strText.IndexOf(strKeyword, StringComparison.Ordinal);
            if (0 > nIndex)
            {
                return string.Empty;
            }
            return strText.Substring(nIndex + strKeyword.Length).Trim();
        }
    }
}
