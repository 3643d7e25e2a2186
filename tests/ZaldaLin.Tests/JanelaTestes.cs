/*
 * Runs ZaldaLin.exe under mono through Jogo, giving each test its own data folder, and checks the
 * lines the WebView2 stub prints. Requests from the page are written to the process's standard
 * input one line at a time, and the stub turns them into events. Each Esperar call consumes the
 * lines up to its match, so checks must follow the order in which the lines are printed. Window
 * checks query the X server with xdotool and xprop, so these tests need a display.
 */
using System;
using System.IO;
using Xunit;

namespace ZaldaLin.Tests
{
    public class JanelaTestes
    {
        /// <summary>
        /// This is the prefix of the stub's navigation line: the virtual-host URL, then a space,
        /// then the mapped file. The file part is empty when the host has no folder mapping.
        /// </summary>
        private const string INDEX = "pagina https://pc.zaldalin/index.html ";

        [Fact]
        public void AbreOJogoInstaladoComAPonte()
        {
            using (Jogo j = new Jogo())
            {
                j.Abrir();
                Assert.Equal(INDEX + Path.Combine(Jogo.PastaExe, "jogo", "index.html"), j.Esperar("pagina"));
                // The bridge script is the first document script printed after the page. For the
                // installed game, casca must return 2 and versao must return 1.
                string ponte = j.Esperar("documento");
                Assert.Contains("casca:function(){return 2}", ponte);
                Assert.Contains("versao:function(){return 1}", ponte);
            }
        }

        [Theory]
        [InlineData(5)]
        [InlineData(1)]
        public void AbreOBuildBaixadoSoSeForMaisNovo(int build)
        {
            using (Jogo j = new Jogo())
            {
                string pasta = Path.Combine(j.Dados, "jogo", "v" + build), atual = Path.Combine(j.Dados, "jogo", "atual.txt");
                Directory.CreateDirectory(pasta);
                Directory.CreateDirectory(Path.Combine(j.Dados, "jogo", "velha"));
                File.WriteAllText(Path.Combine(pasta, "ota.txt"), "build " + build + "\ncasca 2\n");
                File.WriteAllText(atual, "v" + build);
                j.Abrir();
                // Build 5 is newer than the installed build 1, so its folder is opened and kept.
                // Build 1 is not newer, so the installed game opens, and v1 and atual.txt are
                // expected to be deleted. In both cases the stray folder velha must be gone.
                bool novo = build > 1;
                Assert.Equal(INDEX + Path.Combine(novo ? pasta : Path.Combine(Jogo.PastaExe, "jogo"), "index.html"), j.Esperar("pagina"));
                Assert.Contains("versao:function(){return " + build + "}", j.Esperar("documento"));
                Assert.Equal(novo, File.Exists(atual));
                Assert.Equal(novo, Directory.Exists(pasta));
                Assert.False(Directory.Exists(Path.Combine(j.Dados, "jogo", "velha")));
            }
        }

        [Fact]
        public void SemWebView2AvisaEFecha()
        {
            using (Jogo j = new Jogo())
            {
                // A file placed where the WebView2 data folder belongs makes
                // Directory.CreateDirectory in the stub's CreateAsync fail.
                File.WriteAllText(Path.Combine(j.Dados, "WebView2"), "");   // a pasta de dados do WebView2 não dá
                j.Abrir();
                // Two windows named ZaldaLin means the main window plus the warning box. The
                // process must keep running until Return closes the box, and no page is ever
                // loaded.
                Assert.True(Jogo.Ate(() => Jogo.X("xdotool", "search --name ^ZaldaLin$")
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length == 2), "a caixa de aviso não apareceu");
                Assert.False(j.Saiu(500));
                Jogo.X("xdotool", "key Return");
                Assert.True(j.Saiu(10000));
                Assert.ThrowsAny<Exception>(() => j.Esperar("pagina", 500));
            }
        }

        [Theory]
        [InlineData("baixarApk", "script try{otaFim('navegador')}catch(e){}")]
        [InlineData("ir https://fora.example/", "cancelada https://fora.example/")]
        [InlineData("janela https://fora.example/", "janela https://fora.example/ tratada")]
        [InlineData("microfone", "permissao Microphone Allow")]
        public void APaginaPedeEOProgramaResponde(string pedido, string resposta)
        {
            using (Jogo j = new Jogo())
            {
                j.Abrir();
                j.Esperar("documento");
                j.Escrever(pedido);
                // An empty prefix takes the very next line, so the reply must be the first thing
                // printed after the request.
                Assert.Equal(resposta, j.Esperar(""));
            }
        }

        [Fact]
        public void SairAvisaOJogoEFecha()
        {
            using (Jogo j = new Jogo())
            {
                j.Abrir();
                j.Esperar("documento");
                j.Escrever("sair");
                Assert.Equal("script try{window.dispatchEvent(new Event('pagehide'))}catch(e){}", j.Esperar(""));
                Assert.True(j.Saiu(10000));
            }
        }

        [Fact]
        public void TelaCheiaTiraEPoeABorda()
        {
            // Splitting on '=' and ',' puts the decorations field of _MOTIF_WM_HINTS at index 3. A
            // value of 0x0 means no border, and an empty result means the property was not found.
            Func<string> borda = () =>
            {
                string[] campos = Jogo.X("xprop", "-name ZaldaLin _MOTIF_WM_HINTS").Split('=', ',');
                return campos.Length > 3 ? campos[3].Trim() : "";
            };
            using (Jogo j = new Jogo())
            {
                j.Abrir();
                j.Esperar("documento");
                Assert.True(Jogo.Ate(() => borda() == "0x0"), "abriu com borda");
                // The line tela matches no stub command, so it arrives as a web message. The line
                // telacheia toggles the stub's full-screen flag and raises
                // ContainsFullScreenElementChanged.
                j.Escrever("tela");
                Assert.True(Jogo.Ate(() => borda() != "0x0" && borda() != ""), "tela não pôs a borda");
                j.Escrever("telacheia");
                Assert.True(Jogo.Ate(() => borda() == "0x0"), "o elemento em tela cheia não tirou a borda");
            }
        }
    }
}
