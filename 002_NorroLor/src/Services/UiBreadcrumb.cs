using System;
using System.Threading;

namespace NorroLor.Services;

/// <summary>What the UI was last seen to be working on.</summary>
/// <remarks>
/// Previous context is restored rather than cleared when a scope ends.
/// </remarks>
public static class UiBreadcrumb
{
    private static string _current = "idle";

    public static IDisposable Enter(string what)
    {
        // Each scope remembers the value it replaced, so nested scopes unwind correctly only when
        // disposed in reverse order.
        var prior = Volatile.Read(ref _current);
        Volatile.Write(ref _current, what);
        return new Scope(prior);
    }

    /// <summary>What the UI thread says it is doing.</summary>
    public static string Current => Volatile.Read(ref _current);

    private sealed class Scope : IDisposable
    {
        private readonly string _previous;
        public Scope(string previous) => _previous = previous;
        /// <summary>
        /// Restores the earlier value, not "idle", so an outer scope stays visible after an inner
        /// one ends.
        /// </summary>
        public void Dispose() => Volatile.Write(ref _current, _previous);
    }
}
