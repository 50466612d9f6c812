using System.Text;
using System.Text.Json;

namespace InterviewCopilot.Services;

/// <summary>
/// The running text of a streaming recogniser, as one snapshot the caption differ reads: the settled words, then
/// the open part the recogniser may still revise. Deepgram sends revisions of the same audio (each interim a
/// better guess, then one final), so an interim replaces the open part rather than adding to it.
///
/// Written by the receiving thread and read by the polling one, hence the lock.
/// </summary>
public sealed class RollingTranscript
{
    private readonly object _sync = new();
    private readonly StringBuilder _settled = new();
    private string _open = "";

    public string Snapshot
    {
        get { lock (_sync) return Text(); }
    }

    /// <summary>
    /// Takes one streaming message. Only a Results message carries words; anything else, or a message that
    /// can't be read, leaves the transcript as it was. Returns whether the snapshot changed.
    /// </summary>
    public bool Apply(string json)
    {
        string text;
        bool isFinal;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String
                || type.GetString() != "Results")
                return false;
            text = root.GetProperty("channel").GetProperty("alternatives")[0].GetProperty("transcript").GetString() ?? "";
            isFinal = root.TryGetProperty("is_final", out var final) && final.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException
                                       or IndexOutOfRangeException)
        {
            return false;
        }

        lock (_sync)
        {
            var before = Text();
            // A final settles the audio the interims were guessing at, even when it found no words in it.
            if (isFinal)
            {
                Settle(text);
                _open = "";
            }
            else
            {
                _open = text.Trim();
            }
            return Text() != before;
        }
    }

    /// <summary>Settles the open part as it stands: the stream that was revising it has gone.</summary>
    public void CommitInterim()
    {
        lock (_sync)
        {
            Settle(_open);
            _open = "";
        }
    }

    /// <summary>Adds settled words that no later message revises.</summary>
    public void AppendFinal(string text)
    {
        lock (_sync) Settle(text);
    }

    public void Reset()
    {
        lock (_sync)
        {
            _settled.Clear();
            _open = "";
        }
    }

    private void Settle(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return;
        if (_settled.Length > 0) _settled.Append(' ');
        _settled.Append(text);
    }

    private string Text() =>
        _open.Length == 0 ? _settled.ToString()
        : _settled.Length == 0 ? _open
        : _settled + " " + _open;
}
