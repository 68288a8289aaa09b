/*
 * Writes XML by hand into the StringWriter given to setOutput, which must be called first.
 * startTag leaves "<name" open so attribute calls can extend it; the next startTag, text, xml or
 * endTag writes the pending '>', tracked by isClosed. Nothing checks that end tags match start
 * tags.
 */
using System;
using System.IO;

namespace PrireTia.WebClient
{
    public class XmlSerializer
    {
        private StringWriter writer;
        private bool isClosed = true;

        public void startTag(string name)
        {
            if (!isClosed)
                writer.Write(">");
            writer.Write('<');
            writer.Write(name);
            isClosed = false;
        }
        
        /// <summary>
        /// Must follow startTag directly; a null value writes nothing, and ampersands, double
        /// quotes and '&lt;' are escaped.
        /// </summary>
        public void attribute(string name, string value)
        {
            if (value != null)
            {
                writer.Write(' ');
                writer.Write(name);
                writer.Write("=\"");
                writer.Write(value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;"));
                writer.Write('"');
            }
        }

        public void text(string s)
        {
            if (!isClosed)
            {
                writer.Write(">");
                isClosed = true;
            }
            // Null text writes nothing; startTag("a"), text("1<2"), endTag("a") gives
            // "<a>1&lt;2</a>".
            writer.Write(s?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
        }

        /// <summary>
        /// The string goes out unescaped, so it must already be well-formed XML.
        /// </summary>
        public void xml(string s) 
        {
            if (!isClosed)
            {
                writer.Write(">");
                isClosed = true;
            }
            writer.Write(s);
        }

        /// <summary>
        /// Tags are never self-closed: startTag("a") then endTag("a") gives "&lt;a&gt;&lt;/a&gt;".
        /// </summary>
        public void endTag(string name)
        {
            if (!isClosed)
            {
                writer.Write(">");
                isClosed = true;
            }
            writer.Write("</");
            writer.Write(name);
            writer.Write('>');
        }

        public void setOutput(StringWriter writer)
        {
            this.writer = writer;
        }

        public void flush()
        {
            writer.Flush();
        }
    }
}
