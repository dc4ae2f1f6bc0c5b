/*
 * These tests run Program.Main end to end with the record and finalize actions, using a JSON
 * report in a fresh temp folder. Successive record calls build up the same report. Finalize then
 * reads that report and writes a log file and a UTF-16 notice. The tests read the report back with
 * JavaScriptSerializer and check fields, error entries, notice wording and log contents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class InstallDiagnosticsTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format gives each test instance its own folder, because xUnit builds a new
    /// instance for every test.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "install-diagnostics-" + Guid.NewGuid().ToString("N"));
    private readonly string report;

    public InstallDiagnosticsTests()
    {
        Directory.CreateDirectory(folder);
        // The file name matters: the finalize log test expects the header "---
        // cleanup-attempt-1.json ---", which comes from this name.
        report = Path.Combine(folder, "cleanup-attempt-1.json");
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    private static int Run(params string[] args)
    {
        return Program.Main(args);
    }

    private Dictionary<string, object> Report()
    {
        // DeserializeObject returns dictionaries for JSON objects, object[] for arrays and int for
        // whole numbers. That is why codes are compared to 32 while exitCode, which is stored as a
        // string, is compared to "2".
        return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(report));
    }

    private static Dictionary<string, object>[] Errors(Dictionary<string, object> values)
    {
        return ((object[])values["errors"]).Cast<Dictionary<string, object>>().ToArray();
    }

    /// <summary>
    /// The fixed arguments come first and the extra ones are appended. A repeated flag takes the
    /// later value, so extra arguments can add or override options. The notice is read with
    /// Encoding.Unicode.
    /// </summary>
    private string Finalize(params string[] extra)
    {
        var notice = Path.Combine(folder, "notice.txt");
        var args = new[] { "--action", "finalize", "--report-path", report, "--log-directory", Path.Combine(folder, "logs"), "--message-path", notice };
        Assert.Equal(0, Run(args.Concat(extra).ToArray()));
        return File.ReadAllText(notice, Encoding.Unicode);
    }

    /// <summary>
    /// Records an uninstaller delete-file failure with native code 32. The finalize tests expect
    /// this to produce the "application file is in use" wording.
    /// </summary>
    private void RecordInUse()
    {
        Assert.Equal(0, Run("--action", "record", "--report-path", report, "--error-source", "uninstaller", "--exit-code", "2",
            "--operation", "delete-file", "--failed-path", @"C:\app\a.dll", "--native-error-code", "32"));
    }

    [Fact]
    public void RecordAddsTheOperationErrorThenTheMoveBackResult()
    {
        RecordInUse();
        var values = Report();
        Assert.Equal("failed", values["status"]);
        Assert.Equal("unknown", values["deletionCancellation"]);
        Assert.Equal("unknown", values["fileMoveBack"]);
        Assert.Equal("uninstaller", values["errorSource"]);
        Assert.Equal("2", values["exitCode"]);
        // diagnosticId is 32 lowercase hex characters, and finalize later uses it in the log file
        // name.
        Assert.Matches("^[a-f0-9]{32}$", (string)values["diagnosticId"]);
        var error = Errors(values).Single();
        Assert.Equal("delete-file", error["operation"]);
        Assert.Equal(@"C:\app\a.dll", error["path"]);
        Assert.Equal(32, error["nativeErrorCode"]);
        // The stored message is the Win32Exception text for the same native code.
        Assert.Equal(new Win32Exception(32).Message, error["message"]);

        // The second record omits the error source, and the values from the first call stay in the
        // report.
        Assert.Equal(0, Run("--action", "record", "--report-path", report, "--move-back", "failed",
            "--operation", "move-back", "--failed-path", @"C:\app\b.dll"));
        values = Report();
        Assert.Equal("failed", values["fileMoveBack"]);
        Assert.Equal("move-back", ((Dictionary<string, object>)values["moveBackError"])["operation"]);
        // With no native code, the move-back error gets the fixed "native error unavailable"
        // message.
        Assert.Equal("NSIS reported a failed operation; native error unavailable.", ((Dictionary<string, object>)values["moveBackError"])["message"]);
        // The move-back failure goes into moveBackError, not into the errors array, so that array
        // still holds one entry.
        Assert.Single(Errors(values));
    }

    [Fact]
    public void RecordParsesRobocopyErrorsAndKeepsTheFirstSource()
    {
        var output = Path.Combine(folder, "robocopy.txt");
        // Each "ERROR n (...) Copying File path" line becomes one entry with windowsErrorCode n.
        // The text line between them adds no entry.
        File.WriteAllText(output, "2026/12/11 10:00:00 ERROR 32 (0x00000020) Copying File C:\\app\\a.dll\r\n"
            + "The process cannot access the file.\r\n"
            + "2026/12/11 10:00:01 ERROR 5 (0x00000005) Copying File C:\\app\\b.dll\r\n", Encoding.Unicode);
        Assert.Equal(0, Run("--action", "record", "--report-path", report, "--phase", "copy-new-program-files",
            "--error-source", "robocopy", "--exit-code", "8", "--output-path", output));
        var errors = Errors(Report());
        Assert.Equal(2, errors.Length);
        Assert.Equal("copy-payload-entry", errors[0]["operation"]);
        Assert.Equal(32, errors[0]["windowsErrorCode"]);
        Assert.Equal(@"C:\app\a.dll", errors[0]["path"]);
        Assert.Equal(5, errors[1]["windowsErrorCode"]);
        Assert.Equal(@"C:\app\b.dll", errors[1]["path"]);

        // A later record with a different source leaves errorSource as "robocopy" and only updates
        // exitCodeSource.
        Assert.Equal(0, Run("--action", "record", "--report-path", report, "--phase", "copy-new-program-files",
            "--error-source", "powershell-extractor", "--exit-code", "1"));
        var values = Report();
        Assert.Equal("robocopy", values["errorSource"]);
        Assert.Equal("powershell-extractor", values["exitCodeSource"]);
        Assert.Equal("copy-new-program-files", values["phase"]);
    }

    [Fact]
    public void FinalizeWritesTheLogWithTheAttemptsAndTheInUseNotice()
    {
        RecordInUse();
        var diagnosticId = (string)Report()["diagnosticId"];
        // The app version shows up in the log header, and the reports directory lets the log
        // include each attempt file.
        var notice = Finalize("--reports-directory", folder, "--app-version", "1.2.3");
        var log = Path.Combine(folder, "logs", "install-failure-" + diagnosticId + ".log");
        var text = File.ReadAllText(log);
        Assert.StartsWith("Open-Science installer diagnostic\r\nversion=1.2.3\r\n", text);
        Assert.Contains("--- cleanup-attempt-1.json ---", text);
        // The log embeds the report JSON, and this test depends on its two-space spacing after the
        // colon.
        Assert.Contains("\"nativeErrorCode\":  32", text);
        Assert.Contains("An application file is in use.", notice);
        Assert.Contains("Restoration of old files could not be confirmed.", notice);
        Assert.Contains("Diagnostic: " + log, notice);
        // When a native error code is known, the notice leaves out the "Error source:" line.
        // Compare the test without a native code further down.
        Assert.DoesNotContain("Error source:", notice);
    }

    [Theory]
    [InlineData("2052", "应用文件正在被占用。", "无法确认旧应用文件是否已恢复。")]
    [InlineData("1028", "應用程式檔案正在使用中。", "無法確認舊應用程式檔案是否已還原。")]
    public void FinalizeGivesTheChineseNotices(string language, string detail, string safety)
    {
        RecordInUse();
        var notice = Finalize("--language", language);
        Assert.StartsWith("Open-Science 未能完成更新。", notice);
        Assert.Contains(detail, notice);
        Assert.Contains(safety, notice);
    }

    [Fact]
    public void FinalizeNamesTheDiskSpaceForANewProgramFilesPhase()
    {
        Assert.Equal(0, Run("--action", "record", "--report-path", report, "--phase", "extract-new-program-files",
            "--error-source", "7za", "--exit-code", "2", "--operation", "extract", "--native-error-code", "112"));
        var notice = Finalize("--phase", "extract-new-program-files");
        Assert.Contains("Installation is incomplete. The application may not start.", notice);
        Assert.Contains("Failed while extracting the new application files.", notice);
        Assert.Contains("Windows reports insufficient disk space.", notice);
        Assert.DoesNotContain("Error source:", notice);
    }

    [Fact]
    public void FinalizeWithoutANativeErrorGivesTheErrorSourceAndResult()
    {
        // With no native code, the notice falls back to naming the source and the result instead.
        Assert.Equal(0, Run("--action", "record", "--report-path", report, "--error-source", "uninstaller", "--exit-code", "2", "--move-back", "failed"));
        var notice = Finalize();
        Assert.Contains("Old files were not fully restored.", notice);
        Assert.Contains("Windows could not remove the old application files.", notice);
        Assert.Contains("Error source: uninstaller; result: 2.", notice);
    }

    [Fact]
    public void FinalizeRecoveredRewritesTheReportStatus()
    {
        RecordInUse();
        // The "recovered" outcome rewrites status and finalOutcome and clears
        // installationIncomplete in the report itself.
        Finalize("--outcome", "recovered");
        var values = Report();
        Assert.Equal("recovered", values["status"]);
        Assert.Equal("recovered", values["finalOutcome"]);
        Assert.Equal(false, values["installationIncomplete"]);
    }

    [Fact]
    public void FinalizeWritesTheNoticeNextToTheReport()
    {
        RecordInUse();
        // The flag has no value and gets "" from the parsing in Main. The notice is then written
        // as cleanup-notice.txt next to the report instead of to a message path.
        Assert.Equal(0, Run("--action", "finalize", "--write-message-next-to-report", "--report-path", report,
            "--log-directory", Path.Combine(folder, "logs")));
        Assert.Contains("An application file is in use.", File.ReadAllText(Path.Combine(folder, "cleanup-notice.txt"), Encoding.Unicode));
    }

    [Fact]
    public void FinalizeWithoutAReportSaysRecoveryIsUnknown()
    {
        // Nothing is recorded first, so the report is missing. The notice falls back to source
        // "uninstaller" and the given exit code 3. The test finds the log as the only file, since
        // no diagnosticId is known.
        var notice = Finalize("--exit-code", "3");
        var log = Directory.GetFiles(Path.Combine(folder, "logs")).Single();
        Assert.Contains("Final child report missing or unreadable. Recovery state unknown.", File.ReadAllText(log));
        Assert.Contains("Restoration of old files could not be confirmed.", notice);
        Assert.Contains("Error source: uninstaller; result: 3.", notice);
    }

    [Fact]
    public void MissingOrUnknownActionExitsOne()
    {
        // No action, an empty action and an unknown action each end in an ArgumentException,
        // because Main returns 1 only for that exception type.
        Assert.Equal(1, Run());
        Assert.Equal(1, Run("--action"));
        Assert.Equal(1, Run("--action", "purge"));
    }
}
