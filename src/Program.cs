/*
 * Runs an embedded PowerShell script that either previews or applies removal of ObdeRix Windows
 * Client registrations and folders. Main turns the arguments into a mode and an optional root.
 * With no arguments, it first runs a preview, captures the plan fingerprint the script prints, and
 * asks the user to type REMOVE. It then runs the script again in apply mode and passes that
 * fingerprint back as the expected plan. Run feeds the script to Windows PowerShell over standard
 * input, passes options through environment variables, and returns the process exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

internal static class Program
{
    /// <summary>
    /// Reads one base64 line from standard input, decodes it as UTF-8 and runs it with parameters
    /// taken from the environment. Success exits 0; any exception prints its message to standard
    /// error and exits 1.
    /// </summary>
    private const string Bootstrap =
        "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; try { " +
        "$source=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String([Console]::ReadLine())); " +
        "& ([ScriptBlock]::Create($source)) -Apply:($env:OBDERIX_REMOVE_APPLY -eq '1') " +
        "-AdditionalRoot $env:OBDERIX_REMOVE_ROOT -ExpectedPlan $env:OBDERIX_REMOVE_PLAN; exit 0 " +
        "} catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
    /// <summary>
    /// Output lines with this prefix are kept off the console, and their remainder becomes the plan
    /// fingerprint.
    /// </summary>
    private const string PlanPrefix = "PLAN-SHA256 ";

    private static int Main(string[] args)
    {
        // With no arguments, the program runs the interactive preview-then-confirm flow.
        bool confirm = args.Length == 0;
        bool apply = false;
        string root = null;
        if (!confirm)
        {
            if (args[0] == "--help" && args.Length == 1)
            {
                Console.WriteLine("ObdeRix Force Uninstall 1.1.0");
                Usage();
                return 0;
            }
            // Accepts exactly one argument, or three with "--root" second. For example, "--apply
            // --root" alone has two arguments, so it gets usage and exit code 2.
            if ((args[0] != "--inspect" && args[0] != "--apply") || (args.Length != 1 && (args.Length != 3 || args[1] != "--root")))
            {
                Usage();
                return 2;
            }
            apply = args[0] == "--apply";
            if (args.Length == 3) root = args[2];
        }

        int code = 1;
        string plan = null;
        try
        {
            if (confirm)
            {
                Console.WriteLine("ObdeRix Force Uninstall 1.1.0");
                Console.WriteLine("Previewing existing ObdeRix Windows Client registrations and folders...");
                code = Run(false, null, null, out plan);
                if (code != 0) return code;
                // Without a fingerprint from the preview, the apply run would have no expected
                // plan to check against.
                if (plan == null) throw new InvalidOperationException("The preview could not be verified.");
                Console.WriteLine("Stop all ObdeRix tests and close the installer before continuing.");
                Console.WriteLine("This removes the listed Windows registrations and renames the listed folders to retain their data.");
                Console.Write("Type REMOVE to continue: ");
                if (Console.ReadLine() != "REMOVE") return 0;
                apply = true;
            }
            string ignored;
            // In command-line mode, plan is still null, so the script receives an empty expected
            // plan.
            code = Run(apply, root, plan, out ignored);
            return code;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        finally
        {
            // Pauses only for an interactive console, so the window stays open to read the result.
            if (confirm && !Console.IsInputRedirected)
            {
                Console.WriteLine("Press Enter to close.");
                Console.ReadLine();
            }
        }
    }

    private static int Run(bool apply, string root, string expected, out string fingerprint)
    {
        string script;
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("ObdeRix.ForceUninstall.ps1"))
        using (MemoryStream memory = new MemoryStream())
        {
            resource.CopyTo(memory);
            // Base64 keeps the whole script on the single line that the bootstrap's ReadLine
            // consumes.
            script = Convert.ToBase64String(memory.ToArray());
        }

        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
        // PowerShell's -EncodedCommand takes base64 of UTF-16LE text, hence Encoding.Unicode.
        info.Arguments = "-NoLogo -NoProfile -NonInteractive -EncodedCommand " +
            Convert.ToBase64String(Encoding.Unicode.GetBytes(Bootstrap));
        info.UseShellExecute = false;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.EnvironmentVariables["OBDERIX_REMOVE_APPLY"] = apply ? "1" : "0";
        info.EnvironmentVariables["OBDERIX_REMOVE_ROOT"] = root ?? "";
        info.EnvironmentVariables["OBDERIX_REMOVE_PLAN"] = expected ?? "";

        fingerprint = null;
        using (Process process = Process.Start(info))
        {
            process.StandardInput.WriteLine(script);
            process.StandardInput.Close();
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                // If several plan lines appear, the last one wins.
                if (line.StartsWith(PlanPrefix, StringComparison.Ordinal)) fingerprint = line.Substring(PlanPrefix.Length);
                else Console.WriteLine(line);
            }
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    private static void Usage()
    {
        Console.WriteLine("ObdeRix-Force-Uninstall-1.1.0-win-x64.exe --inspect [--root <absolute moved path>]");
        Console.WriteLine("ObdeRix-Force-Uninstall-1.1.0-win-x64.exe --apply [--root <absolute moved path>]");
    }
}
