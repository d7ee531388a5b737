// Stand-in for System.Management.Automation, PowerShell's hosting assembly, which has no build that
// runs under Mono. It holds only what Automation/ScriptExecutor calls and hands the work on to real
// PowerShell: pwsh, found on PATH. Lines on pwsh's standard output become output objects, lines on
// its standard error become error records.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private readonly StringBuilder scripts = new StringBuilder();
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public bool HadErrors { get; private set; }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            this.scripts.AppendLine(script);
            return this;
        }

        public PowerShell AddParameters(IDictionary parameters)
        {
            foreach (DictionaryEntry parameter in parameters)
            {
                // Each value is turned into a string and later passed as quoted text, so the
                // script always receives strings, while real PowerShell binds the value objects
                // themselves.
                this.parameters[parameter.Key.ToString()] = Convert.ToString(parameter.Value);
            }

            return this;
        }

        /// <summary>
        /// Runs the script text as a script block in pwsh -NoProfile -NonInteractive, with the
        /// parameters splatted by name, so they bind to its param block.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            var wrapper = new StringBuilder("$parameters = @{}").AppendLine();
            foreach (var parameter in this.parameters)
            {
                wrapper.AppendLine($"$parameters['{Quote(parameter.Key)}'] = '{Quote(parameter.Value)}'");
            }

            wrapper.AppendLine("& {").Append(this.scripts).AppendLine("} @parameters");
            var wrapperPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps1");
            File.WriteAllText(wrapperPath, wrapper.ToString());
            var output = new Collection<PSObject>();
            var startInfo = new ProcessStartInfo("pwsh", $"-NoProfile -NonInteractive -File \"{wrapperPath}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            startInfo.EnvironmentVariables["NO_COLOR"] = "1";
            try
            {
                using (var process = new Process { StartInfo = startInfo })
                {
                    process.OutputDataReceived += (sender, e) => { if (e.Data != null) output.Add(new PSObject(e.Data)); };
                    process.ErrorDataReceived += (sender, e) => { if (e.Data != null) this.Streams.Error.Add(new ErrorRecord(e.Data)); };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    // Unlike real PowerShell, a non-zero exit code from pwsh also sets HadErrors,
                    // even when no error record was collected.
                    this.HadErrors = this.Streams.Error.Count > 0 || process.ExitCode != 0;
                }
            }
            finally
            {
                File.Delete(wrapperPath);
            }

            return output;
        }

        /// <summary>
        /// Empty here, while the real Dispose releases the runspace the instance uses.
        /// </summary>
        public void Dispose()
        {
        }

        private static string Quote(string text)
        {
            return text.Replace("'", "''");
        }
    }

    public sealed class PSDataStreams
    {
        /// <summary>
        /// This stream and Warning are never filled in this stub, while real PowerShell collects
        /// warning and information records in them.
        /// </summary>
        public Collection<InformationRecord> Information { get; } = new Collection<InformationRecord>();

        public Collection<WarningRecord> Warning { get; } = new Collection<WarningRecord>();

        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    public class PSObject
    {
        private readonly object baseObject;

        public PSObject(object baseObject)
        {
            this.baseObject = baseObject;
        }

        public override string ToString()
        {
            return this.baseObject.ToString();
        }
    }

    public class InformationRecord
    {
    }

    public class WarningRecord
    {
    }

    public class ErrorRecord
    {
        private readonly string message;

        public ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return this.message;
        }
    }
}
