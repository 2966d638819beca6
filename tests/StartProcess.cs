using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TAKSuccessor.Tests
{
    /// <summary>A start program in a child process, fed on its input: a data folder of its own
    /// (deleted at the end) and the settings given.</summary>
    sealed class StartProcess : IDisposable
    {
        readonly Process p;
        public readonly string Data = Path.Combine(Path.GetTempPath(), "tak-proc-" + Path.GetRandomFileName());
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly List<string> Log = new List<string>();
        int mark;

        public StartProcess(IDictionary<string, string> settings, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TAKHost.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["STANDIN_DATA"] = Data;
            foreach (var s in settings ?? new Dictionary<string, string>()) psi.Environment[s.Key] = s.Value;
            p = Process.Start(psi);
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            p.BeginOutputReadLine();
        }

        /// <summary>A click in the middle of a box of the 640x480 menu layout.</summary>
        public static string At(float x, float y, float w, float h) =>
            string.Format(CultureInfo.InvariantCulture, "click {0:0} {1:0}", 160 + 1.5f * (x + w / 2), 1.5f * (y + h / 2));

        /// <summary>Runs the commands; returns what they printed, up to the start's answer to
        /// an unknown word sent after them.</summary>
        public List<string> Do(params string[] commands)
        {
            string end = "unknown command: mark" + ++mark;
            foreach (var c in commands) p.StandardInput.WriteLine(c);
            p.StandardInput.WriteLine("mark" + mark);
            var got = new List<string>();
            while (lines.TryTake(out var l, 60000)) { Log.Add(l); if (l == end) return got; got.Add(l); }
            throw new TimeoutException("the start stopped answering:\n" + string.Join("\n", Log));
        }

        public bool Said(string s) => Log.Any(l => l.Contains(s));

        public void Dispose()
        {
            try { p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { }
            p.Dispose();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
