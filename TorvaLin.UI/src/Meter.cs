using TorvaLin.Shared;
using TorvaLin.Shared.Protocol;

namespace TorvaLin.UI;

/// <summary>Texts of the connection meter.</summary>
public static class Meter
{
    /// <summary>The tooltip of the signal bars for a link reading.</summary>
    public static string SignalTooltip(LinkSnapshot s)
    {
        if (s.LatencyMs is int ms)
            return Text.T("meter.tip.latency", "ms", ms, "jitter", s.JitterMs, "loss", s.LossPercent);
        if (s.Tone == "error") return Text.T("meter.tip.nosignal");
        if (s.Text == Text.T("link.measuring")) return Text.T("meter.tip.measuring");
        return Text.T("meter.tip.nolatency");
    }
}
