using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Obrinex.Unix;

namespace Obrinex.Chemometrics.IO.Toolchain
{
   public class FileFinder : Selector<FileInfo,SpectrumReaderState>
   {
      public int WindowSizeForBinarySearch
      {
         get;
         set;
      } = 5000;



      public FileFinder(string root_directory, List<Regex> search_pattern, List<Regex> exclude_folders = null)
         : base(1)
      {
         ExcludeFolderNames = exclude_folders;
         SearchPattern      = search_pattern;
         RootDir            = new DirectoryInfo(root_directory);
      }



      protected override void Eliminate()
      {
         Search(RootDir);
      }



      private void Search(DirectoryInfo dir)
      {
         if (ExcludeFolderNames != null)
         {
            foreach (var n in ExcludeFolderNames)
            {
               if (n.Match(dir.Name).Success)
               {
                  var s = new SpectrumReaderState();
                  s.State = SpectrumReaderExceptionType.DirectorySkipped;
                  s.Message = dir.FullName;
                  AddToEliminated(s);
                  return;
               }
            }
         }

         try
         {
            foreach (var f in dir.GetFiles())
            {
               var fs = new SpectrumReaderState() { Message = string.Empty };

               var eliminate = true;

               if (SearchPattern != null)
               {
                  foreach (var fi in SearchPattern)
                  {
                     if (fi.Match(f.Name).Success)
                     {
                        eliminate = false;
                        break;
                     }
                  }
               }

               if (eliminate)
               {
                  fs.State    = SpectrumReaderExceptionType.FileSkipped;
                  fs.Message  = string.Format(Catalog.GetString("File '{0}' does not comply search patterns"), f.FullName);
                  AddToEliminated(fs);
               }
               else
               {
                  AddToSelected(f);
               }
            }
         }
         catch (Exception ex)
         {
            var s = new SpectrumReaderState() { State = SpectrumReaderExceptionType.DirectoryError, Message = string.Format(Catalog.GetString("Cannot read directory {0}: {1}"), dir.FullName, ex.Message) };
            AddToEliminated(s);
         }

         try
         {
            foreach (var d in dir.GetDirectories())
            {
               Search(d);
            }
         }
         catch (Exception ex)
         {
            var s = new SpectrumReaderState() { State = SpectrumReaderExceptionType.DirectoryError, Message = string.Format(Catalog.GetString("Cannot read directory {0}: {1}"), dir.FullName, ex.Message) };
            AddToEliminated(s);
         }
      }

      

      private List<Regex> ExcludeFolderNames
      {
         get;
         set;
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
