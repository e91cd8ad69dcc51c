/*
 * Runs a local background service: Main takes a working directory as its only required argument,
 * sets up rolling file logs under it, routes EmbedIO and Couchbase Lite log output into Serilog,
 * and points the SoSupport file hooks at shell file operations. It then runs a UiService on port
 * 7607 and blocks until that service's start task ends. UiWsServer answers WebSocket RPC calls: a
 * few library-management methods are handled directly. Every other method goes to the database of
 * the library named by the target id, under a read lock on it. State is shared through
 * SoDbManager.SharedInstance and the static SoSupport hooks.
 */
using Couchbase.Lite;
using Couchbase.Lite.Support;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json.Linq;
using SoDbLib;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO;
using Unosquare.Swan;
using static SoDbLib.SoDbManager;

namespace SoDbService
{
    static class Program
    {
        /// <summary>
        /// Set once in Main before the service is built, then passed to UiService.
        /// </summary>
        internal static string AppVersion { get; private set; }

        static int Main(string[] args)
        {
            // No work directory means there is nowhere to put logs, so the process exits with -1
            // without logging anything.
            if (args.Length < 1)
            {
                return -1;
            }
            var arg0 = args[0];
            var logDir = Path.Combine(arg0, "logs", "sosvc");
            SoUtil.EnsureDirectory(logDir);

            var me = Process.GetCurrentProcess();
            var processId = me.Id;
            // shared lets several processes append to the same daily file, for example a second
            // instance that stops with AlreadyRunning. The process id in each line tells them
            // apart. Files roll by date, are capped at 20 MB each, and at most 14 are kept.
            bool shared = true;
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.RollingFile(Path.Combine(logDir, "{Date}.txt"), outputTemplate: "{Timestamp:MM-dd HH:mm:ss.fff zzz} [" + processId + "-{Level:u3}] {Message}{NewLine}{Exception}",
                    fileSizeLimitBytes: 20 * 1024 * 1024,
                    retainedFileCountLimit: 14,
                    shared: shared
                 )
                .CreateLogger();
            // Maps Swan message types onto Serilog levels. None and Trace both become Verbose, so
            // they, like Debug, fall below the Information minimum and are not written.
            Unosquare.Swan.Terminal.OnLogMessageReceived += (sender, swanArgs) => {
                switch (swanArgs.MessageType)
                {
                    case LogMessageType.Debug:
                        Log.Debug("[EmbedIO] " + swanArgs.Message);
                        break;
                    case LogMessageType.Error:
                        Log.Error("[EmbedIO] " + swanArgs.Message);
                        break;
                    case LogMessageType.Fatal:
                        Log.Fatal("[EmbedIO] " + swanArgs.Message);
                        break;
                    case LogMessageType.Info:
                        Log.Information("[EmbedIO] " + swanArgs.Message);
                        break;
                    case LogMessageType.None:
                    case LogMessageType.Trace:
                        Log.Verbose("[EmbedIO] " + swanArgs.Message);
                        break;
                    case LogMessageType.Warning:
                        Log.Warning("[EmbedIO] " + swanArgs.Message);
                        break;
                }
            };
            Log.Debug("Work dir: {0}", arg0);

            var asm = Assembly.GetEntryAssembly();
            var selfDir = Path.GetDirectoryName(asm.Location);
            Log.Debug("Assembly location: {0}", selfDir);

            AppVersion = GetAppVersion(selfDir, asm);
            Log.Information("Service version: {0}", AppVersion);

            // Only records the failure; it does not stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += (sender, ueArgs) =>
            {
                Log.Error((Exception)ueArgs.ExceptionObject, "UHErr Terminate: {0}", ueArgs.IsTerminating);
            };

            // Couchbase Lite platform activation and its log redirection are set up before any
            // database or library is touched below.
            NetDesktop.Activate();
            Database.Log.Custom = new CblLogger();
            SoSupport.AppDataDir = arg0;

            int exit = 0;
            var service = new UiService(Path.Combine(arg0, "sosvc"), AppVersion);
            SoSupport.MoveFile = SoSupport_MoveFile;
            // The lambda captures the local service variable, so once Main clears it, OpenFile
            // requests do nothing.
            SoSupport.OpenFile = (fileOrUrl) =>
            {
                service?.OpenFile(fileOrUrl);
            };
            SoSupport.RecycleFile = SoSupport_RecycleFile;
            SoSupport.RecycleFolder = SoSupport_RecycleFolder;
            // Runs in the background and is not awaited, so the service starts without waiting for
            // it.
            PreloadLibraries();
            int port = 7607;
            using (service)
            {
                try
                {
                    // Wait blocks Main until the task returned by Start completes.
                    service.Start(port, 60000).Wait(System.Threading.CancellationToken.None);
                    Log.Information("Service exit.");
                }
                catch (Exception e)
                {
                    // An exception with the message "AlreadyRunning" exits with -2; any other
                    // failure is logged and the exit code stays 0.
                    if (e.Message == "AlreadyRunning")
                    {
                        Log.Information("Service already running. Exit.");
                        exit = -2;
                    }
                    else
                    {
                        Log.Error(e, "Failed to start ui service");
                    }
                }
            }
            service = null;
            // Flushes buffered log events before the process returns its exit code.
            Log.CloseAndFlush();
            return exit;
        }

        /// <summary>
        /// Sends each folder to the recycle bin in list order, showing dialogs only for errors.
        /// </summary>
        private static void SoSupport_RecycleFolder(List<string> folders)
        {
            foreach (var folder in folders)
            {
                FileSystem.DeleteDirectory(folder, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
        }

        private static void SoSupport_RecycleFile(List<string> files)
        {
            foreach (var file in files)
            {
                FileSystem.DeleteFile(file, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
        }

        /// <summary>
        /// copy true leaves the source in place. All dialogs are shown, and a user cancel throws
        /// instead of returning silently.
        /// </summary>
        private static void SoSupport_MoveFile(string src, string dest, bool copy)
        {
            if (copy)
            {
                FileSystem.CopyFile(src, dest, UIOption.AllDialogs, UICancelOption.ThrowException);
            }
            else
            {
                FileSystem.MoveFile(src, dest, UIOption.AllDialogs, UICancelOption.ThrowException);
            }
        }

        /// <summary>
        /// Trims the contents of a "version" file next to the executable. A read failure or empty
        /// file falls back to the assembly's informational version. If that lookup throws, for
        /// example because the attribute is absent, the result is "999".
        /// </summary>
        private static string GetAppVersion(string selfDir, System.Reflection.Assembly asm)
        {
            string version = null;
            try
            {
                version = File.ReadAllText(Path.Combine(selfDir, "version")).Trim();
                Log.Debug("Read version: {0}", version);
            }
            catch
            {
                // ignored
            }
            if (string.IsNullOrEmpty(version))
            {
                Log.Warning("Reading version from assembly");
                try
                {
                    version = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
                }
                catch
                {
                    version = "999";
                }
            }
            return version;
        }

        /// <summary>
        /// Lists every file under each library folder in the path history and opens it once to read
        /// its length. Paths containing an assets folder are skipped, checked with both backslash
        /// and slash separators. A library whose folder cannot be enumerated contributes no files.
        /// The full list is built before any file is opened.
        /// </summary>
        private static void PreloadLibraries()
        {
            // Load recent libraries
            Task.Run(() =>
            {
                var assetSeg = "\\assets\\";
                var assetSeg2 = "/assets/";
                foreach (var p in SoDb.GetLibPathHistory().SelectMany(lib =>
                {
                    try
                    {
                        return Directory.EnumerateFiles(lib.Value, "*", System.IO.SearchOption.AllDirectories)
                            .Where(f => f.IndexOf(assetSeg, StringComparison.Ordinal) == -1
                            && f.IndexOf(assetSeg2, StringComparison.Ordinal) == -1
                                ).ToList();
                    }
                    catch
                    {
                        // ignored
                    }

                    return Enumerable.Empty<string>();
                }).ToList())
                {
                    try
                    {
                        // ReadWrite sharing allows opening files that another handle already has
                        // open for writing; any file that still cannot be opened is skipped.
                        using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            var size = fs.Length;
                            Log.Debug($"[PreWarm] {p}, size: {size}.");
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            });
        }

        /// <summary>
        /// Only Error and Warning messages reach Serilog, tagged with their domain. Info, Verbose
        /// and other levels are discarded, and the Level property is never consulted.
        /// </summary>
        class CblLogger : Couchbase.Lite.Logging.ILogger
        {
            public Couchbase.Lite.Logging.LogLevel Level { get; set; }

            public void Reset()
            {
            }

            public void Log(Couchbase.Lite.Logging.LogLevel level, Couchbase.Lite.Logging.LogDomain domain, string message)
            {
                switch (level)
                {
                    case Couchbase.Lite.Logging.LogLevel.Error:
                        Serilog.Log.Error($"[CBL|{domain}] " + message);
                        break;
                    case Couchbase.Lite.Logging.LogLevel.Info:
                        break;
                    case Couchbase.Lite.Logging.LogLevel.Verbose:
                        break;
                    case Couchbase.Lite.Logging.LogLevel.Warning:
                        Serilog.Log.Warning($"[CBL|{domain}] " + message);
                        break;
                    default:
                        break;
                }
            }
        }
    }

    class UiWsServer : SoWsRpcServer
    {
        UiService _svc;

        public override string RpcName => "UiSVR";

        internal UiWsServer(string ver, UiService service) : base(ver, true)
        {
            _svc = service;

            // Rebroadcasts manager events only when the sender is a WebSocket context, passing
            // that context along with the event name, library id and payload.
            SoDbManager.SharedInstance.BroadcastEvts += (sender, args) =>
            {
                if (sender is IWebSocketContext ctx)
                {
                    BroadcastEvent(args.EventName, args.LibraryId, args.Payload, ctx);
                }
            };
        }

        /// <summary>
        /// Binary RPC and incoming events are not handled; both complete with a null result.
        /// </summary>
        protected override Task<BinaryMessage> OnBinaryRpcRequest(object context, uint method, BinaryMessage message)
        {
            return Task.FromResult<BinaryMessage>(null);
        }

        protected override Task OnRpcEvent(object context, string targetId, string evt, object payload)
        {
            return Task.FromResult<BinaryMessage>(null);
        }

        protected override async Task<object> OnRpcRequest(object context, string targetId, string method, List<object> arguments)
        {
            if (method != null)
            {
                switch (method)
                {
                    case "createLibrary":
                        // Exactly one argument is required, otherwise the call fails with 406.
                        if (arguments.Count != 1)
                        {
                            throw new WsRpcException(406);
                        }
                        // Relative paths are resolved against the process's current directory. A
                        // false result from CreateDatabaseAt becomes a 500, and success returns an
                        // empty string.
                        string dbName = Path.GetFullPath(arguments[0] as string);
                        if (!SoDb.CreateDatabaseAt(dbName))
                        {
                            throw new WsRpcException(500);
                        }
                        return "";

                    case "openLibrary":
                        if (arguments.Count != 1)
                        {
                            throw new WsRpcException(406);
                        }
                        return await OpenLibrary(context as IWebSocketContext, arguments[0] as string);

                    case "closeLibrary":
                        // The library id argument is optional. A "StillInUse" failure is returned
                        // as a status object rather than an error, and other failures propagate.
                        string closeId = null;
                        if (arguments.Count > 0)
                        {
                            closeId = arguments[0] as string;
                        }
                        try
                        {
                            SharedInstance.CloseLibrary(context, targetId, closeId);
                            return "";
                        }
                        catch (Exception e)
                        {
                            if (e.Message == "StillInUse")
                            {
                                return new Dictionary<string, object> { { "status", "StillInUse" } };
                            }
                            else
                            {
                                throw;
                            }
                        }

                    case "getRecentLibs":
                        return SoDb.GetRecentLibs();

                    case "clearRecentLibs":
                        SoDb.ClearRecentLibs();
                        return "";

                    case "quit":
                        // Stops the service once; clearing the field makes a repeated quit a no-op
                        // that still returns success.
                        if (_svc != null)
                        {
                            _svc.Stop();
                        }
                        _svc = null;
                        return "";

                    default:
                        break;
                }
            }

            // Any unmatched or null method name falls through to here and is run against the
            // library named by targetId, which must already be open.
            var lib = SharedInstance.GetLibraryById(targetId);
            if (lib == null)
            {
                throw new WsRpcException("Library not opened: " + targetId, 412);
            }
            var lockout = lib.LockDbForRead(out SoDb db);
            // With no database yet, the read lock is released while InitDb(false) runs, then taken
            // again. An init failure is only logged, so the second null check decides the outcome,
            // ending in 412.
            if (db == null)
            {
                lockout.Dispose();
                try
                {
                    lib.InitDb(false).Wait();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to init db");
                }
                lockout = lib.LockDbForRead(out db);
            }
            // The read lock stays held across the awaited InvokeAsync and is released whether it
            // returns or throws.
            using (lockout)
            {
                if (db == null)
                {
                    throw new WsRpcException("Library is in invalid state: " + targetId, 412);
                }
                var ret = await InvokeAsync(db, method, arguments);
                return ret;
            }
        }

        /// <summary>
        /// Returns the opened library's uuid and shortUuid. An "OpenFail" error becomes a 400, and
        /// other errors propagate unchanged.
        /// </summary>
        private static async Task<object> OpenLibrary(IWebSocketContext context, string path)
        {
            try
            {
                var lib = await SharedInstance.OpenLibrary(context, path);
                return new Dictionary<string, object> { { "uuid", lib.Uuid }, { "shortUuid", lib.ShortUuid } };
            }
            catch (Exception e)
            {
                if (e.Message == "OpenFail")
                {
                    throw new WsRpcException(400);
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
