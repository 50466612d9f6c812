using InterviewCopilot.Models;
using InterviewCopilot.Services;

namespace InterviewCopilot.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ic-set-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public void Settings_and_reference_come_back_as_saved()
    {
        var saved = new SettingsService(_dir);
        // Load runs on an empty folder first, so the edits apply on top of defaults.
        saved.Load();
        saved.Settings.Captions.Source = CaptionSourceKind.Cloud;
        saved.Settings.Telegram.SelectedPeerId = 42;
        saved.Settings.Bridge.Lines = ["Only this."];
        saved.Settings.OpenAi.ContextTokenBudget = 5;
        saved.Reference.Background = "Ten years of C#";
        saved.Save();
        saved.SaveReference();

        var back = new SettingsService(_dir);
        back.Load();

        Assert.Equal(CaptionSourceKind.Cloud, back.Settings.Captions.Source);
        Assert.Equal(42, back.Settings.Telegram.SelectedPeerId);
        Assert.Equal(["Only this."], back.Settings.Bridge.Lines);
        // The context budget is not saved: every launch starts at the default.
        Assert.Equal(OpenAiSettings.DefaultContextTokenBudget, back.Settings.OpenAi.ContextTokenBudget);
        Assert.Equal("Ten years of C#", back.Reference.Background);
        // No .tmp file may remain after saving.
        Assert.Empty(Directory.GetFiles(_dir, "*.tmp"));
    }

    [Theory]
    [InlineData("settings.json")]
    [InlineData("reference.json")]
    public void A_damaged_file_loads_defaults_and_leaves_the_other_alone(string damaged)
    {
        var saved = new SettingsService(_dir);
        saved.Load();
        saved.Settings.MeetingMode = true;
        saved.Reference.Instructions = "Be brief";
        saved.Save();
        saved.SaveReference();
        // Truncated JSON damages only the named file.
        File.WriteAllText(Path.Combine(_dir, damaged), "{ \"MeetingMode\": tru");

        var back = new SettingsService(_dir);
        back.Load();

        // Each file falls back to defaults on its own, so a damaged reference keeps the settings
        // and the reverse.
        Assert.Equal(damaged != "settings.json", back.Settings.MeetingMode);
        Assert.Equal(damaged == "reference.json" ? "" : "Be brief", back.Reference.Instructions);
    }
}
