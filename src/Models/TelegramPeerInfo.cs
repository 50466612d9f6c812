namespace InterviewCopilot.Models;

/// <summary>A Telegram chat offered for selection; shown by its title.</summary>
public sealed record TelegramPeerInfo(long Id, string Title)
{
    public override string ToString() => Title;
}
