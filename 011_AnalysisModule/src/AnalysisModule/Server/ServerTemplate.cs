/*
 * Base for gRPC servers configured from ServerArgs. The constructor switches to the program
 * directory, takes the stop flag and configuration, and overrides the port if one was given.
 * RunService removes any existing lock file and returns at once if only a stop was requested.
 * Otherwise it verifies the software checksum, creates a new lock file watched by a background
 * task, and runs the server; deleting the lock file from outside shuts the server down.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Obrinex.AnalysisModule.Server;
using Obrinex.Common;
using Obrinex.Common.Checksum;
using Obrinex.Common.Remoting;
using Obrinex.Unix;


namespace Obrinex.AnalysisModule.Server
{
  public abstract class ServerTemplate<T> where T : class
  {
    protected abstract bool IsDebug 
    { 
      get; 
    }


    protected object Sync 
    { 
      get; 
      set; 
    } = new();
    
    
    protected Checksum  CheckSum
    {
      get;
      set;
    } = new();


    #region Constructors


    protected ServerTemplate( ServerArgs args )
    {
      // CheckConsistence later runs its checksum on the current directory, so this is the
      // directory it verifies.
      Directory.SetCurrentDirectory(args.BaseDir);

      StopService                   = args.Stop;
      Config                        = args.Config;

      if(args.Port != ServerArgs.NO_PORT)
      {
        Config.Port                 = args.Port;
      }

      // Set after the override, so it holds the port actually used.
      RemoteService.RunningPort     = Config.Port;
    }


    protected void RunService()
    {
      try
      {
        // Deleting the lock file is also how a stop run ends a running instance, whose watcher
        // then shuts its server down.
        DeleteLockFile();

        if(StopService)
        {
          return;
        }

        Console.WriteLine(Common.I18n.CatalogLocale.Info);

        CheckConsistence();

        WatchForExitService();
        StartService();
      }
      catch(Exception e)
      {
        // On failure the lock file is removed, then the exception is rethrown with the original
        // message and as inner exception.
        DeleteLockFile();
        throw new Exception(e.Message, e);
      }
    }


    #endregion
    #region Private Members


    private void StartService()
    {
      try
      {
        Server                      = new(Config);

        Server.Run();
      }
      catch(Exception exc)
      {
        throw new Exception(string.Format(Catalog.GetString("Cannot start server: {0}"), exc.Message), exc);
      }
    }


    private void WatchForExitService()
    {
      // Creates the lock file and closes it at once, because only its existence matters.
      using(File.Create(Config.ServiceLockFile)) {}
      Task.Run(()=>{
        // Polls every 500 ms; once the file is gone, the loop ends and the server is shut down.
        while(true)
        {
          if(!File.Exists(Config.ServiceLockFile))
          {
            break;
          }
          System.Threading.Thread.Sleep(500);
        }
        Console.WriteLine("Stop server ...");
        Server.Shutdown();
      });
    }


    private void DeleteLockFile()
    {
      // For unknown reasons, we sometimes run into a file access race condition when
      // trying to delete a service lock file and recreate it. Thus, we try this procedure multiple times.
      for(int i=0; i<10; i++)
      {
        // Up to 10 tries: a failed delete waits 250 ms and retries, and a pass without an
        // exception leaves the loop.
        lock(Sync)
        {
          try
          {
            if(File.Exists(Config.ServiceLockFile))
            {
              File.Delete(Config.ServiceLockFile);
            }
          }
          catch(Exception)
          {
            System.Threading.Thread.Sleep(250);
            continue;
          }

          if(File.Exists(Config.ServiceLockFile))
          {
            File.Delete(Config.ServiceLockFile);
          }
        }
        break;
      }

      // Unless the run is only a stop request, it waits 2 seconds after the deletion.
      if(!StopService)
      {
        System.Threading.Thread.Sleep(2000);
      }
    }


    private void CheckConsistence()
    {
      Console.WriteLine("Checking software consistency...");
      
      string currentPath = Path.GetFullPath(Directory.GetCurrentDirectory());

      // Debug builds skip the checksum; otherwise a failed check aborts startup with
      // InvalidDataException.
      if(!IsDebug && !CheckSum.Verify(currentPath))
      {
        throw new InvalidDataException(Catalog.GetString("Cannot initialize server: Software consistency check failed."));
      }
    }


    #endregion
    #region Protected Properties


    protected bool StopService
    {
      get;
      set;
    }


    protected GrpcServerConfiguration Config
    {
      get;
      set;
    }


    /// <summary>
    /// Created by StartService, and the watcher task uses it to shut down.
    /// </summary>
    protected GrpcServer<T> Server
    {
      get;
      set;
    }


    #endregion
  }
}
