namespace Obrinex.Chemometrics.IO.Toolchain
{
   using System;
   using System.Linq;
   using System.Collections;
   using System.Collections.Generic;
 
   public class SpectrumFilterResult
   {
      public SpectrumFilterResult()
      {
         Items = new List<SpectrumReaderState>();
         Count = this.Items.Count();
      }
      
      public void AddItems(List<SpectrumReaderState> items)
      {
         if ((items == null) || (items.Count == 0))
         {
            return;
         }
         else
         {
            this.Items.AddRange(items);
            this.Count = Items.Count;
         }
      }

      public IEnumerable<SpectrumReaderState> GetItemsByFilter(SpectrumReaderExceptionType type)
      {
         return this.Items.Where(x => x.State == type);
      }

      public int Count 
      {
         get; 
         private set;
      }

      public List<SpectrumReaderState> Items {get; private set;}
   }

   public class SpectrumReaderState
   {
      public SpectrumReaderExceptionType State 
      {
         get; 
         set;
      }

      public string  Message 
      { 
         get; 
         set;
      }



      public override string ToString()
      {
         return $"[FileSystemState: State={State}, Message={Message}]";
      }
   }
}
