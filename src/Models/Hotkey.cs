using System.Windows.Input;

namespace InterviewCopilot.Models;

/// <summary>A global shortcut: modifier flags, a virtual key and its display text.</summary>
public readonly record struct Hotkey(uint Modifiers, uint VirtualKey, string Text)
{
    public const uint ModAlt = 0x1;
    public const uint ModControl = 0x2;
    public const uint ModShift = 0x4;
    public const uint ModWin = 0x8;

    public static bool TryParse(string text, out Hotkey hotkey, out string error)
    {
        hotkey = default;
        error = "";

        var parts = (text ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            error = "Use at least one modifier and a key, like Ctrl+Alt+X.";
            return false;
        }

        uint modifiers = 0;
        var names = new List<string>();
        for (var i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl":
                case "control":
                    modifiers |= ModControl;
                    names.Add("Ctrl");
                    break;
                case "alt":
                    modifiers |= ModAlt;
                    names.Add("Alt");
                    break;
                case "shift":
                    modifiers |= ModShift;
                    names.Add("Shift");
                    break;
                case "win":
                case "windows":
                    modifiers |= ModWin;
                    names.Add("Win");
                    break;
                default:
                    error = $"\"{parts[i]}\" is not a modifier; use Ctrl, Alt, Shift or Win.";
                    return false;
            }
        }

        if (!TryKey(parts[^1], out var virtualKey, out var keyName))
        {
            error = $"\"{parts[^1]}\" is not a key; use a letter, a digit, F1 to F24, or a key name like Space.";
            return false;
        }

        hotkey = new Hotkey(modifiers, virtualKey, string.Join("+", names.Distinct()) + "+" + keyName);
        return true;
    }

    /// <summary>The same shortcut with Shift added, or null when it already has Shift.</summary>
    public Hotkey? WithShift()
    {
        if ((Modifiers & ModShift) != 0)
            return null;

        var modifiers = Modifiers | ModShift;
        var names = new List<string>();
        if ((modifiers & ModControl) != 0) names.Add("Ctrl");
        if ((modifiers & ModAlt) != 0) names.Add("Alt");
        names.Add("Shift");
        if ((modifiers & ModWin) != 0) names.Add("Win");

        return new Hotkey(modifiers, VirtualKey, string.Join("+", names) + "+" + Text[(Text.LastIndexOf('+') + 1)..]);
    }

    public static string Normalize(string text, string fallback) =>
        TryParse(text, out var hotkey, out _) ? hotkey.Text : fallback;

    private static bool TryKey(string text, out uint vk, out string name)
    {
        if (text.Length == 1 && char.IsAsciiLetterOrDigit(text[0]))
        {
            var c = char.ToUpperInvariant(text[0]);
            vk = c;
            name = c.ToString();
            return true;
        }

        if (Enum.TryParse<Key>(text, ignoreCase: true, out var key) && key != Key.None)
        {
            vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            name = key.ToString();
            return vk != 0;
        }

        vk = 0;
        name = "";
        return false;
    }
}
