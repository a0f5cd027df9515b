using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObriNoService.Displays
{
    public partial class ResultsWebPublisher : IResultsWebPublisher, IDisposable
    {
        /// <summary>
        /// Background loop that posts each pending result to ServerUrl, one request at a time,
        /// until the token is cancelled.
        /// </summary>
        private async Task PublishLoop(CancellationToken token)
        {
            string lastError = null;
            while (!token.IsCancellationRequested)
            {
                _publishTrigger.WaitOne();
                try
                {
                    LiveResult message = _lastReceivedResult;
                    LiveResult result = CalculateDelta(_lastPublishedResult, message, _forceSend);
                    if (result == null)
                    {
                        _logger.Debug("Skipping publish - no changes");
                        continue;
                    }
                    Stopwatch stopwatch = Stopwatch.StartNew();

                    // Shared failure path for non-success responses and exceptions, so both reset
                    // state and schedule a retry the same way.
                    Action<string, Exception> errorCleanup = (msg, e) =>
                        {
                            stopwatch.Stop();
                            // Clearing the last published result makes the next delta treat
                            // everything as unsent, so the server receives a full result after any
                            // failure.
                            _lastPublishedResult = null;
                            _stateChanged.OnNext(DisplayState.Errored);
                            // Logs an error only when its message differs from the previous one,
                            // so a repeated failure is not logged on every retry.
                            if (msg != lastError)
                            {
                                if (e == null)
                                    _logger.Error("Error publishing results to " + ServerUrl + ": " + msg);
                                else
                                    _logger.Error("Error publishing results to " + ServerUrl, e);
                            }
                            lastError = msg;
                            _lastError.OnNext(msg);
                            _sending = false;
                            Interlocked.Increment(ref _errorCount);

                            // The client is disposed and rebuilt on the next attempt, which also
                            // picks up any change to the Proxy setting.
                            _httpClient.SafeDispose();
                            _httpClient = null;

                            // The first failure retries immediately; after that the delay is
                            // (errors-1)^2 * 5s, capped at 30s: 2 errors wait 5s, 3 wait 20s, 4 or
                            // more wait 30s.
                            if (_errorCount >= 2)
                                Task.Delay((int)Math.Min((Math.Pow(_errorCount - 1, 2) * 5000), 30000)).ContinueWith(t => Publish());
                            else
                                Publish();
                        };

                    try
                    {
                        _sending = true;
                        if (_httpClient == null)
                        {
                            string proxyUrl = ConfigurationManager.AppSettings["Proxy"];
                            if (!string.IsNullOrWhiteSpace(proxyUrl))
                            {
                                var handler = new HttpClientHandler
                                {
                                    Proxy = new WebProxy(new Uri(proxyUrl), false),
                                    UseProxy = true
                                };
                                _httpClient = new HttpClient(handler);
                            }
                            else
                            {
                                _httpClient = new HttpClient();
                            }
                            _httpClient.Timeout = _webTimeout;
                        }
                        if (_logEnabled)
                        {
                            Log(result, message.SessionId);
                        }
                        StringBuilder output = new StringBuilder();
                        using (StringWriter sw = new StringWriter(output))
                        {
                            using (JsonWriter writer = new JsonTextWriter(sw))
                            {
                                _serializer.Serialize(writer, result);
                            }
                        }
                        StringContent content = new StringContent(output.ToString(), Encoding.UTF8, "application/json");
                        content.Headers.Add("Message-Version", "2.0");
                        HttpResponseMessage response = await _httpClient.PostAsync(ServerUrl, content, token);
                        stopwatch.Stop();

                        if (response.IsSuccessStatusCode)
                        {
                            _logger.Debug(() => $"Publish Succeeded [{stopwatch.ElapsedMilliseconds}ms]");
                            Interlocked.Exchange(ref _errorCount, 0);
                            _lastPublishedResult = message;
                            // A post taking 1000ms or longer is reported as Slow rather than
                            // Connected.
                            _stateChanged.OnNext(stopwatch.ElapsedMilliseconds < 1000 ? DisplayState.Connected : DisplayState.Slow);
                            _forceSend = false;
                            // Under the lock, so a result arriving while this send was in flight
                            // re-signals the trigger instead of being dropped.
                            lock (_lock)
                            {
                                _sending = false;
                                // Compares references, so any newly received result object causes
                                // another pass even if its content is equal.
                                if (!ReferenceEquals(_lastReceivedResult, _lastPublishedResult))
                                {
                                    _publishTrigger.Set();
                                }
                            }
                            lastError = string.Empty;
                            _lastError.OnNext(string.Empty);
                        }
                        else
                        {
                            errorCleanup(response.ReasonPhrase, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCleanup(ex.Message, ex);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("Unable to publish message " + Serialize(_lastReceivedResult), ex);
                }
            }
        }

        /// <summary>
        /// What to post for current: null when it holds nothing new since last (the two compared
        /// as published JSON, leaving out the sequence number), otherwise the whole of current.
        /// forceSend sends current even when nothing changed; with no last result everything is
        /// new.
        /// </summary>
        private LiveResult CalculateDelta(LiveResult last, LiveResult current, bool forceSend)
        {
            if (current == null)
            {
                return null;
            }

            if (forceSend || last == null)
            {
                return current;
            }

            var lastJson = JObject.FromObject(last, _serializer);
            var currentJson = JObject.FromObject(current, _serializer);
            lastJson.Remove(nameof(LiveResult.Sequence));
            currentJson.Remove(nameof(LiveResult.Sequence));
            return JToken.DeepEquals(lastJson, currentJson) ? null : current;
        }
    }
}
