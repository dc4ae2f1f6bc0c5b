/*
 * These tests run the InstallDirectory helpers against a real filesystem in a temp folder. They
 * call ln -s to create symbolic links and stat to read permission bits. They cover staged-file
 * removal and its rollback, canonical path resolution, one-time folder creation, directory holds
 * and handle identity.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class InstallDirectoryTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "install-directory-" + Guid.NewGuid().ToString("N"));

    public InstallDirectoryTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        // Attributes are reset first because tests leave read-only files that could block the
        // recursive delete.
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }
        Directory.Delete(folder, true);
    }

    private string Make(string name, string content)
    {
        var path = Path.Combine(folder, name);
        // Creates any missing parent folders, so a name like "staged/bin/b.dll" produces nested
        // folders.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    private static void Link(string target, string path)
    {
        Process.Start("ln", "-s " + target + " " + path).WaitForExit();
    }

    private static string Mode(string path)
    {
        // "stat -c %a" prints the octal permission bits, for example "444" for a file marked
        // read-only.
        var stat = Process.Start(new ProcessStartInfo("stat", "-c %a " + path) { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 });
        return stat.StandardOutput.ReadToEnd().Trim();
    }

    [Fact]
    public void RemoveStagedProgramFilesRemovesEveryFileAndKeepsTheFolders()
    {
        var readOnly = Make("staged/a.txt", "a");
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        Make("staged/bin/b.dll", "b");
        var kept = Make("elsewhere/kept.txt", "kept");
        // The link inside staged points outside it. The test checks that removal deletes the link
        // but keeps kept.txt, so the link target is never followed.
        Link(Path.Combine(folder, "elsewhere"), Path.Combine(folder, "staged", "bin", "linked"));

        InstallDirectory.RemoveStagedProgramFiles(Path.Combine(folder, "staged"));

        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "staged", "bin")));
        // Only the bin folder remains: every file and the link are gone, but the folders stay.
        Assert.Equal(new[] { Path.Combine(folder, "staged", "bin") }, Directory.GetFileSystemEntries(Path.Combine(folder, "staged")));
        Assert.Equal("kept", File.ReadAllText(kept));
    }

    [Fact]
    public void RemoveStagedProgramFilesPutsEverythingBackWhenAnEntryFails()
    {
        var readOnly = Make("staged/a.txt", "a");
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        var second = Make("staged/b.txt", "b");
        // Path.Combine keeps the backslash in this name as part of one entry. Removal fails on it
        // with native code 3 at the open-delete-handle step.
        Make("staged/z\\c.txt", "c");

        var error = Assert.Throws<AggregateException>(() => InstallDirectory.RemoveStagedProgramFiles(Path.Combine(folder, "staged")));

        // After the failure, deletion is cancelled and attributes are restored. The test checks
        // a.txt is back with mode 444 and b.txt with its content.
        Assert.Equal("succeeded", error.Data["deletionCancellation"]);
        Assert.Equal("succeeded", error.Data["attributeRestoration"]);
        var cause = Assert.IsType<Win32Exception>(error.InnerExceptions.Single());
        Assert.Equal(3, cause.NativeErrorCode);
        Assert.Equal("open-delete-handle", cause.Data["operation"]);
        Assert.EndsWith("z\\c.txt", (string)cause.Data["path"]);
        Assert.Equal("a", File.ReadAllText(readOnly));
        Assert.Equal("444", Mode(readOnly));
        Assert.Equal("b", File.ReadAllText(second));
    }

    [Fact]
    public void RemoveStagedProgramFilesOfAMissingFolderFailsToHoldIt()
    {
        // A missing folder fails at the hold step, before any file is touched.
        var error = Assert.Throws<Win32Exception>(() => InstallDirectory.RemoveStagedProgramFiles(Path.Combine(folder, "missing")));
        Assert.Equal("hold-staging-directory", error.Data["operation"]);
    }

    [Fact]
    public void CanonicalPathResolvesALinkedParentAndKeepsTheMissingTail()
    {
        Directory.CreateDirectory(Path.Combine(folder, "real"));
        Link(Path.Combine(folder, "real"), Path.Combine(folder, "linked"));

        // The linked parent resolves to the real folder, and the missing "new/app" tail is
        // appended unchanged.
        Assert.Equal(Path.Combine(folder, "real", "new", "app"), InstallDirectory.CanonicalPath(Path.Combine(folder, "linked", "new", "app")));
    }

    [Fact]
    public void CreateMakesTheFolderOnce()
    {
        var path = Path.Combine(folder, "created");
        InstallDirectory.Create(path);
        Assert.True(Directory.Exists(path));
        // A second Create on an existing folder fails with native code 183 instead of succeeding
        // quietly.
        Assert.Equal(183, Assert.Throws<Win32Exception>(() => InstallDirectory.Create(path)).NativeErrorCode);
    }

    [Fact]
    public void HoldTakesOnlyARealFolder()
    {
        var file = Make("file.txt", "f");
        Link(folder, Path.Combine(folder, "linked"));

        using (var handle = InstallDirectory.HoldForProgramCleanup(folder))
        {
            Assert.False(handle.IsInvalid);
        }
        // Hold rejects a plain file and a symbolic link with InvalidOperationException, and a
        // missing path with Win32Exception.
        Assert.Throws<InvalidOperationException>(() => InstallDirectory.Hold(file));
        Assert.Throws<InvalidOperationException>(() => InstallDirectory.Hold(Path.Combine(folder, "linked")));
        Assert.Throws<Win32Exception>(() => InstallDirectory.Hold(Path.Combine(folder, "missing")));
    }

    [Fact]
    public void IdentityTellsFoldersApart()
    {
        var other = Path.Combine(folder, "other");
        Directory.CreateDirectory(other);

        using (var first = InstallDirectory.Hold(folder))
        using (var second = InstallDirectory.Hold(folder))
        using (var third = InstallDirectory.Hold(other))
        {
            // Two separate holds on one folder give equal identities, while a hold on a different
            // folder gives a different identity.
            Assert.Equal(InstallDirectory.Identity(first), InstallDirectory.Identity(second));
            Assert.NotEqual(InstallDirectory.Identity(first), InstallDirectory.Identity(third));
        }
    }
}
