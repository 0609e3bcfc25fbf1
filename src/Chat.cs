namespace ElleTra;

public static class Chat
{
    /// <summary>The line as it is sent or shown, or null when nothing but white space is left.</summary>
    public static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
