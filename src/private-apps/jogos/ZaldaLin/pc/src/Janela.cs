/*
 * Hosts a web game inside a WinForms window through WebView2. The game's files are served from a
 * local folder under a virtual https host name, and navigation to any other origin is blocked.
 * OnLoad builds the WebView2 environment, maps the host to ota.Pasta, injects the bridge script
 * from Ponte and navigates to index.html; the page then talks back by posting plain strings that
 * Mensagem dispatches. Updates run ota.Atualizar on a worker thread and report progress into the
 * page through Js, and Reiniciar then remaps the host and reloads. Fullscreen state, window
 * activation and the page's focus messages set the flags PrenderMouse reads to clip or release the
 * cursor, while OnFormClosing cancels the first close so the page gets a pagehide event before the
 * window exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZaldaLin
{
    /// <summary>
    /// A janela do jogo. Sobe o WebView2, prende o jogo na pasta do jogo e
    /// cuida da tela cheia, do mouse e da atualização.
    /// </summary>
    internal sealed class Janela : Form
    {
        /// <summary>
        /// The bridge script, the host mapping and the navigation filter all compare against this
        /// one name.
        /// </summary>
        private const string HOST = "pc.zaldalin";
        /// <summary>
        /// Shell version, exposed to the page through FazendaApp.casca() and passed to
        /// ota.Atualizar.
        /// </summary>
        private const int CASCA = 2;
        private const string INSTALADOR = "https://downloads.example/baixar/ZaldaLin-PC.exe";

        private static readonly Color FUNDO = Color.FromArgb(0x2d, 0x18, 0x08);

        private readonly WebView2 web = new WebView2();
        private readonly string pastaApp = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Uses FAZENDA_DADOS when it is set and non-empty, otherwise
        /// LocalApplicationData\ZaldaLin; the WebView2 profile and the second game folder both live
        /// under it.
        /// </summary>
        private readonly string pastaDados = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FAZENDA_DADOS"))
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldaLin")
            : Environment.GetEnvironmentVariable("FAZENDA_DADOS");

        /// <summary>
        /// Created in OnLoad, so Ponte, Atualizar and Reiniciar depend on OnLoad having reached
        /// that point.
        /// </summary>
        private Ota ota;
        /// <summary>
        /// Set while an update runs so a second 'atualizar' message is ignored; it is cleared from
        /// the worker thread.
        /// </summary>
        private bool ocupado;
        /// <summary>
        /// Once true, the next close skips the pagehide wait, and PrenderMouse stops clipping the
        /// cursor.
        /// </summary>
        private bool podeFechar;
        private bool telaCheia;
        /// <summary>
        /// Focus state, fed both by OnActivated/OnDeactivate and by the page's prender/soltar
        /// messages.
        /// </summary>
        private bool ativo;
        /// <summary>
        /// Records whether this class set Cursor.Clip, so a release only clears a clip it set.
        /// </summary>
        private bool preso;
        private string scriptId;
        /// <summary>
        /// State to return to when leaving fullscreen; it starts as Maximized because the window
        /// opens in fullscreen.
        /// </summary>
        private FormWindowState antes = FormWindowState.Maximized;

        public Janela()
        {
            Text = "ZaldaLin";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = FUNDO;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 760);
            MinimumSize = new Size(800, 480);

            // OnResize reads this flag to push the window back to Maximized whenever it drops to
            // Normal.
            telaCheia = true;                       // o jogo abre em tela cheia
            FormBorderStyle = FormBorderStyle.None; // sem barra de título
            WindowState = FormWindowState.Maximized;

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = FUNDO;
            Controls.Add(web);
        }

        // ============================================================
        // O que fica na casca do jogo (o "celular" do PC)
        // ============================================================
        private string Ponte()
        {
            // Builds the JavaScript injected into every new document. It returns early on any
            // other host name, so outside pages never get FazendaApp. Each FazendaApp method posts
            // one fixed string that Mensagem matches, and versao embeds ota.Build as it is when
            // the script is built, which is why Reiniciar rebuilds it. Pointer events are
            // throttled to one 'prender' per 300 ms: a move at t=1000 posts, one at t=1200 is
            // dropped, and one at t=1300 posts.
            return "(function(){"
                + "if(location.hostname!=='" + HOST + "')return;"
                + "var p=function(m){try{chrome.webview.postMessage(m)}catch(e){}};"
                + "window.FazendaApp={"
                + "pc:true,"
                + "casca:function(){return " + CASCA + "},"
                + "versao:function(){return " + ota.Build + "},"
                + "atualizar:function(){p('atualizar')},"
                + "reiniciar:function(){p('reiniciar')},"
                + "baixarApk:function(){p('baixarApk')},"
                + "sair:function(){p('sair')},"
                + "telaCheia:function(){p('tela')}"
                + "};"
                // F11 entra e sai de tela cheia
                + "window.addEventListener('keydown',function(e){if(e.key==='F11'){e.preventDefault();p('tela')}},true);"
                // segurar o mouse na janela: a cada movimento ou clique com a
                // página em foco pede para prender; ao perder o foco, solta
                + "var u=0,f=function(){var n=Date.now();if(n-u<300)return;u=n;"
                + "if(document.hasFocus())p('prender')};"
                + "window.addEventListener('pointermove',f,true);"
                + "window.addEventListener('pointerdown',f,true);"
                + "window.addEventListener('focus',function(){p('prender')});"
                + "window.addEventListener('blur',function(){p('soltar')});"
                + "})();";
        }

        /// <summary>
        /// A non-string message makes TryGetWebMessageAsString throw and is dropped; unknown
        /// strings fall through without effect.
        /// </summary>
        private void Mensagem(object o, CoreWebView2WebMessageReceivedEventArgs a)
        {
            string m;
            try { m = a.TryGetWebMessageAsString(); }
            catch { return; }
            if (m == "atualizar") { Atualizar(); return; }
            if (m == "reiniciar") { Reiniciar(); return; }
            // Sends the installer to the default browser and ends the page's update flow with the
            // 'navegador' result through otaFim.
            if (m == "baixarApk") { Abrir(INSTALADOR); Js("otaFim('navegador')"); return; }
            if (m == "sair") { Close(); return; }
            if (m == "tela") { TelaCheia(!telaCheia); return; }
            // These messages only set ativo; PrenderMouse still needs fullscreen and no pending
            // close before it clips.
            if (m == "prender") { ativo = true; PrenderMouse(); return; }
            if (m == "soltar") { ativo = false; PrenderMouse(); return; }
        }

        // ---------------------------------------------------------------
        // Atualização: busca a versão nova numa thread e mostra o andamento
        // ---------------------------------------------------------------
        private void Atualizar()
        {
            if (ocupado) return;
            ocupado = true;
            // Captured on the UI thread before Task.Run so the progress and end callbacks can post
            // back to it, because Js touches the WebView2 control.
            var ui = SynchronizationContext.Current;
            Task.Run(() =>
            {
                string r;
                long ult = 0;
                try
                {
                    // The string returned by ota.Atualizar goes straight into otaFim, and any
                    // exception becomes 'erro'.
                    r = ota.Atualizar(CASCA, delegate(long feito, long total)
                    {
                        long agora = Environment.TickCount;
                        // At most one report per 120 ms, but a call with feito equal to total
                        // always passes, so the page sees completion. Calls at ticks 1000, 1050
                        // and 1130 post only at 1000 and 1130.
                        if (agora - ult < 120 && feito < total) return;   // não entope a janela
                        ult = agora;
                        ui.Post(delegate { Js("otaProgresso(" + feito + "," + total + ")"); }, null);
                    });
                }
                catch { r = "erro"; }
                // Cleared before otaFim is posted, so the page's otaFim handler can start another
                // update.
                ocupado = false;
                ui.Post(delegate { Js("otaFim('" + r + "')"); }, null);
            });
        }

        /// <summary>
        /// Does nothing if WebView2 never initialised. Order matters: activate, remap the host to
        /// the current ota.Pasta, drop the disk cache so responses cached for the same URLs are not
        /// reused, swap the injected bridge so versao reports the new build, then reload
        /// index.html.
        /// </summary>
        private async void Reiniciar()
        {
            CoreWebView2 core = web.CoreWebView2;
            if (core == null) return;
            ota.Ativar();                                // a pasta nova passa a ser a do jogo
            try { core.ClearVirtualHostNameToFolderMapping(HOST); } catch { }
            core.SetVirtualHostNameToFolderMapping(HOST, ota.Pasta,
                CoreWebView2HostResourceAccessKind.Allow);
            try { await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache); }
            catch { }
            // Without this removal, both the old and the new bridge would run on every new
            // document.
            try { core.RemoveScriptToExecuteOnDocumentCreated(scriptId); } catch { }
            scriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(Ponte());
            core.Navigate("https://" + HOST + "/index.html");
        }

        /// <summary>
        /// Fire-and-forget: the returned task is not awaited, and the JavaScript try/catch swallows
        /// page errors. Calls are skipped silently before CoreWebView2 exists.
        /// </summary>
        private void Js(string codigo)
        {
            try
            {
                if (web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync("try{" + codigo + "}catch(e){}");
            }
            catch { }
        }

        // ============================================================
        // Tela cheia de verdade
        // ============================================================
        private void TelaCheia(bool on)
        {
            // Returns at once when the state is unchanged, so F11 messages and fullscreen-element
            // events can overlap without double toggles.
            if (on == telaCheia) return;
            telaCheia = on;
            if (on)
            {
                // Never remembers Minimized, so leaving fullscreen does not hide the window.
                antes = WindowState == FormWindowState.Minimized ? FormWindowState.Maximized : WindowState;
                FormBorderStyle = FormBorderStyle.None;
                // Going through Normal makes the maximize apply again with the borderless style
                // even if the window was already maximized.
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;
                WindowState = antes;
            }
            PrenderMouse();
        }

        /// <summary>
        /// Prende o mouse na janela: só prende com o jogo na tela cheia e com a
        /// janela ativa; em qualquer outra hora o mouse volta a ser livre.
        /// </summary>
        private void PrenderMouse()
        {
            // All four conditions must hold. For example, fullscreen and focused but minimized
            // gives false and releases any clip.
            bool quer = telaCheia && ativo && !podeFechar && WindowState != FormWindowState.Minimized;
            try
            {
                if (quer)
                {
                    // The rectangle is in screen coordinates, so the move and resize overrides
                    // below call this again to keep it current.
                    Cursor.Clip = RectangleToScreen(ClientRectangle);
                    preso = true;
                }
                else if (preso)
                {
                    Cursor.Clip = Rectangle.Empty;
                    preso = false;
                }
            }
            catch { }
        }

        protected override void OnActivated(EventArgs e) { base.OnActivated(e); ativo = true; PrenderMouse(); }
        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); ativo = false; PrenderMouse(); }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // In fullscreen, any restore to Normal is turned back into Maximized. The return skips
            // PrenderMouse because the new WindowState raises another resize that reaches it.
            if (telaCheia && WindowState == FormWindowState.Normal)
            {
                // nada de restaurar para uma janelinha sozinho
                WindowState = FormWindowState.Maximized;
                return;
            }
            PrenderMouse();
        }
        protected override void OnMove(EventArgs e) { base.OnMove(e); PrenderMouse(); }

        private static void Abrir(string url)
        {
            // Only http and https URLs reach the shell; null or any other scheme is dropped
            // silently.
            if (url == null || (!url.StartsWith("https://") && !url.StartsWith("http://"))) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        // ============================================================
        // Subida
        // ============================================================
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Ota gets the bundled jogo folder beside the executable and a second jogo folder
            // under the data folder; whatever ota.Pasta returns is what gets served.
            ota = new Ota(Path.Combine(pastaApp, "jogo"), Path.Combine(pastaDados, "jogo"));

            try
            {
                // carrega a DLL do WebView2 da arquitetura certa
                string arq = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                // A missing variable, or any value other than ARM64 or X86, maps to win-x64.
                if (arq == null) arq = "AMD64";
                arq = arq.ToUpperInvariant();
                string runtime = arq == "ARM64" ? "win-arm64" : (arq == "X86" ? "win-x86" : "win-x64");
                // A failure here is ignored; any resulting load problem surfaces in CreateAsync
                // and reaches the catch below.
                try { CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(pastaApp, "runtimes", runtime, "native")); }
                catch { }

                CoreWebView2EnvironmentOptions opcoes = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required");   // o som toca sem esperar um clique
                // The user data folder sits under pastaDados, next to the downloaded game data.
                CoreWebView2Environment amb = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(pastaDados, "WebView2"), opcoes);
                await web.EnsureCoreWebView2Async(amb);
            }
            catch
            {
                // Any failure while creating the environment or the control is treated as a
                // missing runtime. podeFechar lets OnFormClosing close at once instead of waiting
                // on a page that does not exist.
                DialogResult r = MessageBox.Show(this,
                    "Para jogar, o Windows precisa do \"Microsoft Edge WebView2\" (é grátis, da própria Microsoft).\n\n" +
                    "Quer abrir a página para baixar agora?",
                    "ZaldaLin", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes) Abrir("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                podeFechar = true;
                Close();
                return;
            }

            CoreWebView2 core = web.CoreWebView2;
            CoreWebView2Settings s = core.Settings;
            s.AreDefaultContextMenusEnabled = false;   // nada de "Salvar imagem como", "Abrir com..."
            s.AreDevToolsEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false; // F5, Ctrl+P, Alt+seta não atiram pro jogo
            s.IsGeneralAutofillEnabled = false;

            // É aqui que o jogo fica preso à pasta: tudo que o pc.zaldalin
            // pede vem da pasta do jogo.
            core.SetVirtualHostNameToFolderMapping(HOST, ota.Pasta,
                CoreWebView2HostResourceAccessKind.Allow);

            // The ID is kept so Reiniciar can remove exactly this script before adding the rebuilt
            // one.
            scriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(Ponte());
            core.WebMessageReceived += Mensagem;

            // Every window.open or target=_blank request is swallowed and handed to Abrir, which
            // ignores non-http(s) schemes.
            core.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs a)
            {
                a.Handled = true;                      // o jogo não abre janelas
                Abrir(a.Uri);
            };
            core.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs a)
            {
                // The trailing slash in the prefix stops a host that merely begins with the same
                // text from passing.
                if (!a.Uri.StartsWith("https://" + HOST + "/"))
                {
                    a.Cancel = true;                   // qualquer link pra fora vai pro navegador
                    Abrir(a.Uri);
                }
            };
            // Other permission kinds keep their default state.
            core.PermissionRequested += delegate(object o, CoreWebView2PermissionRequestedEventArgs a)
            {
                // o microfone é liberado sem perguntar
                if (a.PermissionKind == CoreWebView2PermissionKind.Microphone)
                {
                    a.State = CoreWebView2PermissionState.Allow;
                }
            };
            // Lets the page's Fullscreen API drive the window: entering element fullscreen enters
            // window fullscreen, and leaving it restores the remembered state.
            core.ContainsFullScreenElementChanged += delegate(object o, object a)
            {
                TelaCheia(core.ContainsFullScreenElement);
            };

            core.Navigate("https://" + HOST + "/index.html");
        }

        // ============================================================
        // Fechar: avisa o jogo antes de sair
        // ============================================================
        protected override async void OnFormClosing(FormClosingEventArgs e)
        {
            // The clip is released first, so the cursor is free even while the close waits on the
            // page.
            if (preso)
            {
                try { Cursor.Clip = Rectangle.Empty; } catch { }
                preso = false;
            }
            // Second pass, after the delayed Close below, or when WebView2 never started: the
            // close proceeds normally.
            if (podeFechar || web.CoreWebView2 == null) { base.OnFormClosing(e); return; }

            // The first close is cancelled and retried after the pagehide dispatch; podeFechar
            // keeps the retry from being cancelled again.
            e.Cancel = true;
            podeFechar = true;
            try
            {
                // pagehide: dá ao jogo a chance de guardar o que precisa
                Task<string> aviso = web.CoreWebView2.ExecuteScriptAsync(
                    "try{window.dispatchEvent(new Event('pagehide'))}catch(e){}");
                // Waits at most 1500 ms for the script to finish, then 400 ms more, so the close
                // is delayed by up to about 1.9 s.
                await Task.WhenAny(aviso, Task.Delay(1500));
                await Task.Delay(400);                 // um tempo a mais antes de fechar
            }
            catch { }
            Close();
        }
    }
}
