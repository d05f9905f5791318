/*
 * Entry point that forces invariant culture and UTF-8 console streams, parses the options, then
 * either prints the banner or checks that a map file and game path were given before running the
 * radar generator. Any exception, including the missing-argument checks, is reported through the
 * console log and gives exit code 1. Success returns 0.
 */
using System.Globalization;
using System.Text;
using Lambda.CAT.AutoRadar.Application;

namespace Lambda.CAT.AutoRadar;

internal static class Program
{
    private static int Main(string[] args)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // false means no byte order mark, so redirected output starts directly with text.
        UTF8Encoding encoding = new(false);
        Console.OutputEncoding = encoding;
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), encoding) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError(), encoding) { AutoFlush = true });

        try
        {
            Options options = Options.Parse(args);
            // This check comes before the required-argument checks, so the version flag works
            // without a map or game path.
            if (options.ShowVersion)
            {
                ConsoleLog.Banner();
                return 0;
            }

            if (options.MapFile.Length == 0)
                throw new ArgumentException("Missing required -m/--mapfile argument.");
            if (options.GamePath.Length == 0)
                throw new ArgumentException("Missing required -g/--game argument.");

            RadarGenerator generator = new(options);
            generator.Run();
            return 0;
        }
        catch (Exception ex)
        {
            ConsoleLog.Error("AutoRadar failed");
            ConsoleLog.Detail("Reason", ex.Message);
            return 1;
        }
    }
}
