/*
 * Carries the outcome of one action and writes it as an <ApResponse> document followed by the
 * "<EOF>" marker that the client reads up to.
 */
using System;
using System.Text;

namespace TorraVan
{
    class Response
    {
        /// <summary>
        /// All fields start as empty strings, so unset values appear as empty elements rather than
        /// being left out.
        /// </summary>
        public string action = "";
        public string message = "";
        public string status = "";
        public string data = "";
        public string statusCode = "";

        /// <summary>
        /// Values are appended verbatim; this is what lets data carry the XML fragments that the
        /// actions build as nested elements.
        /// </summary>
        public string toXml()
        {
            StringBuilder xmlStringBuilder = new StringBuilder();

            try
            {
                xmlStringBuilder.Append("<ApResponse>");
                xmlStringBuilder.Append("<action>" + action + "</action>");
                xmlStringBuilder.Append("<message>" + message + "</message>");
                xmlStringBuilder.Append("<status>" + status + "</status>");
                xmlStringBuilder.Append("<statusCode>" + statusCode + "</statusCode>");
                xmlStringBuilder.Append("<data>").Append(data).Append("</data>");
                // The trailing "<EOF>" marks the end of the reply, matching the marker used on
                // requests.
                xmlStringBuilder.Append("</ApResponse><EOF>");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            return xmlStringBuilder.ToString();
        }
    }
}
