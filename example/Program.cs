// The start: reads the options, then one command a line from standard input (see README.md).
var host = new Host(HostOptions.Parse(args), Console.Out);
string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        if (!host.Run(line)) return;
    }
    catch (Exception exception) when (exception is ArgumentException || exception is FormatException || exception is IndexOutOfRangeException)
    {
        Console.WriteLine("? " + line + ": " + exception.Message);
    }
}
host.Quit();
