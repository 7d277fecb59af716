/*
 * Shows a top-most dialog that offers the move to FentaNor Domain and runs it when the user clicks
 * "Atualizar agora". Opening the form reports a waiting status to the panel. The click handler
 * refuses to start while calls are active, awaits the installer path from DownloadAsync, asks the
 * panel for an installation code and launches the installer elevated with the "runas" verb. Each
 * outcome is reported to the panel under the offer's Uid. The busy flag blocks a second run and
 * user closing while this sequence is in progress.
 */
using FentaNor.Core;
using FentaNor.Online;

namespace FentaNor.UI;

/// <summary>
/// Aviso de liberação da troca para o FentaNor Domain. A permissão de administrador só aparece no clique
/// "Atualizar agora" (a UAC não pode ser aberta sozinha).
/// </summary>
internal sealed partial class MigrationForm : Form
{
    private readonly PanelSync panel;
    private readonly MigrationOffer offer;
    /// <summary>
    /// Checked before each update attempt; returning true stops the attempt before anything is
    /// downloaded.
    /// </summary>
    private readonly Func<bool> hasCalls;
    private readonly Label info;
    private readonly ProgressBar bar;
    private readonly FlatButton btnNow;
    private readonly FlatButton btnLater;
    /// <summary>
    /// True only while RunAsync is running; read by the re-entry guard and by OnFormClosing.
    /// </summary>
    private bool busy;

    public string Uid => offer.Uid;

    public MigrationForm(PanelSync panel, MigrationOffer offer, Func<bool> hasCalls)
    {
        this.panel = panel;
        this.offer = offer;
        this.hasCalls = hasCalls;

        // Paired with ResumeLayout(false) below, so the controls are added without a layout pass
        // for each one.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Atualização para o FentaNor Domain";
        Font = Theme.Normal;
        BackColor = Theme.Background;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 286);
        Icon = Theme.MakeAppIcon(Theme.Accent, 32);

        var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Theme.Header };
        header.Controls.Add(new Label
        {
            Text = "A T.I. liberou a atualização para o FentaNor Domain",
            Font = Theme.Title,
            ForeColor = Theme.HeaderText,
            BackColor = Color.Transparent,
            AutoSize = false,
            Location = new Point(16, 15),
            Size = new Size(430, 26)
        });

        var text = new Label
        {
            Text = "O FentaNor Domain substitui este FentaNor: o mesmo ramal, o mesmo login do painel e o seu histórico.\n\n" +
                   "A instalação precisa de um administrador do Windows: ao clicar em \"Atualizar agora\", o Windows vai pedir " +
                   "a senha de administrador. Chame a T.I. se não for você.",
            AutoSize = false,
            Location = new Point(16, 66),
            Size = new Size(428, 96),
            ForeColor = Theme.Text
        };

        // A maximum of 1000 gives per-mille steps; the bar stays hidden until ShowProgress first
        // runs.
        bar = new ProgressBar { Location = new Point(16, 166), Size = new Size(428, 16), Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Continuous, Visible = false };
        info = new Label
        {
            Text = "Versão " + offer.Versao + (offer.Tamanho > 0 ? $" · {offer.Tamanho / 1048576D:0.0} MB" : ""),
            AutoSize = false,
            Location = new Point(16, 188),
            Size = new Size(428, 40),
            ForeColor = Theme.MutedText,
            Font = Theme.Small
        };

        // Right-to-left flow puts the first added button, btnNow, at the right edge, with btnLater
        // to its left.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 54,
            Padding = new Padding(12, 10, 12, 10),
            BackColor = Theme.Surface
        };
        btnNow = Ui.Primary("Atualizar agora");
        btnNow.Size = new Size(150, 34);
        btnLater = Ui.Button("Depois");
        btnLater.Size = new Size(100, 34);
        buttons.Controls.Add(btnNow);
        buttons.Controls.Add(btnLater);

        Controls.Add(text);
        Controls.Add(bar);
        Controls.Add(info);
        Controls.Add(buttons);
        Controls.Add(header);
        ResumeLayout(false);

        btnLater.Click += (_, _) => Close();
        btnNow.Click += async (_, _) => await RunAsync();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The report is started but not awaited, so showing the form never waits on the panel and
        // any failure is not observed here.
        _ = panel.ReportMigrationAsync(offer.Uid, "aguardando_admin", "Aviso aberto no PC. Aguardando a T.I. clicar em Atualizar agora.");
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close started by the user is cancelled while busy; closes from code or from
        // Windows shutdown still go through.
        if (busy && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }

    private void SetInfo(string text, bool error = false)
    {
        info.Text = text;
        info.ForeColor = error ? Theme.Red : Theme.MutedText;
    }

    private async Task RunAsync()
    {
        if (busy)
        {
            return;
        }
        // Returns before busy is set, so the buttons stay enabled and the user can try again after
        // the calls end.
        if (hasCalls())
        {
            MessageBox.Show(this, "Termine as ligações em andamento antes de atualizar.", "FentaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        busy = true;
        btnNow.Enabled = btnLater.Enabled = false;
        var opened = false;   // instalador aberto: não baixa nem abre de novo
        try
        {
            var file = await DownloadAsync();
            SetInfo("Preparando o login automático...");
            var (code, message) = await panel.MigrationCodeAsync(offer.Uid);
            // A missing code becomes an exception, so the outer catch reports it and shows the
            // panel's message, or the fallback text.
            if (code is null)
            {
                throw new InvalidOperationException(message ?? "O painel não liberou o código de instalação.");
            }
            SetInfo("Aguardando a senha de administrador do Windows...");
            // Quotes are removed from the URL, and quotes and spaces from the code, so neither
            // value can break the quoted arguments; for example, a code "AB 12" is passed as
            // /codigo=AB12.
            var args = "/silent /migrar-fentanor " +
                       $"/painel=\"{panel.WebUrl?.Replace("\"", "")}\" /codigo={code.Replace("\"", "").Replace(" ", "")}";
            try
            {
                // The "runas" verb needs UseShellExecute and raises the UAC prompt; declining that
                // prompt raises a Win32Exception.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = true, Verb = "runas" });
                opened = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                await panel.ReportMigrationAsync(offer.Uid, "aguardando_admin", "O Windows não recebeu a senha de administrador (UAC cancelado).");
                SetInfo("O Windows não recebeu a senha de administrador. Clique em Atualizar agora para tentar de novo.", error: true);
                // The finally block still runs; opened is false, so "Atualizar agora" becomes
                // clickable again for a retry.
                return;
            }
            await panel.ReportMigrationAsync(offer.Uid, "instalando", "Instalador aberto com permissão de administrador.");
            SetInfo("Instalando o FentaNor Domain... Este FentaNor vai fechar sozinho.");
        }
        catch (Exception ex)
        {
            // Download, verification and code failures all end here, and the panel status returns
            // to waiting for the administrator.
            await panel.ReportMigrationAsync(offer.Uid, "aguardando_admin", "Erro no PC: " + ex.Message);
            SetInfo("Não foi possível preparar a atualização: " + ex.Message, error: true);
        }
        finally
        {
            busy = false;
            // After a successful launch the button stays disabled, so the installer cannot be
            // opened twice; "Depois" is re-enabled so the dialog can be closed.
            btnNow.Enabled = !opened;
            btnLater.Enabled = true;
        }
    }

    /// <summary>Confere tamanho e SHA-256 do instalador antes de executá-lo.</summary>
    private async Task VerifyAsync(string path)
    {
        // The size check runs only when the offer gives a positive size, and the hash check only
        // when it gives a non-empty hash.
        var length = new FileInfo(path).Length;
        if (offer.Tamanho > 0 && length != offer.Tamanho)
        {
            // A ".part" file larger than expected is deleted so that the next attempt starts over;
            // a shorter one is kept so the download can continue.
            if (path.EndsWith(".part", StringComparison.OrdinalIgnoreCase) && length > offer.Tamanho)
            {
                File.Delete(path);
            }
            throw new InvalidDataException($"download incompleto ({Mb(length)} de {Mb(offer.Tamanho)}). Clique em Atualizar agora para continuar.");
        }
        if (offer.Sha256.Length > 0)
        {
            string hash;
            await using (var fs = File.OpenRead(path))
            {
                // ToHexString returns uppercase hex, and the comparison below ignores case, so a
                // lowercase hash in the offer still matches.
                hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs));
            }
            if (!hash.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Errors from the delete are swallowed so that the hash mismatch is still the
                // error that reaches the user.
                try { File.Delete(path); } catch { /* ignora */ }
                throw new InvalidDataException("o arquivo baixado não confere (SHA-256). Clique em Atualizar agora para baixar de novo.");
            }
        }
    }

    private void ShowProgress(long have, long total)
    {
        // Progress that arrives after the form is closed is dropped, so disposed controls are not
        // touched.
        if (IsDisposed)
        {
            return;
        }
        bar.Visible = true;
        // The per-mille value is have*1000/total; for example, 25 MB of 100 MB gives 250, the
        // clamp keeps the value inside the bar's range, and an unknown total gives 0.
        bar.Value = total > 0 ? (int)Math.Clamp((have * 1000L) / total, 0, 1000) : 0;
        SetInfo(total > 0 ? $"Baixando o FentaNor Domain... {Mb(have)} de {Mb(total)} ({have * 100 / total}%)" : "Baixando o FentaNor Domain... " + Mb(have));
    }

    /// <summary>
    /// Divides by 1048576 (1024×1024) and keeps one decimal, so 1572864 bytes shows as "1.5 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1048576D:0.0} MB";
}
