using System;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Displays
{
    /// <summary>
    /// Defines the contract for publishing race result data to web-based displays and timing screens.
    /// </summary>
    /// <remarks>
    /// While started, each change of the live result is posted to ServerUrl (the promoter's web
    /// publisher address unless UrlOverride is set); State and LastError report how the posts go.
    /// </remarks>
    public interface IResultsWebPublisher : IDisposable
    {
        IObservable<DisplayState> State { get; }

        IObservable<string> LastError { get; }

        IObservable<string> LastWarning { get; }

        string ServerUrl { get; }

        string UrlOverride { get; set; }

        /// <summary>
        /// Starts publishing; each message sent is also written to logDirectory when one is given.
        /// </summary>
        void Start(string logDirectory);

        void Stop();
    }
}
