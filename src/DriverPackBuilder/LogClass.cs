/*
 * Writes lines to one text file, each tagged with a timestamp and a level. Every write and close
 * goes through a single lock object. The constructor overwrites the file. LogClose releases the
 * writer and sets it to null, and the next WriteLine reopens the file in append mode, so later
 * lines continue the same file.
 */
using System;
using System.IO;

namespace IXVEVO.Libraries.TextLog
{
    public class LogClass
    {
        /// <summary>
        /// Shared by WriteLine and LogClose, so a close cannot interleave with a write or with the
        /// reopen inside WriteLine.
        /// </summary>
        private object m_Lock = new object();
        /// <summary>
        /// Null means closed; WriteLine checks for null and recreates the writer on demand.
        /// </summary>
        private StreamWriter m_Writer = null;

        private string m_strLogFilename = "";
        public string LogFilename
        {
            get { return m_strLogFilename; }
        }

        public LogClass(string strLogFilename)
        {
            m_strLogFilename = strLogFilename;
            // The false argument overwrites any existing file of that name. AutoFlush pushes every
            // line to disk as it is written.
            m_Writer = new StreamWriter(m_strLogFilename, false);
            m_Writer.AutoFlush = true;
        }

        public void LogStatus(string strMessage)
        {
            WriteLine("STATUS", strMessage);
        }

        public void LogWarning(string strMessage)
        {
            WriteLine("WARNING", strMessage);
        }

        public void LogError(string strMessage)
        {
            WriteLine("ERROR", strMessage);
        }

        public void LogException(string strMessage)
        {
            WriteLine("EXCEPTION", strMessage);
        }

        public void LogRoutineIn(string strRoutineName)
        {
            WriteLine("IN", strRoutineName);
        }

        public void LogRoutineOut(string strRoutineName)
        {
            WriteLine("OUT", strRoutineName);
        }

        public void LogClose()
        {
            // A second call finds the writer already null and does nothing.
            lock (m_Lock)
            {
                if (m_Writer != null)
                {
                    m_Writer.Flush();
                    m_Writer.Close();
                    m_Writer = null;
                }
            }
        }

        private void WriteLine(string strLevel, string strMessage)
        {
            lock (m_Lock)
            {
                if (m_Writer == null)
                {
                    // Closed by LogClose(): go on at the end of the same file
                    m_Writer = new StreamWriter(m_strLogFilename, true);
                    m_Writer.AutoFlush = true;
                }
                // The layout is timestamp, then the level padded to 9 characters, then the
                // message. "IN" gets seven trailing spaces and "EXCEPTION" none, so messages line
                // up in one column.
                m_Writer.WriteLine(String.Format("{0:s} {1:s} {2:s}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), strLevel.PadRight(9), strMessage));
            }
        }
    }
}
