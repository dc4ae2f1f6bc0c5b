/*
 * Turns each "--name value" argument pair into an options dictionary and passes it to
 * InstallDiagnostics.Run. It returns exit code 0 on success and exit code 1 when Run throws an
 * ArgumentException.
 */
using System;
using System.Collections.Generic;

public static class Program
{
    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var index = 0; index < args.Length; index++)
        {
            if (!args[index].StartsWith("--", StringComparison.Ordinal))
            {
                // An argument that does not start with "--" and does not follow a flag is skipped.
                continue;
            }
            // A flag followed by another flag, or by nothing, gets an empty string, so
            // "--write-message-next-to-report --report-path x" stores "" for the first flag. A
            // repeated flag keeps its last value.
            var hasValue = index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal);
            options[args[index].Substring(2)] = hasValue ? args[++index] : "";
        }
        try
        {
            InstallDiagnostics.Run(options);
            return 0;
        }
        catch (ArgumentException error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
