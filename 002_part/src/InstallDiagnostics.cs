/*
 * Command-line helper for an installer's cleanup diagnostics, with two actions that share one JSON
 * report file. The record action loads that report or starts a default one, merges in an error
 * source, exit code, captured tool output, a failed operation and the move-back state, then
 * rewrites it. The finalize action reads the same report, can mark it recovered, writes a
 * persistent UTF-8 log that bundles the report with sibling attempt files, and builds a localized
 * notice for the user. A missing or corrupt report is read as null rather than failing. Every file
 * write is wrapped so that a failure is only printed to standard error. JSON is parsed with
 * JavaScriptSerializer and written back by a small hand-written indenting printer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class InstallDiagnostics
{
    /// <summary>
    /// Shared serializer used both to parse reports and to escape single strings for the pretty
    /// printer; its parser returns Dictionary&lt;string, object&gt; for JSON objects, which
    /// ReadReport and Field rely on.
    /// </summary>
    private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

    /// <summary>
    /// The action option is mandatory and must be exactly record or finalize, compared
    /// case-sensitively; anything else throws. Console output is switched to UTF-16 first, so a
    /// notice that Finalize prints to standard output uses the same encoding as the notice file it
    /// otherwise writes.
    /// </summary>
    public static void Run(Dictionary<string, string> options)
    {
        Console.OutputEncoding = Encoding.Unicode;
        string action = Required(options, "action");
        switch (action)
        {
            case "record":
                Record(options);
                break;
            case "finalize":
                Finalize(options);
                break;
            default:
                throw new ArgumentException("Unknown diagnostics action: " + action);
        }
    }

    /// <summary>
    /// Throws ArgumentException naming the option with a -- prefix; for example, a missing action
    /// gives "Missing --action.".
    /// </summary>
    private static string Required(Dictionary<string, string> options, string name)
    {
        string value;
        // An empty value counts as missing.
        if (!options.TryGetValue(name, out value) || value.Length == 0)
            throw new ArgumentException("Missing --" + name + ".");
        return value;
    }

    /// <summary>
    /// Unlike Required, an option that is present with an empty value returns that empty string,
    /// not the fallback, so callers recheck with IsNullOrEmpty wherever empty must mean absent.
    /// </summary>
    private static string Optional(
        Dictionary<string, string> options,
        string name,
        string fallback = null
    )
    {
        string value;
        return options.TryGetValue(name, out value) ? value : fallback;
    }

    /// <summary>
    /// Returns null for an empty path, a missing file, JSON whose top level is not an object, and
    /// any read or parse error, so callers treat null as "no report".
    /// </summary>
    private static Dictionary<string, object> ReadReport(string path)
    {
        if (String.IsNullOrEmpty(path) || !File.Exists(path))
            return null;
        try
        {
            object value = Serializer.DeserializeObject(File.ReadAllText(path));
            Dictionary<string, object> report = value as Dictionary<string, object>;
            // A top-level JSON array or scalar is thrown here so the catch below logs it and
            // returns null, like any other unreadable file.
            if (report == null)
                throw new InvalidDataException("Expected a JSON object: " + path);
            return report;
        }
        catch (Exception ex)
        {
            // A corrupt/empty record must never block every later phase.
            Console.Error.WriteLine("Could not read cleanup diagnostic: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Null-tolerant lookup: a null dictionary, such as a report ReadReport could not load, and a
    /// missing key both give null, so Finalize can probe fields without checking the report first.
    /// </summary>
    private static object Field(Dictionary<string, object> values, string name)
    {
        object value;
        return values != null && values.TryGetValue(name, out value) ? value : null;
    }

    private static void Set(Dictionary<string, object> values, string name, object value)
    {
        values[name] = value;
    }

    /// <summary>
    /// Uses the invariant culture, so a number read from JSON such as 1.5 is never written with a
    /// locale's decimal comma; null becomes the empty string and bools become True or False.
    /// </summary>
    private static string Text(object value)
    {
        if (value == null) return "";
        if (value is bool) return ((bool)value) ? "True" : "False";
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null, false, the empty string and any value whose text parses as numeric zero are false.
    /// Non-empty strings are true even when they read "0" or "false", because the string branch
    /// returns before any parsing. Other objects, such as a dictionary, are false because their
    /// text does not parse as a number.
    /// </summary>
    private static bool Truthy(object value)
    {
        if (value == null) return false;
        if (value is bool) return (bool)value;
        if (value is string) return ((string)value).Length > 0;
        decimal number;
        return decimal.TryParse(
                Text(value),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out number
            )
            && number != 0;
    }

    /// <summary>
    /// Case-insensitive, so "Failed" and "failed" both match; null never matches, not even an empty
    /// expected string.
    /// </summary>
    private static bool EqualsText(object value, string expected)
    {
        return value != null
            && String.Equals(Text(value), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares through decimal parsing of the text, so an int 5, a long 5 or the string "5.0" all
    /// equal 5; null and non-numeric values are never equal.
    /// </summary>
    private static bool NumberEquals(object value, long expected)
    {
        decimal number;
        return value != null
            && decimal.TryParse(
                Text(value),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out number
            )
            && number == expected;
    }

    /// <summary>
    /// Parses an option as a non-negative long and boxes it: "5" gives 5L, while an empty value,
    /// "abc" and "-1" all give null.
    /// </summary>
    private static object NumberOrNull(string value)
    {
        long number;
        return String.IsNullOrEmpty(value)
            || !long.TryParse(value, out number)
            || number < 0
                ? (object)null
                : number;
    }

    private static IEnumerable<object> Items(object value)
    {
        // Strings and non-enumerable values yield no items.
        IEnumerable items = value as IEnumerable;
        // Dictionaries are IEnumerable too, so passing one yields its entries; AppendPrettyJson
        // tests for IDictionary first for that reason.
        if (items != null && !(value is String))
            foreach (object item in items)
                yield return item;
    }

    /// <summary>
    /// Always returns a new list, so callers can append to it and store ToArray() back without
    /// altering the array held in the report; a missing field gives an empty list.
    /// </summary>
    private static List<object> ArrayValue(object value)
    {
        return value == null ? new List<object>() : Items(value).ToList();
    }

    /// <summary>
    /// Overwrites the report as UTF-8 without a byte-order mark, in the indented layout that
    /// PrettyJson produces.
    /// </summary>
    private static void WriteReport(string path, Dictionary<string, object> report)
    {
        File.WriteAllText(path, PrettyJson(report), new UTF8Encoding(false));
    }

    /// <summary>
    /// Renders a value as indented JSON.
    /// </summary>
    private static string PrettyJson(object value)
    {
        StringBuilder output = new StringBuilder();
        AppendPrettyJson(output, value, 0);
        return output.ToString();
    }

    /// <summary>
    /// Recursive printer. Strings and dictionary keys are escaped by the serializer, bools and null
    /// become JSON literals, dictionaries become objects and other enumerables become arrays. Each
    /// nested level is indented four more spaces, with CRLF line breaks, and keys keep the
    /// dictionary's enumeration order.
    /// </summary>
    private static void AppendPrettyJson(StringBuilder output, object value, int indent)
    {
        if (value == null)
        {
            output.Append("null");
            return;
        }
        if (value is string)
        {
            output.Append(Serializer.Serialize((string)value));
            return;
        }
        if (value is bool)
        {
            output.Append(((bool)value) ? "true" : "false");
            return;
        }

        // Checked before IEnumerable because a dictionary is also enumerable and would otherwise
        // print as an array of entries.
        IDictionary dictionary = value as IDictionary;
        if (dictionary != null)
        {
            if (dictionary.Count == 0)
            {
                output.Append("{}");
                return;
            }
            output.Append("{\r\n");
            // Entries are buffered first so the loop knows which one is last and leaves off its
            // trailing comma.
            List<DictionaryEntry> entries = new List<DictionaryEntry>();
            IDictionaryEnumerator enumerator = dictionary.GetEnumerator();
            while (enumerator.MoveNext())
                entries.Add(enumerator.Entry);
            for (int i = 0; i < entries.Count; i++)
            {
                output.Append(new string(' ', (indent + 1) * 4));
                output.Append(Serializer.Serialize(
                    Convert.ToString(entries[i].Key, CultureInfo.InvariantCulture)
                ));
                output.Append(":  ");
                AppendPrettyJson(output, entries[i].Value, indent + 1);
                if (i + 1 < entries.Count) output.Append(",");
                output.Append("\r\n");
            }
            output.Append(new string(' ', indent * 4));
            output.Append("}");
            return;
        }

        if (value is IEnumerable)
        {
            List<object> items = Items(value).ToList();
            if (items.Count == 0)
            {
                output.Append("[]");
                return;
            }
            output.Append("[\r\n");
            for (int i = 0; i < items.Count; i++)
            {
                output.Append(new string(' ', (indent + 1) * 4));
                AppendPrettyJson(output, items[i], indent + 1);
                if (i + 1 < items.Count) output.Append(",");
                output.Append("\r\n");
            }
            output.Append(new string(' ', indent * 4));
            output.Append("]");
            return;
        }

        // Numbers and other IFormattable values print unquoted with invariant formatting, so a
        // decimal 1.5 prints as 1.5 in every culture; any other value is printed as its quoted
        // string text.
        IFormattable formattable = value as IFormattable;
        output.Append(formattable == null
            ? Serializer.Serialize(Convert.ToString(value, CultureInfo.InvariantCulture))
            : formattable.ToString(null, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Merges one event into the report file. Because an existing report is read first, repeated
    /// calls build up state, and later calls overwrite single fields. When report-path is empty the
    /// report is still built but never saved.
    /// </summary>
    private static void Record(Dictionary<string, string> options)
    {
        string reportPath = Optional(options, "report-path");
        Dictionary<string, object> report = ReadReport(reportPath);
        try
        {
            // A new report starts as failed, with every recovery step unknown and an empty errors
            // array. Finalize reads these defaults: for example, fileMoveBack "unknown" makes it
            // say that restoration could not be confirmed.
            if (report == null)
            {
                report = new Dictionary<string, object>();
                Set(report, "timestamp", DateTime.UtcNow.ToString("o"));
                Set(report, "phase", Optional(options, "phase", "remove-old-program-files"));
                Set(report, "status", "failed");
                Set(report, "deletionCancellation", "unknown");
                Set(report, "attributeRestoration", "unknown");
                Set(report, "fileMoveBack", "unknown");
                Set(report, "errors", new object[0]);
            }

            // The default phase never overwrites a stored one, so a later call without --phase
            // cannot reset a phase recorded by an earlier call.
            string phase = Optional(options, "phase", "remove-old-program-files");
            if (phase != "remove-old-program-files")
                Set(report, "phase", phase);

            // error-source, when present, classifies a failure.
            string errorSource = Optional(options, "error-source");
            if (!String.IsNullOrEmpty(errorSource))
            {
                // A PowerShell extractor failure never overwrites an error
                // source that was already recorded.
                if (errorSource != "powershell-extractor" ||
                    !Truthy(Field(report, "errorSource")))
                    Set(report, "errorSource", errorSource);
                // The exit code and its source are written for every classified failure, even when
                // errorSource itself was kept; an absent exit-code option stores null.
                Set(report, "exitCode", Optional(options, "exit-code"));
                Set(report, "exitCodeSource", errorSource);
                // Any classified failure marks the installation incomplete; only Finalize with
                // outcome recovered sets it back to false.
                Set(report, "installationIncomplete", true);
                // The correlation id is created once and kept across calls, so Finalize can name
                // the log after the first failing attempt.
                if (!report.ContainsKey("diagnosticId"))
                    Set(report, "diagnosticId", Guid.NewGuid().ToString("N"));
            }

            string outputPath = Optional(options, "output-path");
            if (!String.IsNullOrEmpty(outputPath) && File.Exists(outputPath))
            {
                // Captured output is decoded as UTF-16 and replaces any output stored earlier.
                string captured = File.ReadAllText(outputPath, Encoding.Unicode);
                Set(report, "output", captured);
                // For robocopy output, each line that holds an eight-hex-digit code in parentheses
                // followed by a drive-letter path becomes one structured error; group 1 is the hex
                // code and group 2 runs from the path to the end of the line. For example, a line
                // containing (0x00000020) and then C:\app\x.dll gives windowsErrorCode 32 and path
                // C:\app\x.dll.
                if (errorSource == "robocopy")
                {
                    List<object> parsed = new List<object>();
                    Regex regex = new Regex(@"(?m)^.*\(0x([0-9A-Fa-f]{8})\)[^\r\n]*?([A-Za-z]:\\[^\r\n]+)");
                    foreach (Match match in regex.Matches(captured))
                    {
                        Dictionary<string, object> entry = new Dictionary<string, object>();
                        Set(entry, "operation", "copy-payload-entry");
                        Set(entry, "path", match.Groups[2].Value.TrimEnd());
                        Set(entry, "errorSource", "robocopy-reported-win32");
                        Set(entry, "windowsErrorCode", Convert.ToUInt32(match.Groups[1].Value, 16));
                        Set(entry, "nativeErrorCode", null);
                        Set(entry, "message", match.Value);
                        parsed.Add(entry);
                    }
                    // The parsed list replaces the whole errors array, dropping earlier entries,
                    // even when no line matched.
                    Set(report, "errors", parsed.ToArray());
                }
            }

            // An operation option describes one failed step; its message comes from Win32Exception
            // when a native code is given, and from fixed text otherwise.
            string operation = Optional(options, "operation");
            if (!String.IsNullOrEmpty(operation))
            {
                object nativeCode = NumberOrNull(Optional(options, "native-error-code"));
                Dictionary<string, object> error = new Dictionary<string, object>();
                Set(error, "operation", operation);
                Set(error, "path", Optional(options, "failed-path"));
                Set(error, "exceptionType", null);
                Set(error, "hresult", null);
                Set(error, "nativeErrorCode", nativeCode);
                Set(
                    error,
                    "message",
                    nativeCode == null
                        ? "NSIS reported a failed operation; native error unavailable."
                        : new Win32Exception(Convert.ToInt32(nativeCode)).Message
                );

                // While move-back is unknown, the failure is appended to errors. Once a move-back
                // state is supplied, the same error is instead stored alone as moveBackError,
                // replacing any earlier one.
                if (Optional(options, "move-back", "unknown") == "unknown")
                {
                    List<object> errors = ArrayValue(Field(report, "errors"));
                    errors.Add(error);
                    Set(report, "errors", errors.ToArray());
                }
                else
                {
                    Set(report, "moveBackError", error);
                }
            }

            // Only an explicit move-back value updates fileMoveBack, so calls that leave it
            // unknown keep the state recorded earlier.
            string moveBack = Optional(options, "move-back", "unknown");
            if (moveBack != "unknown")
                Set(report, "fileMoveBack", moveBack);

            if (!String.IsNullOrEmpty(reportPath))
                WriteReport(reportPath, report);
        }
        catch (Exception ex)
        {
            // Never let the transient temp file turn the call itself into an error.
            Console.Error.WriteLine("Could not save cleanup diagnostic: " + ex.Message);
        }
    }

    /// <summary>
    /// Works in three stages, each of which still runs if the one before it failed: optionally mark
    /// the report recovered, write the persistent log, then compose and emit the notice. The report
    /// may be null throughout; Field and Truthy then give empty values, and the notice falls back
    /// to option values.
    /// </summary>
    private static void Finalize(Dictionary<string, string> options)
    {
        string reportPath = Optional(options, "report-path");
        Dictionary<string, object> report = ReadReport(reportPath);
        string outcome = Optional(options, "outcome", "failed");
        // Only an explicit outcome of recovered rewrites the report; the default outcome is
        // failed, and a missing report is never created here.
        if (report != null && outcome == "recovered")
        {
            Set(report, "finalOutcome", "recovered");
            Set(report, "installationIncomplete", false);
            Set(report, "status", "recovered");
            try
            {
                if (!String.IsNullOrEmpty(reportPath))
                    WriteReport(reportPath, report);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(
                    "Could not update recovered installer diagnostic: " + ex.Message
                );
            }
        }

        string persistentLog = null;
        try
        {
            // Defaults to a logs folder under the user's local application data.
            string logDirectory = Optional(options, "log-directory");
            if (String.IsNullOrEmpty(logDirectory))
                logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Open-Science\\logs\\installer"
                );
            Directory.CreateDirectory(logDirectory);

            // Reuse the failed attempt's correlation id, or mint one.
            string diagnosticId = Text(Field(report, "diagnosticId"));
            // A stored id is reused only if it is exactly 32 lowercase hex digits, the Guid "N"
            // format that Record writes. Anything else, including a missing report, gets a new id,
            // so the log file name never takes arbitrary text from the report.
            if (!Regex.IsMatch(diagnosticId, "^[a-f0-9]{32}$"))
                diagnosticId = Guid.NewGuid().ToString("N");
            string logFile = Path.Combine(logDirectory, "install-failure-" + diagnosticId + ".log");
            string appVersion = Optional(options, "app-version", "unknown");
            string productName = Optional(options, "product-name", "Open-Science");
            string phase = Optional(options, "phase", "remove-old-program-files");
            string logExitCode = Optional(options, "exit-code");
            string logContent = productName + " installer diagnostic\r\n" +
                "version=" + appVersion + "\r\n" +
                "time=" + DateTime.UtcNow.ToString("o") + "\r\n" +
                "phase=" + phase + "\r\n" +
                "exitCode=" + logExitCode + "\r\n" +
                "outcome=" + outcome + "\r\n" +
                "installPath=" + Optional(options, "install-path") + "\r\n" +
                "finalReport=" + reportPath + "\r\n";
            string cleanupExit = Optional(options, "cleanup-exit-code");
            if (!String.IsNullOrEmpty(cleanupExit))
                logContent += "temporaryCleanupExitCode=" + cleanupExit + "\r\n";

            string reportsDirectory = Optional(options, "reports-directory");
            if (!String.IsNullOrEmpty(reportsDirectory) && Directory.Exists(reportsDirectory))
            {
                // Attempt reports are appended in ordinal file-name order, each under its own
                // header line.
                foreach (string attempt in Directory.GetFiles(reportsDirectory, "cleanup-attempt-*.json")
                    .OrderBy(file => file, StringComparer.Ordinal))
                {
                    logContent += "\r\n--- " + Path.GetFileName(attempt) + " ---\r\n" +
                        File.ReadAllText(attempt) + "\r\n";
                }
            }
            // The final report is appended as JSON only when it is not already one of the attempt
            // files included above: that is, when no reports directory is given, or the report's
            // folder or name pattern differs. This keeps the same file from appearing twice.
            if (report != null && (
                String.IsNullOrEmpty(reportsDirectory) ||
                !String.Equals(
                    Path.GetDirectoryName(reportPath),
                    reportsDirectory,
                    StringComparison.OrdinalIgnoreCase
                ) ||
                !Path.GetFileName(reportPath).StartsWith(
                    "cleanup-attempt-",
                    StringComparison.OrdinalIgnoreCase
                ) ||
                !Path.GetFileName(reportPath).EndsWith(
                    ".json",
                    StringComparison.OrdinalIgnoreCase
                )
            ))
            {
                logContent += PrettyJson(report);
            }
            if (report == null)
                logContent += "\r\nFinal child report missing or unreadable. Recovery state unknown.\r\n";

            string cleanupReport = Optional(options, "cleanup-report-path");
            if (!String.IsNullOrEmpty(cleanupReport) && File.Exists(cleanupReport))
                logContent += "\r\n--- Temporary payload cleanup (independent of original failure) ---\r\n" +
                    File.ReadAllText(cleanupReport) + "\r\n";
            string cleanupOutput = Optional(options, "cleanup-output-path");
            if (!String.IsNullOrEmpty(cleanupOutput) && File.Exists(cleanupOutput))
                logContent += "\r\n--- Temporary payload cleanup output ---\r\n" +
                    File.ReadAllText(cleanupOutput, Encoding.Unicode) + "\r\n";

            // persistentLog stays null unless the file exists after writing, and the notice then
            // says the diagnostic could not be saved.
            File.WriteAllText(logFile, logContent, new UTF8Encoding(false));
            if (File.Exists(logFile))
                persistentLog = logFile;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Could not save persistent installer diagnostic: " + ex.Message);
        }

        // Only dictionary entries with a truthy operation count as errors; the first one supplies
        // the path and native code shown to the user.
        List<Dictionary<string, object>> errors = new List<Dictionary<string, object>>();
        foreach (object item in ArrayValue(Field(report, "errors")))
        {
            Dictionary<string, object> entry = item as Dictionary<string, object>;
            if (entry != null && Truthy(Field(entry, "operation")))
                errors.Add(entry);
        }

        Dictionary<string, object> first = errors.FirstOrDefault();
        string path = first == null ? null : Text(Field(first, "path"));
        // Only the file name is shown. Names over 80 characters are cut to 77 characters plus
        // "...", giving exactly 80.
        if (!String.IsNullOrEmpty(path))
            path = Path.GetFileName(path);
        if (path != null && path.Length > 80)
            path = path.Substring(0, 77) + "...";

        // Any of the three recovery steps recorded as failed counts as interrupted; a missing
        // report counts only as unconfirmed, through moveBackUnknown.
        bool actualCleanupInterrupted = report != null && (
            EqualsText(Field(report, "deletionCancellation"), "failed") ||
            EqualsText(Field(report, "attributeRestoration"), "failed") ||
            EqualsText(Field(report, "fileMoveBack"), "failed")
        );
        bool moveBackUnknown = report == null ||
            EqualsText(Field(report, "fileMoveBack"), "unknown");
        object nativeErrorCode = first == null ? null : Field(first, "nativeErrorCode");

        // When the report has no error source, the default old-file removal phase is attributed to
        // the uninstaller and any other phase to the installer. The exit code likewise prefers the
        // report and then the option; because Record stores it as a string, a recorded "0" still
        // counts as present.
        string errorSource = Truthy(Field(report, "errorSource"))
            ? Text(Field(report, "errorSource"))
            : (Optional(options, "phase", "remove-old-program-files") == "remove-old-program-files"
                ? "uninstaller" : "installer");
        string exitCode = Truthy(Field(report, "exitCode"))
            ? Text(Field(report, "exitCode")) : Optional(options, "exit-code");
        // For 7za failures, prefer a structured toolFailures[] entry with the
        // same error source and a tool exit code. No match keeps the values above.
        if (report != null && errorSource == "7za")
        {
            foreach (object failure in ArrayValue(Field(report, "toolFailures")))
            {
                Dictionary<string, object> toolFailure = failure as Dictionary<string, object>;
                if (toolFailure != null && EqualsText(Field(toolFailure, "errorSource"), errorSource)
                    && Field(toolFailure, "toolExitCode") != null)
                {
                    errorSource = Text(Field(toolFailure, "errorSource"));
                    exitCode = Text(Field(toolFailure, "toolExitCode"));
                    break;
                }
            }
        }
        // The language is a numeric locale id: 2052 and 1028 select the two Chinese text sets, and
        // any other value, including the default, keeps English.
        string language = Optional(options, "language", "1033");
        string sourceLine = "";
        // The source line is built only when an exit code is known.
        if (!String.IsNullOrEmpty(exitCode)) {
            if (language == "2052")
                sourceLine = "错误来源：" + errorSource + "；结果：" + exitCode + "。";
            else if (language == "1028")
                sourceLine = "錯誤來源：" + errorSource + "；結果：" + exitCode + "。";
            else
                sourceLine = "Error source: " + errorSource + "; result: " + exitCode + ".";
        }

        string title = ProductTitle(options) + " could not finish updating.";
        string reason = "Windows could not remove the old application files.";
        string action = "Check the reported path, available disk space and security software records, then run the official installer again.";

        // Native codes 32 and 33 give the file-in-use text and 5 gives the access-denied text; any
        // other code keeps the generic removal message.
        if (NumberEquals(nativeErrorCode, 32) || NumberEquals(nativeErrorCode, 33))
        {
            reason = "An application file is in use.";
            action = "Close tasks using this file and run the installer again. If it persists, restart Windows and retry.";
        }
        else if (NumberEquals(nativeErrorCode, 5))
        {
            reason = "Windows denied access to an application file.";
            action = "Check access permissions and security software records. Use administrator access only if this installation folder requires it.";
        }

        string cleanupState = "";
        // The cleanup state overrides the action chosen above, and an interrupted restore takes
        // precedence over an unconfirmed one.
        if (actualCleanupInterrupted)
        {
            cleanupState = "Old files were not fully restored.";
            action = "Keep the diagnostic and remaining temporary files, and contact support. The application may not start.";
        }
        else if (moveBackUnknown)
        {
            cleanupState = "Restoration of old files could not be confirmed.";
            action = "Keep the diagnostic and remaining temporary files, and contact support before removing them.";
        }

        string logLine = persistentLog == null
            ? "The diagnostic could not be saved."
            : "Diagnostic: " + persistentLog;

        // Each Chinese branch repeats the same selection and replaces title, reason, action, state
        // and log line; the source line was already localized above.
        if (language == "2052")
        {
            title = ProductTitle(options) + " 未能完成更新。";
            reason = "Windows 无法清理旧应用文件。";
            action = "请检查所报路径、磁盘空间和安全软件记录，然后重新运行官方安装包。";
            if (NumberEquals(nativeErrorCode, 32) || NumberEquals(nativeErrorCode, 33))
            {
                reason = "应用文件正在被占用。";
                action = "请关闭使用此文件的任务后重新运行安装包。若仍失败，请重启 Windows 后重试。";
            }
            else if (NumberEquals(nativeErrorCode, 5))
            {
                reason = "Windows 拒绝访问应用文件。";
                action = "请检查访问权限及安全软件记录。仅在安装目录需要管理员权限时，以管理员身份运行。";
            }
            if (actualCleanupInterrupted)
            {
                cleanupState = "旧应用文件未能完整恢复。";
                action = "请保留诊断和剩余暂存文件，并联系支持。应用可能无法启动。";
            }
            else if (moveBackUnknown)
            {
                cleanupState = "无法确认旧应用文件是否已恢复。";
                action = "请保留诊断和剩余暂存文件，联系支持后再处理。";
            }
            logLine = persistentLog == null ? "诊断未能保存。" : "诊断文件：" + persistentLog;
        }
        else if (language == "1028")
        {
            title = ProductTitle(options) + " 未能完成更新。";
            reason = "Windows 無法清理舊應用程式檔案。";
            action = "請檢查所報路徑、磁碟空間和安全軟體記錄，然後重新執行官方安裝程式。";
            if (NumberEquals(nativeErrorCode, 32) || NumberEquals(nativeErrorCode, 33))
            {
                reason = "應用程式檔案正在使用中。";
                action = "請關閉使用此檔案的工作後重新執行安裝程式。若仍失敗，請重新啟動 Windows 後再試。";
            }
            else if (NumberEquals(nativeErrorCode, 5))
            {
                reason = "Windows 拒絕存取應用程式檔案。";
                action = "請檢查存取權限及安全軟體記錄。僅在安裝目錄需要管理員權限時，以管理員身分執行。";
            }
            if (actualCleanupInterrupted)
            {
                cleanupState = "舊應用程式檔案未能完整還原。";
                action = "請保留診斷和剩餘暫存檔案，並聯絡支援。應用程式可能無法啟動。";
            }
            else if (moveBackUnknown)
            {
                cleanupState = "無法確認舊應用程式檔案是否已還原。";
                action = "請保留診斷和剩餘暫存檔案，聯絡支援後再處理。";
            }
            logLine = persistentLog == null ? "診斷未能儲存。" : "診斷檔案：" + persistentLog;
        }

        // The tool source line is dropped when the reason already explains the native code (5, 32
        // or 33).
        string raceModelLine = NumberEquals(nativeErrorCode, 5L) ||
            NumberEquals(nativeErrorCode, 32L) || NumberEquals(nativeErrorCode, 33L)
            ? ""
            : sourceLine;

        string cleanupPhase = Optional(options, "phase", "remove-old-program-files");
        List<string> segments = new List<string> { title, cleanupState, reason, raceModelLine, path, action, logLine };
        // Phases that handle new program files or payload staging use their own message set. It
        // replaces reason and action, adds an incomplete-installation state line, and leaves out
        // the old-file cleanup state computed above.
        if (cleanupPhase.EndsWith("-new-program-files", StringComparison.Ordinal) ||
            cleanupPhase == "cleanup-payload-staging")
        {
            // The code comes from the first error that has either a native code or a
            // robocopy-parsed Windows code, preferring the native one within that entry; this
            // entry can differ from the first error used for the path.
            Dictionary<string, object> firstNativeError = errors.FirstOrDefault(error =>
                Field(error, "nativeErrorCode") != null || Field(error, "windowsErrorCode") != null);
            object newFileCode = firstNativeError == null
                ? null : Field(firstNativeError, "nativeErrorCode") ?? Field(firstNativeError, "windowsErrorCode");
            string newFileReason = "";
            // Any phase not matched here, including cleanup-payload-staging and other names ending
            // in -new-program-files, reads as removing temporary payload files.
            string newFilePhase = cleanupPhase == "prepare-new-program-files"
                ? "preparing the new application files"
                : cleanupPhase == "extract-new-program-files"
                ? "extracting the new application files"
                : cleanupPhase == "publish-new-program-files"
                ? "publishing the new application files"
                : cleanupPhase == "copy-new-program-files"
                ? "copying the new application files"
                : "removing the temporary payload files";
            reason = "Failed while " + newFilePhase + ".";
            action = "Check the reported path, available disk space and security software records, then run the same official installer again. If the archive is damaged, download it again from the official source.";
            string stateLine = "Installation is incomplete. The application may not start.";
            if (NumberEquals(newFileCode, 32) || NumberEquals(newFileCode, 33))
            {
                newFileReason = "Windows reports that an application file or directory is in use.";
                action = "Close tasks using this file or directory, then run the same official installer again. If it persists, restart Windows and retry.";
            }
            else if (NumberEquals(newFileCode, 5))
            {
                newFileReason = "Windows denied access to the reported path.";
                action = "Check access permissions and security software records, then run the same official installer again. Use administrator access only if this folder requires it.";
            }
            else if (NumberEquals(newFileCode, 112))
            {
                newFileReason = "Windows reports insufficient disk space.";
                action = "Free space on the installation and temporary-file drives, then run the same official installer again.";
            }
            if (language == "2052")
            {
                newFilePhase = cleanupPhase == "prepare-new-program-files"
                    ? "准备新应用文件"
                    : cleanupPhase == "extract-new-program-files"
                    ? "解压新应用文件"
                    : cleanupPhase == "publish-new-program-files"
                    ? "发布新应用文件"
                    : cleanupPhase == "copy-new-program-files"
                    ? "复制新应用文件"
                    : "清理临时安装文件";
                reason = newFilePhase + " 时失败。";
                stateLine = "安装尚未完成，应用可能无法启动。";
                action = "请检查所报路径、磁盘空间及安全软件记录，解决问题后重新运行同一个官方安装包。如安装包损坏，请从官方来源重新下载。";
                if (NumberEquals(newFileCode, 32) || NumberEquals(newFileCode, 33))
                {
                    newFileReason = "Windows 报告应用文件或目录正在被占用。";
                    action = "请关闭使用此文件或目录的任务，然后重新运行同一个官方安装包。若仍失败，请重启 Windows 后重试。";
                }
                else if (NumberEquals(newFileCode, 5))
                {
                    newFileReason = "Windows 拒绝访问所报路径。";
                    action = "请检查访问权限及安全软件记录，然后重新运行同一个官方安装包。仅在目录需要管理员权限时，以管理员身份运行。";
                }
                else if (NumberEquals(newFileCode, 112))
                {
                    newFileReason = "Windows 报告磁盘空间不足。";
                    action = "请清理安装目录和临时文件所在磁盘的空间，然后重新运行同一个官方安装包。";
                }
            }
            else if (language == "1028")
            {
                newFilePhase = cleanupPhase == "prepare-new-program-files"
                    ? "準備新應用程式檔案"
                    : cleanupPhase == "extract-new-program-files"
                    ? "解壓縮新應用程式檔案"
                    : cleanupPhase == "publish-new-program-files"
                    ? "發佈新應用程式檔案"
                    : cleanupPhase == "copy-new-program-files"
                    ? "複製新應用程式檔案"
                    : "清理暫存安裝檔案";
                reason = newFilePhase + " 時失敗。";
                stateLine = "安裝尚未完成，應用程式可能無法啟動。";
                action = "請檢查所報路徑、磁碟空間及安全軟體記錄，解決問題後重新執行同一個官方安裝程式。如安裝程式損壞，請從官方來源重新下載。";
                if (NumberEquals(newFileCode, 32) || NumberEquals(newFileCode, 33))
                {
                    newFileReason = "Windows 報告應用程式檔案或目錄正在使用中。";
                    action = "請關閉使用此檔案或目錄的工作，然後重新執行同一個官方安裝程式。若仍失敗，請重新啟動 Windows 後再試。";
                }
                else if (NumberEquals(newFileCode, 5))
                {
                    newFileReason = "Windows 拒絕存取所報路徑。";
                    action = "請檢查存取權限及安全軟體記錄，然後重新執行同一個官方安裝程式。僅在目錄需要管理員權限時，以管理員身分執行。";
                }
                else if (NumberEquals(newFileCode, 112))
                {
                    newFileReason = "Windows 報告磁碟空間不足。";
                    action = "請清理安裝目錄和暫存檔案所在磁碟的空間，然後重新執行同一個官方安裝程式。";
                }
            }
            // As above, the raw source line appears only when no specific reason was found.
            raceModelLine = String.IsNullOrEmpty(newFileReason) ? sourceLine : "";
            segments = new List<string> { title, stateLine, reason, newFileReason, raceModelLine, path, action, logLine };
        }
        // Empty segments are removed, so a missing path, state or source line leaves no blank gap;
        // the remaining parts are separated by blank lines.
        segments = segments.Where(item => !String.IsNullOrEmpty(item)).ToList();
        string content = String.Join("\r\n\r\n", segments);

        string noticePath = Optional(options, "message-path");
        // write-message-next-to-report only needs to be present, and its value is ignored; it
        // overrides message-path with cleanup-notice.txt in the report's folder.
        if (options.ContainsKey("write-message-next-to-report") && !String.IsNullOrEmpty(reportPath))
            noticePath = Path.Combine(Path.GetDirectoryName(reportPath), "cleanup-notice.txt");

        try
        {
            // The notice file is UTF-16 little-endian without a byte-order mark; with no notice
            // path, the text goes to standard output, which Run set to UTF-16.
            if (!String.IsNullOrEmpty(noticePath))
                File.WriteAllText(noticePath, content, new UnicodeEncoding(false, false));
            else
                Console.Write(content);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Could not save installer notice: " + ex.Message);
        }
    }

    /// <summary>
    /// The same option and default also head the persistent log written by Finalize.
    /// </summary>
    private static string ProductTitle(Dictionary<string, string> options)
    {
        return Optional(options, "product-name", "Open-Science");
    }
}
