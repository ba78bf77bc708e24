// Stand-in for notepad.exe and heidisql.exe (the Tray's Edit Config and HeidiSQL commands):
// copied under either name, it appends one line with the arguments it was started with to
// <its own name>.args.txt next to itself, then exits.
namespace RecordArgs;

static class Program
{
    static void Main(string[] args)
    {
        // Unlike the real notepad.exe or heidisql.exe, this opens no window and exits at once.
        var self = typeof(Program).Assembly.Location;
        var record = Path.ChangeExtension(self, ".args.txt");
        File.AppendAllText(record, string.Join(" ", args) + Environment.NewLine);
    }
}
