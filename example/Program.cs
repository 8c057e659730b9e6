using System;

/// <summary>
/// Plays scene 0 from commands on standard input, one a line, until the input ends or the game
/// quits. Try: printf 'wait 3\nlook\n' | dotnet run --project example
/// An optional argument seeds the random numbers: dotnet run --project example -- 7
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        int seed;
        Runner runner = args.Length > 0 && int.TryParse(args[0], out seed) ? new Runner(Console.Out, seed) : new Runner(Console.Out);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (!runner.Do(line))
            {
                break;
            }
        }
    }
}
