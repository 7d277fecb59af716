using System.Diagnostics;
using System.Reflection;
using FentaNor.Core;
using FentaNor.Online;
using Microsoft.Win32;

namespace FentaNor.Setup;

/// <summary>
/// Instalação por usuário (Programas / Configurações do Windows, sem administrador) e a tarefa agendada
/// que o modo administrador da atualização deixa pronta.
/// </summary>
internal static class Installer
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FentaNor";
    const string RenameTask = "FentaNor Renomear";

    /// <summary>%LocalAppData%\Programs\FentaNor: a pasta de programas do usuário.</summary>
    static string InstallFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FentaNor");

    static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FentaNor.lnk");

    /// <summary>Roda da pasta de programas do usuário ou de Arquivos de Programas.</summary>
    static bool IsInstalled => new[]
        {
            InstallFolder,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        }
        .Any(p => p.Length > 0 && AppContext.BaseDirectory.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fora de uma pasta instalada, oferece uma vez adicionar aos Programas; "não" fica gravado.
    /// True quando a cópia instalada foi aberta e este app deve fechar.
    /// </summary>
    public static bool OfferInstall(IWin32Window owner, AppSettings settings, Action save)
    {
        if (settings.NeverOfferInstall || IsInstalled) return false;
        if (MessageBox.Show(owner,
                "O FentaNor está rodando de uma pasta avulsa.\n\n" +
                "Deseja adicioná-lo aos Programas do Windows (menu Iniciar e Configurações > Aplicativos)?",
                "Instalar o FentaNor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            settings.NeverOfferInstall = true;
            save();
            return false;
        }
        try
        {
            var exe = Install();
            // a cópia instalada espera este processo fechar (mesmo passo de depois de uma atualização)
            Process.Start(new ProcessStartInfo(exe, $"/atualizado:{Environment.ProcessId}")
                { UseShellExecute = false, WorkingDirectory = InstallFolder });
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "Não foi possível instalar o FentaNor: " + ex.Message, "Instalar o FentaNor",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>Copia o app para a pasta de programas do usuário, cria o atalho e a entrada de desinstalação. Retorna o exe instalado.</summary>
    static string Install()
    {
        // a pasta inteira: as DLLs, runtimes\ (WebView2) e, se for portátil, Dados\
        var origem = AppContext.BaseDirectory;
        foreach (var file in Directory.GetFiles(origem, "*", SearchOption.AllDirectories))
        {
            var destino = Path.Combine(InstallFolder, file.Substring(origem.Length));
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            File.Copy(file, destino, overwrite: true);
        }
        var exe = Path.Combine(InstallFolder, Path.GetFileName(Environment.ProcessPath!));
        CreateShortcut(exe);
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "FentaNor");
        key.SetValue("DisplayVersion", Updater.Current.ToString(3));
        key.SetValue("DisplayIcon", exe);
        key.SetValue("InstallLocation", InstallFolder);
        key.SetValue("UninstallString", $"\"{exe}\" /desinstalar");
        key.SetValue("NoModify", 1);
        key.SetValue("NoRepair", 1);
        return exe;
    }

    /// <summary>Atalho .lnk do menu Iniciar pelo Windows Script Host (só existe no Windows; sem ele, fica sem atalho).</summary>
    static void CreateShortcut(string exe)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return;
            var shell = Activator.CreateInstance(type);
            var lnk = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Shortcut })!;
            var t = lnk.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { exe });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { InstallFolder });
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
        }
        catch (NotImplementedException)
        {
            // Mono: sem COM
        }
    }

    /// <summary>/desinstalar (Configurações > Aplicativos): remove a entrada, o atalho e, depois que o app fechar, a pasta.</summary>
    public static bool Uninstall()
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
            if (File.Exists(Shortcut)) File.Delete(Shortcut);
            // o exe em uso não pode ser apagado por ele mesmo: o cmd apaga a pasta uns segundos depois
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{InstallFolder}\"")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Modo administrador, logo depois de gravar a atualização por cima do exe instalado: garante a tarefa agendada
    /// (privilégio mais alto) que renomeia esse exe para .old — o primeiro passo de Updater.Install, que sem
    /// administrador falha numa pasta protegida. /F recria a tarefa se já existe.
    /// </summary>
    public static void EnsureRenameTask()
    {
        // o caminho instalado é o argumento depois de /instalar-atualizacao:PID
        var exe = Environment.GetCommandLineArgs()
            .SkipWhile(a => !a.StartsWith("/instalar-atualizacao:", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
        if (string.IsNullOrEmpty(exe)) return;
        using var p = Process.Start(new ProcessStartInfo("schtasks.exe",
            $"/Create /F /TN \"{RenameTask}\" /SC ONCE /ST 00:00 /RL HIGHEST /TR \"cmd.exe /c move /y \\\"{exe}\\\" \\\"{exe}.old\\\"\"")
            { UseShellExecute = false, CreateNoWindow = true });
        p?.WaitForExit(10000);
    }
}
