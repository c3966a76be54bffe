/*
 * Hashes the identity with SHA-256 into a session-local named semaphore of count one. A lease is
 * handed out only while that slot is free, and disposing the lease releases the slot.
 */
using System.Security.Cryptography;
using System.Text;

namespace AIExplorer.Services;

/// <summary>Allows one running analysis per identity within the current session.</summary>
public sealed class AiRequestLease : IDisposable
{
    private readonly Semaphore gate;
    private AiRequestLease(Semaphore gate) => this.gate = gate;
    public static AiRequestLease? TryEnter(string identity)
    {
        var name = "Local\\AIExplorer.AiWork211." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..32];
        var semaphore = new Semaphore(1, 1, name);
        // WaitOne(0) returns immediately, so a held slot yields null instead of blocking.
        if (semaphore.WaitOne(0)) return new AiRequestLease(semaphore);
        semaphore.Dispose(); return null;
    }
    public void Dispose() { gate.Release(); gate.Dispose(); }
}
