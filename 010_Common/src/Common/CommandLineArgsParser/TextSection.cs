/*
 * Help section that prints its Description followed by blank lines, or nothing when Description is
 * null or empty.
 */
using System;

namespace Obrinex.Common.CommandLineArgsParser
{
    public class TextSection : Section
    {
        public override void ShowMenu()
        {
            if(IsEmpty == true)
            {
                return;
            }

            Console.WriteLine(Description + "\n");
            
            Console.WriteLine();
            Console.WriteLine();
        }
    }
}
