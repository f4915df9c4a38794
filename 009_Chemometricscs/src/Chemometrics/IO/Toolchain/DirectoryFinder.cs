/*
 * Walks every directory below a root recursively and sorts each into the selected or eliminated
 * entries of a Selector. Without patterns all directories are selected. With patterns, a directory
 * is selected when any regex matches somewhere in its name; otherwise it is recorded as
 * DirectorySkipped with its full path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Obrinex.Unix;

namespace Obrinex.Chemometrics.IO.Toolchain
{
   public class DirectoryFinder : Selector<DirectoryInfo,SpectrumReaderState>
   {
      public DirectoryFinder(string root_directory, List<Regex> search_pattern = null)
         : base(1)
      {
         SearchPattern  = search_pattern;
         RootDir        = new DirectoryInfo(root_directory);
      }



      protected override void Eliminate()
      {
         Search(RootDir);
      }



      private void Search(DirectoryInfo dir)
      {
         try
         {
            foreach (var d in dir.GetDirectories("*", SearchOption.TopDirectoryOnly))
            {
               if (SearchPattern != null)
               {
                  var eliminate = true;

                  foreach (var p in SearchPattern)
                  {
                     if (p.Match(d.Name).Success)
                     {
                        eliminate = false;
                        break;
                     }
                  }

                  if (eliminate)
                  {
                     var s = new SpectrumReaderState();
                     s.State = SpectrumReaderExceptionType.DirectorySkipped;
                     s.Message = d.FullName;
                     AddToEliminated(s);
                  }
                  else
                  {
                     AddToSelected(d);
                  }
               }
               else
               {
                  AddToSelected(d);
               }

               // Recursion runs whether or not this directory was skipped, so matching
               // subdirectories of a skipped directory are still selected.
               Search(d);
            }
         }
         catch (Exception ex)
         {
            // An exception in this directory's loop stops the scan of its remaining subdirectories
            // and records one DirectoryError. Each recursive call catches its own exceptions, so
            // the parent continues with its next sibling.
            var s = new SpectrumReaderState() { State = SpectrumReaderExceptionType.DirectoryError, Message = string.Format(Catalog.GetString("Cannot read directory {0}: {1}"), dir, ex.Message) };
            AddToEliminated(s);
         }
      }



      private List<Regex> SearchPattern
      {
         get;
         set;
      }



      private DirectoryInfo RootDir
      {
         get;
         set;
      }
   }
}
