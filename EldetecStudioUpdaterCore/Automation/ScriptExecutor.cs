/*
 * Runs a PowerShell script file with named string parameters and reports success as the absence of
 * errors. RunScript logs each parameter, loads the script text and invokes it in a fresh
 * PowerShell instance. LogResults then writes the output objects and the information, warning and
 * error streams, all before the instance is disposed.
 */
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using NLog;

namespace Eldetec.StudioUpdater.Core.Automation
{
    public static class ScriptExecutor
    {
        /// <summary>
        /// Returns true only when the run wrote no error records; a missing script file throws from
        /// File.ReadAllText before anything is invoked.
        /// </summary>
        public static bool RunScript(string scriptPath, Dictionary<string, string> parameters, ILogger logger)
        {
            using (PowerShell powerShellInstance = PowerShell.Create())
            {   
                logger.Info($"---- Started script execution ----");
                logger.Info($"---- Script parameters ----");
                foreach (var parameter in parameters)
                {
                    logger.Info($"Script parameter: key - {parameter.Key}, value - {parameter.Value}");
                }

                var script = File.ReadAllText(scriptPath);
         
                powerShellInstance.AddScript(script);
                // Each dictionary key is passed as a named parameter with its value as the
                // argument, so it binds to the script parameter of the same name.
                powerShellInstance.AddParameters(parameters);
                var result = powerShellInstance.Invoke();
                LogResults(logger, result, powerShellInstance);
                // HadErrors is also set by non-terminating errors, so a script that runs to the
                // end but writes to the error stream still yields false.
                return !powerShellInstance.HadErrors;
            }
        }

        private static void LogResults(ILogger logger, IEnumerable<PSObject> result, PowerShell powerShellInstance)
        {
            logger.Info($"---- Script execution output ----");
            foreach (PSObject outputLine in result)
            {
                if (outputLine != null)
                {
                    logger.Info(outputLine);
                }
            }

            // All streams, errors included, are written at Info level; an empty stream logs a
            // single placeholder line instead.
            if (powerShellInstance.Streams.Information.Count > 0)
            {
                foreach (InformationRecord outputLine in powerShellInstance.Streams.Information)
                {
                    logger.Info($"script execution info - {outputLine}");
                }
            }
            else
            {
                logger.Info($"No info messages");
            }

            if (powerShellInstance.Streams.Warning.Count > 0)
            {
                foreach (WarningRecord outputLine in powerShellInstance.Streams.Warning)
                {
                    logger.Info($"script execution warning - {outputLine}");
                }
            }
            else
            {
                logger.Info($"No warning messages");
            }

            if (powerShellInstance.Streams.Error.Count > 0)
            {
                foreach (ErrorRecord outputLine in powerShellInstance.Streams.Error)
                {
                    logger.Info($"script execution error - {outputLine}");
                }
            }
            else
            {
                logger.Info($"No error messages");
            }
        }
    }
}
