using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ConfiguratorPG411;
using ConfiguratorPG411.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConfiguratorPG411.Tests;

public static class TestApp
{
    /// <summary>
    /// The program's settings file and temporary files go to a folder of the test run, not to the
    /// user's own configuration.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "pg411-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .With<IStorageProviderFactory>(Dialogs.Instance);
}

/// <summary>
/// The file dialogs of the headless windows: each open or save dialog takes the next path a test
/// queued (null stands for a cancelled dialog). Avalonia's storage interfaces are implemented at
/// run time, as its reference assemblies keep user code from implementing them.
/// </summary>
public class Dialogs : DispatchProxy, IStorageProviderFactory
{
    public static readonly Dialogs Instance = new();
    public static readonly Queue<string?> Answers = new();
    string? path;

    public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Dialogs>();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (method!.Name)
        {
            case "OpenFilePickerAsync":
                return Task.FromResult<IReadOnlyList<IStorageFile>>(Answers.Dequeue() is { } open ? [File(open)] : []);
            case "SaveFilePickerAsync":
                return Task.FromResult(Answers.Dequeue() is { } save ? File(save) : null);
            case "get_Path": return new Uri(path!);
            case "get_Name": return Path.GetFileName(path);
            case "OpenReadAsync": return Task.FromResult<Stream>(System.IO.File.OpenRead(path!));
            case "OpenWriteAsync": return Task.FromResult<Stream>(System.IO.File.Create(path!));
            case "Dispose": return null;
            case var name when name.StartsWith("get_Can"): return true;
            default: throw new NotSupportedException(method.Name);
        }
    }

    static IStorageFile File(string path)
    {
        var file = Create<IStorageFile, Dialogs>();
        ((Dialogs)(object)file).path = path;
        return file;
    }
}

/// <summary>
/// Drives windows on the headless UI thread while the program's workers run in real time.
/// </summary>
public static class Ui
{
    public static void Pump(int ms)
    {
        var watch = Stopwatch.StartNew();
        do
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        while (watch.ElapsedMilliseconds < ms);
    }

    public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 15000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("Timed out waiting for " + what);
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Opens the main window as the program does at start and dismisses the start-up boxes.
    /// </summary>
    public static MainWindow OpenMain()
    {
        var window = new MainWindow();
        window.Show();
        Pump(100);
        CloseBoxes(window);
        return window;
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static IEnumerable<string> Texts(Window window) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    /// <summary>
    /// Waits for a message box owned by owner whose text contains the given words.
    /// </summary>
    public static Window Box(Window owner, string text, int timeoutMs = 15000)
    {
        Window? box = null;
        WaitFor(() => (box = owner.OwnedWindows.FirstOrDefault(w => Texts(w).Any(t => t.Contains(text)))) != null,
            "a message box with \"" + text + "\"", timeoutMs);
        return box!;
    }

    /// <summary>
    /// Presses the button with this caption in a message box and lets the box close.
    /// </summary>
    public static void Press(Window box, string caption)
    {
        Click(box.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == caption));
        Pump(50);
    }

    /// <summary>
    /// Closes every message box the window still owns (e.g. the update check's at start).
    /// </summary>
    public static void CloseBoxes(Window owner)
    {
        foreach (var w in owner.OwnedWindows.ToList())
            w.Close();
        Pump(20);
    }
}
