// Stand-in for SIPSorcery (SIPSorcery.Sys.PortRange): the RTP port range. Own code written from the callers.
namespace SIPSorcery.Sys;

/// <summary>Faixa de portas RTP; entrega portas pares, em rodízio, a partir do início.</summary>
public sealed class PortRange
{
    private readonly int start, end;
    private int next;
    public PortRange(int startPort, int endPort)
    {
        start = startPort % 2 == 0 ? startPort : startPort + 1;
        end = endPort;
        next = start;
    }

    internal int GetNextPort()
    {
        lock (this)
        {
            int p = next;
            next += 2;
            if (next > end) next = start;
            return p;
        }
    }

    internal int Count => Math.Max(1, (end - start) / 2 + 1);
}
