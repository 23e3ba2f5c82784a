/*
 * A test logger that keeps only the level and exception of each call. It drops the message and
 * scope, and IsEnabled returns true, so no entry is filtered out.
 */
using Microsoft.Extensions.Logging;

namespace KSeFBatch.Tests;

/// <summary>Records the level and exception of every log entry.</summary>
internal sealed class ListLogger<T> : ILogger<T>
{
    public List<(LogLevel Level, Exception? Exception)> Entries { get; } = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Entries.Add((logLevel, exception));
}
