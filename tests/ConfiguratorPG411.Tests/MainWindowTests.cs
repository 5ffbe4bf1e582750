/*
 * Headless UI tests of the main window without a connected device. Each test opens the window
 * through Ui.OpenMain, drives it by raising clicks and text input or by setting properties, checks
 * what it shows, and closes it. Closing the program is checked in a separate process started by
 * Child.Run, since that test ends the program. Tests in the assembly run one after another, and
 * the PATH change made here relies on that.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using ConfiguratorPG411.Controls;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

namespace ConfiguratorPG411.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void EveryFieldIsDrawnWithItsHeaderAndInput()
    {
        var window = Ui.OpenMain();
        // All three field types in the logical tree are counted, hidden ones included; only the
        // visible ones are then measured, as a hidden control is not laid out.
        var fields = window.GetLogicalDescendants().OfType<TemplatedControl>()
            .Where(c => c is SmartTextBox or SmartComboBox or ThreshTextBox).ToList();
        Assert.Equal(26, fields.Count);
        foreach (var field in fields.Where(f => f.IsVisible))
        {
            Assert.True(field.Bounds.Height > 30, field.Name);
            var header = field.GetVisualDescendants().OfType<TextBlock>().First();
            // Each control type has its own Header property, so the one matching the field's type
            // is read and compared with the first TextBlock in its template.
            Assert.Equal(field.GetValue(field is SmartComboBox ? SmartComboBox.HeaderProperty : field is ThreshTextBox ? ThreshTextBox.HeaderProperty : SmartTextBox.HeaderProperty), header.Text);
        }
        Assert.NotNull(window.tbPorog1.GetVisualDescendants().OfType<ComboBox>().SingleOrDefault(c => c.Name == "PART_ComboBox"));
        // A non-empty bitmap shows the device picture was decoded, and the captured frame shows
        // Skia rendered, which needs UseHeadlessDrawing off as TestApp sets it.
        Assert.True(window.priborImage.Source is { Size.Width: > 0 });
        Assert.NotNull(window.CaptureRenderedFrame());
        window.Close();
    }

    [AvaloniaFact]
    public void DemoModeFillsPanelsAndMovesReadouts()
    {
        var window = Ui.OpenMain();
        Ui.Click(window.DemoBtn);
        // The caption names the switch the button would make next, so in demo it reads "Из демо".
        Assert.Equal("Из демо", window.DemoBtn.Content);
        Assert.Equal("ER4110001", window.tbZavNum.Text);
        Assert.Equal("CO", window.cbFormula.SelectedValue);
        Ui.WaitFor(() => !string.IsNullOrEmpty(window.TbConc.Text), "demo readouts");
        // Readouts arrive over time, so the test waits for a second, different ADC text rather
        // than comparing a fixed value.
        string first = window.TbADC.Text;
        Ui.WaitFor(() => window.TbADC.Text != first, "the readouts to move");
        var chart = (LineSeries<LiveChartsCore.Defaults.ObservablePoint>)window.ReadingsChart.Series.First();
        Assert.NotEmpty(chart.Values!);

        Ui.Click(window.DemoBtn);
        Assert.Equal("В демо", window.DemoBtn.Content);
        Assert.False(window.demoMode);
        Assert.True(window.ConnectBtn.IsEnabled);
        Ui.Pump(800);
        window.Close();
    }

    [AvaloniaFact]
    public void ColourCirclesRecolourTheButtonsAndTheChartLine()
    {
        var window = Ui.OpenMain();
        Ui.Click(window.setGreen);
        Assert.Equal(Color.Parse("#04DE85"), ((ISolidColorBrush)window.ConnectBtn.Background!).Color);
        // The picked circle gets a 2-pixel border and the others none, while the blue circle keeps
        // its own colour.
        Assert.Equal(new Thickness(2), window.setGreen.BorderThickness);
        Assert.Equal(new Thickness(0), window.setBlue.BorderThickness);
        Assert.Equal(Color.Parse("#0E4BF1"), ((ISolidColorBrush)window.setBlue.Background!).Color);
        var line = (LineSeries<LiveChartsCore.Defaults.ObservablePoint>)window.ReadingsChart.Series.First();
        Assert.Equal(SkiaSharp.SKColor.Parse("04DE85"), ((SolidColorPaint)line.Stroke!).Color);

        Ui.Click(window.setRed);
        Assert.Equal(Color.Parse("#FF5500"), ((ISolidColorBrush)window.ResetBtn.Background!).Color);
        Ui.Click(window.setBlue);
        window.Close();
    }

    [AvaloniaFact]
    public void EachManualFormatIsExtractedAndHandedToTheOpener()
    {
        // A shell script named xdg-open in a fresh folder, put first on PATH, receives every open
        // request and appends its first argument, the path handed over, to opened.txt.
        string bin = Directory.CreateTempSubdirectory("pg411-opener-").FullName;
        string log = Path.Combine(bin, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> {log}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0x1ED);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        var window = Ui.OpenMain();
        try
        {
            foreach (var button in new[] { window.userManualBtn, window.htmlBtn, window.docBtn, window.pdfBtn })
                Ui.Click(button);
            // The clicks are handled asynchronously, so the test waits for one log line per
            // button; the assertions below expect the lines in click order.
            Ui.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length == 4, "the four manuals opened");
            string[] opened = File.ReadAllLines(log);
            Assert.EndsWith(".chm", opened[0]);
            Assert.EndsWith("index.htm", opened[1]);
            Assert.EndsWith(".docx", opened[2]);
            Assert.EndsWith(".pdf", opened[3]);
            // The extracted PDF is compared by length with the resource of the same file name
            // under ConfiguratorPG411.Assets.UserManual in the program's assembly.
            using var pdf = typeof(MainWindow).Assembly.GetManifestResourceStream("ConfiguratorPG411.Assets.UserManual." + Path.GetFileName(opened[3]))!;
            Assert.Equal(pdf.Length, new FileInfo(opened[3]).Length);
            Assert.Contains("<html", File.ReadAllText(opened[1]));
        }
        finally
        {
            // PATH is restored and the script folder removed even when an assertion fails, so
            // later tests do not pick up this script as their opener.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, true);
            window.Close();
        }
    }

    /// <summary>Typed text, also several characters at once, keeps to each field's characters.</summary>
    [AvaloniaFact]
    public void FieldsTakeOnlyTheirCharacters()
    {
        var window = Ui.OpenMain();
        // Each row makes the field writable and empty, then raises one TextInput event carrying
        // the whole string; an input with one refused character is dropped as a whole, as the "1x"
        // rows leave the field empty.
        foreach (var (field, text, kept) in new (SmartTextBox, string, string)[] {
            (window.tbZavNum, "ER12", "ER12"), (window.tbZavNum, "1x", ""), (window.tbDiapRW, "1,5", "1,5"), (window.tbDiapRW, "1x", "") })
        {
            (field.IsReadOnly, field.Text) = (false, "");
            field.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = text });
            Assert.Equal(kept, field.Text);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void MinimiseAndDragByTheHeader()
    {
        var window = Ui.OpenMain();
        // Presses and releases the left button at y 10, in the header, before minimising; only the
        // minimised state is asserted.
        window.MouseDown(new Point(300, 10), MouseButton.Left);
        window.MouseUp(new Point(300, 10), MouseButton.Left);
        Ui.Click(window.MinimButton);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        window.Close();
    }

    [Fact]
    public void CloseEndsTheProgramAndDeletesItsLog()
    {
        // The log is written beside the test binaries with one line, so the child run can show
        // that closing deletes it.
        string log = Path.Combine(AppContext.BaseDirectory, "log_pg411.log");
        File.WriteAllText(log, "[01.01.2026 00:00:00] Ошибка чтения\n");
        // The program runs in its own process with the argument "close" and must exit with code 0.
        var (code, _) = Child.Run(Child.Program, ["close"]);
        Assert.Equal(0, code);
        Assert.False(File.Exists(log));
    }
}
