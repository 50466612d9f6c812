// Stand-in for the TL namespace of the WTelegramClient package (Telegram's API types): only the types and
// fields InterviewCopilot's TelegramService uses, filled in by the stand-in Client (see Client.cs).
namespace TL;

/// <summary>The signed-in account.</summary>
public sealed class User
{
    public string? first_name;
    public string? last_name;
}

public sealed class Messages_Chats
{
    public Dictionary<long, ChatBase> chats = new();
}

public abstract class ChatBase
{
    public abstract long ID { get; }
    public abstract string Title { get; }
    public abstract bool IsActive { get; }

    public static implicit operator InputPeer(ChatBase chat) => new(chat.ID);
}

public sealed class Chat(long id, string title) : ChatBase
{
    public override long ID => id;
    public override string Title => title;
    public override bool IsActive => true;
}

public sealed class InputPeer
{
    internal InputPeer(long id) => Id = id;
    internal long Id { get; }
}

/// <summary>An uploaded file: here only its name and size are kept.</summary>
public sealed class InputFileBase
{
    internal InputFileBase(string name, long length) { Name = name; Length = length; }
    internal string Name { get; }
    internal long Length { get; }
}

public abstract class InputMedia;

public sealed class InputMediaUploadedDocument : InputMedia
{
    public InputFileBase file = null!;
    public string? mime_type;
    public DocumentAttribute[]? attributes;
}

public abstract class DocumentAttribute;

public sealed class DocumentAttributeAudio : DocumentAttribute
{
    [Flags] public enum Flags { voice = 0x400 }
    public Flags flags;
    public int duration;
}

public sealed class DocumentAttributeFilename : DocumentAttribute
{
    public string? file_name;
}
