/*
 * Runs the client side of an analysis server. It finds or launches the server process, connects a
 * gRPC client, registers a device by opening the access databases that device can unlock, and
 * downloads the model classes from them. Calls are expected in the order Start, RegisterDevice,
 * LoadModelClassData, then the subclass's Analyse, and each step relies on the Client,
 * Authentication and Databases left by the one before. Most failures are recorded in State instead
 * of being thrown. Stop and Clear reset all of this, so a stopped connector needs the full
 * sequence again.
 */
using Obrinex.AnalysisModule.Authentication;
using Obrinex.AnalysisModule.Identification;
using Obrinex.Common;
using Obrinex.Common.Remoting;
using Obrinex.SGS;
using Obrinex.Spectroscopy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using Obrinex.Unix;

namespace Obrinex.AnalysisModule.Remoting
{
    using Obrinex.Common.RegistryManagement;
    using Process = System.Diagnostics.Process;
    using OperatingSystem = System.OperatingSystem;

    public abstract class RemoteConnector<T> where T : class, IAnalysisServer
    {
        protected RemoteConnector(GrpcClientConfiguration config)
        {
            Config = config;
            State = new RemoteState();
            LoadedModelClasses = new List<AnalysisModelClass>();
            Databases = new Dictionary<AccessDatabaseInfo, List<string>>();
        }

        public event EventHandler StateChanged;

        public event EventHandler ErrorReceived;

        /// <summary>
        /// Drops Info, which turns IsConnected false, along with Authentication and all loaded
        /// data. DiscardResult lets the subclass clear its typed result.
        /// </summary>
        public virtual void Clear()
        {
            State.Clear();
            Info = null;
            ShtudonwServer = false;
            LoadedModelClasses.Clear();
            Databases.Clear();
            Authentication = null;
            CurrentModelClass = null;
            DiscardResult();
        }

        /// <summary>
        /// If a server already answers on the configured port, that server is used as is and no
        /// process is started.
        /// </summary>
        public void Start()
        {
            State.Clear();

            if (Ping())
            {
                return;
            }
            else
            {
                StartServer();
                ConnectToServer();
            }
        }

        private bool Ping()
        {
            try
            {
                // On success Client and Info stay set for later calls; on any failure both are
                // reset to null.
                Client = new GrpcClient<T>(Config);
                Info = Client.Service.GetServerInfo();
                return true;
            }
            catch (Exception)
            {
                Client = null;
                Info = null;
                return false;
            }
        }

        /// <summary>
        /// An error while stopping a previous process is recorded in State but does not prevent
        /// starting a new one. A launch failure goes through HandleConnectionError.
        /// </summary>
        private void StartServer()
        {
            // Stop a potentially already running service
            try
            {
                if (ServerProcess != null)
                {
                    Stop();

                    ServerProcess.Kill();
                    Thread.Sleep(500);
                    ServerProcess = null;
                }
            }
            catch (Exception e)
            {
                State.Exception = e;
            }

            // Start the server in a new process
            try
            {
                ServerProcess = CreateServerProcess(false);
                ServerProcess.Start();
            }
            catch (Exception e)
            {
                HandleConnectionError(e);
            }
        }

        /// <summary>
        /// Polls every 500 ms with a fresh client until GetServerInfo succeeds or 30 s have passed,
        /// which allows roughly 60 attempts. Only the last failure is reported.
        /// </summary>
        private void ConnectToServer()
        {
            // Connect to the running server
            var start = DateTime.Now;
            var timeout = new TimeSpan(0, 0, 30);

            State.Clear();

            while (true)
            {
                // model loading in the AnalysisServer takes some seconds
                Thread.Sleep(500);

                try
                {
                    Client = new GrpcClient<T>(Config);
                    Info = Client.Service.GetServerInfo();
                }
                catch (Exception e)
                {
                    // wait until timeout window is reached
                    if (DateTime.Now - start < timeout)
                    {
                        continue;
                    }

                    // After the timeout the error is reported once and the loop ends. Info is not
                    // assigned on this path.
                    HandleConnectionError(e);
                }
                break;
            }
        }

        /// <summary>
        /// Fills all three State fields with localized text naming the product, then raises
        /// ErrorReceived.
        /// </summary>
        private void HandleConnectionError(Exception ex)
        {
            State.Header = string.Format(Catalog.GetString("{0} connection refused"), ProductName);
            State.Exception = ex;
            State.Message = string.Format(Catalog.GetString("Error while connecting to {0}: {1}"), ProductName, ex.Message);
            CallErrorReceivedEvent();
        }

        /// <summary>
        /// Shuts down in three steps, each recording its errors in State and moving on. First it
        /// clears the connector data. It then asks the server to stop through a second process run
        /// with --stop, killed if still running after 5 s. Finally it waits up to 5 s for the
        /// server process to exit and kills it otherwise.
        /// </summary>
        public void Stop()
        {
            try
            {
                Clear();
            }
            catch (Exception e)
            {
                State.Exception = e;
            }

            // A server that Ping found, rather than one launched here, has no ServerProcess and is
            // left running.
            if (ServerProcess == null)
            {
                return;
            }

            try
            {
                // Stop the server via commandline
                var sp = CreateServerProcess(true);
                sp.Start();
                if (!sp.WaitForExit(5000))
                {
                    sp.Kill();
                }
            }
            catch (Exception e)
            {
                State.Exception = e;
            }

            try
            {
                // Kill the server as fallback
                if (!ServerProcess.WaitForExit(5000))
                {
                    ServerProcess.Kill();
                }
            }
            catch (Exception e)
            {
                State.Exception = e;
            }

            ServerProcess = null;
        }

        /// <summary>
        /// Builds the process but does not start it. On Windows the executable and working
        /// directory come from the registry entry; elsewhere UnixCommand is used. With port 50051
        /// the arguments become " --port 50051 --stop" or " --port 50051 --activate-server-log ".
        /// </summary>
        private Process CreateServerProcess(bool stop)
        {
            var sp = new Process();
            sp.StartInfo.Arguments = string.Empty;
            
            if (OperatingSystem.IsWindows())
            {
                var moduleDir = ModuleRegistryEntry.InstallPath;
                sp.StartInfo.FileName = Path.Combine(moduleDir, ModuleRegistryEntry.ExecutingFile);
                sp.StartInfo.WorkingDirectory = moduleDir;
            }
            else
            {
                sp.StartInfo.FileName = UnixCommand;
            }

            sp.StartInfo.Arguments += " --port " + Config.Port;

            if (stop)
            {
                sp.StartInfo.Arguments += " --stop";
            }
            else
            {
                sp.StartInfo.Arguments += " --activate-server-log ";
            }

            sp.StartInfo.CreateNoWindow  = true;
            // CreateNoWindow only takes effect when UseShellExecute is false.
            sp.StartInfo.UseShellExecute = false;

            Console.WriteLine("Create server proc: {0}", sp.StartInfo.Arguments);

            return sp;
        }

        public Dictionary<string, byte[]> GetLogFiles()
        {
            return Client.Service.GetLogfiles();
        }

        protected void CallStateChangedEvent()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void CallErrorReceivedEvent()
        {
            ErrorReceived?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// True from a successful GetServerInfo until Clear or a failed Ping.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                 return Info != null;
            }
        }

        /// <summary>
        /// On Windows this checks for a registry entry; on other systems it checks for the
        /// UnixCommand file.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                if (OperatingSystem.IsWindows())
                {
                    return ModuleRegistryEntry.HasRegistryEntry;
                }
                else
                {
                    return File.Exists(UnixCommand);
                }
            }
        }

        protected Process ServerProcess { get; set; }

        protected GrpcClientConfiguration Config { get; set; }

        public GrpcClient<T> Client { get; set; }

        protected bool ShtudonwServer { get; set; }

        public AnalysisServerInfo Info { get; private set; }

        public RemoteState State { get; set; }

        public event EventHandler LoadingDataStarted;

        public event EventHandler LoadingDataProgressed;

        public event EventHandler LoadingDataFinished;


        /// <summary>
        /// Resets all database and model state, then builds a fresh Authentication from the first
        /// eight characters of the device serial number. A shorter serial makes Substring throw,
        /// which, like every failure here, is caught into State and raises ErrorReceived.
        /// </summary>
        public void RegisterDevice(IDevice device)
        {
            try
            {
                Console.WriteLine("Loading databases");
                State.Clear();

                CurrentModelClass = null;
                Databases.Clear();
                LoadedModelClasses.Clear();
                DiscardResult();

                LoadingProgressFraction = 0.0;
                Authentication = new AuthentificationSet
                {
                    Serial = device.Info.SerialNumber.Substring(0, 8)
                };

                var challenges = Client.Service.GetChallenges();
                Console.WriteLine("Found {0} databases.", challenges.Count);

                // The master database is initialized before the others. First throws when the
                // server lists no master, which aborts registration.
                var master = challenges.First(d => d.DatabaseType == AccessDatabaseType.Master);
                InitializeDatabase(master, device);

                foreach(var db_info in challenges)
                {
                    if (db_info.DatabaseType == AccessDatabaseType.Master)
                    {
                        continue;
                    }

                    InitializeDatabase(db_info, device);
                }
            }
            catch (System.Exception e)
            {
                State.Exception = e;
                State.Header = Catalog.GetString("Device registration failed");
                // Authentication may still be null if the failure came before it was created,
                // hence the null-conditional access.
                State.Message = string.Format(Catalog.GetString("The registration for device \"{0}\" failed: {1}"), this.Authentication?.Serial, e);
                CallErrorReceivedEvent();
            }
        }

        /// <summary>
        /// Call after RegisterDevice. It first collects the class names of each opened database,
        /// then fetches each model class, reporting progress through the three LoadingData events.
        /// </summary>
        public void LoadModelClassData()
        {
            try
            {
                State.Clear();
                ReadModelClassNames();

                var data_load_cnt = Databases.SelectMany((d) => d.Value).Count();
                // Each class adds an equal share: with 4 names the fraction is 0.25. With no names
                // the divisor falls back to 1 to avoid dividing by zero, and the loop adds
                // nothing.
                var fraction = 1.0 / (data_load_cnt == 0 ? 1 : data_load_cnt);

                LoadingProgressFraction = 0.0;
                LoadingDataStarted?.Invoke(this, EventArgs.Empty);

                foreach (var db in Databases.Keys)
                {
                    foreach (var class_name in Databases[db])
                    {
                        // The shared Authentication is repointed before every request, so the
                        // server receives the class and database of this iteration.
                        Authentication.ModelClassName = class_name;
                        Authentication.AccessDatabase = db;

                        var model_class              = Client.Service.GetModelClass(Authentication);
                        // DatabaseInfo is not serialized, so it is restored here from the database
                        // the class came from.
                        model_class.DatabaseInfo = db;

                        var hasClassCollision = false;
                        if (model_class is IdentModelClass)
                        {
                            var test = (IdentModelClass) model_class;
                            test.InitResolver();

                            if (test.HasCollisions)
                            {
                                hasClassCollision = true;
                                Console.WriteLine(test.GetCollissionMessages());
                            }

                            if (test.Classifications.Any(c => c.ClassificationType == ClassificationType.NotMeasurable))
                            {
                                // A classification marked NotMeasurable moves the class to the
                                // user-defined database info instead of the database it was loaded
                                // from.
                                model_class.DatabaseInfo = IdentModelClass.GetUserDefinedDatabaseInfo();
                            }
                        }

                        if (hasClassCollision)
                        {
                            // A name collision stops loading of all remaining classes; the classes
                            // already added stay in LoadedModelClasses.
                            throw new System.Exception(Catalog.GetString("There are some substance name collisions. Please check the log-file."));
                        }

                        LoadedModelClasses.Add(model_class);

                        LoadingProgressFraction += fraction;
                        CurrentModelClass = model_class;
                        LoadingDataProgressed?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (System.Exception e)
            {
                State.Header = Catalog.GetString("Error reading model data");
                State.Message = string.Format(Catalog.GetString("Cannot read model data: {0}"), e.Message);
                State.Exception = e;
            }
            finally
            {
                // Runs on success and failure alike, so listeners always see the fraction reach
                // 1.0 and receive LoadingDataFinished. Errors here show only in State, because no
                // error event is raised.
                LoadingProgressFraction = 1.0;
                LoadingDataFinished?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Waits up to 30 s for the device to be idle around each key read. The server's
        /// OpenDatabase reply replaces the whole Authentication. A database without access is not
        /// added to Databases, so later steps ignore it.
        /// </summary>
        private void InitializeDatabase(AccessDatabaseInfo db_info, IDevice device)
        {
            device.WaitForIdle(30 * 1000);
            // The master key read from the device is written back into db_info, which is the
            // object then sent to the server.
            db_info.DeviceKey = device.ReadMasterKey(db_info.DeviceKey);
            device.WaitForIdle(30 * 1000);

            Authentication.AccessDatabase = db_info;
            Authentication = Client.Service.OpenDatabase(Authentication);
            Console.WriteLine("Open database:\n{0}", Authentication.ToString());

            if (!Authentication.AccessDatabase.HasAccess)
            {
                Console.WriteLine("Device {0} has no access to database {1}.", device.Info.SerialNumber, db_info.DirName);
                return;
            }

            if (Authentication.AccessDatabase.DeviceKey != null)
            {
                device.WaitForIdle(30 * 1000);
                // When the server returns a device key, the individual key read with it is stored
                // in db_info, the dictionary key used for later requests, and not in the returned
                // Authentication.
                db_info.DeviceKey = device.ReadIndividualKey(Authentication.AccessDatabase.DeviceKey);
                device.WaitForIdle(30 * 1000);
            }

            // Dictionary.Add throws for a database equal to one already present.
            Databases.Add(db_info, new List<string>());
        }

        /// <summary>
        /// Builds the class-name list of each database. A name is claimed by the first database
        /// enumerated that reports it; a later duplicate only produces a State message and
        /// StateChanged.
        /// </summary>
        private void ReadModelClassNames()
        {
            var class_names = new Dictionary<string, AccessDatabaseInfo>();

            foreach (var db in Databases.Keys)
            {
                Authentication.AccessDatabase = db;
                
                var tmp_class_names = Client.Service.GetModelClassNames(Authentication);
                if (tmp_class_names == null || tmp_class_names.Count == 0)
                {
                    continue;
                }

                foreach (var class_name in tmp_class_names)
                {
                    if (class_names.ContainsKey(class_name))
                    {
                        // The cleared State holds only a Message, so State.NoError stays true for
                        // this notice.
                        State.Clear();
                        State.Message = $"Model class {class_name} already exists in {db.DirName}";
                        CallStateChangedEvent();
                    }
                    else
                    {
                        class_names.Add(class_name, db);
                        Databases[db].Add(class_name);
                    }
                }
            }
        }
        
        /// <summary>
        /// The substance id defaults to "NOID". The fields are changed in place, so the change also
        /// affects any later request that uses Authentication.
        /// </summary>
        public void UpdateAuthentificationSet(AnalysisModelClass model_class, string substance_id = "NOID")
        {
            Authentication.ModelClassName       = model_class.Name;
            Authentication.AccessDatabase       = model_class.DatabaseInfo;
            Authentication.SubstanceId          = substance_id;
        }

        public bool HasModelData
        {
            get
            {
                // A failed LoadModelClassData can still leave this true, counting the classes
                // added before the failure.
                return LoadedModelClasses.Count > 0;
            }
        }

        public byte[] GetValidationDocument(AnalysisModelClass model_class)
        {
            UpdateAuthentificationSet(model_class);
            return Client.Service.GetValidationDocument(Authentication);
        }

        public AnalysisModelClass CurrentModelClass { get; protected set; }

        protected List<AnalysisModelClass> LoadedModelClasses { get; set; }

        public double LoadingProgressFraction { get; protected set; }

        public Dictionary<AccessDatabaseInfo, List<string>> Databases { get; protected set; }

        protected AuthentificationSet Authentication { get; set; }

        /// <summary>
        /// The abstract members supply the typed result handling and the server-specific launch,
        /// registry and naming details.
        /// </summary>
        public abstract void DiscardResult();

        public abstract void Analyse(Spectrum spectrum);

        public abstract bool HasValidResult { get; }

        protected abstract string UnixCommand { get; }

        [SupportedOSPlatform("windows")]
        protected abstract HSRegistryEntry ModuleRegistryEntry { get; }

        public abstract bool IsDebug { get; }

        protected abstract string ProductName { get; }
    }
}
