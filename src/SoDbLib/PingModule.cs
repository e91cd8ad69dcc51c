using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Constants;
using Unosquare.Labs.EmbedIO.Modules;

namespace SoDbLib
{
    /// <summary>
    /// Answers GET /ping with "pong", so that a second copy of the service can tell that this one runs.
    /// </summary>
    internal class PingModule : WebModuleBase
    {
        public PingModule()
        {
            AddHandler("/ping", HttpVerbs.Get, (context, ct) => context.HtmlResponseAsync("pong"));
        }

        public override string Name => "Ping";
    }
}
