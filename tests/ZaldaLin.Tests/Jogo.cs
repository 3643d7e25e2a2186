using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// as janelas têm todas o mesmo nome: uma por vez
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldaLin.Tests
{
    /// <summary>
    /// O ZaldaLin.exe rodando no mono, com uma pasta de dados só sua: escreve
    /// o que a página faz e lê o que a página mostra.
    /// </summary>
    internal sealed class Jogo : IDisposable
    {
        public static readonly string PastaExe = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A fresh folder per instance, so tests share no data.
        /// </summary>
        public readonly string Dados = Path.Combine(Path.GetTempPath(), "zaldalin-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Vistas = new List<string>();
        private readonly BlockingCollection<string> linhas = new BlockingCollection<string>();
        private Process processo;

        public Jogo() { Directory.CreateDirectory(Dados); }

        public void Abrir(string servidor = null)
        {
            ProcessStartInfo i = new ProcessStartInfo("mono", "\"" + Path.Combine(PastaExe, "ZaldaLin.exe") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            i.EnvironmentVariables["FAZENDA_DADOS"] = Dados;
            if (servidor != null) i.EnvironmentVariables["FAZENDA_BASE"] = servidor;
            processo = Process.Start(i);
            // The handler is attached before BeginOutputReadLine, so no line is missed. Null Data
            // marks the end of output.
            processo.OutputDataReceived += (o, a) => { if (a.Data != null) linhas.Add(a.Data); };
            processo.BeginOutputReadLine();
        }

        public void Escrever(string linha)
        {
            processo.StandardInput.WriteLine(linha);
            processo.StandardInput.Flush();
        }

        /// <summary>A próxima linha que começa assim; as de antes ficam em Vistas.</summary>
        public string Esperar(string comeco, int ms = 20000)
        {
            // Lines taken before the match stay consumed. ms bounds each wait for one line, not
            // the whole search. An empty prefix takes the next line.
            string l;
            while (linhas.TryTake(out l, ms))
            {
                Vistas.Add(l);
                if (l.StartsWith(comeco)) return l;
            }
            throw new Xunit.Sdk.XunitException("não veio \"" + comeco + "\"; veio:\n" + string.Join("\n", Vistas));
        }

        public bool Saiu(int ms) { return processo.WaitForExit(ms); }

        public void Dispose()
        {
            // Errors are ignored, including when Abrir was never called.
            try { if (!processo.HasExited) processo.Kill(); processo.WaitForExit(5000); } catch { }
            try { Directory.Delete(Dados, true); } catch { }
        }

        /// <summary>Roda um programa do X e devolve o que ele escreveu.</summary>
        public static string X(string programa, string argumentos)
        {
            ProcessStartInfo i = new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(i))
            {
                // Output is read before WaitForExit so a full pipe cannot block the child.
                string saida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return saida;
            }
        }

        /// <summary>Espera até que a condição valha, no máximo 10 s.</summary>
        public static bool Ate(Func<bool> condicao)
        {
            Stopwatch relogio = Stopwatch.StartNew();
            while (!condicao())
            {
                if (relogio.ElapsedMilliseconds > 10000) return false;
                System.Threading.Thread.Sleep(200);
            }
            return true;
        }
    }
}
