/*
 * Base command-line parser for analysis servers. InitializeOptions defines the stop, server-log
 * and port options. The constructor rejects any arguments the parser left unhandled and then sets
 * up logging, which can redirect Console output to a log file. Subclasses supply the gRPC
 * configuration, and its ServiceName determines the default log location.
 */
using System;
using System.IO;
using System.Reflection;

using Obrinex.Common;
using Obrinex.Common.CommandLineArgsParser;
using Obrinex.Common.LogWriter;
using Obrinex.Common.Remoting;
using Obrinex.Unix;


namespace Obrinex.AnalysisModule.Server
{
  public abstract class ServerArgs : Parser
  {
    /// <summary>
    /// Port default meaning no port was given; ServerTemplate then keeps the port from the
    /// configuration.
    /// </summary>
    public const int NO_PORT = -1;


    /// <summary>
    /// GetLogFile reads Config.ServiceName during construction; if that throws, the catch in
    /// InitLog switches logging off.
    /// </summary>
    public abstract GrpcServerConfiguration Config 
    { 
      get; 
      set; 
    } 


    #region Constructors


    protected ServerArgs( string program_name, string[] args ) : base(program_name, args)
    {
      // Must run before InitLog, so invalid arguments fail before any output is redirected.
      ParseUnusedArgs();

      InitLog();
    }


    #endregion
    #region Private Members


    protected override void InitializeSections()
    {
      ProgramCallSection.Description  = string.Format(Catalog.GetString("Usage:\n" +
                              "{0} [OPTIONS]\n" +
                              "Module for analysing chemometric models." +
                              "    Copyright © Obrinex GmbH, 2025"), ProgramName);
    }

    protected override void InitializeOptions()
    {
      // Stop and ActivateServerLogging are flags without a parameter and are switched on just by
      // being present.
      Stop                          = new() 
      { 
        Value                       = false, 
        LongName                    = "--stop", 
        ShortName                   = "-s",
        HasParameter                = false, 
        Parser                      = StandardParser.SwitchOn,
        Explanation                 = Catalog.GetString("Stop a running server.")
      };
      
      ActivateServerLogging         = new() 
      { 
        Value                       = false, 
        LongName                    = "--activate-server-log", 
        HasParameter                = false, 
        Parser                      = StandardParser.SwitchOn, 
        Explanation                 = Catalog.GetString("Activates logging")
      };

      // Parsed as a 32-bit integer; for example, -p 5001 sets Port to 5001.
      Port                          = new() 
      { 
        Value                       = NO_PORT, 
        LongName                    = "--port", 
        ShortName                   = "-p",
        HasParameter                = true, 
        ParameterName               = "PORT", 
        Parser                      = StandardParser.Int32Parser, 
        Explanation                 = Catalog.GetString("Specify a custom TCP PORT")
      };
    }
   
    private void ParseUnusedArgs()
    {
      if(UnhandledArgs.Count != 0)
      {
        throw new Exception(Catalog.GetString("The application does not need any parameters."));
      }
    }

    private void InitLog()
    {
      try
      {
        // With logging off, Console output is left unchanged.
        if(!ActivateServerLogging)
        {
          return;
        }

        // The option converts implicitly to its string value here, so an unset log file falls back
        // to the default path.
        if(string.IsNullOrEmpty(LogFile))
        {
          LogFile.Value               = GetLogFile();
        }

        // From here on, Console output goes to the log file.
        LogWriter writer              = new(LogFile, 5.0);
        Console.SetOut(writer);
      }
      catch(Exception exc)
      {
        // Any failure switches logging off and prints the exception to the current Console output.
        ActivateServerLogging.Value   = false;
        Console.WriteLine(exc);
      }
    }


    private string GetLogFile()
    {
      var version                     = Assembly.GetEntryAssembly().GetName().Version;
      version                         = new System.Version(version.Major, 0, 0, 0);

      string evidencehere             = Config.ServiceName + "_evidencehere";
      string logfile                  = Config.ServiceName + "_logfile.txt";

      // For a ServiceName S, the path is the application-data folder, then S_evidencehere, then
      // the major version, then S_logfile.txt.
      string result                   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                                                     evidencehere, 
                                                     version.ToString(),
                                                     logfile);
      return result;
    }


    #endregion
    #region Public Properties


    public string BaseDir
    {
      // This is the directory of the executing assembly, and ServerTemplate makes it the current
      // directory.
      get => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }


    public Option<bool> ActivateServerLogging
    {
      get;
      private set; 
    }


    public Option<bool> Stop
    {
      get;
      private set; 
    }


    public Option<int> Port
    {
      get;
      set; 
    }


    #endregion
  }
}
