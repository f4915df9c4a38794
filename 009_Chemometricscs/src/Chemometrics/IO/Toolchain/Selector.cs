using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obrinex.Chemometrics.IO.Toolchain
{
   public abstract class Selector<S,E>
   {
      protected Selector(int thread_count)
         : this(thread_count, true)
      {
      }



      protected Selector(int thread_count, bool change_waiting_time)
      {
         ThreadCount        = thread_count > 0 ? thread_count : 1;
         SelectedItems      = new List<S>();
         EliminatedItems    = new List<E>();
         SelectedCount      = 0;
         EliminatedCount    = 0;
         SelectedSync       = new Semaphore(1, 1);
         EliminatedSync     = new Semaphore(1, 1);
         ChangeWaitingTime  = change_waiting_time;
      }



      public virtual void DoReadSpectra()
      {
         var threads = new List<Thread>();

         for (var a = 0; a < ThreadCount; a++)
         {
            threads.Add(new Thread(Eliminate));
         }

         for (var a = 0; a < ThreadCount; a++)
         {
            threads[a].Start();
         }

         for (var a = 0; a < ThreadCount; a++)
         {
            threads[a].Join();
         }

         JobsFinished = true;
      }



      protected virtual void AddToSelected(S item)
      {
         SelectedSync.WaitOne();
         SelectedItems.Add(item);
         SelectedCount++;
         SelectedSync.Release();
      }



      public virtual S RemoveFromSelected()
      {
         bool search = true;

         S remove = default(S);

         while (search)
         {
            SelectedSync.WaitOne();

            if (SelectedItems.Count > 0)
            {
               remove = SelectedItems[0];
               SelectedItems.RemoveAt(0);
               NoHit -= 100;
               search = false;
            }
            else if (JobsFinished)
            {
               search = false;
            }
            else
            {
               NoHit += 20;
            }

            SelectedSync.Release();

            if (ChangeWaitingTime)
            {
               Thread.Sleep((int)(NoHit/1000));
            }
         }

         return remove;
      }



      public List<S> AllSelectedItems
      {
         get
         {
            return SelectedItems;
         }
      }



      protected virtual void AddToEliminated(E item)
      {
         EliminatedSync.WaitOne();
         EliminatedItems.Add(item);
         EliminatedCount++;
         EliminatedSync.Release();
      }



      public virtual void WriteElimanted(string file)
      {
         using (var sw = new StreamWriter(file, false, Encoding.UTF8))
         {
            foreach (var item in EliminatedItems)
            {
               sw.WriteLine(item);
            }
         }
      }



      public List<E> AllEliminatedItems
      {
         get
         {
            return EliminatedItems;
         }
      }



      protected bool JobsFinished
      {
         get
         {
            return jobs_finished;
         }


         set
         {
            SelectedSync.WaitOne();
            jobs_finished = value;
            SelectedSync.Release();
         }
      }



      private long NoHit
      {
         get
         {
            return no_hit;
         }


         set
         {
            if (value < 0)
            {
               no_hit = 0;
            }
            else
            {
               no_hit = value;
            }

            if (no_hit > 20000)
            {
               no_hit = 20000;
            }
         }
      }



      protected abstract void Eliminate();



      protected List<S> SelectedItems
      {
         get;
         set;
      }



      private List<E> EliminatedItems
      {
         get;
         set;
      }



      private int ThreadCount
      {
         get;
         set;
      }



      protected Semaphore SelectedSync
      {
         get;
         set;
      }



      protected Semaphore EliminatedSync
      {
         get;
         set;
      }



      protected bool ChangeWaitingTime
      {
         get;
         set;
      }



      public int SelectedCount
      {
         get;
         protected set;
      }



      public int EliminatedCount
      {
         get;
         protected set;
      }



      private bool jobs_finished;



      private long no_hit;
   }
}
