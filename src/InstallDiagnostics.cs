/*
 * Records and finalizes diagnostics for a failed install step, driven by a string option map whose
 * "action" picks one of two paths. The record path loads or creates a JSON report, merges in the
 * failure details passed as options (error source, exit code, captured tool output, a failed
 * operation, move-back state) and writes the report back. The finalize path can mark the report
 * recovered, then writes a persistent log that bundles the options, attempt reports and cleanup
 * output. It then turns the report into a short localized notice that goes to a file or to the
 * console. Both paths send their own I/O failures to standard error instead of throwing; only Run
 * throws, and only on a missing or unknown action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Stateless apart from the shared serializer; every method takes the option map or report
/// dictionary it works on.
/// </summary>
public static class InstallDiagnostics
{
    /// <summary>
    /// Used both to parse reports and to escape individual strings and keys inside the custom
    /// pretty printer.
    /// </summary>
    private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

    /// <summary>
    /// Entry point; the option names used throughout are the keys of this map, without any leading
    /// dashes.
    /// </summary>
    public static void Run(Dictionary<string, string> options)
    {
        // Sets UTF-16 console output so that notice text printed by Finalize, including its
        // Chinese variants, is not squeezed through the console code page.
        Console.OutputEncoding = Encoding.Unicode;
        var action = Required(options, "action");
        if (action == "record")
        {
            Record(options);
        }
        else if (action == "finalize")
        {
            Finalize(options);
        }
        else
        {
            throw new ArgumentException("Unknown diagnostics action: " + action);
        }
    }

    /// <summary>
    /// Treats a present but empty value the same as an absent key.
    /// </summary>
    private static string Required(Dictionary<string, string> options, string name)
    {
        string value;
        if (!options.TryGetValue(name, out value) || value.Length == 0)
        {
            throw new ArgumentException("Missing --" + name + ".");
        }
        return value;
    }

    /// <summary>
    /// The fallback applies only when the key is absent; a key given with an empty value returns ""
    /// and so overrides the default.
    /// </summary>
    private static string Optional(Dictionary<string, string> options, string name, string fallback = null)
    {
        string value;
        return options.TryGetValue(name, out value) ? value : fallback;
    }

    /// <summary>
    /// Returns null for no path, a missing file, unparsable JSON or a JSON value that is not an
    /// object; the last two cases are also logged to standard error. Record then starts a fresh
    /// report, and Finalize treats the report as missing.
    /// </summary>
    private static Dictionary<string, object> ReadReport(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return null;
        }
        try
        {
            // DeserializeObject yields Dictionary<string, object> for JSON objects and object[]
            // for arrays, which is why arrays are read back through ArrayValue.
            var value = Serializer.DeserializeObject(File.ReadAllText(path));
            var report = value as Dictionary<string, object>;
            if (report == null)
            {
                throw new InvalidDataException("Expected a JSON object: " + path);
            }
            return report;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Could not read cleanup diagnostic: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// Null-tolerant lookup, so the many report reads in Finalize work unchanged when no report
    /// could be read.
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
    /// Turns scalars into invariant-culture text and null into "", so comparisons and regex checks
    /// never see null.
    /// </summary>
    private static string Text(object value)
    {
        if (value == null)
        {
            return "";
        }
        if (value is bool)
        {
            return (bool)value ? "True" : "False";
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A non-empty string counts as true even when it is "0"; other values count as true only when
    /// their invariant text parses to a non-zero number. For example, the stored exit code "0" is
    /// truthy, but a missing exit code (null) is not.
    /// </summary>
    private static bool Truthy(object value)
    {
        if (value == null)
        {
            return false;
        }
        if (value is bool)
        {
            return (bool)value;
        }
        if (value is string)
        {
            return ((string)value).Length != 0;
        }
        decimal number;
        return decimal.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number != 0;
    }

    private static bool EqualsText(object value, string expected)
    {
        return value != null && string.Equals(Text(value), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts numeric types and numeric strings alike; "5", 5 and 5.0 all equal 5.
    /// </summary>
    private static bool NumberEquals(object value, long expected)
    {
        decimal number;
        return value != null && decimal.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number == expected;
    }

    /// <summary>
    /// Only a non-negative integer that fits in a long becomes a number; empty, negative or
    /// non-numeric text gives null, which the report stores as JSON null.
    /// </summary>
    private static object NumberOrNull(string value)
    {
        long number;
        return !string.IsNullOrEmpty(value) && long.TryParse(value, out number) && number >= 0 ? number : (object)null;
    }

    /// <summary>
    /// Strings are excluded so that they are never enumerated character by character.
    /// </summary>
    private static IEnumerable<object> Items(object value)
    {
        if (value == null)
        {
            yield break;
        }
        var nestedValues = value as IEnumerable;
        if (nestedValues == null || value is string)
        {
            yield break;
        }
        foreach (var item in nestedValues)
        {
            yield return item;
        }
    }

    /// <summary>
    /// Copies a report array (object[] after parsing) into a list that callers can append to.
    /// </summary>
    private static List<object> ArrayValue(object value)
    {
        return value == null ? new List<object>() : Items(value).ToList();
    }

    private static void WriteReport(string path, Dictionary<string, object> report)
    {
        // Writes UTF-8 without a byte order mark.
        File.WriteAllText(path, PrettyJson(report), new UTF8Encoding(false));
    }

    private static string PrettyJson(object value)
    {
        var output = new StringBuilder();
        AppendPrettyJson(output, value, 0);
        return output.ToString();
    }

    /// <summary>
    /// Writes four-space indentation, CRLF line breaks and ": " plus an extra space after keys.
    /// Entries keep the dictionary's enumeration order. Dictionaries are checked before the general
    /// IEnumerable case because a dictionary is also enumerable.
    /// </summary>
    private static void AppendPrettyJson(StringBuilder output, object value, int indent)
    {
        if (value == null)
        {
            output.Append("null");
            return;
        }
        var text = value as string;
        if (text != null)
        {
            // Serializing a single string yields a quoted, escaped JSON string literal.
            output.Append(Serializer.Serialize(text));
            return;
        }
        if (value is bool)
        {
            output.Append((bool)value ? "true" : "false");
            return;
        }
        var dictionary = value as IDictionary;
        if (dictionary != null)
        {
            if (dictionary.Count == 0)
            {
                output.Append("{}");
                return;
            }
            output.Append("{\r\n");
            // Entries are collected first so that the comma can be left off after the last one.
            var entries = new List<DictionaryEntry>();
            var enumerator = dictionary.GetEnumerator();
            while (enumerator.MoveNext())
            {
                entries.Add(enumerator.Entry);
            }
            for (var index = 0; index < entries.Count; index++)
            {
                output.Append(new string(' ', (indent + 1) * 4));
                output.Append(Serializer.Serialize(Convert.ToString(entries[index].Key, CultureInfo.InvariantCulture)));
                output.Append(":  ");
                AppendPrettyJson(output, entries[index].Value, indent + 1);
                if (index + 1 < entries.Count)
                {
                    output.Append(",");
                }
                output.Append("\r\n");
            }
            output.Append(new string(' ', indent * 4));
            output.Append("}");
            return;
        }
        if (value is IEnumerable)
        {
            var items = Items(value).ToList();
            if (items.Count == 0)
            {
                output.Append("[]");
                return;
            }
            output.Append("[\r\n");
            for (var index = 0; index < items.Count; index++)
            {
                output.Append(new string(' ', (indent + 1) * 4));
                AppendPrettyJson(output, items[index], indent + 1);
                if (index + 1 < items.Count)
                {
                    output.Append(",");
                }
                output.Append("\r\n");
            }
            output.Append(new string(' ', indent * 4));
            output.Append("]");
            return;
        }
        // Numbers print unquoted in invariant form; any other object type is written as the quoted
        // JSON string of its text.
        var formattable = value as IFormattable;
        output.Append(formattable == null
            ? Serializer.Serialize(Convert.ToString(value, CultureInfo.InvariantCulture))
            : formattable.ToString(null, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The whole body sits in one try block, so any failure (an unreadable output file, an
    /// oversized native error code) skips the final write and leaves the report file as it was.
    /// </summary>
    private static void Record(Dictionary<string, string> options)
    {
        var reportPath = Optional(options, "report-path");
        var report = ReadReport(reportPath);
        try
        {
            if (report == null)
            {
                // A new report starts pessimistic: "failed" status and "unknown" for every
                // restoration step. Later, Finalize reads an "unknown" fileMoveBack as an
                // unconfirmed restoration.
                report = new Dictionary<string, object>();
                Set(report, "timestamp", DateTime.UtcNow.ToString("o"));
                Set(report, "phase", Optional(options, "phase", "remove-old-program-files"));
                Set(report, "status", "failed");
                Set(report, "deletionCancellation", "unknown");
                Set(report, "attributeRestoration", "unknown");
                Set(report, "fileMoveBack", "unknown");
                Set(report, "errors", new object[0]);
            }

            // The phase is stored only when it differs from the default, so a second call without
            // a phase option does not reset a phase recorded earlier.
            var phase = Optional(options, "phase", "remove-old-program-files");
            if (phase != "remove-old-program-files")
            {
                Set(report, "phase", phase);
            }

            var errorSource = Optional(options, "error-source");
            if (!string.IsNullOrEmpty(errorSource))
            {
                // That one source value never replaces an error source the report already holds;
                // any other source always overwrites.
                if (errorSource != "powershell-extractor" || !Truthy(Field(report, "errorSource")))
                {
                    Set(report, "errorSource", errorSource);
                }
                // The exit code is kept as the raw option string (or null), and Finalize reads it
                // back through Truthy and Text.
                Set(report, "exitCode", Optional(options, "exit-code"));
                Set(report, "exitCodeSource", errorSource);
                Set(report, "installationIncomplete", true);
                // The id is created once per report and kept across later calls. Finalize reuses
                // it only if it is still 32 lowercase hex characters, the "N" Guid format.
                if (!report.ContainsKey("diagnosticId"))
                {
                    Set(report, "diagnosticId", Guid.NewGuid().ToString("N"));
                }
            }

            var outputPath = Optional(options, "output-path");
            if (!string.IsNullOrEmpty(outputPath) && File.Exists(outputPath))
            {
                // The captured output file is read as UTF-16 text.
                var output = File.ReadAllText(outputPath, Encoding.Unicode);
                Set(report, "output", output);
                if (errorSource == "robocopy")
                {
                    var copyErrors = new List<object>();
                    // Matches any line that has a parenthesised 8-digit hex code followed later by
                    // a drive-letter path. For example, "... ERROR 5 (0x00000005) Copying File
                    // C:\a\b.dll" gives windowsErrorCode 5 and path "C:\a\b.dll".
                    var pattern = new Regex(@"(?m)^.*\(0x([0-9A-Fa-f]{8})\)[^\r\n]*?([A-Za-z]:\\[^\r\n]+)");
                    foreach (Match match in pattern.Matches(output))
                    {
                        var copyError = new Dictionary<string, object>();
                        Set(copyError, "operation", "copy-payload-entry");
                        Set(copyError, "path", match.Groups[2].Value.TrimEnd());
                        Set(copyError, "errorSource", "robocopy-reported-win32");
                        Set(copyError, "windowsErrorCode", Convert.ToUInt32(match.Groups[1].Value, 16));
                        Set(copyError, "nativeErrorCode", null);
                        Set(copyError, "message", match.Value);
                        copyErrors.Add(copyError);
                    }
                    // Replaces any earlier errors list with the entries parsed from this output.
                    Set(report, "errors", copyErrors.ToArray());
                }
            }

            var operation = Optional(options, "operation");
            if (!string.IsNullOrEmpty(operation))
            {
                var nativeError = NumberOrNull(Optional(options, "native-error-code"));
                var error = new Dictionary<string, object>();
                Set(error, "operation", operation);
                Set(error, "path", Optional(options, "failed-path"));
                Set(error, "exceptionType", null);
                Set(error, "hresult", null);
                Set(error, "nativeErrorCode", nativeError);
                // Only non-null codes reach Win32Exception, which looks up the system message
                // text. A code above Int32 range makes Convert.ToInt32 throw, and that failure
                // lands in the outer catch.
                Set(error, "message", nativeError == null
                    ? "NSIS reported a failed operation; native error unavailable."
                    : new Win32Exception(Convert.ToInt32(nativeError)).Message);
                // With no move-back state given, the failure is appended to the general errors
                // list; otherwise it describes the move-back attempt and is stored separately,
                // replacing any earlier moveBackError.
                if (Optional(options, "move-back", "unknown") == "unknown")
                {
                    var errors = ArrayValue(Field(report, "errors"));
                    errors.Add(error);
                    Set(report, "errors", errors.ToArray());
                }
                else
                {
                    Set(report, "moveBackError", error);
                }
            }

            // The fileMoveBack value is only ever replaced by an explicit state, so one stays
            // "unknown" until some call supplies it.
            var moveBack = Optional(options, "move-back", "unknown");
            if (moveBack != "unknown")
            {
                Set(report, "fileMoveBack", moveBack);
            }

            if (!string.IsNullOrEmpty(reportPath))
            {
                WriteReport(reportPath, report);
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Could not save cleanup diagnostic: " + error.Message);
        }
    }

    /// <summary>
    /// This runs in two stages. The first saves the persistent log and sets diagnosticPath only if
    /// that file exists afterwards. The second builds the notice from the report, which may be
    /// null; every report read goes through Field, so a null report gives defaults.
    /// </summary>
    private static void Finalize(Dictionary<string, string> options)
    {
        var reportPath = Optional(options, "report-path");
        var report = ReadReport(reportPath);
        var outcome = Optional(options, "outcome", "failed");
        // The report is updated only when it could be read; a recovered outcome with no report
        // still produces a log and a notice.
        if (report != null && outcome == "recovered")
        {
            Set(report, "finalOutcome", "recovered");
            Set(report, "installationIncomplete", false);
            Set(report, "status", "recovered");
            try
            {
                if (!string.IsNullOrEmpty(reportPath))
                {
                    WriteReport(reportPath, report);
                }
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("Could not update recovered installer diagnostic: " + error.Message);
            }
        }
        string diagnosticPath = null;
        try
        {
            var logDirectory = Optional(options, "log-directory");
            if (string.IsNullOrEmpty(logDirectory))
            {
                // When no log directory is given, the log goes to a fixed subfolder of the current
                // user's local application data folder.
                logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Open-Science\\logs\\installer");
            }
            Directory.CreateDirectory(logDirectory);
            var diagnosticId = Text(Field(report, "diagnosticId"));
            // Any id that is missing or not in the expected form is replaced, so the log file name
            // never takes arbitrary text from the report.
            if (!Regex.IsMatch(diagnosticId, "^[a-f0-9]{32}$"))
            {
                diagnosticId = Guid.NewGuid().ToString("N");
            }
            var logPath = Path.Combine(logDirectory, "install-failure-" + diagnosticId + ".log");
            var version = Optional(options, "app-version", "unknown");
            var productName = Optional(options, "product-name", "Open-Science");
            var phase = Optional(options, "phase", "remove-old-program-files");
            var exitCode = Optional(options, "exit-code");
            var lines = productName + " installer diagnostic\r\n"
                + "version=" + version + "\r\n"
                + "time=" + DateTime.UtcNow.ToString("o") + "\r\n"
                + "phase=" + phase + "\r\n"
                + "exitCode=" + exitCode + "\r\n"
                + "outcome=" + outcome + "\r\n"
                + "installPath=" + Optional(options, "install-path") + "\r\n"
                + "finalReport=" + reportPath + "\r\n";
            var temporaryCleanupExitCode = Optional(options, "cleanup-exit-code");
            if (!string.IsNullOrEmpty(temporaryCleanupExitCode))
            {
                lines += "temporaryCleanupExitCode=" + temporaryCleanupExitCode + "\r\n";
            }
            var attemptsDirectory = Optional(options, "reports-directory");
            if (!string.IsNullOrEmpty(attemptsDirectory) && Directory.Exists(attemptsDirectory))
            {
                // Attempt files are appended in ordinal name order, so "cleanup-attempt-10" comes
                // before "cleanup-attempt-2".
                foreach (var path in Directory.GetFiles(attemptsDirectory, "cleanup-attempt-*.json").OrderBy(path => path, StringComparer.Ordinal))
                {
                    lines += "\r\n--- " + Path.GetFileName(path) + " ---\r\n" + File.ReadAllText(path) + "\r\n";
                }
            }
            // The final report JSON is appended unless the report is itself one of the attempt
            // files already dumped above: same directory, cleanup-attempt-*.json name. This keeps
            // it from appearing twice.
            if (report != null
                && (string.IsNullOrEmpty(attemptsDirectory)
                    || !string.Equals(Path.GetDirectoryName(reportPath), attemptsDirectory, StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileName(reportPath).StartsWith("cleanup-attempt-", StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileName(reportPath).EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
            {
                lines += PrettyJson(report);
            }
            if (report == null)
            {
                lines += "\r\nFinal child report missing or unreadable. Recovery state unknown.\r\n";
            }
            var cleanupReportPath = Optional(options, "cleanup-report-path");
            if (!string.IsNullOrEmpty(cleanupReportPath) && File.Exists(cleanupReportPath))
            {
                lines += "\r\n--- Temporary payload cleanup (independent of original failure) ---\r\n"
                    + File.ReadAllText(cleanupReportPath) + "\r\n";
            }
            var cleanupOutputPath = Optional(options, "cleanup-output-path");
            if (!string.IsNullOrEmpty(cleanupOutputPath) && File.Exists(cleanupOutputPath))
            {
                lines += "\r\n--- Temporary payload cleanup output ---\r\n"
                    + File.ReadAllText(cleanupOutputPath, Encoding.Unicode) + "\r\n";
            }
            File.WriteAllText(logPath, lines, new UTF8Encoding(false));
            if (File.Exists(logPath))
            {
                diagnosticPath = logPath;
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Could not save persistent installer diagnostic: " + error.Message);
        }

        // Picks the first error entry with a truthy operation; its path and native code drive the
        // target line and the detail text.
        var firstError = ArrayValue(Field(report, "errors"))
            .Select(error => error as Dictionary<string, object>)
            .Where(error => error != null && Truthy(Field(error, "operation")))
            .FirstOrDefault();
        var target = firstError == null ? null : Text(Field(firstError, "path"));
        if (!string.IsNullOrEmpty(target))
        {
            target = Path.GetFileName(target);
        }
        // Long names are cut to 80 characters, for example a 100-character name becomes its first
        // 77 characters plus "...".
        if (target != null && target.Length > 80)
        {
            target = target.Substring(0, 77) + "...";
        }
        // Restoration counts as failed if deletion cancellation, attribute restoration or file
        // move-back is recorded as "failed". Field tolerates a null report, so the last check
        // needs no separate report guard.
        var restorationFailed = (report != null
            && (EqualsText(Field(report, "deletionCancellation"), "failed")
                || EqualsText(Field(report, "attributeRestoration"), "failed")))
            || EqualsText(Field(report, "fileMoveBack"), "failed");
        // A missing report counts as unknown, as does any report where no move-back state was ever
        // recorded.
        var moveBackUnknown = report == null || EqualsText(Field(report, "fileMoveBack"), "unknown");
        var nativeError = firstError == null ? null : Field(firstError, "nativeErrorCode");
        // With no recorded source, the default phase is blamed on the uninstaller and any other
        // phase on the installer.
        var errorSource = Truthy(Field(report, "errorSource"))
            ? Text(Field(report, "errorSource"))
            : Optional(options, "phase", "remove-old-program-files") == "remove-old-program-files"
                ? "uninstaller"
                : "installer";
        var resultCode = Truthy(Field(report, "exitCode")) ? Text(Field(report, "exitCode")) : Optional(options, "exit-code");
        // For this one error source, the first matching toolFailures entry that has a tool exit
        // code supplies the result code. It replaces the report or option exit code.
        if (report != null && errorSource == "7za")
        {
            foreach (var failure in ArrayValue(Field(report, "toolFailures")))
            {
                var toolFailure = failure as Dictionary<string, object>;
                if (toolFailure != null && EqualsText(Field(toolFailure, "errorSource"), errorSource) && Field(toolFailure, "toolExitCode") != null)
                {
                    errorSource = Text(Field(toolFailure, "errorSource"));
                    resultCode = Text(Field(toolFailure, "toolExitCode"));
                    break;
                }
            }
        }
        // "2052" and "1028" select the two Chinese text variants below; any other value keeps the
        // English text.
        var language = Optional(options, "language", "1033");
        var technicalSummary = "";
        if (!string.IsNullOrEmpty(resultCode))
        {
            technicalSummary = language == "2052"
                ? "错误来源：" + errorSource + "；结果：" + resultCode + "。"
                : language == "1028"
                    ? "錯誤來源：" + errorSource + "；結果：" + resultCode + "。"
                    : "Error source: " + errorSource + "; result: " + resultCode + ".";
        }
        // The English texts are set first as defaults. Each language branch then rebuilds every
        // string from scratch and repeats the same order of overrides.
        var title = ProductTitle(options) + " could not finish updating.";
        var detail = "Windows could not remove the old application files.";
        var remedy = "Check the reported path, available disk space and security software records, then run the official installer again.";
        // The in-use and access-denied codes replace the generic detail and remedy. A restoration
        // problem checked next replaces the remedy again but keeps this detail.
        if (NumberEquals(nativeError, 32) || NumberEquals(nativeError, 33))
        {
            detail = "An application file is in use.";
            remedy = "Close tasks using this file and run the installer again. If it persists, restart Windows and retry.";
        }
        else if (NumberEquals(nativeError, 5))
        {
            detail = "Windows denied access to an application file.";
            remedy = "Check access permissions and security software records. Use administrator access only if this installation folder requires it.";
        }
        var safety = "";
        if (restorationFailed)
        {
            safety = "Old files were not fully restored.";
            remedy = "Keep the diagnostic and remaining temporary files, and contact support. The application may not start.";
        }
        else if (moveBackUnknown)
        {
            safety = "Restoration of old files could not be confirmed.";
            remedy = "Keep the diagnostic and remaining temporary files, and contact support before removing them.";
        }
        var persistentLocation = diagnosticPath == null ? "The diagnostic could not be saved." : "Diagnostic: " + diagnosticPath;
        if (language == "2052")
        {
            title = ProductTitle(options) + " 未能完成更新。";
            detail = "Windows 无法清理旧应用文件。";
            remedy = "请检查所报路径、磁盘空间和安全软件记录，然后重新运行官方安装包。";
            if (NumberEquals(nativeError, 32) || NumberEquals(nativeError, 33))
            {
                detail = "应用文件正在被占用。";
                remedy = "请关闭使用此文件的任务后重新运行安装包。若仍失败，请重启 Windows 后重试。";
            }
            else if (NumberEquals(nativeError, 5))
            {
                detail = "Windows 拒绝访问应用文件。";
                remedy = "请检查访问权限及安全软件记录。仅在安装目录需要管理员权限时，以管理员身份运行。";
            }
            if (restorationFailed)
            {
                safety = "旧应用文件未能完整恢复。";
                remedy = "请保留诊断和剩余暂存文件，并联系支持。应用可能无法启动。";
            }
            else if (moveBackUnknown)
            {
                safety = "无法确认旧应用文件是否已恢复。";
                remedy = "请保留诊断和剩余暂存文件，联系支持后再处理。";
            }
            persistentLocation = diagnosticPath == null ? "诊断未能保存。" : "诊断文件：" + diagnosticPath;
        }
        else if (language == "1028")
        {
            title = ProductTitle(options) + " 未能完成更新。";
            detail = "Windows 無法清理舊應用程式檔案。";
            remedy = "請檢查所報路徑、磁碟空間和安全軟體記錄，然後重新執行官方安裝程式。";
            if (NumberEquals(nativeError, 32) || NumberEquals(nativeError, 33))
            {
                detail = "應用程式檔案正在使用中。";
                remedy = "請關閉使用此檔案的工作後重新執行安裝程式。若仍失敗，請重新啟動 Windows 後再試。";
            }
            else if (NumberEquals(nativeError, 5))
            {
                detail = "Windows 拒絕存取應用程式檔案。";
                remedy = "請檢查存取權限及安全軟體記錄。僅在安裝目錄需要管理員權限時，以管理員身分執行。";
            }
            if (restorationFailed)
            {
                safety = "舊應用程式檔案未能完整還原。";
                remedy = "請保留診斷和剩餘暫存檔案，並聯絡支援。應用程式可能無法啟動。";
            }
            else if (moveBackUnknown)
            {
                safety = "無法確認舊應用程式檔案是否已還原。";
                remedy = "請保留診斷和剩餘暫存檔案，聯絡支援後再處理。";
            }
            persistentLocation = diagnosticPath == null ? "診斷未能儲存。" : "診斷檔案：" + diagnosticPath;
        }
        // The raw source and result line is dropped whenever one of the recognized native codes
        // already explains the failure.
        technicalSummary = NumberEquals(nativeError, 5) || NumberEquals(nativeError, 32) || NumberEquals(nativeError, 33)
            ? "" : technicalSummary;
        var phaseForMessage = Optional(options, "phase", "remove-old-program-files");
        var notice = new List<string> { title, safety, detail, technicalSummary, target, remedy, persistentLocation };
        // Phases that install new files, and the staging cleanup phase, get a separate notice that
        // leaves out the old-file restoration safety text and uses phaseSafety instead.
        if (phaseForMessage.EndsWith("-new-program-files", StringComparison.Ordinal)
            || phaseForMessage == "cleanup-payload-staging")
        {
            // Copy errors parsed from tool output carry a null nativeErrorCode and a
            // windowsErrorCode, so the code is taken from whichever of the two is present.
            var firstNativeError = ArrayValue(Field(report, "errors"))
                .Select(error => error as Dictionary<string, object>)
                .Where(error => error != null && Truthy(Field(error, "operation"))
                    && (Field(error, "nativeErrorCode") != null
                    || Field(error, "windowsErrorCode") != null))
                .Select(error => Field(error, "nativeErrorCode") ?? Field(error, "windowsErrorCode"))
                .FirstOrDefault();
            var nativePhaseDetail = "";
            // Any other phase ending in "-new-program-files" falls through to the
            // temporary-payload text, just as the cleanup phase does.
            var phaseAction = phaseForMessage == "prepare-new-program-files"
                ? "preparing the new application files"
                : phaseForMessage == "extract-new-program-files"
                    ? "extracting the new application files"
                    : phaseForMessage == "publish-new-program-files"
                        ? "publishing the new application files"
                        : phaseForMessage == "copy-new-program-files"
                            ? "copying the new application files"
                            : "removing the temporary payload files";
            detail = "Failed while " + phaseAction + ".";
            remedy = "Check the reported path, available disk space and security software records, then run the same official installer again. If the archive is damaged, download it again from the official source.";
            var phaseSafety = "Installation is incomplete. The application may not start.";
            if (NumberEquals(firstNativeError, 32) || NumberEquals(firstNativeError, 33))
            {
                nativePhaseDetail = "Windows reports that an application file or directory is in use.";
                remedy = "Close tasks using this file or directory, then run the same official installer again. If it persists, restart Windows and retry.";
            }
            else if (NumberEquals(firstNativeError, 5))
            {
                nativePhaseDetail = "Windows denied access to the reported path.";
                remedy = "Check access permissions and security software records, then run the same official installer again. Use administrator access only if this folder requires it.";
            }
            else if (NumberEquals(firstNativeError, 112))
            {
                nativePhaseDetail = "Windows reports insufficient disk space.";
                remedy = "Free space on the installation and temporary-file drives, then run the same official installer again.";
            }
            if (language == "2052")
            {
                phaseAction = phaseForMessage == "prepare-new-program-files"
                    ? "准备新应用文件"
                    : phaseForMessage == "extract-new-program-files"
                        ? "解压新应用文件"
                        : phaseForMessage == "publish-new-program-files"
                            ? "发布新应用文件"
                            : phaseForMessage == "copy-new-program-files"
                                ? "复制新应用文件"
                                : "清理临时安装文件";
                detail = phaseAction + " 时失败。";
                phaseSafety = "安装尚未完成，应用可能无法启动。";
                remedy = "请检查所报路径、磁盘空间及安全软件记录，解决问题后重新运行同一个官方安装包。如安装包损坏，请从官方来源重新下载。";
                if (NumberEquals(firstNativeError, 32) || NumberEquals(firstNativeError, 33))
                {
                    nativePhaseDetail = "Windows 报告应用文件或目录正在被占用。";
                    remedy = "请关闭使用此文件或目录的任务，然后重新运行同一个官方安装包。若仍失败，请重启 Windows 后重试。";
                }
                else if (NumberEquals(firstNativeError, 5))
                {
                    nativePhaseDetail = "Windows 拒绝访问所报路径。";
                    remedy = "请检查访问权限及安全软件记录，然后重新运行同一个官方安装包。仅在目录需要管理员权限时，以管理员身份运行。";
                }
                else if (NumberEquals(firstNativeError, 112))
                {
                    nativePhaseDetail = "Windows 报告磁盘空间不足。";
                    remedy = "请清理安装目录和临时文件所在磁盘的空间，然后重新运行同一个官方安装包。";
                }
            }
            else if (language == "1028")
            {
                phaseAction = phaseForMessage == "prepare-new-program-files"
                    ? "準備新應用程式檔案"
                    : phaseForMessage == "extract-new-program-files"
                        ? "解壓縮新應用程式檔案"
                        : phaseForMessage == "publish-new-program-files"
                            ? "發佈新應用程式檔案"
                            : phaseForMessage == "copy-new-program-files"
                                ? "複製新應用程式檔案"
                                : "清理暫存安裝檔案";
                detail = phaseAction + " 時失敗。";
                phaseSafety = "安裝尚未完成，應用程式可能無法啟動。";
                remedy = "請檢查所報路徑、磁碟空間及安全軟體記錄，解決問題後重新執行同一個官方安裝程式。如安裝程式損壞，請從官方來源重新下載。";
                if (NumberEquals(firstNativeError, 32) || NumberEquals(firstNativeError, 33))
                {
                    nativePhaseDetail = "Windows 報告應用程式檔案或目錄正在使用中。";
                    remedy = "請關閉使用此檔案或目錄的工作，然後重新執行同一個官方安裝程式。若仍失敗，請重新啟動 Windows 後再試。";
                }
                else if (NumberEquals(firstNativeError, 5))
                {
                    nativePhaseDetail = "Windows 拒絕存取所報路徑。";
                    remedy = "請檢查存取權限及安全軟體記錄，然後重新執行同一個官方安裝程式。僅在目錄需要管理員權限時，以管理員身分執行。";
                }
                else if (NumberEquals(firstNativeError, 112))
                {
                    nativePhaseDetail = "Windows 報告磁碟空間不足。";
                    remedy = "請清理安裝目錄和暫存檔案所在磁碟的空間，然後重新執行同一個官方安裝程式。";
                }
            }
            // The technical summary survives only when no native-code sentence was chosen.
            technicalSummary = string.IsNullOrEmpty(nativePhaseDetail) ? technicalSummary : "";
            notice = new List<string> { title, phaseSafety, detail, nativePhaseDetail, technicalSummary, target, remedy, persistentLocation };
        }
        // Empty parts are dropped before joining, so, for example, an empty safety line leaves no
        // extra blank paragraph.
        notice = notice.Where(item => !string.IsNullOrEmpty(item)).ToList();
        var message = string.Join("\r\n\r\n", notice);
        var messagePath = Optional(options, "message-path");
        // The flag only needs to be present; its value is ignored, and it overrides any
        // message-path option.
        if (options.ContainsKey("write-message-next-to-report") && !string.IsNullOrEmpty(reportPath))
        {
            messagePath = Path.Combine(Path.GetDirectoryName(reportPath), "cleanup-notice.txt");
        }
        try
        {
            if (!string.IsNullOrEmpty(messagePath))
            {
                // The notice file is UTF-16 little-endian without a byte order mark; with no path
                // the notice goes to the UTF-16 console set up in Run.
                File.WriteAllText(messagePath, message, new UnicodeEncoding(false, false));
            }
            else
            {
                Console.Write(message);
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Could not save installer notice: " + error.Message);
        }
    }
    /// <summary>
    /// Both the notice titles and the log header fall back to the same default product name.
    /// </summary>
    private static string ProductTitle(Dictionary<string, string> options)
    {
        return Optional(options, "product-name", "Open-Science");
    }
}
