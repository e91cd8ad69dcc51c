using SoDbLib;

namespace SoDbService
{
    /// <summary>
    /// The service the UI talks to: its RPC server answers WebSocket clients at /ui.
    /// </summary>
    class UiService : WsService
    {
        private readonly UiWsServer _server;

        internal UiService(string workDir, string version) : base(workDir, version)
        {
            _server = new UiWsServer(version, this);
        }

        protected override void ConfigureServer()
        {
            GetWebSocketsModule().RegisterWebSocketsServer("/ui", _server.Ws);
        }

        /// <summary>
        /// Asks the UI to open a file or a URL.
        /// </summary>
        internal void OpenFile(string fileOrUrl)
        {
            _server.BroadcastEvent("OpenFile", null, fileOrUrl);
        }

        protected override void Dispose(bool disposing)
        {
            SoDbManager.SharedInstance.CloseAllLibraries().Wait();
            _server.Dispose();
            base.Dispose(disposing);
        }
    }
}
