/*
 * Reads and writes separator-delimited text as rows keyed from 1 in a dictionary of string lists;
 * by default every cell is written in double quotes with inner quotes doubled. On reading,
 * separators and newlines inside quotes are first swapped for placeholder tokens. The text is then
 * split into lines and cells, and each cell is unquoted, restored and trimmed. On writing, cells
 * are joined with the shared Separator and rows with '\n'. DataMatrix builds such a dictionary one
 * value at a time and hands it to Write or to the byte-buffer path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obrinex.Spectroscopy.IO
{
    public static class PlainCSV
    {
        /// <summary>
        /// Count is both the number of rows and the key of the row currently being filled.
        /// </summary>
        public class DataMatrix
        {
            public void AddValue(object data, bool new_row = false)
            {
                // The first value always opens row 1, whatever new_row says, so there is always a
                // row to add to.
                if (this.Count == 0)
                    new_row = true;

                if (new_row)
                {
                    this.Count += 1;
                    this.Data.Add(this.Count, new List<string>());
                }

                // A null value becomes an empty cell rather than failing.
                this.Data[this.Count].Add(data?.ToString() ?? String.Empty);
            }

            public void WriteData(string file, bool append = false, bool mask_strings = true, bool console = false)
            {
                Write(this.Data, file, append, mask_strings, console);
                // The matrix is emptied after writing, so it can collect the next block; the
                // buffer method below leaves the data in place.
                this.Data.Clear();
                this.Count = 0;
            }

            public byte[] WriteToBufffer(bool mask_strings = true)
            {
                return WriteToBuffer(this.Data, mask_strings);
            }

            public bool IsEmpty { get { return this.Count == 0; } }
            private int Count { get; set; }
            private Dictionary<int, List<string>> Data { get; set; } = [];
        }


        private const string MASKED_SEPARATOR = "<<MASKED_SEPARATOR>>";
        private const string MASKED_NEWLINE = "<<MASKED_NEWLINE>>";
        /// <summary>
        /// Shared by every read and write, so changing it affects all callers of this class.
        /// </summary>
        public static char Separator = ';';


        /// <summary>
        /// Each quote toggles the inside-quotes state, so an escaped pair "" toggles twice and
        /// leaves the state unchanged; only separators and '\n' met while inside quotes are
        /// replaced.
        /// </summary>
        private static string RecognizeMaskedSemikolonAndNewLine(string content)
        {
            bool is_masked = false;
            var tmp = new StringBuilder();
            foreach (char c in content)
            {
                if (c == '"')
                    is_masked = !is_masked;

                if (c == Separator && is_masked != false)
                    tmp.Append(MASKED_SEPARATOR);
                else if (c == '\n' && is_masked != false)
                    tmp.Append(MASKED_NEWLINE);
                else
                    tmp.Append(c);
            }
            return tmp.ToString();
        }


        private static string RecognizeMaskedQuotes(string text)
        {
            var tmp = new StringBuilder(text);

            if (text.Contains('"'))
            {
                tmp = new StringBuilder();

                // Takes the cell's first and last characters as its enclosing quotes. Inside, the
                // first quote of each pair is dropped and the second kept, so "a""b" becomes a"b.
                text = text[1..(text.Length - 1)];

                bool masked = false;
                foreach (char c in text)
                {
                    if (c == '"')
                        masked = !masked;

                    if (c != '"' || !masked)
                        tmp.Append(c);
                }
            }

            return tmp.ToString();
        }


        private static string[] GetCellData(string line)
        {
            char[] trim = [' ', '\n', '\r', '\t'];

            string[] cells = line.Split(Separator);
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i] = RecognizeMaskedQuotes(cells[i]);
                cells[i] = cells[i].Replace(MASKED_SEPARATOR, Separator.ToString());
                cells[i] = cells[i].Replace(MASKED_NEWLINE, "\n");
                // Trimming also removes the '\r' left at line ends, since lines are split on '\n'
                // only.
                cells[i] = cells[i].Trim(trim);
            }

            return cells;
        }


        private static string MaskQuotes(string text)
        {
            var tmp = new StringBuilder();

            foreach (char c in text)
            {
                if (c == '"')
                    tmp.Append("\"\"");
                else
                    tmp.Append(c);
            }

            return "\"" + tmp + "\"";
        }


        public static Dictionary<int, List<string>> Read(string file)
        {
            using var stream = File.Open(file, FileMode.Open, FileAccess.Read);
            return Read(stream);
        }


        public static Dictionary<int, List<string>> Read(Stream stream)
        {
            var data = new Dictionary<int, List<string>>();

            int count = 0;
            // Uses a byte-order mark if one is present and UTF-8 otherwise; disposing the reader
            // also disposes the given stream.
            using (var str = new StreamReader(stream, Encoding.UTF8, true))
            {
                // Empty lines are skipped and use no row number.
                foreach (string line in RecognizeMaskedSemikolonAndNewLine(str.ReadToEnd()).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    data.Add(++count, new List<string>(GetCellData(line)));
            }

            return data;
        }


        public static void Write(Dictionary<int, List<string>> data,
                                 string file_path,
                                 bool append = false,
                                 bool mask_strings = true,
                                 bool console = false)
        {
            // Appending only happens when the file already exists.
            append = File.Exists(file_path) & append;

            string text = ConvertToText(data, append, mask_strings);

            // For this path no file is written, so only the optional console echo happens.
            if (file_path != "/dev/null")
            {
                using var writer = new StreamWriter(file_path, append, Encoding.UTF8);
                writer.WriteLine(text);
            }

            if (console)
                Console.Write(text);
        }


        private static byte[] WriteToBuffer(Dictionary<int, List<string>> data, bool mask_string = true)
        {
            string text = ConvertToText(data, false, mask_string);
            return Encoding.UTF8.GetBytes(text);
        }


        private static string ConvertToText(Dictionary<int, List<string>> data, bool append, bool mask_strings)
        {
            var tmp = new StringBuilder();

            // When appending, a leading '\n' puts the new rows on a fresh line after the existing
            // content.
            if (append)
                tmp.Append('\n');

            List<List<string>> values = new(data.Values);

            for (int i = 0; i < values.Count; i++)
            {
                List<string> line = values[i];

                for (int j = 0; j < line.Count; j++)
                {
                    string value = mask_strings == true ? MaskQuotes(line[j]) : line[j];
                    tmp.Append(value);

                    if (j < line.Count - 1)
                        tmp.Append(Separator);
                }

                // Rows are joined with '\n' and no newline follows the last row; Write's WriteLine
                // adds one.
                if (i < values.Count - 1)
                    tmp.Append('\n');
            }

            return tmp.ToString();
        }
    }
}
