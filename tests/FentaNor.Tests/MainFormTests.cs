using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using FentaNor.Audio;
using FentaNor.Core;
using FentaNor.Sip;
using FentaNor.UI;

namespace FentaNor.Tests;

/// <summary>The main window as Program creates it, on a WinForms thread, against a second SipEngine on 127.0.0.1.</summary>
[Collection("MainForm")]
public class MainFormTests
{
    /// <summary>One WinForms thread with a message loop for the whole class.</summary>
    static readonly WindowsFormsSynchronizationContext Ui = StartUi();

    static WindowsFormsSynchronizationContext StartUi()
    {
        WindowsFormsSynchronizationContext? ctx = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait(10000);
        return ctx!;
    }

    static T Run<T>(Func<T> f)
    {
        var done = new TaskCompletionSource<T>();
        Ui.Post(_ => { try { done.SetResult(f()); } catch (Exception ex) { done.SetException(ex); } }, null);
        Assert.True(done.Task.Wait(60000), "UI parada");
        return done.Task.Result;
    }

    static void Run(Action a) => Run(() => { a(); return 0; });

    static bool WaitFor(Func<bool> cond, int ms = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(30); }
        return true;
    }

    /// <summary>settings.json for the window, then the window itself (shown).</summary>
    static MainForm Open(int port, Action<AppSettings>? setup = null)
    {
        var s = new AppSettings
        {
            SipPort = port, RtpPortStart = 44000 + (port % 100) * 20, RtpPortEnd = 44019 + (port % 100) * 20,
            WorkStart = "00:00", WorkEnd = "00:00", RunAtStartup = false, MinimizeToTrayOnClose = false, NeverOfferInstall = true,
            RecordingFolder = TestData.File("rec"),
        };
        setup?.Invoke(s);
        Storage.Save("settings.json", s);
        return Run(() => { var f = new MainForm(); f.Show(); return f; });
    }

    static void Close(MainForm f) => Run(() => f.Close());

    /// <summary>The other phone: a SipEngine on the same UI thread, answering by itself.</summary>
    static SipEngine Peer(int port, Action<AppSettings>? setup = null)
    {
        var s = new AppSettings { SipPort = port, RtpPortStart = 44000 + (port % 100) * 20, RtpPortEnd = 44019 + (port % 100) * 20, AutoAnswer = true };
        setup?.Invoke(s);
        return Run(() => { var e = new SipEngine(new AudioEngine(), Ui); e.StartAsync(s); return e; });
    }

    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    static T Find<T>(Control root, Func<T, bool> pick) where T : Control => All(root).OfType<T>().First(pick);
    static FlatButton Button(Control root, string text) => Find<FlatButton>(root, b => b.Text == text);
    static void Click(Control c) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });
    static void DoubleClick(Control c) => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });

    [Fact]
    public void CallFromTheDialPadConnectsSendsDtmfAndLandsInHistory()
    {
        var peer = Peer(5462);
        var f = Open(5461);
        try
        {
            string to = "b@127.0.0.1:5462";
            Run(() => { Find<TextBox>(f, t => t.Font == Theme.Title).Text = to; Click(Button(f, "Ligar")); });
            Assert.True(WaitFor(() => Run(() => f.sip.Calls.Any(c => c.State == CallState.Connected))), "não conectou");
            Assert.True(Run(() => Button(f, "Espera").Visible && Button(f, "Transferir").Visible));
            Run(() => Click(Find<DialKey>(f, k => k.Digit == '5')));   // DTMF na chamada, não vai para a caixa
            Assert.Equal("", Run(() => Find<TextBox>(f, t => t.Font == Theme.Title).Text));
            Run(() => Click(Button(f, "Desligar")));
            Assert.True(WaitFor(() => Run(() => f.history.Items.Any(r => r.Number == to))), "sem histórico");
            var rec = Run(() => f.history.Items.First(r => r.Number == to));
            Assert.Equal(CallKind.Outgoing, rec.Kind);
            Assert.Contains(Run(() => Find<ListView>(f, l => l.Columns.Count == 4).Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToList()), t => t == to);
        }
        finally { Close(f); Run(() => peer.Dispose()); }
    }

    [Fact]
    public void QuickSecondPressOnTheDialPadIsNotLost()
    {
        var f = Open(5470);
        try
        {
            // a segunda tecla rápida chega como DoubleClick (no Mono, mesmo em outra tecla)
            Run(() => { Click(Find<DialKey>(f, k => k.Digit == '3')); DoubleClick(Find<DialKey>(f, k => k.Digit == '0')); });
            Assert.Equal("30", Run(() => Find<TextBox>(f, t => t.Font == Theme.Title).Text));
        }
        finally { Close(f); }
    }

    [Fact]
    public void LinkFromASecondStartDialsInTheRunningWindow()
    {
        var peer = Peer(5464, s => s.AutoAnswer = false);
        var f = Open(5463);
        try
        {
            Program.Listen(l => f.BeginInvoke(new Action(() => f.OpenLink(l))));
            Assert.True(Program.HandOver("sip:c@127.0.0.1:5464"));
            Assert.True(WaitFor(() => Run(() => peer.Calls.Any(c => c.State == CallState.Incoming))), "o link não discou");
        }
        finally { Close(f); Run(() => peer.Dispose()); }
    }

    [Fact]
    public void SettingsOkWritesForwardKeyAndTheUserRegistry()
    {
        var f = Open(5465);
        try
        {
            Ui.Post(_ => f.menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Configurações...").PerformClick(), null);
            Assert.True(WaitFor(() => Run(() => Application.OpenForms.OfType<SettingsForm>().Any())), "sem diálogo");
            Run(() =>
            {
                var d = Application.OpenForms.OfType<SettingsForm>().First();
                Find<ComboBox>(d, c => c.Tag is string[]).SelectedIndex = 3;
                Find<CheckBox>(d, c => c.Text == "Iniciar com o Windows").Checked = true;
                Find<CheckBox>(d, c => c.Text.StartsWith("Abrir links tel:")).Checked = true;
                Click(Button(d, "OK"));
            });
            Assert.True(WaitFor(() => Storage.Load<AppSettings>("settings.json").ForwardMode == "SemResposta"), "settings.json sem o encaminhamento");
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.NotNull(run?.GetValue("FentaNor"));
            using (var tel = Registry.CurrentUser.OpenSubKey(@"Software\Classes\tel\shell\open\command"))
                Assert.EndsWith("\"%1\"", (string)tel!.GetValue("")!);
        }
        finally
        {
            Run(() => { f.settings.RunAtStartup = f.settings.HandleTelLinks = false; typeof(MainForm).GetMethod("ApplyRegistry", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(f, null); });
            Close(f);
        }
    }

    [Fact]
    public void ContactsImportShowsInThePageAndNamesTheCall()
    {
        var f = Open(5466);
        try
        {
            var csv = TestData.File("mf-contatos.csv");
            File.WriteAllLines(csv, new[] { "Nome;Número", "Zuleica Teste;zu@127.0.0.1:5467" });
            Run(() => f.ImportContacts(csv));
            Assert.Contains(Run(() => Find<ListView>(f, l => l.Columns.Count == 3).Items.Cast<ListViewItem>().Select(i => i.Text).ToList()), t => t == "Zuleica Teste");
            Assert.Equal("Zuleica Teste", Run(() => { f.Dial("zu@127.0.0.1:5467"); return f.sip.Calls.Single().Name; }));
        }
        finally { Close(f); }
    }

    [Fact]
    public void OutOfWorkHoursTurnsDndOnAndIncomingIsRefused()
    {
        var now = DateTime.Now;
        var f = Open(5468, s => { s.WorkStart = now.AddHours(2).ToString("HH:mm"); s.WorkEnd = now.AddHours(3).ToString("HH:mm"); });
        var peer = Peer(5469);
        try
        {
            Assert.True(Run(() => f.settings.DoNotDisturb && f.settings.AutoDndReason == DndAutoReason.Schedule));
            var records = new List<CallRecord>();
            Run(() => f.sip.CallEnded += (_, r) => records.Add(r));
            Run(() => peer.Dial("a@127.0.0.1:5468"));
            Assert.True(WaitFor(() => Run(() => records.Count > 0)), "sem registro");
            Assert.Equal(CallKind.DndRejected, Run(() => records[0].Kind));
        }
        finally { Close(f); Run(() => peer.Dispose()); }
    }
}
