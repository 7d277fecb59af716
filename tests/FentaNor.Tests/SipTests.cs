using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
        /// <summary>
        /// Posts run one at a time, in order, on a single background thread. The queue is never
        /// completed, so the thread lives as long as the process.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback d, object? s)> queue = new();

        public UiThread()
        {
            new Thread(() => { foreach (var (d, s) in queue.GetConsumingEnumerable()) d(s); }) { IsBackground = true }.Start();
        }

        public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

        /// <summary>
        /// Blocks the caller up to 10 s and rethrows what f threw.
        /// </summary>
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
            // Each phone gets its own 20 RTP ports, from 44000 + (SIP port mod 1000) × 20. For
            // 15181 that is 47620–47639. The test ports differ in their last three digits, so the
            // ranges never overlap.
            Settings.RtpPortStart = 44000 + (port % 1000) * 20;
            Settings.RtpPortEnd = Settings.RtpPortStart + 19;
            Settings.Accounts.Add(new AccountConfig { Username = user });
            setup?.Invoke(Settings);
            Uri = $"{user}@127.0.0.1:{port}";
            Sip = new SipEngine(new AudioEngine(), Ui);
            Sip.CallEnded += (_, r) => Records.Enqueue(r);
            // The engine is started on its UI thread, and the test waits up to 5 s for the start.
            Ui.Run(() => Sip.StartAsync(Settings)).Wait(5000);
        }

        public SipCall? Call(Func<SipCall, bool> pick) => Ui.Run(() => Sip.Calls.FirstOrDefault(pick));
        public SipCall WaitCall(Func<SipCall, bool> pick)
        {
            SipCall? c = null;
            // When the wait times out, c stays null and the throw below fails the test.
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

    /// <summary>
    /// Takes the oldest record, so each finished call must be taken in order. Otherwise a later
    /// check reads a leftover record.
    /// </summary>
    private static CallRecord Record(Phone p)
    {
        Assert.True(WaitFor(() => !p.Records.IsEmpty), "sem registro de chamada");
        p.Records.TryDequeue(out var r);
        return r!;
    }

    [Fact]
    public void CallRingsAnswersCarriesAudioDtmfHoldAndHangsUp()
    {
        using var a = new Phone("ana", 15181);
        using var b = new Phone("bia", 15182);
        var out1 = a.Ui.Run(() => a.Sip.Dial(b.Uri))!;
        var in1 = b.WaitCall(c => c.State == CallState.Incoming);
        Assert.Equal("ana", in1.Number);
        Assert.True(WaitFor(() => out1.State == CallState.Ringing));

        b.Ui.Run(() => b.Sip.AnswerAsync(in1));
        Assert.True(WaitFor(() => out1.State == CallState.Connected && in1.State == CallState.Connected));
        // áudio nos dois sentidos (frames de silêncio da placa de som substituta)
        Assert.True(WaitFor(() => out1.Audio.FramesReceived > 5 && in1.Audio.FramesReceived > 5), $"{out1.Audio.FramesReceived}/{in1.Audio.FramesReceived}");

        int tone = -1;
        // 11 is the RFC 4733 telephone-event code for '#'.
        in1.Media!.OnDtmfTone += (t, _) => tone = t;
        a.Ui.Run(() => a.Sip.SendDtmf(out1, '#'));
        Assert.True(WaitFor(() => tone == 11));

        a.Ui.Run(() => a.Sip.SetHold(out1, true));
        Assert.True(WaitFor(() => in1.RemoteHold));
        a.Ui.Run(() => a.Sip.SetHold(out1, false));
        Assert.True(WaitFor(() => !in1.RemoteHold));

        // More than a second passes so the callee's DurationSeconds is at least 1.
        Thread.Sleep(1100);
        a.Ui.Run(() => a.Sip.Hangup(out1));
        var ra = Record(a);
        var rb = Record(b);
        Assert.Equal((CallKind.Outgoing, "Encerrada"), (ra.Kind, ra.Info));
        Assert.Equal((CallKind.Incoming, "Desligada pelo outro lado"), (rb.Kind, rb.Info));
        Assert.True(rb.DurationSeconds >= 1);
        Assert.Empty(b.Ui.Run(() => b.Sip.Calls));
    }

    [Fact]
    public void IncomingRulesAnswerWithTheirStatusAndRecord()
    {
        using var a = new Phone("ana", 15183);
        using var b = new Phone("bia", 15184);
        // Each case holds the rule set on the callee, the status text the caller records, and the
        // callee's kind and info. The ForaDeEscala case ignores its argument because that flag
        // lives on the engine, not in the settings.
        var cases = new (Action<AppSettings> rule, string caller, CallKind kind, string info)[]
        {
            (s => s.DoNotDisturb = true, "Ocupado", CallKind.DndRejected, "Não perturbe"),
            (s => s.DenyIncoming = true, "Recusada", CallKind.Rejected, "Bloqueada"),
            (s => { s.ForwardMode = "Sempre"; s.ForwardNumber = "carla@127.0.0.1:15199"; }, "302 Moved Temporarily", CallKind.Missed, "Encaminhada para carla@127.0.0.1:15199"),
            (s => b.Sip.ForaDeEscala = true, "Indisponível", CallKind.OutOfSchedule, "Fora da escala de ligações"),
        };
        foreach (var (rule, caller, kind, info) in cases)
        {
            b.Ui.Run(() =>
            {
                // Every rule is cleared first, so only the current case applies.
                b.Settings.DoNotDisturb = b.Settings.DenyIncoming = b.Sip.ForaDeEscala = false;
                b.Settings.ForwardMode = "Desligado";
                rule(b.Settings);
            });
            a.Ui.Run(() => a.Sip.Dial(b.Uri));
            var rb = Record(b);
            var ra = Record(a);
            Assert.Equal((kind, info, "ana"), (rb.Kind, rb.Info, rb.Number));
            Assert.Equal((CallKind.Outgoing, caller), (ra.Kind, ra.Info));
        }
    }

    [Fact]
    public void CallerGivingUpIsMissedAndRejectOrSingleCallIsBusyOverTcp()
    {
        using var a = new Phone("ana", 15185, s => s.Accounts[0].Transport = "TCP");
        using var b = new Phone("bia", 15186, s => s.Accounts[0].Transport = "TCP");
        var out1 = a.Ui.Run(() => a.Sip.Dial(b.Uri))!;
        b.WaitCall(c => c.State == CallState.Incoming);
        Assert.True(WaitFor(() => out1.State == CallState.Ringing));
        // The caller gives up while it rings, so the callee records a missed call.
        a.Ui.Run(() => a.Sip.Hangup(out1));
        var rb = Record(b);
        Assert.Equal((CallKind.Missed, "Chamada perdida"), (rb.Kind, rb.Info));
        // a's record is taken so the later Record(a) calls read the calls that follow.
        Record(a);

        // modo de uma chamada: com uma tocando, a segunda ouve ocupado
        b.Ui.Run(() => b.Settings.SingleCallMode = true);
        a.Ui.Run(() => a.Sip.Dial(b.Uri));
        var in2 = b.WaitCall(c => c.State == CallState.Incoming);
        a.Ui.Run(() => a.Sip.Dial(b.Uri));
        rb = Record(b);
        Assert.Equal((CallKind.Rejected, "Ocupado"), (rb.Kind, rb.Info));
        Assert.Equal("Ocupado", Record(a).Info);
        b.Ui.Run(() => b.Sip.Reject(in2));
        Assert.Equal(CallKind.Rejected, Record(b).Kind);
        Assert.Equal("Ocupado", Record(a).Info);
    }

    /// <summary>
    /// Uses port, port+1 and port+2, which no other test may use. Carla answers by herself so
    /// transfers complete without a step. The caller disposes the phones.
    /// </summary>
    private static (Phone a, Phone b, Phone c, SipCall aCall, SipCall bCall) Connected3(int port)
    {
        var a = new Phone("ana", port);
        var b = new Phone("bia", port + 1);
        var c = new Phone("carla", port + 2, s => s.AutoAnswer = true);
        var aCall = a.Ui.Run(() => a.Sip.Dial(b.Uri))!;
        var bCall = b.WaitCall(x => x.State == CallState.Incoming);
        b.Ui.Run(() => b.Sip.AnswerAsync(bCall));
        Assert.True(WaitFor(() => aCall.State == CallState.Connected && bCall.State == CallState.Connected));
        return (a, b, c, aCall, bCall);
    }

    [Fact]
    public void BlindTransferMovesTheCallerToTheTarget()
    {
        var (a, b, c, aCall, bCall) = Connected3(15187);
        using (a) using (b) using (c)
        {
            // The transfer task comes from the UI thread and is awaited here for up to 15 s.
            var ok = b.Ui.Run(() => b.Sip.BlindTransferAsync(bCall, c.Uri));
            Assert.True(ok.Wait(15000) && ok.Result);
            var rb = Record(b);
            Assert.Equal((c.Uri, "Transferida para " + c.Uri), (rb.TransferredTo, rb.Info));
            var cCall = c.WaitCall(x => x.State == CallState.Connected);
            Assert.Equal("ana", cCall.Number);
            Assert.True(WaitFor(() => aCall.Number == "carla" && aCall.State == CallState.Connected));
            Assert.True(WaitFor(() => cCall.Audio.FramesReceived > 5));
            a.Ui.Run(() => a.Sip.Hangup(aCall));
            Assert.Equal("Desligada pelo outro lado", Record(c).Info);
        }
    }

    [Fact]
    public void AttendedTransferReplacesTheConsultCall()
    {
        var (a, b, c, aCall, bCall) = Connected3(15190);
        using (a) using (b) using (c)
        {
            var consult = b.Ui.Run(() => b.Sip.StartConsult(bCall, c.Uri))!;
            // Starting the consult puts the original call on hold, so A sees RemoteHold.
            Assert.True(WaitFor(() => consult.State == CallState.Connected && aCall.RemoteHold));
            var cConsult = c.WaitCall(x => x.Number == "bia");
            var ok = b.Ui.Run(() => b.Sip.CompleteAttendedTransferAsync(bCall, consult));
            Assert.True(ok.Wait(15000) && ok.Result);
            // C: a chamada de A substitui a consulta (INVITE com Replaces)
            var cCall = c.WaitCall(x => x.Number == "ana" && x.State == CallState.Connected);
            Assert.Equal("Substituída por transferência", Record(c).Info);
            Assert.True(WaitFor(() => cConsult.State == CallState.Ended && aCall.Number == "carla" && !aCall.RemoteHold));
            Assert.True(WaitFor(() => b.Ui.Run(() => b.Sip.Calls.Count) == 0));
            Assert.True(WaitFor(() => cCall.Audio.FramesReceived > 5 && aCall.State == CallState.Connected));
        }
    }

    [Fact]
    public void ReplacesThatCannotBeAnsweredLeavesTheCallItNamed()
    {
        var (a, b, c, _, bCall) = Connected3(15170);
        using (a) using (b) using (c)
        {
            // INVITE com Replaces da chamada com A, de um par cujo Contact tem um nome que não resolve
            using var raw = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // The request carries this socket's port in Via and From, so any reply returns here
            // unread.
            int port = ((IPEndPoint)raw.Client.LocalEndPoint).Port;
            var sdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 15179 RTP/AVP 8\r\na=rtpmap:8 PCMA/8000\r\n";
            var msg = $"INVITE sip:bia@127.0.0.1:15171 SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{port};branch=z9hG4bK{Guid.NewGuid():N}\r\n" +
                      $"From: <sip:carla@127.0.0.1:{port}>;tag=1\r\nTo: <sip:bia@127.0.0.1>\r\nCall-ID: {Guid.NewGuid():N}\r\nCSeq: 1 INVITE\r\n" +
                      $"Contact: <sip:carla@carla.invalid>\r\nReplaces: {bCall.UA.Dialogue!.CallId};to-tag=1;from-tag=2\r\n" +
                      $"Content-Type: application/sdp\r\nContent-Length: {sdp.Length}\r\n\r\n{sdp}";
            var bytes = Encoding.UTF8.GetBytes(msg);
            // Sent straight to bia's SIP port (15170 + 1).
            raw.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 15171));
            // The failed replacement is recorded, but the call it named stays connected.
            Assert.Equal("Falha na transferência", Record(b).Info);
            Assert.Equal(CallState.Connected, b.Ui.Run(() => bCall.State));
            b.Ui.Run(() => b.Sip.Hangup(bCall));
            Assert.Equal("Desligada pelo outro lado", Record(a).Info);
        }
    }

    // blocos de cenário do sipp: resposta à última requisição (com tag), e o SDP de áudio PCMA
    private static string Reply(string status, string extra = "", string attrs = "", string tag = ";tag=[pid]t[call_number]", string body = "") =>
        $"<send{attrs}><![CDATA[\nSIP/2.0 {status}\n[last_Via:]\n[last_From:]\n[last_To:]{tag}\n[last_Call-ID:]\n[last_CSeq:]\n{extra}" +
        $"{(body == "" ? "" : "Content-Type: application/sdp\n")}Content-Length: [len]\n\n{body}]]></send>\n";
    /// <summary>
    /// The {0} is filled by string.Format with a sipp media-port keyword. 8 is PCMA and 101 is
    /// telephone-event. The Reply helper adds Content-Type only when there is a body. Passing tag
    /// "" drops the added To tag for replies inside a dialog.
    /// </summary>
    private const string Sdp = "v=0\no=- 1 1 IN IP4 [local_ip]\ns=-\nc=IN IP4 [local_ip]\nt=0 0\nm=audio {0} RTP/AVP 8 101\na=rtpmap:8 PCMA/8000\na=rtpmap:101 telephone-event/8000\n";
    private static string Scenario(string body) => "<?xml version=\"1.0\" encoding=\"ISO-8859-1\" ?>\n<scenario name=\"t\">\n" + body + "</scenario>";
    /// <summary>
    /// The nonce is built from sipp's pid and call number, so each call gets its own.
    /// </summary>
    private const string Challenge = "WWW-Authenticate: Digest realm=\"fentanor.test\", nonce=\"[pid]n[call_number]\", qop=\"auth\"\n";
    /// <summary>
    /// User "200" is checked on REGISTER and any other user on INVITE. When verifyauth fails, the
    /// fail block runs. When it succeeds, the nop jumps to good. In Registrar, wrong credentials
    /// get a second 401 that ends the scenario. expires=2 forces a refresh within two seconds, and
    /// that refresh is answered with 60.
    /// </summary>
    private static string CheckAuth(string user, string fail) =>
        $"<recv request=\"{(user == "200" ? "REGISTER" : "INVITE")}\"><action><verifyauth assign_to=\"ok\" username=\"{user}\" password=\"segredo\" /></action></recv>\n" +
        "<nop test=\"ok\" next=\"good\" />\n" + fail + "<label id=\"good\" />\n";

    /// <summary>sipp as registrar: 401 with a digest challenge, verifyauth, 200 with expires=2, then the refresh.</summary>
    private static readonly string Registrar = Scenario("<recv request=\"REGISTER\" />\n" + Reply("401 Unauthorized", Challenge) +
        CheckAuth("200", Reply("401 Unauthorized", Challenge, " next=\"end\"")) +
        Reply("200 OK", "[last_Contact:];expires=2\n") + "<recv request=\"REGISTER\" />\n" + Reply("200 OK", "[last_Contact:];expires=60\n") +
        "<label id=\"end\" />\n");

    /// <summary>sipp on 127.0.0.1:port running one scenario; killed on Dispose if still running.</summary>
    private sealed class Sipp : IDisposable
    {
        private readonly Process p;

        public Sipp(int port, string scenario, string args = "")
        {
            // One scenario file per port, so scenarios running at the same time never share a
            // file.
            var file = TestData.File("sipp-" + port + ".xml");
            File.WriteAllText(file, scenario);
            // -m 1 ends sipp after one call, and -timeout bounds the run at 20 s. Succeeded is
            // false on timeout or a nonzero exit.
            p = Process.Start(new ProcessStartInfo("sipp", $"-sf {file} -i 127.0.0.1 -p {port} -bind_local -m 1 -nostdin -timeout 20s {args}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = TestData.Folder
            })!;
            // Both pipes are drained so sipp never blocks on output.
            _ = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // Gives sipp time to bind its port before the test sends to it.
            Thread.Sleep(300);
        }

        /// <summary>true when the scenario ran to its end (exit code 0) within the time.</summary>
        public bool Succeeded(int ms = 10000) => p.WaitForExit(ms) && p.ExitCode == 0;

        public void Dispose()
        {
            // Killed only when still running. A finished process is just disposed.
            if (!p.HasExited) p.Kill();
            p.Dispose();
        }
    }

    [Fact]
    public void RegistrationWithDigestRefreshesAndAWrongPasswordFails()
    {
        using (var sipp = new Sipp(15291, Registrar))
        {
            using var p = new Phone("200", 15193, s => { s.Accounts[0].Server = "127.0.0.1:15291"; s.Accounts[0].Password = "segredo"; });
            Assert.True(WaitFor(() => p.Sip.RegState == RegState.Online), p.Sip.RegText);
            Assert.Equal("Online — 200@127.0.0.1:15291", p.Sip.RegText);
            // o 200 dá expires=2: o registro é renovado antes disso e o sipp termina o cenário
            Assert.True(sipp.Succeeded());
            Assert.Equal(RegState.Online, p.Sip.RegState);
        }
        using (var sipp = new Sipp(15292, Registrar))
        {
            using var p = new Phone("200", 15194, s => { s.Accounts[0].Server = "127.0.0.1:15292"; s.Accounts[0].Password = "errada"; });
            Assert.True(WaitFor(() => p.Sip.RegState == RegState.Error), p.Sip.RegText);
            // The second 401, sent after a failed check, must end in the Error state with this
            // text.
            Assert.Equal("Erro de registro: 401 usuário ou senha incorretos", p.Sip.RegText);
        }
    }

    [Fact]
    public void MessagesOptionsAndVoicemailNotifyAreAnswered()
    {
        using var a = new Phone("ana", 15195);
        using var b = new Phone("bia", 15196);
        var got = new TaskCompletionSource<(string, string)>();
        // TrySetResult lets a repeated message go by without throwing.
        b.Sip.MessageReceived += (from, text) => got.TrySetResult((from, text));
        Assert.True(a.Ui.Run(() => a.Sip.SendMessage(b.Uri, "olá, tudo bem?")));
        Assert.True(got.Task.Wait(5000));
        Assert.Equal(("ana", "olá, tudo bem?"), got.Task.Result);

        using var raw = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A missing reply throws after 3 s instead of hanging the test.
        raw.Client.ReceiveTimeout = 3000;
        int port = ((IPEndPoint)raw.Client.LocalEndPoint).Port;
        // Sends a minimal request and returns only the status line of the reply. Content-Length
        // counts UTF-8 bytes.
        string Send(string method, string extra, string body)
        {
            var msg = $"{method} sip:bia@127.0.0.1:15196 SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{port};branch=z9hG4bK{Guid.NewGuid():N}\r\n" +
                      $"From: <sip:vm@127.0.0.1:{port}>;tag=1\r\nTo: <sip:bia@127.0.0.1>\r\nCall-ID: {Guid.NewGuid():N}\r\nCSeq: 1 {method}\r\n" +
                      extra + $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n" + body;
            var bytes = Encoding.UTF8.GetBytes(msg);
            raw.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 15196));
            IPEndPoint? from = null;
            return Encoding.UTF8.GetString(raw.Receive(ref from)).Split('\r')[0];
        }
        Assert.Equal("SIP/2.0 200 OK", Send("OPTIONS", "", ""));
        Assert.Equal("SIP/2.0 200 OK", Send("NOTIFY", "Event: message-summary\r\nContent-Type: application/simple-message-summary\r\n",
            "Messages-Waiting: yes\r\nVoice-Message: 2/5 (0/1)\r\n"));
        // In "2/5 (0/1)" the first number, 2, is the count of new messages.
        Assert.True(WaitFor(() => b.Sip.VoicemailNew == 2));
        Assert.Equal("SIP/2.0 405 Method Not Allowed", Send("SUBSCRIBE", "Event: presence\r\n", ""));
    }

    [Fact]
    public void UdpInviteIsRetransmittedAndABusyAnswerIsAcked()
    {
        // Bound before dialing, so the first INVITE is not lost.
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 15197));
        peer.Client.ReceiveTimeout = 6000;
        using var a = new Phone("ana", 15198);
        a.Ui.Run(() => a.Sip.Dial("ze@127.0.0.1:15197"));
        IPEndPoint? from = null;
        var first = Encoding.UTF8.GetString(peer.Receive(ref from));
        var sw = Stopwatch.StartNew();
        var times = new List<long>();
        string last = first;
        for (int i = 0; i < 2; i++) { last = Encoding.UTF8.GetString(peer.Receive(ref from)); times.Add(sw.ElapsedMilliseconds); }
        // RFC 3261 timer A: T1 = 500 ms, depois o dobro
        Assert.True(times[0] >= 450 && times[1] - times[0] >= 950, string.Join(",", times));
        // A retransmission is the same bytes as the first INVITE.
        Assert.Equal(first, last);
        string Header(string msg, string name) => msg.Split(new[] { "\r\n" }, StringSplitOptions.None).First(l => l.StartsWith(name + ":")).Substring(name.Length + 1).Trim();
        // The 486 echoes the INVITE's headers and adds a To tag. The ACK for a non-2xx answer must
        // reuse the INVITE's Via, which is checked below.
        var busy = "SIP/2.0 486 Busy Here\r\nVia: " + Header(first, "Via") + "\r\nFrom: " + Header(first, "From") + "\r\nTo: " + Header(first, "To") +
                   ";tag=ze1\r\nCall-ID: " + Header(first, "Call-ID") + "\r\nCSeq: " + Header(first, "CSeq") + "\r\nContent-Length: 0\r\n\r\n";
        var bytes = Encoding.UTF8.GetBytes(busy);
        peer.Send(bytes, bytes.Length, from);
        var ack = Encoding.UTF8.GetString(peer.Receive(ref from));
        Assert.StartsWith("ACK sip:ze@127.0.0.1:15197 SIP/2.0", ack);
        Assert.Equal(Header(first, "Via"), Header(ack, "Via"));
        Assert.Equal("Ocupado", Record(a).Info);
    }

    // sipp como par real: chama o motor tocando um pcap G.711 e depois desliga
    private static string Request(string method, string cseq, string extra = "", string body = "") =>
        $"<send retrans=\"500\"><![CDATA[\n{method} sip:[service]@[remote_ip]:[remote_port] SIP/2.0\nVia: SIP/2.0/[transport] [local_ip]:[local_port];branch=[branch]\n" +
        $"From: \"Sipp\" <sip:sipp@[local_ip]:[local_port]>;tag=[pid]c[call_number]\nTo: <sip:[service]@[remote_ip]:[remote_port]>{(method == "INVITE" ? "" : "[peer_tag_param]")}\n" +
        $"Call-ID: [call_id]\nCSeq: {cseq} {method}\nContact: sip:sipp@[local_ip]:[local_port]\nMax-Forwards: 70\n{extra}Content-Length: [len]\n\n{body}]]></send>\n";
    /// <summary>
    /// The Request helper adds the peer's To tag to every request except INVITE. retrans=500
    /// repeats a message over UDP until it is answered, and it is removed for ACK, which is never
    /// retransmitted. 100 and 180 are optional because only the 200 is required.
    /// </summary>
    private static readonly string SippCaller = Scenario(
        Request("INVITE", "1", "Content-Type: application/sdp\n", string.Format(Sdp, "[auto_media_port]")) +
        "<recv response=\"100\" optional=\"true\" />\n<recv response=\"180\" optional=\"true\" />\n<recv response=\"200\" />\n" +
        Request("ACK", "1").Replace(" retrans=\"500\"", "") +
        "<nop><action><exec play_pcap_audio=\"/usr/share/sip-tester/g711a.pcap\" /></action></nop>\n<pause milliseconds=\"2500\" />\n" +
        Request("BYE", "2") + "<recv response=\"200\" />\n");

    // sipp como par real: pede digest (401) no INVITE, atende e devolve o RTP (-rtp_echo) até o BYE
    private static readonly string SippCallee = Scenario("<recv request=\"INVITE\" />\n" + Reply("401 Unauthorized", Challenge) +
        "<recv request=\"ACK\" />\n" + CheckAuth("ana", Reply("403 Forbidden", "", " next=\"end\"")) + Reply("180 Ringing") +
        Reply("200 OK", "Contact: <sip:[local_ip]:[local_port]>\n", " retrans=\"500\"", body: string.Format(Sdp, "[media_port]")) +
        "<recv request=\"ACK\" />\n<recv request=\"BYE\" />\n" + Reply("200 OK", tag: "") + "<label id=\"end\" />\n");

    /// <summary>
    /// The callee scenario answers the first INVITE with 401. It then takes that ACK and verifies
    /// the new INVITE as ana, ending with 403 on failure. The 200 is retransmitted until ACKed.
    /// </summary>
    [Fact]
    public void CallsWithSippBothWaysCarryAudio()
    {
        var folder = TestData.File("gravacoes");
        // AutoAnswer connects sipp's call. The password matches the callee scenario's verifyauth.
        using var a = new Phone("ana", 15199, s => { s.AutoAnswer = true; s.AutoRecord = true; s.RecordingFolder = folder; s.Accounts[0].Password = "segredo"; });
        // -s ana makes the request URI name ana.
        using (var caller = new Sipp(15280, SippCaller, "127.0.0.1:15199 -s ana"))
        {
            var call = a.WaitCall(c => c.State == CallState.Connected);
            // Number comes from the From user and Name from its display name.
            Assert.Equal(("sipp", "Sipp"), (call.Number, call.Name));
            var r = Record(a);
            Assert.Equal((CallKind.Incoming, "Desligada pelo outro lado"), (r.Kind, r.Info));
            Assert.True(caller.Succeeded());
            Assert.True(call.Audio.FramesReceived > 50, call.Audio.FramesReceived.ToString());
            // a gravação tem a voz do pcap
            var wav = Directory.GetFiles(folder, "*sipp.wav").Single();
            using var reader = new NAudio.Wave.WaveFileReader(wav);
            var buf = new byte[reader.Length];
            reader.Read(buf, 0, buf.Length);
            int peak = 0;
            // Reads 16-bit little-endian samples. A peak above 2000 separates the pcap's voice
            // from silence frames.
            for (int i = 0; i + 1 < buf.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(buf, i)));
            Assert.True(peak > 2000, "pico " + peak);
        }
        // -rtp_echo sends back the RTP it receives, on media port 15282.
        using (var callee = new Sipp(15281, SippCallee, "-rtp_echo -mp 15282"))
        {
            var call = a.Ui.Run(() => a.Sip.Dial("300@127.0.0.1:15281"))!;
            Assert.True(WaitFor(() => call.State == CallState.Connected));
            // o que o motor envia volta pelo eco do sipp
            Assert.True(WaitFor(() => call.Audio.FramesReceived > 20 && call.Audio.FramesSent > 20), call.Audio.FramesReceived.ToString());
            // PCMA is the only audio codec sipp offers, so it must be the one chosen.
            Assert.Equal("PCMA", call.Audio.CodecInUse);
            a.Ui.Run(() => a.Sip.Hangup(call));
            Assert.True(callee.Succeeded());
        }
    }
}
