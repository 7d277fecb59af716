using System.Collections.Concurrent;
using System.Diagnostics;
using FentaNor.Audio;
using FentaNor.Core;
using FentaNor.Sip;

namespace FentaNor.Tests;

/// <summary>SipEngines on 127.0.0.1 with local (direct IP) accounts, each with its own "UI thread".</summary>
public class SipTests
{
    /// <summary>Posted actions run in order on one thread, as on the WinForms thread.</summary>
    private sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback d, object? s)> queue = new();

        public UiThread()
        {
            new Thread(() => { foreach (var (d, s) in queue.GetConsumingEnumerable()) d(s); }) { IsBackground = true }.Start();
        }

        public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

        public T Run<T>(Func<T> f)
        {
            var done = new TaskCompletionSource<T>();
            Post(_ => { try { done.SetResult(f()); } catch (Exception ex) { done.SetException(ex); } }, null);
            Assert.True(done.Task.Wait(10000), "UI thread parada");
            return done.Task.Result;
        }

        public void Run(Action a) => Run(() => { a(); return 0; });
    }

    private sealed class Phone : IDisposable
    {
        public readonly UiThread Ui = new();
        public readonly SipEngine Sip;
        public readonly AppSettings Settings = new();
        public readonly ConcurrentQueue<CallRecord> Records = new();
        public readonly string Uri;

        public Phone(string user, int port, Action<AppSettings>? setup = null)
        {
            Settings.SipPort = port;
            Settings.RtpPortStart = 20000 + (port % 100) * 20;
            Settings.RtpPortEnd = Settings.RtpPortStart + 19;
            Settings.Accounts.Add(new AccountConfig { Username = user });
            setup?.Invoke(Settings);
            Uri = $"{user}@127.0.0.1:{port}";
            Sip = new SipEngine(new AudioEngine(), Ui);
            Sip.CallEnded += (_, r) => Records.Enqueue(r);
            Ui.Run(() => Sip.StartAsync(Settings)).Wait(5000);
        }

        public SipCall? Call(Func<SipCall, bool> pick) => Ui.Run(() => Sip.Calls.FirstOrDefault(pick));
        public SipCall WaitCall(Func<SipCall, bool> pick)
        {
            SipCall? c = null;
            WaitFor(() => (c = Call(pick)) != null);
            return c ?? throw new Exception("chamada não apareceu");
        }

        public void Dispose() => Ui.Run(() => Sip.Dispose());
    }

    private static bool WaitFor(Func<bool> cond, int ms = 8000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(20); }
        return true;
    }

    private static CallRecord Record(Phone p)
    {
        Assert.True(WaitFor(() => !p.Records.IsEmpty), "sem registro de chamada");
        p.Records.TryDequeue(out var r);
        return r!;
    }

    [Fact]
    public void CallRingsAnswersCarriesAudioDtmfHoldAndHangsUp()
    {
        using var a = new Phone("ana", 5181);
        using var b = new Phone("bia", 5182);
        var out1 = a.Ui.Run(() => a.Sip.Dial(b.Uri))!;
        var in1 = b.WaitCall(c => c.State == CallState.Incoming);
        Assert.Equal("ana", in1.Number);
        Assert.True(WaitFor(() => out1.State == CallState.Ringing));

        b.Ui.Run(() => b.Sip.AnswerAsync(in1));
        Assert.True(WaitFor(() => out1.State == CallState.Connected && in1.State == CallState.Connected));
        // áudio nos dois sentidos (frames de silêncio da placa de som substituta)
        Assert.True(WaitFor(() => out1.Audio.FramesReceived > 5 && in1.Audio.FramesReceived > 5), $"{out1.Audio.FramesReceived}/{in1.Audio.FramesReceived}");

        int tone = -1;
        in1.Media!.OnDtmfTone += (t, _) => tone = t;
        a.Ui.Run(() => a.Sip.SendDtmf(out1, '#'));
        Assert.True(WaitFor(() => tone == 11));

        a.Ui.Run(() => a.Sip.SetHold(out1, true));
        Assert.True(WaitFor(() => in1.RemoteHold));
        a.Ui.Run(() => a.Sip.SetHold(out1, false));
        Assert.True(WaitFor(() => !in1.RemoteHold));

        Thread.Sleep(1100);
        a.Ui.Run(() => a.Sip.Hangup(out1));
        var ra = Record(a);
        var rb = Record(b);
        Assert.Equal((CallKind.Outgoing, "Encerrada"), (ra.Kind, ra.Info));
        Assert.Equal((CallKind.Incoming, "Desligada pelo outro lado"), (rb.Kind, rb.Info));
        Assert.True(rb.DurationSeconds >= 1);
        Assert.Empty(b.Ui.Run(() => b.Sip.Calls));
    }
}
