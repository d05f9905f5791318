/*
 * Parse reads the arguments once, left to right. A switch either sets a flag or takes the next
 * argument through Value or Size, and these move the loop's index forward by ref. If a flag is
 * given twice, the later one wins. Any token the switch does not know throws. Parse does not check
 * that MapFile or GamePath was set, so either may still be empty.
 */
using System.Globalization;

namespace Lambda.CAT.AutoRadar.Application;

/// <summary>
/// Command-line options: -m/--mapfile and -g/--game name the job, -w/--width and -h/--height the
/// output size (1024 x 1024 by default), -k/--masks adds the mask images, -o/--only-masks leaves
/// out the radar texture and overview files, and -v/--version shows the banner only.
/// </summary>
internal sealed class Options
{
    public string MapFile { get; private set; } = "";
    public string GamePath { get; private set; } = "";
    public int Width { get; private set; } = 1024;
    public int Height { get; private set; } = 1024;
    public bool OutputMasks { get; private set; }
    public bool OnlyMasks { get; private set; }
    public bool ShowVersion { get; private set; }

    public static Options Parse(string[] args)
    {
        var options = new Options();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-m" or "--mapfile":
                    // Value moves i onto the value it takes, so the loop's i++ steps past it: "-m
                    // a.vmf -k" sets MapFile to "a.vmf" and then reads -k.
                    options.MapFile = Value(args, ref i);
                    break;
                case "-g" or "--game":
                    options.GamePath = Value(args, ref i);
                    break;
                case "-w" or "--width":
                    options.Width = Size(args, ref i);
                    break;
                case "-h" or "--height":
                    options.Height = Size(args, ref i);
                    break;
                case "-k" or "--masks":
                    options.OutputMasks = true;
                    break;
                case "-o" or "--only-masks":
                    options.OnlyMasks = true;
                    break;
                case "-v" or "--version":
                    options.ShowVersion = true;
                    break;
                default:
                    // This also catches a stray value after a flag that takes none, as in "-k
                    // yes".
                    throw new ArgumentException($"Unknown argument '{args[i]}'.");
            }
        }

        return options;
    }

    private static string Value(string[] args, ref int i)
    {
        // A value flag given last, such as a trailing "-w", throws here instead of reading past
        // the end of args.
        if (i + 1 >= args.Length)
            throw new ArgumentException($"Missing value for {args[i]}.");
        return args[++i];
    }

    private static int Size(string[] args, ref int i)
    {
        // The flag is saved before Value moves i, so the error below names "-w" or "-h", not the
        // value.
        var name = args[i];
        var value = Value(args, ref i);
        // "0", "-5", "1.5" and "20000" all throw; parsing ignores the machine's culture.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var size) || size < 1 || size > 16384)
            throw new ArgumentException($"{name} must be a whole number from 1 to 16384, not '{value}'.");
        return size;
    }
}
