using InterviewCopilot.Models;
using InterviewCopilot.Services;
using Xunit;

namespace InterviewCopilot.Tests;

public sealed class ProgramNameStampTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("stamp").FullName;
    private readonly string _program;

    public ProgramNameStampTests()
    {
        _program = Path.Combine(_dir, "InterviewCopilot.exe");
        File.WriteAllBytes(_program, [1, 2, 3]);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void StampWritesACopyThatReadsAsTheName()
    {
        // A file already holds the target name, so the stamp has to overwrite it rather than fail
        // or pick another name.
        File.WriteAllBytes(Path.Combine(_dir, "Acme Helper.exe"), [9]);

        Assert.Equal(0, ProgramNameStamp.Run(["--stamp-name", "Acme Helper"], _program));

        var copy = Path.Combine(_dir, "Acme Helper.exe");
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(copy));
        Assert.Equal("Acme Helper", AppIdentity.FromFile(copy));
        // Only the program and its one copy remain, so nothing temporary is left beside them.
        Assert.Equal(2, Directory.GetFiles(_dir).Length);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData(" Padded")]
    [InlineData("sub/dir")]
    public void InvalidNameWritesNothing(string? name)
    {
        // A null case passes the flag with no name after it.
        string[] args = name is null ? ["--stamp-name"] : ["--stamp-name", name];

        // Exit code 2 marks a rejected name, and 1 marks a failed copy.
        Assert.Equal(2, ProgramNameStamp.Run(args, _program));
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Fact]
    public void FailedCopyLeavesNothing()
    {
        Assert.Equal(1, ProgramNameStamp.Run(["--stamp-name", "Acme"], Path.Combine(_dir, "gone.exe")));
        Assert.Single(Directory.GetFiles(_dir));
    }
}
