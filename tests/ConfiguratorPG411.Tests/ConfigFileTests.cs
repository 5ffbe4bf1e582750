/*
 * Saves and imports configuration files through the main window. File dialogs are answered in
 * advance by queuing a path, or null to cancel, in Dialogs.Answers, and the import window is found
 * among the main window's owned windows. An import writes only the ticked values to a connected
 * device, or returns to demo mode when there is none. A file that is not a configuration is
 * refused with an error box, and polling resumes afterwards.
 */
using Avalonia.Headless.XUnit;

namespace ConfiguratorPG411.Tests;

public class ConfigFileTests
{
    static string Saved(Session s)
    {
        // The file name ends in the last character of the session's link, so sessions with
        // different links get different files.
        string file = Path.Combine(TestApp.Home, "config" + s.Link[^1] + ".cfxml");
        Dialogs.Answers.Enqueue(file);
        Ui.Click(s.Window.SaveConfigBtn);
        // The save counts as finished once the file exists and the window is back in "ReadInput"
        // polling.
        Ui.WaitFor(() => File.Exists(file) && s.Window.action == "ReadInput", "the saved configuration");
        return file;
    }

    static ImportManager Open(MainWindow window, string? file)
    {
        Dialogs.Answers.Enqueue(file);
        Ui.Click(window.OpenConfigBtn);
        ImportManager? import = null;
        Ui.WaitFor(() => (import = window.OwnedWindows.OfType<ImportManager>().SingleOrDefault()) != null, "the import window");
        return import!;
    }

    [AvaloniaFact]
    public void ImportWritesOnlyTheTickedValuesToTheConnectedDevice()
    {
        using var s = new Session();
        string file = Saved(s);
        Assert.Contains("<PG_411", File.ReadAllText(file));
        // The device values are changed after saving, while the file keeps the values read at save
        // time, such as 20 for the first threshold.
        s.Device[0x13] = 35;
        s.Device[0x14] = 55;
        s.Device[0x25] = 90;

        var import = Open(s.Window, file);
        Assert.Equal("20", import.porog1Lbl.Content);
        // The first click ticks every box and the second clears them all. The group box then ticks
        // and clears its members, leaving only the first threshold and the archive period ticked.
        Ui.Click(import.checkAllBtn);
        Assert.True(import.checkboxMolar.IsChecked);
        Assert.True(import.checkboxConcCalib.IsChecked);
        Ui.Click(import.checkAllBtn);
        Assert.False(import.checkboxThreshhold1.IsChecked);
        import.allGroup2.IsChecked = true;
        Ui.Click(import.allGroup2);
        Assert.True(import.checkboxDeadZone.IsChecked);
        import.allGroup2.IsChecked = false;
        Ui.Click(import.allGroup2);
        import.checkboxThreshhold1.IsChecked = true;
        import.checkboxPeriodArchive.IsChecked = true;

        Ui.Click(import.Button3);
        Ui.Press(Ui.Box(import, "Вы уверены"), "Yes");
        Ui.Press(Ui.Box(import, "Конфигурация записана успешно"), "Ok");
        // The ticked values come from the file: 0x13 goes back to 20 and 0x25 to 60. The unticked
        // second threshold at 0x14 keeps the 55 set on the device.
        Assert.Equal(20, s.Device[0x13]);
        Assert.Equal(55, s.Device[0x14]);
        Assert.Equal(60, s.Device[0x25]);
        Assert.Equal(87, s.Device[0x28]);
        // After the import, the main window reads the written values back from the device.
        Ui.WaitFor(() => s.Window.tbPorog1.Text == "20" && s.Window.tbPorog2.Text == "55", "the values read back");
    }

    [AvaloniaFact]
    public void OfflineOpenFillsTheWindowFromTheFile()
    {
        string file;
        using (var s = new Session())
        {
            s.Device[0x13] = 42;
            Ui.Click(s.Window.RefreshBtn);
            Ui.WaitFor(() => s.Window.tbPorog1.Text == "42" && s.Window.action == "ReadInput", "the threshold read");
            file = Saved(s);
        }
        // Ui.OpenMain gives a window with no device, so the fields can only be filled from the
        // file.
        var window = Ui.OpenMain();
        Dialogs.Answers.Enqueue(file);
        Ui.Click(window.OpenConfigBtn);
        Ui.WaitFor(() => window.tbPorog1.Text == "42", "the fields filled from the file");
        Assert.Equal("CO", window.cbFormula.SelectedValue);
        Assert.Equal("ER12345", window.tbZavNum.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void DemoImportRunsWithoutADeviceAndReturnsToTheDemo()
    {
        string file;
        using (var s = new Session())
            file = Saved(s);
        var window = Ui.OpenMain();
        Ui.Click(window.DemoBtn);
        var import = Open(window, file);
        Ui.Click(import.checkAllBtn);
        Ui.Click(import.Button3);
        Ui.Press(Ui.Box(import, "Вы уверены"), "Yes");
        Ui.Press(Ui.Box(import, "Конфигурация записана успешно"), "Ok");
        // An import in demo mode writes nothing to a device and returns the window to "ReadDemo".
        Assert.Equal("ReadDemo", window.action);

        // A null answer cancels the dialog, and the window stays in "ReadDemo".
        Dialogs.Answers.Enqueue(null);
        Ui.Click(window.OpenConfigBtn);
        Ui.Pump(600);
        Assert.Equal("ReadDemo", window.action);
        Ui.Click(window.DemoBtn);
        Ui.Pump(800);
        window.Close();
    }

    [AvaloniaFact]
    public void AFileThatIsNotAConfigurationIsRefusedAndCancellingChangesNothing()
    {
        using var s = new Session();
        string file = Path.Combine(TestApp.Home, "not-a-config.cfxml");
        File.WriteAllText(file, "<html>not a configuration</html>");
        Dialogs.Answers.Enqueue(file);
        Ui.Click(s.Window.OpenConfigBtn);
        Ui.Press(Ui.Box(s.Window, "Возникла ошибка при импорте конфигурации"), "Ok");
        Ui.WaitFor(() => s.Window.action == "ReadInput", "polling to resume");

        Dialogs.Answers.Enqueue(null);
        Ui.Click(s.Window.OpenConfigBtn);
        // Answers.Count reaching 0 shows the queued null was taken by the dialog.
        Ui.WaitFor(() => Dialogs.Answers.Count == 0 && s.Window.action == "ReadInput", "polling after the cancelled dialog");
        // The cancel keeps the value read at connect time and opens no window.
        Assert.Equal("20", s.Window.tbPorog1.Text);
        Assert.Empty(s.Window.OwnedWindows);
    }
}
