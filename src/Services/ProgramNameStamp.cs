using System.IO;
using InterviewCopilot.Models;

namespace InterviewCopilot.Services;

/// <summary>
/// <c>--stamp-name NAME</c>: writes a copy of the running program beside it as NAME, so the copy runs
/// under that name (<see cref="AppIdentity.Name"/> is read from the program's file name).
/// </summary>
public static class ProgramNameStamp
{
    public const int Done = 0, CopyFailed = 1, InvalidName = 2;

    public static int Run(string[] args) => Run(args, Environment.ProcessPath);

    /// <summary>Takes the program's path, so a test can stamp a file of its own.</summary>
    internal static int Run(string[] args, string? programPath)
    {
        var name = args.Length > 1 ? args[1] : "";
        if (!IsValid(name, Path.GetExtension(programPath ?? "")))
            return InvalidName;
        if (string.IsNullOrEmpty(programPath))
            return CopyFailed;

        var target = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(programPath))!, name + Path.GetExtension(programPath));
        // The program already has this name, so there is nothing to copy.
        if (string.Equals(Path.GetFullPath(programPath), target, StringComparison.OrdinalIgnoreCase))
            return Done;

        // Copied beside the target first and moved over it, so a failed copy never leaves half a program
        // under the name.
        var temp = target + ".tmp";
        try
        {
            File.Copy(programPath, temp, overwrite: true);
            File.Move(temp, target, overwrite: true);
            return Done;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return CopyFailed;
        }
    }

    // The name must come back whole from the file name, which rules out blanks, padding and paths.
    private static bool IsValid(string name, string extension) =>
        !string.IsNullOrWhiteSpace(name) && AppIdentity.FromFile(name + extension) == name;
}
