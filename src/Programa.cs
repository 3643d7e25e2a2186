/*
 * Starts a Windows Forms window after setting DPI awareness and TLS 1.2, and provides an updater
 * that keeps builds of the app in versioned folders. Pacote parses a manifest made of "build N",
 * "casca N" and "sha size path" lines. Ota picks the active folder: the installed one, or a
 * downloaded build named in atual.txt if that build is newer. Atualizar stages a newer build from
 * the server, reusing files whose hash is unchanged. Ativar then switches to the staged build and
 * deletes every other folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ZaldaLin
{
    internal static class Programa
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr valor);
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main()
        {
            // If the per-monitor call returns false or throws, it falls back to system-wide DPI
            // awareness; any failure there is ignored.
            try { if (!SetProcessDpiAwarenessContext(new IntPtr(-4))) SetProcessDPIAware(); }
            catch { try { SetProcessDPIAware(); } catch { } }

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Janela());
        }
    }

    internal sealed class Pacote
    {
        public int Build;
        public int Casca;
        public readonly List<string[]> Arquivos = new List<string[]>();
        public readonly Dictionary<string, string> Sha = new Dictionary<string, string>(StringComparer.Ordinal);
        public string Texto;

        /// <summary>
        /// For the line "ab12 4096 lib/x.dll" the entry is { "ab12", "4096", "lib/x.dll" }. The
        /// path is everything after the second space, so it may contain spaces. Lines with fewer
        /// than two spaces are skipped. A malformed build or casca number makes int.Parse throw. A
        /// repeated path adds two entries to Arquivos, but Sha keeps only the last hash.
        /// </summary>
        public static Pacote Ler(string texto)
        {
            Pacote p = new Pacote();
            p.Texto = texto;
            foreach (string bruta in texto.Split('\n'))
            {
                string l = bruta.TrimEnd('\r');
                if (l.Length == 0) continue;
                if (l.StartsWith("build ")) { p.Build = int.Parse(l.Substring(6).Trim()); continue; }
                if (l.StartsWith("casca ")) { p.Casca = int.Parse(l.Substring(6).Trim()); continue; }
                int p1 = l.IndexOf(' ');
                int p2 = p1 < 0 ? -1 : l.IndexOf(' ', p1 + 1);
                if (p2 < 0) continue;
                string sha = l.Substring(0, p1);
                string caminho = l.Substring(p2 + 1);
                p.Arquivos.Add(new string[] { sha, l.Substring(p1 + 1, p2 - p1 - 1), caminho });
                p.Sha[caminho] = sha;
            }
            return p;
        }

        /// <summary>
        /// Returns null when the folder has no ota.txt or when reading or parsing it fails, so
        /// callers treat a broken folder like an empty one.
        /// </summary>
        public static Pacote DaPasta(string pasta)
        {
            string arquivo = Path.Combine(pasta, "ota.txt");
            try { return File.Exists(arquivo) ? Ler(File.ReadAllText(arquivo, Encoding.UTF8)) : null; }
            catch { return null; }
        }
    }

    internal sealed class Ota
    {
        /// <summary>
        /// The FAZENDA_BASE environment variable overrides the server root; it must end with a
        /// slash, because file names are appended directly.
        /// </summary>
        public static readonly string BASE = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FAZENDA_BASE"))
            ? "https://fazenda.example/baixar/app/" : Environment.GetEnvironmentVariable("FAZENDA_BASE");
        private readonly string dados;
        public string Pasta;
        public int Build;
        /// <summary>
        /// Folder staged by Atualizar but not yet active; Limpar must not delete it.
        /// </summary>
        private string pendente;
        private int pendenteBuild;

        public Ota(string instalado, string dados)
        {
            this.dados = dados;
            Directory.CreateDirectory(dados);
            Pacote proprio = Pacote.DaPasta(instalado);
            Pasta = instalado;
            // Without an installed manifest the installed build counts as 0, so any valid
            // downloaded build wins.
            Build = proprio != null ? proprio.Build : 0;
            try
            {
                string atual = Path.Combine(dados, "atual.txt");
                string nome = File.Exists(atual) ? File.ReadAllText(atual).Trim() : "";
                Pacote vindo = nome.Length > 0 ? Pacote.DaPasta(Path.Combine(dados, nome)) : null;
                // A downloaded build is used only if it is strictly newer; otherwise the pointer
                // file is deleted and, via Limpar, so is its folder.
                if (vindo != null && vindo.Build > Build)
                {
                    Pasta = Path.Combine(dados, nome); Build = vindo.Build;
                }
                else { try { File.Delete(atual); } catch { } }
                Limpar();
            }
            catch { }
        }

        /// <summary>
        /// Deletes every subfolder of the data folder except the active and pending ones, including
        /// leftover .tmp folders. Deletion errors are ignored.
        /// </summary>
        private void Limpar()
        {
            foreach (string d in Directory.GetDirectories(dados))
            {
                string full = Path.GetFullPath(d).TrimEnd('\\');
                if (full == Path.GetFullPath(Pasta).TrimEnd('\\')) continue;
                if (pendente != null && full == Path.GetFullPath(pendente).TrimEnd('\\')) continue;
                try { Directory.Delete(d, true); } catch { }
            }
        }

        /// <summary>
        /// Returns "casca" when the manifest needs a newer shell than casca, "igual" when it is not
        /// newer than the pending or active build, and "ok" once the build is staged. Network, hash
        /// and path errors are thrown to the caller.
        /// </summary>
        public string Atualizar(int casca, Action<long, long> passo)
        {
            byte[] bruto = Baixar(BASE + "manifest.txt?t=" + DateTime.UtcNow.Ticks, null);
            Pacote novo = Pacote.Ler(Encoding.UTF8.GetString(bruto));
            if (novo.Casca > casca) return "casca";
            // Comparing against a pending build stops the same build from being downloaded twice
            // before Ativar.
            int atual = pendente != null ? pendenteBuild : Build;
            if (novo.Build <= atual) return "igual";

            Pacote antigo = Pacote.DaPasta(Pasta);
            string nome = "v" + novo.Build;
            string definitivo = Path.Combine(dados, nome);
            string temp = definitivo + ".tmp";
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            Directory.CreateDirectory(temp);

            HashSet<string> faltam = new HashSet<string>(StringComparer.Ordinal);
            long total = 0, feito = 0;
            foreach (string[] a in novo.Arquivos)
            {
                string velho;
                // A file is copied rather than downloaded only if the active manifest lists the
                // same hash for that path and the file still exists.
                bool reuso = antigo != null && antigo.Sha.TryGetValue(a[2], out velho)
                             && velho == a[0] && File.Exists(Local(Pasta, a[2]));
                if (!reuso) { faltam.Add(a[2]); total += long.Parse(a[1]); }
            }
            // The total counts only bytes to download, so progress ignores reused files.
            passo(0, total);

            foreach (string[] a in novo.Arquivos)
            {
                string destino = Local(temp, a[2]);
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                if (!faltam.Contains(a[2]))
                {
                    File.Copy(Local(Pasta, a[2]), destino, true);
                    continue;
                }
                // Captured per file so the download callback reports overall progress: 300 KiB
                // into a file after 1 MiB is done reports 1.3 MiB.
                long base0 = feito;
                byte[] b = Baixar(BASE + "b/" + a[0], n => passo(base0 + n, total));
                if (ShaHex(b) != a[0]) throw new IOException("arquivo diferente do esperado: " + a[2]);
                File.WriteAllBytes(destino, b);
                feito += b.Length;
                passo(feito, total);
            }
            // The folder is written as .tmp and moved only when complete, so DaPasta never sees a
            // partial build under its final name.
            File.WriteAllText(Path.Combine(temp, "ota.txt"), novo.Texto, new UTF8Encoding(false));
            if (Directory.Exists(definitivo)) Directory.Delete(definitivo, true);
            Directory.Move(temp, definitivo);
            // The pointer is written after the move, so after a restart the constructor opens this
            // build only if its folder exists.
            File.WriteAllText(Path.Combine(dados, "atual.txt"), nome);
            pendente = definitivo;
            pendenteBuild = novo.Build;
            return "ok";
        }

        /// <summary>
        /// Does nothing without a staged build.
        /// </summary>
        public void Ativar()
        {
            if (pendente == null) return;
            Pasta = pendente; Build = pendenteBuild; pendente = null;
            Limpar();
        }

        /// <summary>
        /// Rejects paths that resolve outside the folder, such as "../x". The root gets a trailing
        /// separator so that a sibling like "v12x" does not pass as being inside "v12".
        /// </summary>
        private static string Local(string pasta, string caminho)
        {
            string raiz = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string completo = Path.GetFullPath(Path.Combine(pasta, caminho.Replace('/', Path.DirectorySeparatorChar)));
            if (!completo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new IOException("caminho fora da pasta: " + caminho);
            return completo;
        }

        /// <summary>
        /// Lowercase hex, so manifest hashes must be lowercase to match.
        /// </summary>
        private static string ShaHex(byte[] b)
        {
            using (SHA256 s = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder(64);
                foreach (byte x in s.ComputeHash(b)) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Buffers the whole body in memory. Progress is reported only after more than 256 KiB
        /// since the last report; there is no final call, so Atualizar reports completion itself.
        /// </summary>
        private static byte[] Baixar(string url, Action<long> passo)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 30000; r.ReadWriteTimeout = 30000; r.UserAgent = "ZaldaLin-PC";
            using (WebResponse resp = r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] tmp = new byte[65536];
                int n;
                long total = 0, ultimo = 0;
                while ((n = s.Read(tmp, 0, tmp.Length)) > 0)
                {
                    ms.Write(tmp, 0, n);
                    total += n;
                    if (passo != null && total - ultimo > 262144) { ultimo = total; passo(total); }
                }
                return ms.ToArray();
            }
        }
    }
}
