using System;
using System.IO;

namespace PrireTia.WebClient
{
    public class XmlSerializer
    {
        private StringWriter writer;
        private bool isClosed = true;

        public void startTag(string s1)
        {
            if (!isClosed)
                writer.Write(">");
            writer.Write('<');
            writer.Write(s1);
            isClosed = false;
        }
        
        public void attribute(string s1, string s2)
        {
            if (s2 != null)
            {
                writer.Write(' ');
                writer.Write(s1);
                writer.Write("=\"");
                writer.Write(s2.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;"));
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
            writer.Write(s?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
        }

        public void xml(string s) 
        {
            if (!isClosed)
            {
                writer.Write(">");
                isClosed = true;
            }
            writer.Write(s);
        }

        public void endTag(string s1)
        {
            if (!isClosed)
            {
                writer.Write(">");
                isClosed = true;
            }
            writer.Write("</");
            writer.Write(s1);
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
