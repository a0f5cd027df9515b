/*
 * Holds an immutable loop status record and a helper that points native library loading at an
 * architecture-specific folder. SetupX2Path has to run before any native SDK call, so that the
 * loader searches the x64 or x86 subfolder next to the entry assembly.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;
using RaceManagement;
using RaceManagement.Timing;
using RaceManagement.Timing.Engine;

namespace RaceManagement.Timing.Engine.Interface.MyLaps.X2
{
    // ReSharper disable once InconsistentNaming
    public struct X2Loop
    {
        readonly uint _loopId;
        readonly string _loopName;
        readonly uint _loop2WayId;
        readonly bool _isOnline;
        readonly bool _isSyncOk;
        readonly long _deviceId;
        readonly uint _connectionIp;
        readonly ushort _connectionPort;
        readonly uint _ipAddress;
        readonly bool _hasActivity;
        
        /// <summary>
        /// Copies every argument unchanged; default(X2Loop) leaves LoopName null and everything
        /// else zero or false.
        /// </summary>
        public X2Loop(uint loopId,
            string loopName,
            uint loop2WayId,
            bool isOnline,
            bool isSyncOk,
            long deviceId, 
            uint connectionIp, 
            ushort connectionPort,
            uint ipAddress,
            bool hasActivity,
            bool tempHigh,
            bool noiseHigh)
        {
            _loopId = loopId;
            _loopName = loopName;
            _loop2WayId = loop2WayId;
            _isOnline = isOnline;
            _isSyncOk = isSyncOk;
            _deviceId = deviceId;
            _connectionIp = connectionIp;
            _connectionPort = connectionPort;
            _ipAddress = ipAddress;
            _hasActivity = hasActivity;
            TempHigh = tempHigh;
            NoiseHigh = noiseHigh;
        }

        public bool IsOnline { get { return _isOnline; } }
        public bool HasActivity { get { return _hasActivity; } }
        public uint IpAddress { get { return _ipAddress; } }
        public ushort ConnectionPort { get { return _connectionPort; } }
        public uint ConnectionIp { get { return _connectionIp; } }
        public long DeviceId { get { return _deviceId; } }
        public bool IsSyncOk { get { return _isSyncOk; } }
        public uint Loop2WayId { get { return _loop2WayId; } }
        public string LoopName { get { return _loopName; } }
        public uint LoopId { get { return _loopId; } }
        public bool TempHigh { get; }
        public bool NoiseHigh { get; }
    }

    public static class X2Paths
    {
        /// <summary>
        /// Windows API that adds one directory to the search path for later native library loads;
        /// SetLastError lets Win32Exception pick up the failure code.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetDllDirectory(string path);

        public static string SetupX2Path()
        {
            var path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The folder follows the bitness of the running process, not of the OS, because a
            // process can only load libraries of its own bitness.
            var sdkPath = Path.Combine(path, Environment.Is64BitProcess ? "x64" : "x86");

            // The parameterless Win32Exception reads the last Win32 error recorded through
            // SetLastError.
            if (!SetDllDirectory(sdkPath))
                throw new Win32Exception();

            return sdkPath;
        }
    }
}
