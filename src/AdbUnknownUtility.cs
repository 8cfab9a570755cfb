using System;
using System.Security;
using System.Text;
using System.Xml;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// Copies the xml of scalar and array variables, translating guids to cache indexes and back
    /// </summary>
    public class AdbUnknownUtility
    {
        /// <summary>
        /// return the Xml Element string 
        /// </summary>
        /// <param name="reader">the XmlReader at the top level  when it was called</param>
        /// <param name="guidCache">Referece to the Guid cache from the option set</param>
        /// <param name="isRead">true if the guids are to be found</param>
        /// <returns>The xml body as a string</returns>
        public static String ParseScalarVariable(XmlReader reader, AdbGuidCache guidCache, bool isRead)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<Value guid=\"");
            // isRead true turns a cache index into guid text, and false turns a guid into its
            // cache index, so one method serves both directions.
            string val = isRead ? guidCache.GetGuidForIndex(Int32.Parse(reader["guid"])).ToString() : guidCache.GetIndexForGuid(new Guid(reader["guid"])).ToString();
            sb.Append(val);
            sb.Append("\"");
            // Only the attribute's presence counts, not its value; the output always writes "1".
            bool isguid = reader["isguid"] != null;
            if (isguid)
            {
                sb.Append(" isguid=\"1\"");
            }
            sb.Append(">");

            // Moves from the Value element onto its text node, whose content is then copied or
            // translated.
            reader.Read();//go to the value node

            String v = reader.Value;
            if (isguid)
            {
                v = isRead ? guidCache.GetGuidForIndex(Int32.Parse(v)).ToString() : guidCache.GetIndexForGuid(new Guid(v)).ToString();
            }
            // The reader has unescaped the text, so it is escaped again here to keep the output
            // well-formed.
            sb.Append(SecurityElement.Escape(v));
            sb.Append("</Value>");

            return sb.ToString();
        }

        /// <summary>
        /// return the Xml REference string 
        /// </summary>
        /// <param name="reader">the XmlReader at the top level  when it was called</param>
        /// <param name="guidCache">Referece to the Guid cache from the option set</param>
        /// <param name="isRead">true if the guids are to be found</param>
        /// <returns>The xml body as a string</returns>
        public static String ParseArrayVariable(XmlReader reader, AdbGuidCache guidCache, bool isRead)
        {
            StringBuilder sb = new StringBuilder();

            // The attributes are read before any Read call, because they are only readable while
            // the reader sits on the Array element.
            bool idguid = reader["idguid"] != null;
            bool valguid = reader["valguid"] != null;

            sb.Append("<Array guid=\"");
            string val = isRead ? guidCache.GetGuidForIndex(Int32.Parse(reader["guid"])).ToString() : guidCache.GetIndexForGuid(new Guid(reader["guid"])).ToString();
            sb.Append(val);
            sb.Append("\"");
            if (idguid)
            {
                sb.Append(" idguid=\"1\"");
            }
            if (valguid)
            {
                sb.Append(" valguid=\"1\"");
            }
            sb.Append(">");

            while (reader.Read())
            {
                // The inner loop consumes the end tags of Element, Key and Val, so the first end
                // tag seen here closes the Array.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    break;
                }

                if (reader.NodeType != XmlNodeType.Element || !reader.Name.Equals("Element"))
                {
                    continue;
                }

                sb.Append("<Element>");
                reader.Read();
                // Walks the children of one Element until its end tag. An empty Key or Val writes
                // no tag, so the Element is output without it.
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("Key"))
                    {
                        if (!reader.IsEmptyElement)
                        {
                            reader.Read();
                            // A tag written as <Key></Key> reads straight to its end tag, and
                            // nothing is emitted for it.
                            if (reader.NodeType != XmlNodeType.EndElement)
                            {
                                sb.Append("<Key>");
                                String str = reader.Value;
                                if (idguid)
                                {
                                    str = isRead ? guidCache.GetGuidForIndex(Int32.Parse(str)).ToString() : guidCache.GetIndexForGuid(new Guid(str)).ToString();
                                }
                                sb.Append(SecurityElement.Escape(str));
                                sb.Append("</Key>");
                                // Moves onto the Key end tag; the Read at the bottom of the loop
                                // then steps past it.
                                reader.Read();
                            }
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals("Val"))
                    {
                        if (!reader.IsEmptyElement)
                        {
                            reader.Read();
                            if (reader.NodeType != XmlNodeType.EndElement)
                            {
                                sb.Append("<Val>");
                                String v = reader.Value;

                                if (valguid)
                                {
                                    v = isRead ? guidCache.GetGuidForIndex(Int32.Parse(v)).ToString() : guidCache.GetIndexForGuid(new Guid(v)).ToString();
                                }
                                sb.Append(SecurityElement.Escape(v));
                                sb.Append("</Val>");
                                reader.Read();
                            }
                        }
                    }

                    reader.Read();
                }

                sb.Append("</Element>");
            }

            sb.Append("</Array>");
            return sb.ToString();
        }
    }
}
