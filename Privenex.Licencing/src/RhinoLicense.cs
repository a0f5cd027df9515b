using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reflection;
using ObriNo.Core.Infrastructure.Logging;
using Rhino.Licensing;

namespace Privenex.Licencing
{
    /// <summary>
    /// The licence of this machine's user, kept by a <see cref="PrivenexLicenceValidator"/> in an
    /// encrypted file under app data. IsValid and Status hold the outcome of the last check, and
    /// StatusChanged fires after every check, import or revocation.
    /// </summary>
    public class RhinoLicense : ILicense
    {
        /// <summary>
        /// The issuer's RSA public key (an RSAKeyValue XML). The key is not part of these sources:
        /// while it is empty no signature verifies, so no licence is valid.
        /// </summary>
        private const string PublicKey = "";

        private readonly PrivenexLicenceValidator _validator;
        private readonly ILogger _logger;
        private readonly Subject<Unit> _statusChanged = new Subject<Unit>();

        public RhinoLicense(string legacyFileName, string fileName, LicenceType licenceType, ILogger logger)
        {
            _logger = logger;
            LicenceType = licenceType;
            _validator = new PrivenexLicenceValidator(PublicKey, legacyFileName, fileName, logger);
            _validator.Initialize();
            Check();
        }

        public string Name => _validator.Name;

        public LicenceType LicenceType { get; }

        public bool IsValid { get; private set; }

        public string Status { get; private set; }

        /// <summary>
        /// Licences are bound to one machine and hold no floating lease.
        /// </summary>
        public TimeSpan LeaseTimeout => TimeSpan.Zero;

        public Guid LicenceId => _validator.LicenceId;

        public string Type => Attributes.TryGetValue("type", out var type) ? type : null;

        public DateTime Expiration => _validator.ExpirationDate;

        public DateTimeOffset LastLicenceCheck => _validator.LastLicenceCheck;

        public DateTimeOffset LastRenewDate => _validator.LastRenewDate;

        public Version LastLicenceCheckVersion => _validator.LastLicenceCheckVersion;

        public IDictionary<string, string> Attributes => _validator.LicenseAttributes;

        public IObservable<Unit> StatusChanged => _statusChanged;

        /// <summary>
        /// Throws a <see cref="LicenseException"/> carrying the reason when the stored licence is
        /// missing, not signed by the issuer, expired or revoked.
        /// </summary>
        public void Validate()
        {
            var error = Check();
            if (error != null)
            {
                throw new LicenseException(typeof(RhinoLicense), this, error.Message, error);
            }
        }

        public void Revoke()
        {
            _validator.Revoke();
            Check();
        }

        public void Import(string license, DateTimeOffset lastLicenceCheck, DateTimeOffset lastRenewDate)
        {
            _validator.ImportLicence(license, lastLicenceCheck, lastRenewDate);
            Check();
        }

        public void UpdateStats(DateTimeOffset utcNow, DateTimeOffset dateTimeOffset)
        {
            _validator.UpdateStats(utcNow, dateTimeOffset);
            Check();
        }

        /// <summary>
        /// Hardware details come from WMI, so off Windows only the machine name and versions are
        /// filled.
        /// </summary>
        public MachineInfo GetMachineInfo()
        {
            var system = Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem").FirstOrDefault();
            var os = Query("SELECT TotalVisibleMemorySize, TotalVirtualMemorySize, FreePhysicalMemory, FreeVirtualMemory FROM Win32_OperatingSystem").FirstOrDefault();
            var cpu = Query("SELECT ProcessorId, Name, Description, Architecture, MaxClockSpeed, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor").FirstOrDefault();
            var board = Query("SELECT SerialNumber, Manufacturer, Product, Name FROM Win32_BaseBoard").FirstOrDefault();
            var disk = Query("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = 0").FirstOrDefault();

            return new MachineInfo
            {
                MachineName = Environment.MachineName,
                Manufacturer = Text(system, "Manufacturer"),
                Model = Text(system, "Model"),
                ProcessorId = Text(cpu, "ProcessorId"),
                PrimaryDiskId = Text(disk, "SerialNumber")?.Trim(),
                Motherboard = board == null ? null : new Motherboard
                {
                    SerialNumber = Text(board, "SerialNumber"),
                    Manufacturer = Text(board, "Manufacturer"),
                    Model = Text(board, "Product"),
                    Name = Text(board, "Name")
                },
                AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                ClrVersion = Environment.Version.ToString(),
                OsVersion = Environment.OSVersion.VersionString,
                // Windows reports memory in kilobytes
                Memory = os == null ? null : new Memory
                {
                    Physical = Number(os, "TotalVisibleMemorySize"),
                    Virtual = Number(os, "TotalVirtualMemorySize"),
                    FreePhysical = Number(os, "FreePhysicalMemory"),
                    FreeVirtual = Number(os, "FreeVirtualMemory")
                },
                Processor = cpu == null ? null : new Processor
                {
                    Id = Text(cpu, "ProcessorId"),
                    Name = Text(cpu, "Name"),
                    Description = Text(cpu, "Description"),
                    Architecture = (short) Number(cpu, "Architecture"),
                    SpeedMhz = (int) Number(cpu, "MaxClockSpeed"),
                    NumberOfCores = (int) Number(cpu, "NumberOfCores"),
                    LogicalProcessors = (int) Number(cpu, "NumberOfLogicalProcessors")
                },
                Nics = Query("SELECT DeviceID, Name, AdapterType, MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter = True")
                    .Select(n => new Nic { Id = Text(n, "DeviceID"), Name = Text(n, "Name"), Type = Text(n, "AdapterType"), Mac = Text(n, "MACAddress") })
                    .ToArray()
            };
        }

        /// <summary>
        /// Records the outcome of checking the stored licence, tells subscribers, and returns the
        /// reason it failed, or null when it is valid.
        /// </summary>
        private Exception Check()
        {
            Exception error = null;
            try
            {
                _validator.AssertValidLicense();
                IsValid = true;
                Status = "Valid";
            }
            catch (RhinoLicensingException e)
            {
                _logger.Warn($"Licence is not valid: {e.Message}");
                error = e;
                IsValid = false;
                Status = e.Message;
            }

            _statusChanged.OnNext(Unit.Default);
            return error;
        }

        private List<ManagementBaseObject> Query(string wql)
        {
            if (!OperatingSystem.IsWindows())
            {
                return new List<ManagementBaseObject>();
            }

            try
            {
                using (var searcher = new ManagementObjectSearcher(wql))
                {
                    return searcher.Get().Cast<ManagementBaseObject>().ToList();
                }
            }
            catch (Exception e)
            {
                _logger.Warn($"Unable to read machine details: {wql}", e);
                return new List<ManagementBaseObject>();
            }
        }

        private static string Text(ManagementBaseObject o, string property)
        {
            return o?[property]?.ToString();
        }

        private static long Number(ManagementBaseObject o, string property)
        {
            return Convert.ToInt64(o?[property] ?? 0);
        }
    }
}
