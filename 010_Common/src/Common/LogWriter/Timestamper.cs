/*
 * Wraps a TextWriter and prefixes each line with a local timestamp "[yyyy-MM-dd HH:mm:ss.fff] ".
 * WriteTimeStamp records whether the next output starts a line. The char-array Write checks the
 * call stack to tell output from a TextWriter.WriteLine call, which ends a line, from plain Write
 * output, which leaves it open. Disabled suppresses the prefixes without changing that line
 * tracking.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Obrinex.Common.LogWriter
{
    public sealed class Timestamper : TextWriter, IDisposable
    {
        public Timestamper (string file_path)
        {
            // AutoFlush makes each write reach the file at once.
            writer = new StreamWriter (file_path) {
                AutoFlush = true
            };
        }


        public Timestamper (string file_path, bool append, Encoding encoding)
        {
            writer = new StreamWriter (file_path, append, encoding) {
                AutoFlush = true
            };
        }


        /// <summary>
        /// The given writer is used as is, including its own flushing behaviour.
        /// </summary>
        public Timestamper (TextWriter text_writer)
        {
            writer = text_writer;
        }


        public override void Write (char[] buffer, int index, int count)
        {
            if (SkipWriteLineComand)
            {
                SkipWriteLineComand = false;
                return;
            }

            string data;

            if (IsWriteLineCommand)
            {
                // When a WriteLine passes its text without the newline, the newline is added here
                // and the next call is skipped.
                data = new string (buffer).Substring (index, count);

                if (!data.EndsWith (NewLine, StringComparison.InvariantCulture))
                {
                    data += NewLine;
                    SkipWriteLineComand = true;
                }

                if (WriteTimeStamp && !Disabled)
                {
                    data = Timestamp + data;
                }

                writer.Write (data.ToCharArray (), 0, data.Length);
                WriteTimeStamp = true;
            }
            else
            {
                // Plain Write chunks keep the line open, so text after an embedded newline is not
                // stamped until a WriteLine ends the line.
                data = new string (buffer).Substring (index, count);

                if (WriteTimeStamp && !Disabled)
                {
                    data = Timestamp + data;
                }

                writer.Write (data.ToCharArray (), 0, data.Length);
                WriteTimeStamp = false;
            }
        }


        public override void Write (char value)
        {
            // A single char at line start gets the stamp; writing a newline char this way does not
            // make the next output stamped.
            if (WriteTimeStamp && !Disabled)
            {
                WriteTimeStamp = false;

                var data = Timestamp + value;
                writer.Write (data.ToCharArray (), 0, data.Length);
            }
            else
            {
                writer.Write (value);
            }
        }


        public override void Close ()
        {
            writer.Close ();
        }


        #region IDisposable Member

        public new void Dispose ()
        {
            writer.Dispose ();
        }

        #endregion


        public bool Disabled
        {
            get;
            set;
        }


        public override Encoding Encoding
        {
            get
            {
                return writer.Encoding;
            }
        }


        private readonly TextWriter writer;

        /// <summary>
        /// Starts true, so the very first output gets a stamp.
        /// </summary>
        private bool WriteTimeStamp
        {
            get;
            set;
        } = true;

        private bool SkipWriteLineComand
        {
            get;
            set;
        }

        private bool IsWriteLineCommand
        {
            get
            {
                var st = new StackTrace ();
                // Matches "System.IO.TextWriter.WriteLine" anywhere in the current stack, so any
                // WriteLine overload further up counts.
                return st.ToString ().Contains (typeof (TextWriter) + ".WriteLine");
            }
        }

        private string Timestamp
        {
            get
            {
                // Example prefix: "[<date> <time>.042] ", with milliseconds padded to three
                // digits.
                return $"[{DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss")}.{DateTime.Now.Millisecond.ToString ("d3")}] ";
            }
        }
    }
}
