/*
 * Drains the files selected by another selector and passes each on only if every content filter
 * accepts it. When filters are present, the file is read whole as UTF-8 and each filter gets the
 * text, the file and one shared state object. The first filter that sets State to anything but
 * None eliminates the file with that state, and later filters are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obrinex.Chemometrics.IO.Toolchain
{
   public class FileContentFilter : Selector<FileInfo, SpectrumReaderState>
   {
      public FileContentFilter(int thread_count, Selector<FileInfo, SpectrumReaderState> files, List<FileContentFilterMethod> file_content_filters)
         : base(thread_count)
      {
         Files              = files;
         Contentfilters     = file_content_filters;         
      }



      protected override void Eliminate()
      {
         while (true)
         {
            var f = Files.RemoveFromSelected();

            // A null from the upstream selector is the only way this loop ends.
            if (f == null)
            {
               break;
            }
            else
            {
               var fs = new SpectrumReaderState() { Message = string.Empty };

               var eliminate = false;

               // With no filters, files are passed on without being opened.
               if (Contentfilters != null && Contentfilters.Count > 0)
               {
                  try
                  {
                  using (var reader = new StreamReader(f.FullName, Encoding.UTF8))
                  {
                     var text = reader.ReadToEnd();
                     
                     foreach (var filter in Contentfilters)
                     {
                        filter(text, f, fs);

                        eliminate = fs.State != SpectrumReaderExceptionType.None;
                        
                        if (eliminate)
                        {
                           AddToEliminated(fs);
                           break;
                        }
                     }
                  }                  
                  }
                  catch (IOException ex)
                  {
                     // Read failures of type IOException or UnauthorizedAccessException eliminate
                     // the file as FileError with the exception message; other exception types are
                     // not caught here.
                     fs.State   = SpectrumReaderExceptionType.FileError;
                     fs.Message = ex.Message;
                     eliminate  = true;
                     AddToEliminated(fs);
                  }
                  catch (UnauthorizedAccessException ex)
                  {
                     fs.State   = SpectrumReaderExceptionType.FileError;
                     fs.Message = ex.Message;
                     eliminate  = true;
                     AddToEliminated(fs);
                  }
               }

               if (!eliminate)
               {
                  AddToSelected(f);
               }
            }
         }
      }



      private Selector<FileInfo,SpectrumReaderState>  Files
      {
         get;
         set;
      }



      private List<FileContentFilterMethod> Contentfilters
      {
         get;
         set;
      }



      /// <summary>
      /// A filter rejects a file by setting state.State; it may also set state.Message, which
      /// starts empty.
      /// </summary>
      public delegate void FileContentFilterMethod(string text, FileInfo file, SpectrumReaderState state);
   }
}
