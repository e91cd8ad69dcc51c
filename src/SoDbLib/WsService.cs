using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Constants;
using Unosquare.Labs.EmbedIO.Modules;

namespace SoDbLib
{
    class WsService : IDisposable
    {
        private const string PortFileName = "uisvc";
        private const string VersionFileName = "ver";

        private readonly string _portFile;
        private readonly string _versionFile;

        protected string Version { get; }

        protected string WorkDir { get; }

        #region Single Instance

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        public static WsService SharedInstance { get; private set; }

        #endregion

        private Unosquare.Labs.EmbedIO.WebServer Server;
        /// <summary>
        /// One token for the object's lifetime, passed to RunAsync and cancelled by Stop and by the
        /// watcher.
        /// </summary>
        private readonly CancellationTokenSource _serverCts = new CancellationTokenSource();
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Stays -1 until a port listens; the watcher compares against it so this instance's own
        /// port-file write is ignored.
        /// </summary>
        private int Port = -1;

        internal WsService(string workDir, string version)
        {
            SharedInstance = this;
            SoUtil.EnsureDirectory(workDir);

            Version = version;
            WorkDir = workDir;

            _portFile = Path.Combine(WorkDir, PortFileName);
            _versionFile = Path.Combine(WorkDir, VersionFileName);
        }

        internal Task Start(int minPort, int maxPort)
        {
            // A missing or unparsable port file gives 0, which skips the duplicate probe below.
            var runningPort = ReadServicePort();
            var runningVersion = ReadServiceVersion();
            if (runningVersion == Version && runningPort != 0)
            {
                Log.Information("[WSS] Same version of service, check dup: {0}", runningPort);
                if (IsServiceRunning(runningPort))
                    throw new Exception("AlreadyRunning");
            }
            // else, server of older version may still running, ignore it

            // find available port
            for (var port = minPort; port < maxPort; ++port)
            {
                // maxPort is exclusive: minPort 5000 and maxPort 5003 try 5000, 5001 and 5002.
                // StartServer returns null when a port cannot be bound, or throws AlreadyRunning.
                var task = StartServer(port);
                if (task != null)
                    return task;
            }

            throw new Exception("StartFailure");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_watcher != null)
            {
                // Events are switched off before disposal so no handler runs against a disposed
                // watcher; the token is not cancelled here.
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }

            if (Server != null)
            {
                Server.Dispose();
                Server = null;
            }
        }

        #region Server start/stop

        private string ReadServiceVersion()
        {
            try
            {
                // The whole text is returned untrimmed and compared exactly with Version.
                return File.ReadAllText(_versionFile);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ReadServiceVersion Error");
            }
            return null;
        }

        private int ReadServicePort()
        {
            try
            {
                var text = File.ReadAllText(_portFile);
                // Only the text before the first '|' is parsed, so "5001|x" gives 5001; a failed
                // TryParse leaves 0.
                var port = text.Split('|')[0];

                int.TryParse(port, out var runningPort);
                return runningPort;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ReadServicePort Error");
            }
            return 0;
        }

        private static bool IsServiceRunning(int port)
        {
            // Ports below 1024, including 0 and -1, count as not running without any request.
            if (port < 1024) return false;

            using (var wc = new WebClient())
            {
                try
                {
                    var resp = wc.DownloadString($"http://127.0.0.1:{port}/ping");
                    // Any reply containing "pong" counts as running; any exception while
                    // connecting or reading counts as not running.
                    return resp.IndexOf("pong", StringComparison.Ordinal) >= 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        #endregion

        #region FileSystemWatcher

        private void WatchWorkFile()
        {
            // The whole work directory is watched; the handler filters by file name.
            _watcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(_portFile),
                NotifyFilter = NotifyFilters.LastWrite
            };

            // These locals are captured by the handler and shared by every event until the watcher
            // is gone.
            var stopped = false;
            var changed = new HashSet<string>();
            var delay = 0;

            _watcher.Changed += (source, args) =>
            {
                if (stopped) return;

                var fileName = Path.GetFileName(args.FullPath);
                if (fileName != PortFileName && fileName != VersionFileName)
                    return;

                Log.Information("[WSS] Workfile changed");

                // Events can arrive on different threads, so the name set is only touched under
                // its lock.
                lock (changed)
                {
                    changed.Add(fileName);
                }
                // NOTE: there could be multiple event received together
                // and also NOTE: fs watcher has additional delay 
                SoUtil.ClearTimeout(delay);
                // Each event clears the pending timeout and schedules a new one, so a burst of
                // writes is handled once, 200 ms after the last, with every name it collected.
                delay = SoUtil.SetTimeout(async () =>
                {
                    bool hasVersion;
                    bool hasPort;

                    lock (changed)
                    {
                        hasVersion = changed.Contains(VersionFileName);
                        hasPort = changed.Contains(PortFileName);
                        changed.Clear();
                    }

                    // A version change wins over a port change and stops this server without
                    // probing.
                    if (hasVersion && ReadServiceVersion() != Version)
                    {
                        Log.Information("[WSS] New version detected");
                        stopped = true;
                        _serverCts.Cancel();
                        return;
                    }

                    if (!hasPort) return;

                    // detect new server
                    var newPort = ReadServicePort();
                    // The write in StartServer fires an event for this instance too; an unchanged
                    // port is ignored.
                    if (newPort == Port) return;

                    Log.Information("[WSS] New server @{0} detected", newPort);

                    // let new server running firstly
                    var detectCount = 3;
                    // Up to three probes with 50 ms waits between them; if the new server never
                    // answers, this one keeps running.
                    var running = false;
                    do
                    {
                        running = IsServiceRunning(newPort);
                        if (running) break;
                        await Task.Delay(50);
                    } while ((--detectCount) > 0);

                    if (running)
                    {
                        Log.Information("[WSS] New service running");
                        stopped = true;
                        _serverCts.Cancel();
                    }
                }, 200);
            };

            // Events are enabled 100 ms after setup; the file writes in StartServer happen before
            // this call.
            SoUtil.SetTimeout(() => { _watcher.EnableRaisingEvents = true; }, 100);
        }

        #endregion

        protected virtual List<string> IgnoreAuthValidatePaths()
        {
            return new List<string>();
        }

        private Task StartServer(int port)
        {
            Server = new Unosquare.Labs.EmbedIO.WebServer(new[] { $"http://127.0.0.1:{port}/" }, RoutingStrategy.Regex, HttpListenerMode.EmbedIO);
            Server.RegisterModule(new PingModule());
            // Runs before RunAsync so subclass modules are registered before requests are served.
            ConfigureServer();
            var t = Server.RunAsync(_serverCts.Token);

            // Checked right after RunAsync returns; a port already bound elsewhere leaves the
            // listener not listening.
            if (!Server.Listener.IsListening)
            {
                Log.Information("[WSS] Failed to listen port {0}", port);
                try
                {
                    Server.Dispose();
                }
                catch
                {
                    // ignored
                }

                Server = null;
                // If the occupant answers ping, scanning stops with AlreadyRunning whatever its
                // version.
                if (IsServiceRunning(port))
                    throw new Exception("AlreadyRunning");
                return null;
            }

            Port = port;

            Log.Information("[WSS] Listening port {0}", port);
            // Overwriting both files triggers the watchers of other instances, which stop once
            // this port answers ping.
            File.WriteAllText(_portFile, port.ToString());
            File.WriteAllText(_versionFile, Version);
            WatchWorkFile();
            return t;
        }

        internal void Stop()
        {
            // Only cancels the run task; the watcher and server are released by Dispose.
            _serverCts.Cancel();
        }

        protected WebSocketsModule GetWebSocketsModule()
        {
            // Reuses an existing module; Server must already be set, as it is during
            // ConfigureServer.
            var m = Server.Module<WebSocketsModule>();
            if (m == null)
            {
                m = new WebSocketsModule();
                Server.RegisterModule(m);
            }

            return m;
        }

        protected virtual void ConfigureServer()
        {
        }
    }
}
