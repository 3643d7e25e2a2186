/*
 * Tests the in-game update against a build published by stubs/publicar and served by python3 over
 * HTTP on a free loopback port. The constructor builds the new version in a temporary folder: the
 * installed index.html plus dados/mapa.txt. Each test publishes that build with a chosen build and
 * casca number, points the game at the server through Jogo.Abrir, sends atualizar, and reads the
 * otaFim line. Dispose stops the game and the server and deletes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZaldaLin.Tests
{
    /// <summary>
    /// A atualização contra o servidor de stubs/publicar, servido por
    /// python3 -m http.server numa porta livre do 127.0.0.1.
    /// </summary>
    public class OtaTestes : IDisposable
    {
        private readonly string raiz = Path.Combine(Path.GetTempPath(), "zaldalin-ota-" + Guid.NewGuid().ToString("N"));
        private readonly string novo, servida, indexSha;
        private readonly Jogo j = new Jogo();
        private Process servidor;

        public OtaTestes()
        {
            // o build novo: o mesmo index.html do instalado e um arquivo a mais
            novo = Path.Combine(raiz, "novo");
            servida = Path.Combine(raiz, "servida");
            Directory.CreateDirectory(Path.Combine(novo, "dados"));
            File.Copy(Path.Combine(Jogo.PastaExe, "jogo", "index.html"), Path.Combine(novo, "index.html"));
            File.WriteAllText(Path.Combine(novo, "dados", "mapa.txt"), "mapa do build 2");
            // Takes the first word of the installed ota.txt's third line. The test later uses it
            // as the name of index.html's copy in the served b folder.
            indexSha = File.ReadAllText(Path.Combine(Jogo.PastaExe, "jogo", "ota.txt")).Split('\n')[2].Split(' ')[0];
        }

        private string Publicar(int build, int casca)
        {
            string pasta = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(pasta, "stubs"))) pasta = Path.GetDirectoryName(pasta.TrimEnd('/'));
            Process.Start("bash", "\"" + Path.Combine(pasta, "stubs", "publicar") + "\" \"" + novo + "\" \"" + servida + "\" " + build + " " + casca).WaitForExit();

            // Port 0 lets the system pick a free port. The listener is stopped at once so that
            // python3 can bind the same port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            servidor = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 " + porta + " --directory \"" + servida + "\"")
                { UseShellExecute = false, RedirectStandardError = true });
            servidor.BeginErrorReadLine();   // o registro dos pedidos não enche o cano
            // Waits up to 10 s, until a TCP connection succeeds, meaning the server is listening.
            Assert.True(Jogo.Ate(() => { try { new TcpClient("127.0.0.1", porta).Close(); return true; } catch { return false; } }));
            return "http://127.0.0.1:" + porta + "/";
        }

        private string Atualizar(string servidorEndereco)
        {
            j.Abrir(servidorEndereco);
            j.Esperar("documento");
            j.Escrever("atualizar");
            // Lines printed before otaFim, such as otaProgresso, stay in j.Vistas for later
            // assertions.
            return j.Esperar("script try{otaFim(");
        }

        private string V2 { get { return Path.Combine(j.Dados, "jogo", "v2"); } }

        [Fact]
        public void AtualizarBaixaONovoBuild()
        {
            Assert.Equal("script try{otaFim('ok')}catch(e){}", Atualizar(Publicar(2, 2)));
            Assert.Contains(j.Vistas, l => l.StartsWith("script try{otaProgresso("));
            Assert.Equal("mapa do build 2", File.ReadAllText(Path.Combine(V2, "dados", "mapa.txt")));
            Assert.True(File.Exists(Path.Combine(V2, "index.html")));
            // The new build's ota.txt must match the served manifest exactly.
            Assert.Equal(File.ReadAllText(Path.Combine(servida, "manifest.txt")), File.ReadAllText(Path.Combine(V2, "ota.txt")));
            Assert.Equal("v2", File.ReadAllText(Path.Combine(j.Dados, "jogo", "atual.txt")));
        }

        [Fact]
        public void ReiniciarAbreONovoBuild()
        {
            Assert.Contains("'ok'", Atualizar(Publicar(2, 2)));
            j.Escrever("reiniciar");
            Assert.Equal("pagina https://pc.zaldalin/index.html " + Path.Combine(V2, "index.html"), j.Esperar("pagina"));
            Assert.Contains("versao:function(){return 2}", j.Esperar("documento"));
        }

        [Fact]
        public void ArquivoIgualECopiadoDaPastaAtual()
        {
            string servidorEndereco = Publicar(2, 2);
            // With index.html's file gone from the server, the update can only succeed by taking
            // index.html from the current install. That works because the new build's copy is
            // identical to the installed one.
            File.Delete(Path.Combine(servida, "b", indexSha));
            Assert.Contains("'ok'", Atualizar(servidorEndereco));
            Assert.True(File.Exists(Path.Combine(V2, "index.html")));
        }

        [Theory]
        [InlineData(1, 2, "", "igual")]
        [InlineData(2, 3, "", "casca")]
        [InlineData(2, 2, "sha", "erro")]
        [InlineData(2, 2, "fora", "erro")]
        public void AtualizarSoTerminaOkComUmBuildBom(int build, int casca, string estrago, string fim)
        {
            // Build 1 is not newer than the installed build, so the expected result is igual. A
            // casca of 3 gives casca. A file whose content no longer matches, or a manifest path
            // that leaves the folder through ../, gives erro. No case may leave a v2 folder
            // behind.
            string servidorEndereco = Publicar(build, casca);
            string manifesto = Path.Combine(servida, "manifest.txt");
            // Takes the first word of the manifest's third line. In the sha case, the served file
            // with that name is overwritten.
            string mapa = File.ReadAllText(manifesto).Split('\n')[2].Split(' ')[0];
            if (estrago == "sha") File.WriteAllText(Path.Combine(servida, "b", mapa), "outra coisa");
            if (estrago == "fora") File.WriteAllText(manifesto, File.ReadAllText(manifesto).Replace(" dados/mapa.txt", " ../x"));
            Assert.Equal("script try{otaFim('" + fim + "')}catch(e){}", Atualizar(servidorEndereco));
            Assert.False(Directory.Exists(V2));
        }

        public void Dispose()
        {
            j.Dispose();
            try { servidor.Kill(); servidor.WaitForExit(); } catch { }
            try { Directory.Delete(raiz, true); } catch { }
        }
    }
}
