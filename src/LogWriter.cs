/*
 * Writes log text to a file and to the console through one shared instance. Each combined call
 * writes to the file first and then to the console, so LoadFile must be called before it. Indent
 * and Outdent change a shared level, and every indented write puts one tab per level in front of
 * its text. Overloads without arguments pass null down, and the text is then written as it is, not
 * used as a format string.
 */
using System;
using System.IO;

namespace GalveTix.CalbeMex
{
    public class LogWriter
    {
        private int indentCount;
        /// <summary>
        /// The single shared instance, created on first use by GetInstance.
        /// </summary>
        private static LogWriter logWriter;
        private TextWriter LogFile;

        private LogWriter()
        {
        }

        public static LogWriter GetInstance()
        {
            // The lock keeps two threads that call at the same time from each creating an
            // instance.
            lock (typeof(LogWriter)) {
                if (logWriter == null) {
                    logWriter = new LogWriter();
                }
            }
            return logWriter;
        }

        /// <summary>
        /// The second argument is false, so an existing file with that name is overwritten, not
        /// appended to.
        /// </summary>
        public void LoadFile(string p_LogFileName)
        {
            LogFile = new StreamWriter(p_LogFileName, false);
        }

        /// <summary>
        /// The file write comes first; if no file is loaded, it throws, and nothing reaches the
        /// console.
        /// </summary>
        public void WriteLine(string p_Format, params object[] args)
        {
            WriteLineToFile(p_Format, args);
            WriteLineToConsole(p_Format, args);
        }

        public void WriteLine(string p_Text)
        {
            WriteLineToFile(p_Text);
            WriteLineToConsole(p_Text);
        }

        public void WriteLine(string p_Text, bool p_UseIndent)
        {
            WriteLineToFile(p_Text, p_UseIndent, null);
            WriteLineToConsole(p_Text, p_UseIndent, null);
        }

        public void Write(string p_Format, params object[] args)
        {
            WriteToFile(p_Format, args);
            WriteToConsole(p_Format, args);
        }

        public void Write(string p_Text)
        {
            WriteToFile(p_Text);
            WriteToConsole(p_Text);
        }

        /// <summary>
        /// When p_UseIndent is false the indent prefix is dropped; when p_Args is null the text is
        /// written as it is, so braces in it are not read as format items.
        /// </summary>
        public void WriteLineToFile(string p_Format, bool p_UseIndent, params object[] p_Args)
        {
            string writtenString = IndentString;

            if (!p_UseIndent) {
                writtenString = string.Empty;
            }

            if (LogFile != null) {
                if (p_Args != null) {
                    LogFile.WriteLine(writtenString + p_Format, p_Args);
                } else {
                    LogFile.WriteLine(writtenString + p_Format);
                }
            } else {
                // Thrown when LoadFile has not been called, so only the console methods work
                // without a loaded file.
                throw new Exception("LoadFile must be called before attempting to call WriteLineToFileOnly");
            }
        }

        public void WriteLineToFile(string p_Format, params object[] args)
        {
            WriteLineToFile(p_Format, true, args);
        }

        /// <summary>
        /// Passing null as the argument array sends the text down the unformatted path.
        /// </summary>
        public void WriteLineToFile(string p_Text)
        {
            WriteLineToFile(p_Text, null);
        }

        public void WriteToFile(string p_Format, bool p_UseIndent, object[] args)
        {

            string writtenString = IndentString;

            if (!p_UseIndent) {
                writtenString = string.Empty;
            }


            if (LogFile != null) {
                if (args != null) {
                    LogFile.Write(writtenString + p_Format, args);
                } else {
                    LogFile.Write(writtenString + p_Format);
                }

            } else {
                throw new Exception("LoadFile must be called before attempting to call WriteToFileOnly");
            }
        }

        public void WriteToFile(string p_Format, object[] args)
        {
            WriteToFile(p_Format, true, args);
        }

        public void WriteToFile(string p_Text)
        {
            WriteToFile(p_Text, null);
        }

        public void WriteLineToConsole(string p_Format, bool p_UseIndent, params object[] args)
        {
            string writtenString = IndentString;

            if (!p_UseIndent)
                writtenString = string.Empty;

            if (args != null) {
                Console.WriteLine(writtenString + p_Format, args);
            } else {
                Console.WriteLine(writtenString + p_Format);
            }
        }

        public void WriteLineToConsole(string p_Format, params object[] args)
        {
            WriteLineToConsole(p_Format, true, args);
        }

        public void WriteLineToConsole(string p_Text)
        {
            WriteLineToConsole(p_Text, null);
        }

        public void WriteToConsole(string p_Format, bool p_UseIndent, params object[] args)
        {
            string writtenString = IndentString;

            if (!p_UseIndent) {
                writtenString = string.Empty;
            }

            if (args != null) {
                Console.Write(writtenString + p_Format, args);
            } else {
                Console.Write(writtenString + p_Format);
            }
        }

        public void WriteToConsole(string p_Format, params object[] args)
        {
            WriteToConsole(p_Format, true, args);
        }

        public void WriteToConsole(string p_Text)
        {
            WriteToConsole(p_Text, null);
        }

        /// <summary>
        /// The carriage return moves the cursor back to the start of the line, so repeated calls
        /// overwrite one console line; nothing is written to the file.
        /// </summary>
        public void WritePercentComplete(string p_Format, params object[] args)
        {
            Console.Write("\r" + IndentString + p_Format, args);
        }

        public void WriteLine(System.Exception p_Exception)
        {
            WriteLine(p_Exception.Message);
            WriteLine(p_Exception.StackTrace);
        }

        public void WriteLineToConsole(System.Exception p_Exception)
        {
            WriteLineToConsole(p_Exception.Message);
            WriteLineToConsole(p_Exception.StackTrace);
        }

        public void Indent()
        {
            indentCount++;
        }

        public void Outdent()
        {
            // The count is not checked, so more Outdent calls than Indent calls leave it negative,
            // and IndentString is then empty until it rises above zero again.
            indentCount--;
        }

        /// <summary>
        /// Builds one tab per indent level; for example, a level of 2 gives two tabs.
        /// </summary>
        private string IndentString
        {
            get {
                string text = string.Empty;

                for (int i = 0; i < indentCount; i++) {
                    text += "\t";
                }

                return text;
            }
        }

        /// <summary>
        /// Flushes buffered text before closing; when no file was loaded, nothing happens.
        /// </summary>
        public void Close()
        {
            if (LogFile != null) {
                LogFile.Flush();
                LogFile.Close();
            }
        }
    }
}
