/*
 * Scans the network for LapSnapper devices and returns the ones that answer. The implementation
 * scans port 9001 and tries a connection to each address found, one after another. For each device
 * that connects it records the device id from the server version together with the address text.
 * Execute blocks on this async search so it can return synchronously.
 */
using ObriNoService.Contracts.Command.Decoder;
using ObriNoService.Contracts.Dto.Decoder;
using RaceManagement.Timing.Engine.Interface.LapSnapper;
using System.Threading.Tasks;

namespace ObriNoService.Command.Decoder
{
    public class FindLapSnapperDevices : CommandBase<FindLapSnapperDevicesArgs, FindLapSnapperDevicesArgs.Response, FindLapSnapperDevicesImpl>
    {
        public override string Name => FindLapSnapperDevicesArgs.Command;
    }

    public class FindLapSnapperDevicesImpl : CommandImplBase<FindLapSnapperDevicesArgs, FindLapSnapperDevicesArgs.Response>
    {
        private readonly NetScan _netScan;

        public FindLapSnapperDevicesImpl(NetScan netScan)
            : base()
        {
            _netScan = netScan;
        }

        public override FindLapSnapperDevicesArgs.Response Execute(FindLapSnapperDevicesArgs args)
        {
            // Blocks the calling thread until every address found has been tried in turn.
            var deviceList = FindDevices().GetAwaiter().GetResult();

            return Success(new FindLapSnapperDevicesArgs.Response
            {
                Devices = deviceList
            });
        }

        private async Task<LapSnapperDevice[]> FindDevices()
        {
            var devices = new System.Collections.Generic.List<LapSnapperDevice>();

            var found = await _netScan.Scan(9001);

            foreach (var address in found)
            {
                // The connection is disposed after each attempt, whether or not it connected. Its
                // message callback ignores every message.
                using (var client = new LapSnapperConnection(address, (msg) => { }))
                {
                    // Addresses that fail to connect are left out. An empty scan, or one where no
                    // device answers, gives an empty array.
                    if (await client.Connect())
                    {
                        var v = client.ServerVersion;
                        devices.Add(new LapSnapperDevice
                        {
                            DeviceId = v.DeviceId,
                            IpAddress = address.ToString()
                        });
                    }
                }
            }

            return devices.ToArray();
        }
    }
}
