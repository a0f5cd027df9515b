/*
 * Declares the TV operations a client can call on the service. Each method marked
 * WebSocketClientMethod is sent as a remote call over the service socket and waits for its reply
 * up to that attribute's timeout: 15 seconds for GetTvConfiguration and the 20-second default for
 * every other method. The five observable properties are not replies to these calls, and a
 * subscriber gets them apart from any request it makes.
 */
namespace ObriNoService.Client
{
    using System;
    using System.Threading.Tasks;

    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Command.Tv;
    using ObriNoService.Contracts.Dto.Tv;
    using ObriNoService.Contracts.Notification;
    using ObriNoService.Utils;

    /// <summary>
    /// TV screens: their configurations, playlists and images. The streams push the changes the
    /// service announces for configurations and playlists.
    /// </summary>
    public interface ITv
    {
        /// <summary>
        /// No stream reports a deleted playlist, and the interface offers no delete call for
        /// playlists; the only way to retire one here is the archived flag of UpdatePlaylist.
        /// </summary>
        IObservable<TvPlayListAdded> TvPlayListAdded { get; }
        IObservable<TvPlayListUpdated> TvPlayListUpdated { get; }
        IObservable<TvConfigurationAdded> TvConfigurationAdded { get; }
        IObservable<TvConfigurationUpdated> TvConfigurationUpdated { get; }
        IObservable<TvConfigurationDeleted> TvConfigurationDeleted { get; }

        /// <summary>
        /// The four identifiers of the screen are passed through; the service decides which
        /// configuration they match.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 15 * 1000)]
        Task<GetTvConfigurationArgs.Response> GetTvConfiguration(string ipAddress, string macAddress, string hostname, string screenId);

        /// <summary>
        /// screenWidth and screenHeight may be null, while tvConfigurationId and playlistId are
        /// always required.
        /// </summary>
        [WebSocketClientMethod]
        Task<UpdateTvConfigurationArgs.Response> UpdateTvConfiguration(int tvConfigurationId, string friendlyName, int? screenWidth, int? screenHeight, int playlistId, bool showBorder);

        [WebSocketClientMethod]
        Task<DeleteTvConfigurationArgs.Response> DeleteTvConfiguration(int tvConfigurationId);

        [WebSocketClientMethod]
        Task<GetTvConfigurationsArgs.Response> GetTvConfigurations();

        [WebSocketClientMethod]
        Task<AddPlaylistArgs.Response> AddPlaylist(string name, TvPlaylistItemInfo[] items);

        [WebSocketClientMethod]
        Task<GetPlaylistsArgs.Response> GetPlaylists();

        [WebSocketClientMethod]
        Task<UpdatePlaylistArgs.Response> UpdatePlaylist(int id, string name, TvPlaylistItemInfo[] items, bool archived);

        [WebSocketClientMethod]
        Task<GetTvImagesArgs.Response> GetTvImages();

        /// <summary>
        /// The whole image file goes as one byte array in a single call, so sending it must finish
        /// within the 20-second default wait.
        /// </summary>
        [WebSocketClientMethod]
        Task<AddImageArgs.Response> AddImage(string fileName, byte[] data);
    }
}
