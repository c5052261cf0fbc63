// Stand-in for the outside library Lleap.EventHub.Handler, the client of an event service that
// can't be had. It sends nothing over the network: each event is recorded in the log instead.

using System.Reflection;
using System.Threading.Tasks;
using Zalrevel.Events.Models.Common;
using Zalrevel.Events.Models.Enums;

namespace Lleap.EventHub.Handler.Services.LleapEventHubHandler
{
    public class LleapEventHubHandlerService
    {
        private static readonly object _instanceLock = new object();
        private static LleapEventHubHandlerService _instance;

        private readonly string _programName;

        private LleapEventHubHandlerService(Assembly assembly)
        {
            _programName = assembly.GetName().Name;
        }

        /// <summary>
        /// Makes the one service for the first assembly given; later calls, Instance(null) among
        /// them, return that one.
        /// </summary>
        public static LleapEventHubHandlerService Instance(Assembly assembly)
        {
            lock (_instanceLock)
            {
                if (_instance == null && assembly != null)
                    _instance = new LleapEventHubHandlerService(assembly);
                return _instance;
            }
        }

        public Task SendApplicationSessionStartEventAsync()
        {
            return Task.Run(() => Record("ApplicationSessionStart", null));
        }

        public Task SendApplicationSessionEndEventAsync(AppEndCause cause, Context context)
        {
            return Task.Run(() => Record("ApplicationSessionEnd", cause.ToString()));
        }

        private void Record(string eventName, string cause)
        {
            ZalrevelUserControlsPublic.Tools.Log.Info("Event " + eventName + " from " + _programName
                + (cause == null ? "" : " (cause: " + cause + ")"));
        }
    }
}
