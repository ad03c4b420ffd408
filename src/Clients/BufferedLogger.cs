/*
 * Collects log entries in a concurrent queue and sends them in batches through LoggingClient. Log
 * adds an entry and starts a flush once the queue reaches the buffer size. A timer also starts a
 * flush on every interval, and Dispose stops the timer and flushes the queue to completion. Only
 * one flush runs at a time, and the connection values are read through delegates at each flush.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValleTra.Configuration;
using ValleTra.Types;

namespace ValleTra.Clients;

public class BufferedLogger : IDisposable
{
    private readonly int _bufferSize;
    private readonly TimeSpan _flushInterval;
    private readonly ConcurrentQueue<AgentLoggingMessage> _logBuffer = new();
    /// <summary>
    /// These four delegates are called on every flush, so their values may arrive or change after
    /// construction; if any of them returns null or empty, nothing is sent.
    /// </summary>
    private readonly Func<string?> _getBaseUri;
    private readonly Func<string?> _getAgentId;
    private readonly Func<string?> _getProjectId;
    private readonly Func<string?> _getInstanceId;
    private readonly Timer _timer;
    private readonly object _flushLock = new();
    /// <summary>
    /// Set under _flushLock and cleared in the finally block; a flush that finds it set returns at
    /// once, leaving its messages queued for a later trigger.
    /// </summary>
    private bool _isFlushing = false;
    private bool _disposed = false;

    public BufferedLogger(
        Func<string?> getBaseUri,
        Func<string?> getAgentId,
        Func<string?> getProjectId,
        Func<string?> getInstanceId,
        int bufferSize = 10,
        TimeSpan? flushInterval = null)
    {
        _getBaseUri = getBaseUri;
        _getAgentId = getAgentId;
        _getProjectId = getProjectId;
        _getInstanceId = getInstanceId;
        _bufferSize = bufferSize;
        _flushInterval = flushInterval ?? TimeSpan.FromSeconds(10);

        // The first tick comes one interval after construction, then one per interval, for example
        // every 10 seconds by default.
        _timer = new Timer(OnTimerElapsed, null, _flushInterval, _flushInterval);
    }

    public void Info(string message)
    {
        Log(message, LogLevel.info);
    }

    public void Warning(string message)
    {
        Log(message, LogLevel.warning);
    }

    public void Error(string message)
    {
        Log(message, LogLevel.error);
    }

    public void Debug(string message)
    {
        Log(message, LogLevel.debug);
    }

    public void Log(string message, LogLevel logLevel = LogLevel.debug)
    {
        // The setting is read on each call, so turning debugging on or off takes effect for the
        // next message.
        if (logLevel == LogLevel.debug && !ObservableSettings.Instance.DebugEnabled)
            return;

        var logMessage = new AgentLoggingMessage
        {
            LogLevel = logLevel,
            Message = message,
            Timestamp = DateTime.UtcNow,
        };

        _logBuffer.Enqueue(logMessage);

        // With the default size of 10, the tenth queued entry starts a flush; it is not awaited,
        // so Log returns without waiting for the send.
        if (_logBuffer.Count >= _bufferSize)
            FlushAsync();
    }

    private void OnTimerElapsed(object? state)
    {
        FlushAsync(); // don't want to block the timer
    }

    public async Task FlushAsync()
    {
        // This check is repeated inside the lock so that two callers cannot both claim the flush.
        if (_isFlushing) return;

        lock (_flushLock)
        {
            if (_isFlushing) return;
            _isFlushing = true;
        }

        try
        {
            string? baseUri = _getBaseUri();
            string? agentId = _getAgentId();
            string? projectId = _getProjectId();
            string? instanceId = _getInstanceId();

            // Check if values are set
            if (string.IsNullOrEmpty(baseUri) ||
                string.IsNullOrEmpty(agentId) ||
                string.IsNullOrEmpty(projectId) ||
                string.IsNullOrEmpty(instanceId))
            {
                // The finally block still clears the flag, and the queued messages stay for a
                // later flush.
                return;
            }

            var loggingClient = new LoggingClient(baseUri, agentId, projectId, instanceId);

            var messages = new List<AgentLoggingMessage>();
            // At most _bufferSize entries are taken per flush: with 25 queued and a size of 10, 10
            // are sent and 15 wait. Because the loop checks its condition after each entry, one
            // entry is taken even when the size is zero.
            do
            {
                AgentLoggingMessage? message;
                if (!_logBuffer.TryDequeue(out message))
                {
                    break; // Stop dequeuing if the queue is empty
                }
                messages.Add(message);
            } while (messages.Count < _bufferSize); // Continue until the batch is full

            if (messages.Count > 0)
            {
                var request = new AgentLoggingRequest
                {
                    Messages = messages.ToArray(),
                    AgentVersion = AppConstants.AppVersion
                };
                // A failed send is not retried, and the entries already taken from the queue are
                // not put back.
                try
                {
                    await loggingClient.Log(request);
                }
                catch (Exception)
                {
                    // Silently fail on logging errors
                }
            }
        }
        finally
        {
            _isFlushing = false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _timer.Dispose();
        // Waits for a flush already running, then blocks while batches are sent until the queue is
        // empty or a flush takes nothing.
        SpinWait.SpinUntil(() => !_isFlushing);
        int queued;
        do
        {
            queued = _logBuffer.Count;
            FlushAsync().GetAwaiter().GetResult();
        } while (!_logBuffer.IsEmpty && _logBuffer.Count < queued);
    }
}
