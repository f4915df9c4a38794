/*
 * Reads and validates the command-line options of the analysis-module compiler, and starts logging
 * when asked. The base parser fills the option properties; the constructor then runs its steps in
 * a fixed order. First it rejects stray arguments or shows the menu, then it sets up the log, then
 * it checks access definitions, model and include directories, output overwriting and the custom
 * classifier file. Every failed check throws, so a constructed instance holds options that passed
 * validation. HasAccessDefinitions is the one derived result that later code can read.
 */
using Obrinex.Common.CommandLineArgsParser;
using Obrinex.Common.LogWriter;

using System;
using System.Collections.Generic;
using System.IO;

using StandardParser = Obrinex.Common.CommandLineArgsParser.StandardParser;

namespace Obrinex.AnalysisModule.Compiler;

public class ArgsTemplate : Parser
{
    #region public properties

    public Option<string> AccessDefinitionFile { get; private set; } = null!;

    public Option<string> SgsDir { get; private set; } = null!;

    public Option<string> ModelDir { get; private set; } = null!;

    public Option<bool> AllowNoAccessDefinition { get; private set; } = null!;

    public Option<bool> KeepTmpData { get; private set; } = null!;

    public Option<bool> DynamicMasterKey { get; private set; } = null!;

    public Option<string> OutputDir { get; private set; } = null!;

    public Option<string> OutputFileName { get; private set; } = null!;

    public Option<string> IncludeDir { get; private set; } = null!;

    public Option<string> TemplateDir { get; private set; } = null!;

    public Option<bool> CreateArchive { get; private set; } = null!;

    public Option<bool> OverwriteOutput { get; private set; } = null!;

    public Option<bool> ActivateLogging { get; private set; } = null!;

    public Option<bool> UseSignTool { get; private set; } = null!;

    public Option<bool> ListAccessDevices { get; private set; } = null!;

    public Option<bool> ListNoAccessDevices { get; private set; } = null!;

    public Option<string> CustomClassifierFile { get; private set; } = null!;

    /// <summary>
    /// Starts true and is cleared only by CheckAccess, either when the allow switch is set or when
    /// neither the access file nor the key directory was supplied.
    /// </summary>
    public bool HasAccessDefinitions { get; private set; } = true;

    /// <summary>
    /// Used as the base of the timestamped log name when no output file name is given, so a derived
    /// compiler can rename its default log by overriding this.
    /// </summary>
    public virtual string OutFileSuffix { get; } = Unix.Catalog.GetString( "analysis module" );

    #endregion

    #region constructor

    public ArgsTemplate( string program_name, string[] args )
        : base( program_name, args )
    {
        // Runs before any validation, so a call with no arguments shows the menu and exits instead
        // of failing on the missing model directory.
        ParseUnusedArgs();

        // Logging is set up before the checks, and it may create OutputDir, which
        // CheckOverwritingOutput then finds.
        InitLog();

        CheckAccess();
        CheckModelDir();
        CheckIncludeDir();
        CheckOverwritingOutput();
        CheckCustomClassifierDll();
    }

    #endregion

    #region protected functions

    protected override void InitializeSections()
    {
        ProgramCallSection.Description = string.Format( Unix.Catalog.GetString(
            "Usage:\n" +
            "{0} [OPTIONS]\n" +
            "Tool for creating analysis module." +

            "    Copyright © Example Instruments Ltd, 2025" ), ProgramName );
    }

    protected override void InitializeOptions()
    {
        AccessDefinitionFile = new()
        {
            Value = string.Empty,
            LongName = "--access-def-file",
            HasParameter = true,
            ParameterName = "FILE",
            Parser = StandardParser.FileStringParser,
            Explanation = Unix.Catalog.GetString( "FILE contains device access to substance classes." )
        };

        // Defaults to the HCL_SGS_KEY_DIR environment variable. An unset variable gives an empty
        // string, which CheckAccess treats as not supplied.
        SgsDir = new()
        {
            Value = Environment.GetEnvironmentVariable( "HCL_SGS_KEY_DIR" ) ?? string.Empty,
            LongName = "--sgs-dir",
            HasParameter = true,
            ParameterName = "KEY DIR",
            Parser = StandardParser.DirectoryStringParser,
            Explanation = Unix.Catalog.GetString( "KEY DIR contains SGS keys." )
        };

        ModelDir = new()
        {
            Value = string.Empty,
            LongName = "--model-dir",
            HasParameter = true,
            ParameterName = "DIR",
            Parser = StandardParser.DirectoryStringParser,
            Explanation = Unix.Catalog.GetString( "DIRectory of model data (searched recursively)" )
        };

        AllowNoAccessDefinition = new()
        {
            Value = false,
            LongName = "--allow-no-access-definitions",
            HasParameter = false,
            Parser = StandardParser.SwitchOn,
            Explanation = Unix.Catalog.GetString( "Allows compiling without an access definition file." )
        };

        DynamicMasterKey = new()
        {
            Value = false,
            LongName = "--dynamic-master-key",
            HasParameter = false,
            Parser = StandardParser.SwitchOn,
            Explanation = Unix.Catalog.GetString( "Generates a new master file key." )
        };

        KeepTmpData = new()
        {
            Value = false,
            LongName = "--keep-temp-data",
            HasParameter = false,
            Parser = StandardParser.SwitchOn,
            Explanation = Unix.Catalog.GetString( "Keeps the temporary files." )
        };

        OutputDir = new()
        {
            Value = Directory.GetCurrentDirectory(),
            LongName = "--output-dir",
            HasParameter = true,
            ParameterName = "DIR",
            Parser = StandardParser.DirectoryStringParser,
            Explanation = Unix.Catalog.GetString( "DIR contains output of this compilation. Default is current directory" )
        };

        // OutFileStringParser strips the directory and extension. So "--output-file-name
        // build/setup.exe" stores "setup", and InitLog and CheckOverwritingOutput add their own
        // suffixes.
        OutputFileName = new()
        {
            Value = string.Empty,
            LongName = "--output-file-name",
            HasParameter = true,
            ParameterName = "FILE NAME",
            Parser = OutFileStringParser,
            Explanation = Unix.Catalog.GetString( "FILE NAME of the output file" )
        };

        IncludeDir = new()
        {
            Value = string.Empty,
            LongName = "--external-include-doc-dir",
            HasParameter = true,
            ParameterName = "DIR",
            Parser = StandardParser.DirectoryStringParser,
            Explanation = Unix.Catalog.GetString( "DIRectory of additional documents" )
        };

        TemplateDir = new()
        {
            Value = string.Empty,
            LongName = "--template-dir",
            HasParameter = true,
            ParameterName = "DIR",
            Parser = StandardParser.DirectoryStringParser,
            Explanation = Unix.Catalog.GetString( "Directory contains Server DLLs and the MSI subdirectory." )
        };

        // Inverted switch: the value starts true and SwitchOff sets it false when "--no-archive"
        // is given, so the option name reads opposite to the property.
        CreateArchive = new()
        {
            Value = true,
            LongName = "--no-archive",
            HasParameter = false,
            Parser = StandardParser.SwitchOff,
            Explanation = Unix.Catalog.GetString( "Skips creation of an archive file." )
        };

        OverwriteOutput = new()
        {
            Value = false,
            LongName = "--overwrite-output",
            HasParameter = false,
            Parser = StandardParser.SwitchOn,
            Explanation = Unix.Catalog.GetString( "Overwrites existing module output." )
        };

        ActivateLogging = new()
        {
            Value = false,
            LongName = "--activate-log",
            HasParameter = false,
            Parser = StandardParser.SwitchOn,
            Explanation = Unix.Catalog.GetString( "Activates logging." )
        };

        // Same inverted pattern as CreateArchive: signing is on unless "--no-signing" turns it
        // off.
        UseSignTool = new()
        {
            Value = true,
            LongName = "--no-signing",
            HasParameter = false,
            Parser = StandardParser.SwitchOff,
            Explanation = Unix.Catalog.GetString( "Installer will be build without signing." )
        };

        ListAccessDevices = new()
        {
            Value = false,
            LongName = "--list-accessed-devices",
            HasParameter = false,
            Parser = StandardParser.SwitchOn,
            Explanation = Unix.Catalog.GetString( "Lists devices which are referenced in the access.def." )
        };

        ListNoAccessDevices = new()
        {
            Value = false,
            LongName = "--list-no-accessed-devices",
            HasParameter = false,
            Parser = StandardParser.SwitchOn,
            Explanation = Unix.Catalog.GetString( "Lists devices, which are not referenced in the access.def." )
        };

        CustomClassifierFile = new()
        {
            Value = string.Empty,
            LongName = "--custom-classifier-file",
            HasParameter = true,
            ParameterName = "FILE",
            Parser = StandardParser.FileStringParser,
            Explanation = Unix.Catalog.GetString( "Dll file of the customer classifiers." )
        };

        // hide some options
        LogFile.Undocumented = true;
    }

    #endregion

    #region private functions

    /// <summary>
    /// Only the last value in the list is kept, so a repeated option resolves to its final
    /// occurrence.
    /// </summary>
    private object? OutFileStringParser( List<string> values, Type type, int number_of_calls )
    {
        return Path.GetFileNameWithoutExtension( values[values.Count - 1] );
    }

    /// <summary>
    /// Builds the log path only when logging was switched on. The name comes from OutputFileName,
    /// or from OutFileSuffix plus a timestamp when that is empty. It is placed inside OutputDir.
    /// </summary>
    private void InitLog()
    {
        if ( ActivateLogging )
        {
            // LogFile is first given the output name, then tested, so a given output name "setup"
            // becomes "setup.log".
            LogFile.Value = OutputFileName;

            if ( !string.IsNullOrEmpty( LogFile ) )
                LogFile.Value += ".log";
            else
                LogFile.Value = string.Format( "{0}-{1}.log", OutFileSuffix, DateTime.Now.ToString( "yyy-MM-dd_HH-mm-ss" ) );

            // The directory must exist before the log writer opens a file in it.
            if ( !Directory.Exists( OutputDir ) )
                Directory.CreateDirectory( OutputDir );
            // Example: OutputDir "out" and LogFile "setup.log" combine to "out/setup.log".
            LogFile.Value = Path.Combine( OutputDir, LogFile.Value );

            // The header records every original argument, which makes the log reproduce the exact
            // call.
            LogWriter.Quiet = Quiet;
            LogWriter.Init( LogFile, true, ProgramName );
            LogWriter.WriteHeader( AllArgs );
        }
    }

    /// <summary>
    /// Three outcomes. The allow switch skips all checks. If neither the access file nor the key
    /// directory was given and the switch is absent, it throws. If either one was given, both must
    /// be present and must exist.
    /// </summary>
    private void CheckAccess()
    {
        if ( AllowNoAccessDefinition )
        {
            HasAccessDefinitions = false;
            return;
        }

        // From here on AllowNoAccessDefinition is false, because the branch above returned when it
        // was set.
        if ( string.IsNullOrEmpty( AccessDefinitionFile ) && string.IsNullOrEmpty( SgsDir ) )
        {
            if ( !AllowNoAccessDefinition )
                throw new Exception( string.Format( Unix.Catalog.GetString(
                    "To force compiling without an access definition file, the option {0} is needed." ), AllowNoAccessDefinition.LongName ) );

            HasAccessDefinitions = false;
            return;
        }

        // Supplying only one of the pair is an error: an access file without a key directory fails
        // below, and the reverse fails here. ThrowParameterException gets true for an empty value
        // and false for a path that does not exist.
        if ( string.IsNullOrEmpty( AccessDefinitionFile ) )
            ThrowParameterException( AccessDefinitionFile.LongName, true );
        if ( !File.Exists( AccessDefinitionFile ) )
            ThrowParameterException( AccessDefinitionFile.LongName, false );

        if ( string.IsNullOrEmpty( SgsDir ) )
            ThrowParameterException( SgsDir.LongName, true );
        if ( !Directory.Exists( SgsDir ) )
            ThrowParameterException( SgsDir.LongName, false );
    }

    /// <summary>
    /// The model directory is mandatory. An empty value and a missing directory are reported
    /// through the two different ThrowParameterException flags.
    /// </summary>
    private void CheckModelDir()
    {
        if ( string.IsNullOrEmpty( ModelDir ) )
            ThrowParameterException( ModelDir.LongName, true );
        if ( !Directory.Exists( ModelDir ) )
            ThrowParameterException( ModelDir.LongName, false );
    }

    /// <summary>
    /// The include directory is also mandatory, even though its help text calls the documents
    /// additional.
    /// </summary>
    private void CheckIncludeDir()
    {
        if ( string.IsNullOrEmpty( IncludeDir ) )
            ThrowParameterException( IncludeDir.LongName, true );
        if ( !Directory.Exists( IncludeDir ) )
            ThrowParameterException( IncludeDir.LongName, false );
    }

    /// <summary>
    /// The check is skipped when overwriting is allowed or when OutputDir does not exist yet, since
    /// no old file can be there. Otherwise it looks for the installer name. Example: OutputDir
    /// "out" and OutputFileName "setup" give "out/setup.exe", and an existing file there aborts the
    /// run.
    /// </summary>
    public void CheckOverwritingOutput()
    {
        if ( OverwriteOutput )
            return;
        if ( !Directory.Exists( OutputDir ) )
            return;

        string exec_path = Path.Combine( OutputDir, OutputFileName ) + ".exe";
        if ( File.Exists( exec_path ) )
            throw new Exception( string.Format( Unix.Catalog.GetString(
                "Cannot create installer, because it would overwrite existing file {0}." ), exec_path ) );
    }

    /// <summary>
    /// The classifier DLL is optional, so an empty value passes. A given path must name an existing
    /// file.
    /// </summary>
    protected void CheckCustomClassifierDll()
    {
        if ( string.IsNullOrEmpty( CustomClassifierFile ) )
            return;

        if ( !File.Exists( CustomClassifierFile ) )
            ThrowParameterException( CustomClassifierFile.LongName, false );
    }

    /// <summary>
    /// Virtual so a derived compiler can accept extra positional arguments.
    /// </summary>
    protected virtual void ParseUnusedArgs()
    {
        // Any argument the base parser did not match throws immediately, and the message states
        // that no free parameters are accepted.
        if ( UnhandledArgs.Count > 0 )
            throw new Exception( Unix.Catalog.GetString(
                "The application does not need any parameters." ) );

        // AllArgs counts every argument, including recognised options, so the menu shows only on a
        // completely bare call. Exit code 0 treats that call as a request for help, not as an
        // error.
        if ( AllArgs.Count == 0 )
        {
            ShowMenu();
            Environment.Exit( 0 );
        }
    }

    private object? LogParser( List<string> values, Type type, int number_of_calls )
    {
        return string.Empty;
    }

    #endregion
}
