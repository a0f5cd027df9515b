/*
 * Declares the awaitable decoder calls: reading and saving decoder settings, connecting a
 * simulator, injecting a simulated passing and searching for devices. Each call returns the
 * Response type nested in its matching Args class.
 */
namespace ObriNoService.Client
{
    using System.Threading.Tasks;
    using ObriNo.Core.Enums;
    using ObriNoService.Contracts.Command.Decoder;
    using ObriNoService.Contracts.Dto.Decoder;
    using ObriNoService.Utils;

    public interface IDecoder
    {
        [WebSocketClientMethod]
        Task<GetDecoderSettingsArgs.Response> GetDecoderSettings();

        /// <summary>
        /// Saving sends the whole settings set in one call, including server credentials, time sync
        /// mode, the photocell match threshold, the external photocell settings and the per-loop
        /// array.
        /// </summary>
        [WebSocketClientMethod]
        Task<SaveDecoderSettingsArgs.Response> SaveDecoderSettings(DecoderType decoderType, string server,
                                                                   string username, string password,
                                                                   TimeSyncModeInfo timeSyncMode, int photocellMatchThreshold, bool disableAck,
                                                                   ExternalPhotocellSettings externalPhotocellSettings,
                                                                   LoopSettingsInfo[] loops);

        [WebSocketClientMethod]
        Task<ConnectSimulatorArgs.Response> ConnectSimulator();

        /// <summary>
        /// The passing is given as a transponder number and a raw long timestamp rather than a
        /// DateTime.
        /// </summary>
        [WebSocketClientMethod]
        Task<SimulatePassingArgs.Response> SimulatePassing(int transponderNumber, long timestamp);

        [WebSocketClientMethod]
        Task<FindLapSnapperDevicesArgs.Response> FindLapSnapperDevices();
    }
}
