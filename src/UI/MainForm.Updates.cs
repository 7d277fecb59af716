using FentaNor.Online;
using FentaNor.Setup;

namespace FentaNor.UI;

// Atualização automática (Updater) e a oferta de instalar nos Programas (Installer)
internal sealed partial class MainForm
{
    /// <summary>
    /// This prevents overlapping checks. It is cleared in finally on every path.
    /// </summary>
    bool updating;

    /// <summary>FENTANOR_UPDATE_FEED troca o endereço dos releases (testes, servidor interno).</summary>
    static string UpdateFeed => Environment.GetEnvironmentVariable("FENTANOR_UPDATE_FEED") is { Length: > 0 } feed ? feed : Updater.DefaultFeed;

    partial void InitUpdates()
    {
        // versão que rodou por último
        var versao = Updater.Current.ToString(3);
        if (settings.LastVersion != versao)
        {
            settings.LastVersion = versao;
            SaveSettings();
        }
        // If the installed copy was started, this process exits before checking for updates.
        if (Installer.OfferInstall(this, settings, SaveSettings))
        {
            ExitApp();   // a cópia instalada assume
            return;
        }
        // The startup check is silent unless there is an update.
        _ = CheckUpdatesAsync(false);
    }

    partial void CheckUpdates() => _ = CheckUpdatesAsync(true);

    /// <summary>Consulta o servidor; erros e "nada novo" só aparecem quando o usuário pediu.</summary>
    async Task CheckUpdatesAsync(bool userAsked)
    {
        if (updating) return;
        updating = true;
        try
        {
            var (info, erro) = await Updater.CheckAsync(UpdateFeed);
            // A null info and "not newer" are treated the same. The error, or the up-to-date
            // message, is shown only when the user asked.
            if (info is not { IsNewer: true })
            {
                if (userAsked) ShowNotice(erro ?? $"O FentaNor está atualizado (versão {Updater.Current.ToString(3)}).");
                return;
            }
            var texto = $"A versão {info.VersionText} do FentaNor está disponível (você usa a {Updater.Current.ToString(3)}).";
            if (info.Notes.Length > 0) texto += "\n\nNovidades:\n" + info.Notes;
            if (MessageBox.Show(this, texto + "\n\nBaixar e instalar agora?", "Atualização do FentaNor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;

            string? falha;
            // The progress window is closed and disposed before any error box is shown.
            using (var progress = new UpdateProgressForm(info.VersionText))
            {
                progress.Show(this);
                try
                {
                    // This download cannot be cancelled.
                    var file = await Updater.DownloadAsync(info, new Progress<double>(progress.Report), CancellationToken.None);
                    progress.Installing();
                    // null means success; anything else is the message shown to the user.
                    falha = Updater.Install(file);
                }
                catch (Exception ex)
                {
                    falha = ex.Message;
                }
            }
            if (falha is null)
            {
                ExitApp();   // o novo exe já foi aberto e espera este fechar
                return;
            }
            MessageBox.Show(this, "Não foi possível atualizar o FentaNor: " + falha, "Atualização do FentaNor",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            updating = false;
        }
    }
}

/// <summary>Janela do download da atualização (barra de progresso).</summary>
internal sealed class UpdateProgressForm : Form
{
    readonly Label info;
    readonly ProgressBar bar = new() { Location = new Point(16, 44), Size = new Size(348, 16), Maximum = 1000, Style = ProgressBarStyle.Continuous };

    public UpdateProgressForm(string version)
    {
        Text = "Atualização do FentaNor";
        Font = Theme.Normal;
        BackColor = Theme.Background;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(380, 76);
        info = new Label { Text = $"Baixando a versão {version}...", Location = new Point(16, 16), Size = new Size(348, 22), ForeColor = Theme.Text };
        Controls.Add(info);
        Controls.Add(bar);
    }

    /// <summary>
    /// value must be between 0 and 1, which maps to 0..1000. Anything outside that range makes
    /// ProgressBar.Value throw.
    /// </summary>
    public void Report(double value) => bar.Value = (int)(value * 1000);

    public void Installing()
    {
        bar.Value = bar.Maximum;
        info.Text = "Instalando...";
        // Refresh repaints now, because Install runs right after on the UI thread and would hold
        // off the normal repaint.
        info.Refresh();
    }
}
