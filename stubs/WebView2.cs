// Substituto do Microsoft Edge WebView2 (pacote Microsoft.Web.WebView2) para
// compilar e rodar a janela fora do Windows. Não desenha nada: guarda o que o
// controle guardaria, escreve na saída padrão o que a página mostraria e lê da
// entrada padrão, uma linha por vez, o que a página faz.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        /// <summary>
        /// The environment argument is ignored and the returned task is already complete. In
        /// WebView2 the task completes only after the browser process has started.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment ambiente)
        {
            CoreWebView2 core = new CoreWebView2();
            CoreWebView2 = core;
            SynchronizationContext ui = SynchronizationContext.Current;
            Thread leitor = new Thread(delegate()
            {
                string linha;
                while ((linha = Console.In.ReadLine()) != null)
                {
                    string l = linha;
                    ui.Post(delegate { core.Pagina(l); }, null);
                }
            });
            leitor.IsBackground = true;
            leitor.Start();
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2BrowsingDataKinds { DiskCache = 1 }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
        public CoreWebView2EnvironmentOptions(string argumentos) { AdditionalBrowserArguments = argumentos; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This method does nothing here. In WebView2 it sets the folder the loader DLL is taken
        /// from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string pasta) { }

        public static Task<CoreWebView2Environment> CreateAsync(string pastaNavegador, string pastaDados,
            CoreWebView2EnvironmentOptions opcoes)
        {
            // termina depois, como o de verdade; sem a pasta de dados não há WebView2
            return Task.Run(delegate
            {
                Directory.CreateDirectory(pastaDados);
                return new CoreWebView2Environment();
            });
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2Profile
    {
        /// <summary>
        /// Nothing is cleared here. In WebView2 this deletes the chosen kinds of browsing data from
        /// the profile.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds tipos) { return Task.CompletedTask; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string mensagem;
        internal CoreWebView2WebMessageReceivedEventArgs(string mensagem) { this.mensagem = mensagem; }
        public string TryGetWebMessageAsString() { return mensagem; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> scripts = new Dictionary<string, string>();
        private int proximoScript;

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Profile Profile { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        internal CoreWebView2()
        {
            Settings = new CoreWebView2Settings();
            Profile = new CoreWebView2Profile();
        }

        /// <summary>
        /// The access kind is ignored here. In WebView2 it controls whether other origins may reach
        /// the mapped files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string host, string pasta, CoreWebView2HostResourceAccessKind acesso)
        {
            hosts[host] = pasta;
        }

        public void ClearVirtualHostNameToFolderMapping(string host) { hosts.Remove(host); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            string id = (++proximoScript).ToString();
            scripts[id] = script;
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id) { scripts.Remove(id); }

        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs a = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            // NavigationStarting is raised synchronously, before Navigate returns. In WebView2,
            // Navigate returns first and the event arrives later.
            if (NavigationStarting != null) NavigationStarting(this, a);
            if (a.Cancel) { Escrever("cancelada " + uri); return; }
            Uri u = new Uri(uri);
            string pasta;
            string arquivo = hosts.TryGetValue(u.Host, out pasta)
                ? Path.GetFullPath(Path.Combine(pasta, u.AbsolutePath.TrimStart('/'))) : "";
            Escrever("pagina " + uri + " " + arquivo);
            foreach (string s in scripts.Values) Escrever("documento " + s);
        }

        public Task<string> ExecuteScriptAsync(string codigo)
        {
            Escrever("script " + codigo);
            // The result is always the string null. WebView2 returns the script's own result as
            // JSON.
            return Task.FromResult("null");
        }

        // uma linha da entrada padrão: o que a página faz
        internal void Pagina(string linha)
        {
            if (linha.StartsWith("janela "))
            {
                CoreWebView2NewWindowRequestedEventArgs a = new CoreWebView2NewWindowRequestedEventArgs { Uri = linha.Substring(7) };
                if (NewWindowRequested != null) NewWindowRequested(this, a);
                Escrever("janela " + a.Uri + (a.Handled ? " tratada" : " aberta"));
            }
            else if (linha.StartsWith("ir ")) Navigate(linha.Substring(3));
            else if (linha == "microfone")
            {
                CoreWebView2PermissionRequestedEventArgs a = new CoreWebView2PermissionRequestedEventArgs
                    { PermissionKind = CoreWebView2PermissionKind.Microphone };
                if (PermissionRequested != null) PermissionRequested(this, a);
                Escrever("permissao " + a.PermissionKind + " " + a.State);
            }
            else if (linha == "telacheia")
            {
                ContainsFullScreenElement = !ContainsFullScreenElement;
                if (ContainsFullScreenElementChanged != null) ContainsFullScreenElementChanged(this, null);
            }
            else if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(linha));
        }

        private static void Escrever(string linha)
        {
            Console.Out.WriteLine(linha);
            Console.Out.Flush();
        }
    }
}
