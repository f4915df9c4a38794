/*
 * Base class of an analysis server's service: it answers client calls about the access databases
 * it hosts and reads a few files from the working directory. Databases are built lazily on first
 * use: ./ADB as master, then one per existing extension dir, each created by the subclass through
 * InitADB. Database calls are serialized on AccessDatabaseSync and file reads on FileReadSync, so
 * the two groups can run at the same time, and Ping takes no lock. Calls that carry an
 * AuthentificationSet find their database through CheckAccessToDatabases, which throws for an
 * unknown one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Obrinex.AnalysisModule.Authentication;
using Obrinex.Unix;


namespace Obrinex.AnalysisModule.Server
{
  /// <summary>
  /// The gRPC service of an analysis server: the ADB of ./ADB (master) and of each extension dir.
  /// </summary>
  public abstract class RemoteService : IAnalysisServer
  {
    /// <summary>
    /// Static, so it is shared by all instances; it goes into the server info and the Ping text.
    /// </summary>
    public static int RunningPort 
    { 
      get; 
      set; 
    }


    #region Public Members


    public List<AccessDatabaseInfo> GetChallenges()
    {
      lock(AccessDatabaseSync)
      {
        Console.WriteLine("GetChallenges() called");
        List<AccessDatabaseInfo> challenges = new();

        foreach(var database in Databases)
        {
          // DeviceKey is set on the value Clone returns, not on the dictionary key itself.
          AccessDatabaseInfo info = database.Key.Clone();
          info.DeviceKey          = database.Value.GetMasterChallenge();
          challenges.Add(info);
        }

        return challenges;
      }
    }


    public AuthentificationSet OpenDatabase( AuthentificationSet authentication )
    {
      lock(AccessDatabaseSync)
      {
        Console.WriteLine("OpenDatabase() called");
        // An unknown database throws here, before the try, so the caller gets an ArgumentException
        // rather than a refused result.
        ServerAdb adb = CheckAccessToDatabases(authentication);

        try
        {
          adb.Open(authentication);
        }
        catch(Exception exc)
        {
          Console.WriteLine(Catalog.GetString("Cannot open database {0}: {1}"), authentication.AccessDatabase.DirName, exc.Message);
          // A failed open is reported in the returned set rather than thrown, with DeviceKey null
          // and HasAccess false.
          authentication.AccessDatabase.DeviceKey = null;
          authentication.AccessDatabase.HasAccess = false;
        }

        return authentication;
      }
    }


    public List<string> GetModelClassNames( AuthentificationSet authentication )
    {
      lock(AccessDatabaseSync)
      {
        Console.WriteLine("GetModelClassNames() called");
        return CheckAccessToDatabases(authentication).GetModelClassNames(authentication);
      }
    }


    public AnalysisModelClass GetModelClass( AuthentificationSet authentication )
    {
      lock(AccessDatabaseSync)
      {
        Console.WriteLine("GetModelClass() called");
        return CheckAccessToDatabases(authentication).GetModelClass(authentication);
      }
    }


    public byte[] GetValidationDocument( AuthentificationSet authentication )
    {
      lock(AccessDatabaseSync)
      {
        Console.WriteLine("GetValidationDocument() called");
        return CheckAccessToDatabases(authentication).GetValidationDocument(authentication);
      }
    }


    public AnalysisServerInfo GetServerInfo()
    {
      lock(FileReadSync)
      {
        Console.WriteLine("GetServerInfo() called");
        // The path is relative to the working directory, so the process must start in the folder
        // that holds ADB.
        AnalysisServerInfo info = AnalysisServerInfo.Read(Path.Combine(".", "ADB", "module-version.xml"));
        info.PortNumber         = RunningPort;
        return info;
      }
    }


    public byte[] GetLicense()
    {
      lock(FileReadSync)
      {
        Console.WriteLine("GetLicense() called");
        return GetFileContent(Path.Combine(".", "license.txt"));
      }
    }


    public Dictionary<string, byte[]> GetLogfiles()
    {
      lock(FileReadSync)
      {
        Console.WriteLine("GetLogfiles() called");
        // With no current log writer, an empty dictionary is returned.
        return Common.LogWriter.LogWriter.Current?.GetLogFiles() ?? new();
      }
    }


    public string Ping()
    {
      Console.WriteLine("Ping() called");
      // Reads only AnalysisType and the static port, so it takes no lock.
      return $"{AnalysisType} server on port {RunningPort}";
    }


    #endregion
    #region Protected Members


    protected abstract ServerAdb InitADB( string adb_dir_path );


    /// <summary>
    /// By default there are no extension databases; subclasses override this to add dirs.
    /// </summary>
    protected virtual List<string> GetExtensionDirs()
    {
      return new();
    }


    /// <summary>The ADB the authentication names; its methods authenticate the device</summary>
    protected ServerAdb CheckAccessToDatabases( AuthentificationSet authentication )
    {
      // A null set or a null AccessDatabase fails like an unknown one; the lookup uses
      // AccessDatabaseInfo's Equals and GetHashCode.
      if(authentication?.AccessDatabase == null || !Databases.TryGetValue(authentication.AccessDatabase, out ServerAdb adb))
      {
        throw new ArgumentException(Catalog.GetString("Unknown access database."));
      }

      return adb;
    }


    /// <summary>The content of a file, or an empty array if it does not exist</summary>
    protected byte[] GetFileContent( string path )
    {
      if(!File.Exists(path))
      {
        Console.WriteLine(Catalog.GetString("File {0} does not exist."), path);
        // A missing file gives an empty array; other I/O errors from ReadAllBytes still throw.
        return [];
      }

      return File.ReadAllBytes(path);
    }


    #endregion
    #region Protected Properties


    protected abstract AnalysisType AnalysisType 
    { 
      get; 
    }


    protected object FileReadSync 
    { 
      get; 
    } = new();


    protected object AccessDatabaseSync 
    { 
      get; 
    } = new();


    /// <summary>The ADBs of this server: ./ADB first, then those of the extension dirs</summary>
    protected Dictionary<AccessDatabaseInfo, ServerAdb> Databases
    {
      get
      {
        // Built once, on first access, with no lock of its own; the public callers reach it while
        // holding AccessDatabaseSync.
        if(databases == null)
        {
          databases = new();
          // InitADB runs for ./ADB even if that dir is missing, while missing extension dirs are
          // skipped.
          databases.Add(new AccessDatabaseInfo(Path.Combine(".", "ADB"), AccessDatabaseType.Master, AnalysisType), 
                        InitADB(Path.Combine(".", "ADB")));

          foreach(string dir in GetExtensionDirs().Where(Directory.Exists))
          {
            // Add throws if an equal AccessDatabaseInfo is already present.
            databases.Add(new AccessDatabaseInfo(dir, AccessDatabaseType.Extension, AnalysisType), InitADB(dir));
          }
        }

        return databases;
      }
    }


    private Dictionary<AccessDatabaseInfo, ServerAdb> databases;


    #endregion
  }
}
