/*
 * Prints the tool's console messages as single lines, each led by an icon drawn in a level colour.
 * Errors go to standard error and everything else goes to standard output. Every colour change
 * goes through WithColor, which restores the earlier foreground colour afterwards, so the message
 * text keeps the console's own colour.
 */
namespace Lambda.CAT.AutoRadar.Application;

internal static class ConsoleLog
{
    public static void Banner()
    {
        // The version is passed as the suffix, so it follows the title after a space, in dark
        // grey.
        WriteLine("🗺️", "Lambda Content Authroing Tools - Radar Generator", ProgramVersion.Value, ConsoleColor.Cyan);
        Console.WriteLine();
    }

    public static void Step(string message)
    {
        WriteLine("➡️", message, null, ConsoleColor.Cyan);
    }

    public static void Success(string message)
    {
        WriteLine("✅", message, null, ConsoleColor.Green);
    }

    public static void Warning(string message)
    {
        WriteLine("⚠️", message, null, ConsoleColor.Yellow);
    }

    public static void Error(string message)
    {
        // Only this level sends both its prefix and its message to Console.Error instead of
        // Console.Out.
        WriteLine("⛔", message, null, ConsoleColor.Red, error: true);
    }

    public static void Detail(string label, string value)
    {
        WritePrefix("  •", ConsoleColor.DarkGray);
        // PadRight lines up the colons for labels of up to 12 characters; longer labels are not
        // cut and push the colon to the right.
        WithColor(ConsoleColor.Gray, () => Console.Write(label.PadRight(12)));
        WithColor(ConsoleColor.DarkGray, () => Console.Write(" : "));
        Console.WriteLine(value);
    }

    public static void Stat(string label, object value)
    {
        WritePrefix("  •", ConsoleColor.DarkGray);
        WithColor(ConsoleColor.Gray, () => Console.Write(label));
        WithColor(ConsoleColor.DarkGray, () => Console.Write(": "));
        WithColor(ConsoleColor.White, () => Console.WriteLine(value));
    }

    private static void WriteLine(string icon, string message, string? suffix, ConsoleColor color, bool error = false)
    {
        WritePrefix(icon, color, error);
        var writer = error ? Console.Error : Console.Out;
        writer.Write(message);
        if (!string.IsNullOrEmpty(suffix))
        {
            writer.Write(' ');
            WithColor(ConsoleColor.DarkGray, () => writer.Write(suffix));
        }

        writer.WriteLine();
    }

    private static void WritePrefix(string text, ConsoleColor color, bool error = false)
    {
        var writer = error ? Console.Error : Console.Out;
        WithColor(color, () => writer.Write($"{text} "));
    }

    /// <summary>
    /// The finally block restores the earlier colour even if the action throws, so a failed write
    /// does not leave the console tinted.
    /// </summary>
    private static void WithColor(ConsoleColor color, Action action)
    {
        var previous = Console.ForegroundColor;
        Console.ForegroundColor = color;
        try
        {
            action();
        }
        finally
        {
            Console.ForegroundColor = previous;
        }
    }
}
