/*
 * Declares the contracts for licence handling and the two licence kinds. A client-facing service
 * validates the local licence, imports licence text, redeems access codes and builds
 * authentication headers. A licence object carries its validity, status, expiry, check timestamps
 * and attributes.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Reactive;
using System.Threading.Tasks;
using System;
using Rhino.Licensing;

namespace Privenex.Licencing;

public interface ILicenceServiceClient
{
    /// <summary>
    /// Emits only Unit, so subscribers learn that something changed and must then read the
    /// properties below for the new state.
    /// </summary>
    IObservable<Unit> LicenceStateChanged { get; }
    bool IsLicenceValid { get; }
    string LicenceName { get; }
    string LicenceStatus { get; }
    DateTime LicenceExpiration { get; }

    /// <summary>
    /// Returns Indeterminate (no definite answer, e.g. the server could not be reached)
    /// separately from IsValid.
    /// </summary>
    Task<(bool IsValid, string Message, bool Indeterminate)> ValidateLocalLicence();
    void ImportFromFile(string licenseText);
    Task<(bool Success, string Result)> RedeemAccessCode(string accessCode);
    AuthenticationHeaderValue CreateAuthHeader();
}

public interface ILicense
{
    string Name { get; }
    LicenceType LicenceType { get; }
    bool IsValid { get; }
    string Status { get; }
    TimeSpan LeaseTimeout { get; }
    Guid LicenceId { get; }
    string Type { get; }
    DateTime Expiration { get; }

    DateTimeOffset LastLicenceCheck { get; }
    DateTimeOffset LastRenewDate { get; }
    Version LastLicenceCheckVersion { get; }
    IDictionary<string, string> Attributes { get; }

    void Validate();

    void Revoke();

    void Import(string license, DateTimeOffset lastLicenceCheck, DateTimeOffset lastRenewDate);

    void UpdateStats(DateTimeOffset utcNow, DateTimeOffset dateTimeOffset);

    IObservable<Unit> StatusChanged { get; }

    MachineInfo GetMachineInfo();
}

/// <summary>
/// Timing is the zero value, so an unassigned LicenceType field reads as Timing.
/// </summary>
public enum LicenceType
{
    Timing,
    Scanning
}
