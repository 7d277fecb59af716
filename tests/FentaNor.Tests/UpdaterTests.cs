using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FentaNor.Online;

namespace FentaNor.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Must match the folder DownloadAsync writes into, because the download test compares the
    /// returned path against a name built here.
    /// </summary>
    static readonly string DownloadFolder = Path.Combine(Path.GetTempPath(), "FentaNor-update");

    [Fact]
    public async Task NewerReleaseIsOfferedOlderOrEqualIsNot()
    {
        using var feed = new Feed();
        var cur = Updater.Current;
        // Only the build number goes up, so 1.2.3 is offered 1.2.4. The feed URL is passed without
        // its trailing slash, yet the relative installer name must still resolve under /update/.
        feed.Manifest($"{cur.Major}.{cur.Minor}.{cur.Build + 1}", "setup.exe", 0, "", "Correções");
        var (info, erro) = await Updater.CheckAsync(feed.Url.TrimEnd('/'));
        Assert.Null(erro);
        Assert.True(info!.IsNewer);
        Assert.Equal(feed.Url + "setup.exe", info.Url);
        Assert.Equal("Correções", info.Notes);

        // The same version and a lower major version (2.x gives 1.9.9) must both be reported as
        // not newer.
        foreach (var v in new[] { cur.ToString(3), $"{cur.Major - 1}.9.9" })
        {
            feed.Manifest(v, "setup.exe", 0, "", "");
            (info, erro) = await Updater.CheckAsync(feed.Url);
            Assert.False(info!.IsNewer, v);
        }
    }

    [Fact]
    public async Task HttpInstallerFromHttpsFeedIsRefused()
    {
        using var feed = new Feed(tls: true);
        // The installer is an absolute plain-http address under an https feed, so CheckAsync
        // itself must reject it and return no info.
        feed.Manifest("9.0.0", "http://127.0.0.1:1/setup.exe", 0, "", "");
        // o TLS do Mono (btls) confia no que está em $XDG_CONFIG_HOME/.mono/new-certs/Trust/<hash>.0
        var config = Path.Combine(feed.Folder, "config");
        var trust = Directory.CreateDirectory(Path.Combine(config, ".mono", "new-certs", "Trust")).FullName;
        File.WriteAllText(Path.Combine(trust, "88d0bdcb.0"), "-----BEGIN CERTIFICATE-----\n" +
            Convert.ToBase64String(feed.Cert!.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The environment is process-wide, so the old value is restored in the finally block;
        // otherwise later tests would keep using this temporary trust store.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var (info, erro) = await Updater.CheckAsync(feed.Url);
            Assert.Null(info);
            Assert.Equal("Endereço da atualização inseguro.", erro);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
    }

    [Fact]
    public async Task DownloadIsVerifiedAndOnlyAVerifiedFileBecomesTheExe()
    {
        // o próprio FentaNor.exe faz o papel do instalador publicado (a versão do arquivo confere)
        using var feed = new Feed();
        var exe = typeof(Updater).Assembly.Location;
        File.Copy(exe, Path.Combine(feed.Folder, "setup.exe"));
        var bytes = File.ReadAllBytes(exe);
        // Uppercase hex without dashes gives 64 characters, the same length as the all-zero hash
        // used below.
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");
        var final = Path.Combine(DownloadFolder, "FentaNor-" + Updater.Current.ToString(3) + ".exe");
        // Clears leftovers from earlier runs so File.Exists(final) only reflects this run.
        if (Directory.Exists(DownloadFolder)) Directory.Delete(DownloadFolder, true);

        // Two failing cases: the right size with a wrong hash, then the right hash with a size one
        // byte too large. Each must throw and leave no final file.
        foreach (var (size, hash) in new[] { (bytes.Length, new string('0', 64)), (bytes.Length + 1, sha) })
        {
            feed.Manifest(Updater.Current.ToString(3), "setup.exe", size, hash, "");
            var (bad, _) = await Updater.CheckAsync(feed.Url);
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(bad!, null, CancellationToken.None));
            Assert.False(File.Exists(final));
        }

        feed.Manifest(Updater.Current.ToString(3), "setup.exe", bytes.Length, sha, "");
        var (info, _) = await Updater.CheckAsync(feed.Url);
        var path = await Updater.DownloadAsync(info!, null, CancellationToken.None);
        Assert.Equal(final, path);
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Directory.Delete(DownloadFolder, true);
    }

    [Fact]
    public void AtualizadoCleansOldFileAndDownloadFolder()
    {
        // o FentaNor.exe de verdade sobe com /atualizado como depois de Install; achando uma instância aberta
        // (a porta que este teste escuta) ele só entrega o link e sai
        var exe = typeof(Updater).Assembly.Location;
        // A private data and TMPDIR folder, so the cleanup of the .part file and the download
        // folder touches only test files.
        var data = Directory.CreateDirectory(Path.Combine(TestData.Folder, "atualizado")).FullName;
        var tmp = Directory.CreateDirectory(Path.Combine(data, "tmp")).FullName;
        var download = Directory.CreateDirectory(Path.Combine(tmp, "FentaNor-update")).FullName;
        File.WriteAllText(Path.Combine(download, "FentaNor-9.9.9.exe.part"), "x");
        File.WriteAllText(exe + ".old", "antigo");
        var running = new TcpListener(IPAddress.Loopback, 0);
        running.Start();
        // Points the started app at this listener, which the test never accepts, so it looks like
        // an open instance.
        File.WriteAllText(Path.Combine(data, "instancia.porta"), ((IPEndPoint)running.LocalEndpoint).Port.ToString());
        // The process exits at once, giving the argument the id of a process that has already
        // ended.
        using var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        gone.WaitForExit(5000);
        try
        {
            var start = new ProcessStartInfo("mono", $"\"{exe}\" /atualizado:{gone.Id}") { UseShellExecute = false };
            start.EnvironmentVariables["FENTANOR_DATA"] = data;
            start.EnvironmentVariables["TMPDIR"] = tmp;
            using var app = Process.Start(start)!;
            // The time limit turns a hang into a failure instead of blocking the test run.
            Assert.True(app.WaitForExit(30000));
            // Pending is true only if the app connected, since nothing accepts the connection.
            Assert.True(running.Pending());   // chegou à entrega para a instância aberta
            Assert.False(File.Exists(exe + ".old"));
            Assert.False(Directory.Exists(download));
        }
        finally { running.Stop(); }
    }

    [Fact]
    public void AdministratorModeRunsTheLoneDownloadedExeAndCopiesItOverTheTarget()
    {
        // como em ElevateAndInstall: o exe baixado roda sozinho na sua pasta, sem as DLLs ao lado
        var exe = typeof(Updater).Assembly.Location;
        var dir = Directory.CreateDirectory(Path.Combine(TestData.Folder, "sozinho")).FullName;
        var lone = Path.Combine(dir, "FentaNor-9.9.9.exe");
        File.Copy(exe, lone, true);
        var target = Path.Combine(TestData.Folder, "instalado.exe");
        File.WriteAllText(target, "antigo");
        using var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        gone.WaitForExit(5000);
        // The copied exe is run from a folder with no DLLs beside it, and it has to overwrite the
        // target with its own bytes.
        using var app = Process.Start(new ProcessStartInfo("mono", $"\"{lone}\" /instalar-atualizacao:{gone.Id} \"{target}\"") { UseShellExecute = false })!;
        Assert.True(app.WaitForExit(30000));
        Assert.Equal(0, app.ExitCode);
        Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(target));
    }

    /// <summary>Feed de atualização numa pasta temporária, servido em 127.0.0.1 (http ou https).</summary>
    sealed class Feed : IDisposable
    {
        /// <summary>
        /// A GUID per feed keeps parallel or repeated tests from sharing manifests and installers.
        /// </summary>
        public readonly string Folder = Path.Combine(TestData.Folder, "feed-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public readonly X509Certificate2? Cert;

        public Feed(bool tls = false)
        {
            Directory.CreateDirectory(Folder);
            if (tls) Cert = new X509Certificate2(Convert.FromBase64String(TestCert), "");
            listener.Start();
            // Port 0 lets the OS choose a free port. The URL ends in /update/ so a request for the
            // folder returns the manifest.
            Url = $"{(tls ? "https" : "http")}://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/update/";
            _ = Task.Run(Serve);
        }

        public void Manifest(string versao, string url, long tamanho, string sha256, string notas) =>
            File.WriteAllText(Path.Combine(Folder, "index.json"),
                $"{{\"versao\":\"{versao}\",\"url\":\"{url}\",\"tamanho\":{tamanho},\"sha256\":\"{sha256}\",\"notas\":\"{notas}\"}}");

        async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                // Stop in Dispose makes the accept throw, which ends this loop.
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                // Each connection gets its own task, so a stalled client does not hold up later
                // requests.
                _ = Task.Run(() => Answer(client));
            }
        }

        void Answer(TcpClient client)
        {
            using (client)
            {
                Stream s = client.GetStream();
                // A client that never finishes its headers times out instead of blocking the
                // handler forever.
                s.ReadTimeout = 5000;
                if (Cert is not null)
                {
                    var ssl = new SslStream(s);
                    ssl.AuthenticateAsServer(Cert);
                    s = ssl;
                }
                var head = new StringBuilder();
                // Reads one byte at a time up to the blank line that ends the headers. Any request
                // body is ignored, and a stream that closes early gets no answer.
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    var b = s.ReadByte();
                    if (b < 0) return;
                    head.Append((char)b);
                }
                // "GET /update/setup.exe?x HTTP/1.1" gives "/update/setup.exe" with the query
                // removed.
                var path = head.ToString().Split(' ')[1].Split('?')[0];
                // Only the last path segment is used, so every file is looked up directly in
                // Folder.
                var file = Path.Combine(Folder, path.EndsWith("/") ? "index.json" : Path.GetFileName(path));
                var body = File.Exists(file) ? File.ReadAllBytes(file) : null;
                // Content-Length together with Connection: close lets the client find the end of
                // the body. Each connection serves exactly one request.
                var resp = Encoding.ASCII.GetBytes(body is null
                    ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                    : $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                s.Write(resp, 0, resp.Length);
                if (body is not null) s.Write(body, 0, body.Length);
                s.Flush();
            }
        }

        public void Dispose() => listener.Stop();
    }

    // certificado autoassinado para 127.0.0.1 (só para o feed https do teste); 88d0bdcb é o hash do assunto no OpenSSL
    const string TestCert =
        "MIIJYQIBAzCCCScGCSqGSIb3DQEHAaCCCRgEggkUMIIJEDCCA8cGCSqGSIb3DQEHBqCCA7gwggO0AgEAMIIDrQYJKoZIhvcNAQcBMBwGCiqGSI" +
        "b3DQEMAQMwDgQIRadRP9dWud0CAggAgIIDgFBd7yuIOqjdipXpdwiHJ/TqEx9dQQsHmJhfMNNL6RPWqNJ//6d02wEFsfzzVqu/kLOBSLQVyJXa" +
        "8TFg5FfmgOiartr/1b2Lm6NsABSdthkdxBtXjFgTEFH4fbmU6jDvi9oElCsPRC0Vbpi0VOuQYM/3PXdyu+YoqVZ6kt1bA4hqJzr0JWUXW/4/pq" +
        "fk/BB+N4NVNVccTgkjBrqya4XZ2Qj5JpxNYqn/npnLWz6V/6GAbECvd2eM/ei+MPcLA+wfl9eyFlGxqDQeD5ktWR6o64KhLSFYdXKpUjv7Q8nV" +
        "k6C00KtMB81bH1jfQj8qt+NJOHDjnTi35Nvog7dk6IIJgi4pXv2VhXOYztrHXvHm1MlRAZp7e1GpOw/Y69+U8FiXsHlQvoK/1lw6v/cL/BRYCa" +
        "ZDV7WqxvxzPJKujpzkdVq+Q0mmZuHBmRXv1/8OKJmzZtFprIWtYVa3LIAPD7QPLfN5h8LA4Ns1EqEblor0+fChglR3nL33QIvCOyXbiBdGK9k5" +
        "4ZOgwrI859NELdBwAk4y8/JNWFCZeCDi3O4DjLBgv9Yb/R1VT26K8ss5PJ/pFRFv1K210vcx2nZfDYFUrp9uHdBEBbt+qJAKRcT7CNEaQiJc1e" +
        "NoUVp75J2iM5U2WXPkrFZPzu8CnhHANr0Py/Jh1Ny+y0vEpVQDd4RysWcUaU/QVyO7rA3FSa/DqPi+FuQMXP/x4lNeCJSz8dXz4YNTdkS20i40" +
        "fwEw7VePBaTycMuTSSRv5MyDM46Uc6PLZk6hHchKF7H2JcVLRhM6lKGduyIbunjdZhPJYUa18Rlk4T2daZgcNTbwu/K1HTCrNXQZkVdnrqMEe5" +
        "w8yV5XxVrRizAEl87xL+9t6dDL7eewuyqDHcQtvRBo3Fb9jj2A5kX60SXXwTeMwSlzxCUaRzYMS7vkzF6pW3S0CGPrQDk5KQrxOxT7SQr8aVsu" +
        "Kl/VKuEqcASFxKVqOcLi7BgqEEdQEvRRPxMkEGk6GbHKZxmUXFEUXnf6RvEAXmdxQDh/TjXzKRR302Kns3U3/HWBT+k9FBGvj6E19DNwThm1dd" +
        "SNwqtuz6jqxWzYPNc8LY5ccBY7QGcFM+ICFlACLJqglEz7w7QcMdD+7dkvSD+SLd6YjuAsZ86whMLLYeba1Gw8BGDiydFYCHvLJEkYQMdoJZpR" +
        "QeJ1SuU1awfyfBG2l423MIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUqMIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA" +
        "4ECFjtmCOa1ouqAgIIAASCBMht5MW4ct3fDb6qOBvKBqWUFIHmQqIojniq7ZWMejmoyqCR1U2R9krQW+5GNK50ms2B0p1YFE6LT90U8YD9ar2F" +
        "ieP6FKj4u9BwUtVGioh/cvAIlqFcNW7KHHViM2Nr1gs9LJ7J2ZCkWuBjFBI57ieJ+O3QvQSSDm0zkyINScQhtPLV0qXo3P+KRFUMamWooq9+ep" +
        "+IxVi3GyzIc7xGrRmrGzsS5OqATFKHpxOMzQKIiPKoHxWOv78IR/NdH554grn6LifXxsul5LM3tPse1a4gZG74D67Egrx4/q5GlvXYDITK5WVe" +
        "OtYUvyQD048di30gEGzzW87e/UsUUZQ5ogTHk9BdVrT8jnRg2dcth70vnoCA2tH6+ngffpFGwZJS3LuU9SnFNpzWOX0OYvVuXztW8xdJnDGK7z" +
        "bQiFxNMM3QM8oU8H0NdKpg/mednEN0awD8rEx9uR4V+z/4gZGSphW56OV55G9GGlba2m5vP6odx2WatACUhiBb14kBjjr1s6R16evQvmHYAEfk" +
        "RijB6ILfQz1UQtTI34V1LwjwJ9GXm1FtxCAf+ipwTo67PzlrB6jYgT5XnJsT8ACEw0KEkuApov557tbGKK6A+D3hk4uEoVxf2flSAdVeuEULWD" +
        "QSGEt5+u+AvKM0U3Fyufi2eL7uwa52CLUmpQIzhWrlE6kIEvLZ9XkxQfjpYFMWJ2xoY+S0HDRHeYhgckvLyJvtuJ23WoRWTnpYEzH7gThGpVlJ" +
        "e5BOhVnbGve7fTwDCSBkQ96jNu0epsEbKz9lp9x/jBc1UhmNNTyAWvnp5cK90TFyZNl9cqVA1z/un2tT4X712OjzRxj48wGI92qgHlG5KOLOt0" +
        "4jaqxpnB0XB6m0CIhP0qkAZcmUBN7pgtuxH4jL8k5y5fSZj9IrzMpKpcFZtFpse1O8/qGW8XxmRRFimLwREQhl3+5dBlzBJZWIpvWp1O+S+Nq+" +
        "tKYNIac3UYxBDHCOnOEuznBfRxv2qAobSR+AA40wpwobSEw9UX21gzHSBs2JFpupBj/OVhQH1YXNoQysMGXxjno8/r8ARAcwaMSWkSUXfawj8q" +
        "oy710EOADTmktoPyNXKiMQv/e/ebSRcWYFJABrZfQRpDNfFvmDMsVuLPTVFtIQkFDbpAFBir64+2E2iazUiYK4qw68jCN+la8MV7+nLS4oslV9" +
        "I1iNP/CF97RbogmTT8dIh6GTgU3cr8ELXT9wkUUME2lipi5IPzetRVNNf/S40/TgQ8JUFVw0PiHZAyhqMO194uo1cE+X0e9DdgXNc2X16TsE6Z" +
        "LCYOC2qeE8gvE42LDh4rGW5ZrRoho5VT9uoJr6gsX8HOkC8FIpDTd2uMmyCA09ZpwpG4lpmLptl+ZN99ots8LBzyLpm6NHsbEF1u2WYmARoWo/" +
        "BKZnxXR0f43E3iCHTKNA9IT0Ct0ZKzTb2KzXqvzg6BWZxCuDZmofM2W55rKRXvUfhTO26sWd7c9UudewOuJJAMbbRZcl94DviEPxOqEY36+wA/" +
        "7QQXn3W2h/bkDkVgkVY1Hy4fnV5lhPGyIiFu8kmIelWflo804M8fuFLKG7ZiTUKgF8vjN/jvlFZGzMQvxL0bKi/eBrHI6qdy4UP8cDnGLWPCQp" +
        "ZK2+YrIxJTAjBgkqhkiG9w0BCRUxFgQUeJa2aYTOIVP9eHIU6mHbP8jN/+QwMTAhMAkGBSsOAwIaBQAEFNTJdNfquYtDEdkP3HPZbjzcNsSCBA" +
        "gdo3Dr7kN7lQICCAA=";
}
