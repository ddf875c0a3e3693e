using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace LorleVo.Services.Live;

/// <summary>
/// Serializes work that touches the Scanmatik DLLs — app-wide.
/// The DLL is STA COM; two threads (or two backend instances) driving it at once
/// can freeze a dealer Apply and kill both sessions. Every backend body — connect +
/// open + live read, load-flow session, push, function test — runs under this single gate.
/// </summary>
internal static class J2534Gate
{
    /// <summary>
    /// Capacity and maximum are both one, so a second waiter blocks until the holder releases; a
    /// missed Release leaves every later backend body waiting forever.
    /// </summary>
    public static readonly SemaphoreSlim Lock = new(1, 1);
}
