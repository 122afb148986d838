/*
 * Reads XML with plain string searches instead of a parser: it takes an element's inner text by
 * name, reads typed values with fallback defaults, collects repeated elements, and maps flat
 * elements by name. It also appends timestamped lines to a log file in the working directory. Each
 * lookup uses the first matching opening tag and the first matching closing tag in the whole
 * string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TorraVan
{
    public class Utility
    {
        /// <summary>
        /// Also splits the opening tag's attribute text on spaces into parameters. A word
        /// containing '=' starts a new key, and a word without one is added to the previous value;
        /// for example, code=A1 label=Big box gives code "A1" and label "Big box". Values
        /// containing "N/A" or "n/a" are skipped.
        /// </summary>
        public static string GetElement(string name, string xml,
            Dictionary<string, string> parameters)
        {
            string element = "";
            string startElementString = "<" + name;
            // The bare "<" + name prefix also matches longer tag names, so "Item" also finds
            // "<ItemRef".
            int startPosition = xml.IndexOf(startElementString);
            if (startPosition < 0)
                return "";
            int attribEndPosition = xml.IndexOf(">", startPosition);
            if (attribEndPosition < startPosition)
                return "";
            string paramKey = "";
            string paramsString = xml.Substring(startPosition + startElementString.Length, attribEndPosition - startPosition - startElementString.Length);
            string[] words = paramsString.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                string[] keyvalue = words[i].Split('=');
                if (keyvalue.Length > 1)
                {
                    paramKey = keyvalue[0].Trim();
                    if (!keyvalue[1].Contains("N/A") && !keyvalue[1].Contains("n/a"))
                        parameters.Add(paramKey, keyvalue[1]);
                }
                else
                {
                    if (paramKey != null && paramKey.Length > 0)
                    {
                        string param;
                        parameters.TryGetValue(paramKey, out param);
                        param += " " + keyvalue[0];
                        if (!param.Contains("N/A") && !param.Contains("n/a"))
                            parameters[paramKey] = param.Trim();
                    }
                }
            }
            string endElementString = "</" + name + ">";
            int endPosition = xml.IndexOf(endElementString);
            // The closing tag is searched from the start of the string, and inner text is taken
            // only if it lies after the opening tag; otherwise "" is returned.
            if (endPosition > startPosition)
            {
                attribEndPosition++;
                element = xml.Substring(attribEndPosition, endPosition - attribEndPosition);
            }
            return element;
        }
        /// <summary>
        /// Empty text, the literal "null", or a value Int32.Parse rejects all give 0.
        /// </summary>
        public static int GetIntElement(string name, string xml)
        {
            int num = 0;

            try
            {
                string val = Utility.GetElement(name, xml);
                if (val != null && val.Length > 0 && val.CompareTo("null") != 0)
                    num = System.Int32.Parse(val);
            }
            catch (Exception ex)
            {
                num = 0;
            }
            return num;
        }
        /// <summary>
        /// Same as GetIntElement without the "null" check; the text "null" fails parsing and gives
        /// 0 anyway.
        /// </summary>
        public static long GetLongElement(string name, string xml)
        {
            long num = 0;

            try
            {
                string val = Utility.GetElement(name, xml);
                if (val != null && val.Length > 0)
                    num = System.Int64.Parse(val);
            }
            catch (Exception ex)
            {
                num = 0;
            }
            return num;
        }
        /// <summary>
        /// Missing or empty text gives DateTime.Now; any text not in exactly "yyyy-MM-dd
        /// HH:mm:ss.fff" makes ParseExact throw to the caller.
        /// </summary>
        public static DateTime GetTimestampElement(string name, string xml)
        {
            DateTime timestamp = DateTime.Now;
            string val = Utility.GetElement(name, xml);
            if (val != null && val.Length > 0)
                timestamp = DateTime.ParseExact(val, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return timestamp;
        }
        public static bool GetBooleanElement(string name, string xml)
        {
            return GetBooleanElement(name, xml, false);
        }
        /// <summary>
        /// "on" in any case means true; empty text gives defaultValue. Other text goes to
        /// bool.Parse, which accepts "true" or "false" in any case and throws otherwise.
        /// </summary>
        public static bool GetBooleanElement(string name, string xml, bool defaultValue)
        {
            string val = Utility.GetElement(name, xml);
            if (val.ToLower().Equals("on"))
                return true;
            if (val == null || val.Length == 0)
                return defaultValue;
            return bool.Parse(val);
        }
        /// <summary>
        /// Parses with the invariant culture, so "2.5" gives 2.5 on any system locale; empty or
        /// unparsable text gives 0.
        /// </summary>
        public static double GetDoubleElement(string name, string xml)
        {
            double num = 0;
            string val = Utility.GetElement(name, xml);
            if (val != null && val.Length > 0)
            {
                try
                {
                    num = System.Double.Parse(val, CultureInfo.InvariantCulture);
                }
                catch (Exception ex) { num = 0; }
            }
            return num;
        }
        public static string GetElement(string name, string xml)
        {
            string element = "";
            // The exact "<name>" form is tried first, then "<name " with attributes, so a longer
            // tag name with the same prefix is never matched.
            string startElementString = "<" + name + ">";
            int startPosition = xml.IndexOf(startElementString);
            if (startPosition < 0)
            {
                startElementString = "<" + name + " ";
                startPosition = xml.IndexOf(startElementString);
            }
            if (startPosition < 0)
                return "";
            int attribEndPosition = xml.IndexOf(">", startPosition);
            if (attribEndPosition < startPosition)
                return "";
            string endElementString = "</" + name + ">";
            int endPosition = xml.IndexOf(endElementString);
            if (endPosition > startPosition)
            {
                // Inner text runs from just after the opening tag's '>' up to the first "</name>";
                // GetElement("Action", "<Action>Terminate</Action>") returns "Terminate".
                element = xml.Substring(attribEndPosition + 1, endPosition - attribEndPosition - 1);
            }
            return element;
        }
        /// <summary>
        /// Returns the inner text of each occurrence in document order. Every search restarts at
        /// the previous closing tag, and scanning stops at the first opening tag with no closing
        /// tag after it.
        /// </summary>
        public static List<string> GetElementList(string name, string xml)
        {
            List<string> elements = new List<string>();

            int aPointer = 0;
            int nPosStart = 0;

            while (true)
            {
                // Prefix matching applies here too, so a tag whose name begins with name is also
                // collected.
                nPosStart = xml.IndexOf("<" + name, aPointer);
                if (nPosStart < 0)
                {
                    break;
                }
                int nPosAttribEnd = xml.IndexOf(">", nPosStart);
                aPointer = xml.IndexOf("</" + name + ">", nPosStart);
                if ((nPosAttribEnd > nPosStart) && (nPosStart >= 0) && (aPointer > nPosStart))
                {
                    int nStart = nPosAttribEnd + 1;
                    int nEnd = aPointer;
                    string aValue = xml.Substring(nStart, nEnd - nStart);
                    elements.Add(aValue);
                }
                else
                    break;
            }
            return elements;
        }
        /// <summary>
        /// Walks the string one character at a time, collecting element name to text pairs. TryAdd
        /// keeps the first value for a repeated name. An element whose content begins with '&lt;'
        /// is stored as its raw inner markup, and scanning skips past it, so its children are not
        /// added on their own.
        /// </summary>
        public static Dictionary<string, string> GetElements(string xml)
        {
            Dictionary<string, string> elements = new Dictionary<string, string>();

            int len = xml.Length;
            string elementVal = "";
            string elementName = "";
            // hasElementName means the scan is inside a tag's name, and hasValue means it is
            // inside an element's text; when both are false it waits for '<'.
            bool hasValue = false;
            bool hasElementName = false;
            for (int i = 0; i < len; i++)
            {
                char c = xml[i];
                if (hasValue)
                {
                    if (c == '<')
                    {
                        if (elementVal.Length != 0)
                        {
                            // Entries are made only at the '<' that ends a text run, so text
                            // outside any element is never stored.
                            elements.TryAdd(elementName, elementVal);
                        }
                        else
                        {
                            string endElementString = "</" + elementName + ">";
                            int endPosition = xml.IndexOf(endElementString, i);
                            if (endPosition >= 0)
                            {
                                string val = xml.Substring(i, endPosition - i);
                                elements.TryAdd(elementName, val);
                                // Moves past the nested markup just stored so the loop picks up at
                                // the closing tag.
                                i += val.Length;
                            }
                        }
                        hasValue = false;
                        hasElementName = true;
                        elementVal = "";
                        elementName = "";
                    }
                    else
                        elementVal += c.ToString();
                }
                else if (hasElementName)
                {
                    if (c == '>')
                    {
                        hasElementName = false;
                        hasValue = true;
                    }
                    else
                        elementName += c.ToString();
                }
                else
                {
                    if (c == '<')
                    {
                        hasElementName = true;
                    }
                    else if (c == '/')
                    {
                        hasElementName = false;
                        hasValue = false;
                        elementName = "";
                        elementVal = "";
                    }
                }
            }

            return elements;
        }
        /// <summary>
        /// Appends a timestamped entry to TorraVan.log in the current working directory, creating
        /// the file on first use. The entry already ends in "\r\n" and WriteLine adds another line
        /// break, so entries are separated by a blank line.
        /// </summary>
        public static void WriteLog(string text)
        {
            string str = System.DateTime.Now.ToString() + " " + text + "\r\n";
            string path = "./TorraVan.log";
            if (!File.Exists(path))
            {
                // Create a file to write to.
                using (StreamWriter sw = File.CreateText(path))
                {
                    sw.WriteLine(str);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(path))
                {
                    sw.WriteLine(str);
                }
            }
        }
    }
}
