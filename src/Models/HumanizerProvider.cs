namespace InterviewCopilot.Models;

public enum HumanizerProvider { WriteHuman, StealthGpt }
