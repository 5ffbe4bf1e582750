using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using ConfiguratorPG411.HW;

namespace ConfiguratorPG411.Tests;

/// <summary>
/// The jobs that end the program's process run in a child process started from this entry point,
/// on the headless platform: "close" presses the main window's close button; "update ANSWER" runs
/// the update check, prints the text of every box it shows and answers a question with ANSWER.
/// </summary>
public static class Child
{
    public static int Main(string[] args)
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        return session.Dispatch(() =>
        {
            if (args[0] == "close")
            {
                var main = new MainWindow();
                main.Show();
                Ui.Click(main.CloseButton);
                return 1;
            }
            var window = new Window();
            window.Show();
            var check = Update.CheckUpdate(MainWindow.versionProgramm, window, true);
            var seen = new HashSet<Window>();
            var watch = Stopwatch.StartNew();
            while (!check.IsCompleted || window.OwnedWindows.Count > 0)
            {
                foreach (var box in window.OwnedWindows.Where(seen.Add).ToList())
                {
                    Console.WriteLine(string.Join(" ", Ui.Texts(box)));
                    var answer = box.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == args[1])
                        ?? box.GetLogicalDescendants().OfType<Button>().First();
                    Ui.Click(answer);
                }
                if (watch.ElapsedMilliseconds > 20000)
                    return 2;
                Ui.Pump(20);
            }
            Console.WriteLine("returned: " + check.Result);
            return 0;
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Runs this assembly's entry point in a child process and returns its exit code and output.
    /// </summary>
    public static (int Code, string Output) Run(string fileName, IEnumerable<string> arguments, IDictionary<string, string>? environment = null, string? workingDirectory = null)
    {
        var info = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, WorkingDirectory = workingDirectory ?? AppContext.BaseDirectory };
        foreach (string argument in arguments)
            info.ArgumentList.Add(argument);
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            info.Environment[key] = value;
        using var process = Process.Start(info)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public static string Program => Path.Combine(AppContext.BaseDirectory, "ConfiguratorPG411.Tests");
}
