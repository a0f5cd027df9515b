using System.IO;
using Newtonsoft.Json;
using ObriNoService.Contracts.Dto.Decoder;

namespace RaceManagement.Timing.Engine.Interface.Chronelec
{
    /// <summary>
    /// How the service reaches a Chronelec decoder, kept as JSON in the app data file
    /// chronelec.dat. ConnectionType "udp" uses IpAddress, Port and LocalPort; any other value uses
    /// ComPort.
    /// </summary>
    public class ChronelecSettings
    {
        public string ConnectionType { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public int? LocalPort { get; set; }
        public string ComPort { get; set; }
        public TimeSyncModeInfo TimeSyncMode { get; set; }
        public bool DisableAck { get; set; }

        /// <summary>
        /// Returns null when the file does not exist.
        /// </summary>
        public static ChronelecSettings Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<ChronelecSettings>(File.ReadAllText(path));
        }

        public static void Save(string path, ChronelecSettings settings)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, JsonConvert.SerializeObject(settings));
        }
    }
}
