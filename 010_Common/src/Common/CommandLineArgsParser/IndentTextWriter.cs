/*
 * Writes text to the console as a column starting at a given x position, wrapping words so that
 * continuation lines restart at that column. Write pads to the start column, then emits words and
 * single spaces. AddWord and AddSpace break to a new, re-padded line whenever the next word would
 * pass the last window column.
 */
using System;
using System.Text;

namespace Obrinex.Common.CommandLineArgsParser
{
    public static class IndentTextWriter
    {
        /// <summary>
        /// Columns left on the row including the last one; e.g. width 80 and cursor 70 give
        /// 1+79-70=10.
        /// </summary>
        static int AvailableLength
        {
            get
            {
                return 1 + MaxXPosition - Console.CursorLeft;
            }
        }
        
        static int MaxXPosition
        {
            get { return Console.WindowWidth - 1; }
        }

        /// <summary>
        /// Column step OptionSection uses to place the short-name, long-name and explanation
        /// columns.
        /// </summary>
        public static int Indent { get; set; } = 2;
        
        
        public static void Write(int start_xposition, string text)
        {
            // AdvanceCursor can only move right, so a cursor already past the start column first
            // goes to a fresh line.
            if(Console.CursorLeft > start_xposition)
            {
                Console.WriteLine();
            }

            AdvanceCursor(start_xposition);
            string[] lines = text.Split('\n');
            foreach(string line in lines)
            {
                // Only an empty segment, such as the one between two consecutive '\n', calls
                // NewLine here.
                if(string.IsNullOrEmpty(line))
                {
                    NewLine(start_xposition);
                    continue;
                }
                
                // Split() with no arguments splits on every whitespace character, so runs of
                // spaces give empty words; AddWord skips them, but AddSpace still writes their
                // spaces.
                string[] words = line.Split();
                AddWord(start_xposition, words[0]);
                for(int i = 1 ; i < words.Length ; ++i)
                {
                    AddSpace(start_xposition, words[i].Length);
                    AddWord(start_xposition, words[i]);
                }                
            }
        }
        
        static void AddWord(int start_xposition, string word)
        {
            if(string.IsNullOrEmpty(word) == true)
            {
                return;
            }
            
            if(AvailableLength < word.Length)
            {
                NewLine(start_xposition);
            }
            
            Console.Write(word);
        }
        
        static void AddSpace(int start_xposition, int next_word_length = 0)
        {
            // Breaks instead of writing the space when the space plus the next word would pass
            // MaxXPosition; e.g. MaxXPosition 79, cursor 70 and a 9-letter word give 70+1+9=80 >
            // 79.
            if (Console.CursorLeft + " ".Length + next_word_length > MaxXPosition)
            {
                NewLine(start_xposition);
                return;
            }

            Console.Write(" ");
        }
        
        static void AdvanceCursor(int start_xposition)
        {
            // E.g. start 10 and cursor 4 give 6 spaces; callers first make sure the cursor is at
            // or left of the column.
            int advance_length    = start_xposition - Console.CursorLeft;
            int count_of_spaces = advance_length / " ".Length;
            StringBuilder advancement = new StringBuilder(advance_length);
            advancement.Insert(0, " ", count_of_spaces);
            Console.Write(advancement);
        }
        
        static void NewLine(int start_xposition)
        {
            Console.WriteLine();
            AdvanceCursor(start_xposition);
        }
    }
}
