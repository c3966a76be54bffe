using System.Security.Cryptography;
using System.Text;

namespace AIExplorer.Services;

/// <summary>Allows one running analysis per identity within the current session.</summary>
public sealed class AiRequestLease211 : IDisposable
{
    private readonly Semaphore gate;
    private AiRequestLease211(Semaphore gate) => this.gate = gate;
    public static AiRequestLease211? TryEnter(string identity)
    {
        var name = "Local\\AIExplorer.AiWork211." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..32];
        var semaphore = new Semaphore(1, 1, name);
        if (semaphore.WaitOne(0)) return new AiRequestLease211(semaphore);
        semaphore.Dispose(); return null;
    }
    public void Dispose() { gate.Release(); gate.Dispose(); }
}
