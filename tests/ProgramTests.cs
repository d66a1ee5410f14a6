/*
 * These tests run the built ForceUninstall executable as a child process, with REGISTRY_ROOT
 * pointed at a temp tree in which each registry key is a folder and each value is a file. The
 * constructor builds two data folders and three uninstall keys, two of which belong to the client.
 * Tests take a sorted snapshot of that tree before and after a run to show that nothing changed.
 * AssertRemoved checks that every client key is gone and that each folder was renamed rather than
 * deleted. Dispose removes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Starts the built program as its users do, each test on its own registry stand-in and folders.
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// Forward slashes let Path.Combine nest this as folders under each hive, while the program
    /// prints the key with backslashes.
    /// </summary>
    private const string Uninstall = "Software/Microsoft/Windows/CurrentVersion/Uninstall";
    /// <summary>
    /// xUnit builds one instance per test, so each test gets a fresh tree.
    /// </summary>
    private readonly string temp = Directory.CreateTempSubdirectory().FullName;
    private readonly string install;
    private readonly string moved;

    public ProgramTests()
    {
        install = Folder("install");
        moved = Folder("moved");
        // Both client keys must be listed, one display name with a version suffix and one without,
        // while Other must never appear.
        Key("HKLM", "Client", "ObdeRix Windows Client 1.1.0", install);
        Key("HKCU", "Client", "ObdeRix Windows Client", "");
        Key("HKLM", "Other", "Other Product", "");
    }

    public void Dispose()
    {
        Directory.Delete(temp, true);
    }

    [Fact]
    public void HelpAndWrongArgumentsPrintUsage()
    {
        string help = Run(0, "", "--help");
        Assert.StartsWith("ObdeRix Force Uninstall 1.1.0", help);
        // Exit code 2 covers both a stray extra argument and --root given without a value.
        foreach (string output in new string[] { help, Run(2, "", "--apply", "x"), Run(2, "", "--inspect", "--root") })
        {
            Assert.Contains("--inspect [--root <absolute moved path>]", output);
            Assert.Contains("--apply [--root <absolute moved path>]", output);
        }
    }

    [Fact]
    public void InspectListsTheClientAndChangesNothing()
    {
        string[] before = Snapshot();
        // The moved folder is named by no key, so it is reported only because --root adds it.
        string output = Run(0, "", "--inspect", "--root", moved);
        Assert.Contains(@"HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\Client (ObdeRix Windows Client 1.1.0)", output);
        Assert.Contains(@"HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\Client (ObdeRix Windows Client)", output);
        Assert.Contains("Folder: " + install, output);
        Assert.Contains("Folder: " + moved, output);
        Assert.DoesNotContain("Other", output);
        Assert.DoesNotContain("PLAN-SHA256", output);
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void ApplyRemovesTheClientAndKeepsItsFiles()
    {
        // Both folders must end up renamed, the key's install folder and the one passed with
        // --root.
        Run(0, "", "--apply", "--root", moved);
        AssertRemoved(install, moved);
    }

    [Fact]
    public void NoArgumentsAppliesThePreviewOnlyOnRemove()
    {
        string[] before = Snapshot();
        // Lowercase remove does not confirm, and without --root only the key's folder is renamed.
        Run(0, "remove\n");
        Assert.Equal(before, Snapshot());
        Run(0, "REMOVE\n");
        AssertRemoved(install);
    }

    [Fact]
    public void PlanThatChangedAfterThePreviewChangesNothing()
    {
        using (Process process = Start())
        {
            // This line comes once the preview has ended.
            while (!process.StandardOutput.ReadLine().StartsWith("This removes"))
            {
            }
            // A second client key added after the preview makes the plan differ. The snapshot is
            // taken after this key is added, so it must survive the refused run unchanged.
            Key("HKCU", "Late", "ObdeRix Windows Client", "");
            string[] before = Snapshot();
            process.StandardInput.WriteLine("REMOVE");
            Assert.Contains("changed after the preview", process.StandardError.ReadToEnd());
            process.WaitForExit();
            Assert.Equal(1, process.ExitCode);
            Assert.Equal(before, Snapshot());
        }
    }

    [Fact]
    public void RootMustBeAnAbsoluteExistingFolder()
    {
        string[] before = Snapshot();
        // A relative path and a path that does not exist both give exit code 1 with the same
        // message.
        Assert.Contains("not an absolute path", Run(1, "", "--apply", "--root", Path.GetRelativePath(Environment.CurrentDirectory, moved)));
        Assert.Contains("not an absolute path", Run(1, "", "--apply", "--root", moved + "x"));
        Assert.Equal(before, Snapshot());
    }

    private void AssertRemoved(params string[] folders)
    {
        // The search runs through all directories, so no Client key may remain under either hive.
        Assert.Empty(Directory.GetDirectories(temp, "Client", SearchOption.AllDirectories));
        Assert.True(Directory.Exists(Path.Combine(temp, "HKLM", Uninstall, "Other")));
        foreach (string folder in folders)
        {
            Assert.False(Directory.Exists(folder));
            // The search covers only the top level of temp, so the renamed folder must be a
            // sibling. Single requires exactly one match, and the data file shows the contents
            // were kept.
            Assert.True(File.Exists(Path.Combine(Directory.GetDirectories(temp, Path.GetFileName(folder) + ".removed-*").Single(), "data")));
        }
    }

    private string Folder(string name)
    {
        string path = Path.Combine(temp, name);
        Directory.CreateDirectory(path);
        // The file lets AssertRemoved confirm the contents after the rename.
        File.WriteAllText(Path.Combine(path, "data"), name);
        return path;
    }

    private void Key(string hive, string name, string displayName, string location)
    {
        string path = Path.Combine(temp, hive, Uninstall, name);
        Directory.CreateDirectory(path);
        // The file's text is the value, so an empty string stands for an empty InstallLocation.
        File.WriteAllText(Path.Combine(path, "DisplayName"), displayName);
        File.WriteAllText(Path.Combine(path, "InstallLocation"), location);
    }

    private string[] Snapshot()
    {
        // Sorting makes the comparison independent of enumeration order. Only paths are captured,
        // not file contents.
        return Directory.GetFileSystemEntries(temp, "*", SearchOption.AllDirectories).Order().ToArray();
    }

    private Process Start(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ForceUninstall"), args);
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        // This points the program at the temp tree instead of the machine's registry.
        info.Environment["REGISTRY_ROOT"] = temp;
        return Process.Start(info);
    }

    // Answers the program with input, checks its exit code and returns its stdout, then its stderr.
    private string Run(int code, string input, params string[] args)
    {
        using (Process process = Start(args))
        {
            process.StandardInput.Write(input);
            // Closing stdin ends the input, so any read past the given text hits end of stream
            // instead of waiting.
            process.StandardInput.Close();
            // Stdout is read to the end before stderr, so checks on the output can match text from
            // either stream.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(code, process.ExitCode);
            return output;
        }
    }
}
