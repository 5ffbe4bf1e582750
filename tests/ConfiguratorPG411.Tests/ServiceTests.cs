/*
 * Tests of service mode: writes from the main window, the Service window's linear, temperature,
 * extra-settings and STEL tables against a connected Device, and how start-up and the password
 * window treat the stored service flag and day. Commands run on the window's worker, so tests wait
 * on its action string and progress labels before they compare registers. Many checks end by
 * asserting that the device is no longer in its own service mode. Tests that need another stored
 * state call Store themselves after the constructor has run.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ConfiguratorPG411;
using Pg411Device;

namespace ConfiguratorPG411.Tests;

/// <summary>
/// Service mode and the Service window. Each test begins behind the password check by storing
/// service mode for today, as the program stores it, and leaves it cleared.
/// </summary>
public sealed class ServiceTests : IDisposable
{
    public ServiceTests() => Store(true, DateTime.Now);

    public void Dispose() => Store(false, default);

    /// <summary>
    /// The settings file is loaded first so its other stored fields survive; only the service flag
    /// and day are overwritten before saving.
    /// </summary>
    static void Store(bool service, DateTime day)
    {
        MainWindow.settings.LoadSettings();
        MainWindow.settings.service = service;
        MainWindow.settings.dateService = day;
        MainWindow.settings.SaveSettings();
    }

    /// <summary>
    /// The worker is idle once it is back on the "ReadInput" polling action and the reading label
    /// is hidden.
    /// </summary>
    static void Idle(Session s) =>
        Ui.WaitFor(() => s.Window.action == "ReadInput" && !s.Window.readLabel.IsVisible, "the worker to return to polling");

    [AvaloniaFact]
    public void RecordWritesEveryChangedGroup()
    {
        using var s = new Session();
        var w = s.Window;
        // Every group is changed at once so a single press of btnRecConfig has to write all of
        // them; the auto-calibration box is flipped so its value differs from what was read.
        w.tbZavNum.Text = "ER54321";
        w.tbConcCal.Text = "120";
        w.DayCalibTxt.Text = "90";
        w.PeriodTxt.Text = "30";
        w.HystTxt.Text = "4";
        w.PasswordTxt.Text = "4321";
        w.AutoCalibCheck.IsChecked = !w.AutoCalibCheck.IsChecked;
        w.emkostTb.Text = "2000";
        Ui.Click(w.btnRecConfig);
        Idle(s);
        var d = s.Device;
        // The serial number spans two registers, with the high word at 1 and the low word at 2;
        // 54321 fits in the low word, so register 1 holds 0 and the "ER" prefix is not stored.
        Assert.Equal(54321, d[1] << 16 | d[2]);
        Assert.Equal(120, d[0x0B]);
        Assert.Equal(90, d[0x24]);
        Assert.Equal(30, d[0x25]);
        Assert.Equal(4, d[0x2F]);
        Assert.Equal(4321, d[0x49]);
        Assert.True(d.AutoZero);
        Assert.Equal(2000, d[0x2A]);
        Assert.False(d.ServiceMode);
        Assert.Equal("ER54321", w.tbZavNum.Text);
        // A successful write in service mode leaves no message box open, unlike the success box of
        // the ordinary write in WriteTests.
        Assert.Empty(w.OwnedWindows);

        // A group that cannot be written is reported; the others are still written.
        w.tbZavNum.Text = "ER";
        w.DayCalibTxt.Text = "91";
        w.PeriodTxt.Text = "";
        w.HystTxt.Text = "5";
        Ui.Click(w.btnRecConfig);
        // The box lists each failed group on its own line: here the serial number "ER" with no
        // digits and the empty archive period.
        Ui.Press(Ui.Box(w, "Не удалось записать:\nзаводской номер (неверное значение)\nпериодичность записи в архив (неверное значение)"), "Ok");
        Idle(s);
        // The serial number keeps 54321, while the day count and hysteresis written in the same
        // press change to 91 and 5.
        Assert.Equal((54321, 91, 5), (d[1] << 16 | d[2], (int)d[0x24], (int)d[0x2F]));
        Assert.False(d.ServiceMode);
    }

    /// <summary>
    /// Opens the main window without closing its boxes, so a test can first answer the box it
    /// expects at start.
    /// </summary>
    static MainWindow Start()
    {
        var w = new MainWindow();
        w.Show();
        Ui.Pump(100);
        return w;
    }

    [AvaloniaTheory]
    [InlineData(0, true)]
    [InlineData(-1, false)]
    [InlineData(null, true)] // stored by the master password: no day, kept
    public void StartKeepsServiceModeOnlyForTheStoredDay(int? daysAgo, bool kept)
    {
        // Offset 0 stores today, -1 stores yesterday, and null stores default(DateTime), the case
        // the inline comment marks as kept.
        Store(true, daysAgo is int n ? DateTime.Now.AddDays(n) : default);
        var w = Start();
        // Only the expired case shows the expiry message, and it is answered before the remaining
        // start-up boxes are closed.
        if (!kept)
            Ui.Press(Ui.Box(w, "Срок действия вашего пароля истек"), "Ok");
        Ui.CloseBoxes(w);
        // A fresh Settings read from disk shows whether the change was saved as well as made in
        // memory.
        var stored = new ConfiguratorPG411.HW.Settings();
        stored.LoadSettings();
        Assert.Equal((kept, kept), (MainWindow.settings.service, stored.service));
        Assert.Equal(kept, w.ServiceBtn.IsVisible);
        Assert.Equal(!kept, w.tbZavNum.IsReadOnly);
        Assert.Equal(!kept, w.emkostTb.IsReadOnly);
        Assert.Equal(kept, w.cbFormula.IsEnabled);
        // Service mode adds two commands to the list, giving five instead of three.
        Assert.Equal(kept ? 5 : 3, w.cbCommand.Items.Count);
        Assert.Equal(kept ? "Выйти из" : "Сервисный", w.inService_1.Text);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("")]
    [InlineData("0000")]
    public void WrongPasswordChangesNothing(string password)
    {
        Store(false, default);
        var w = Start();
        Ui.CloseBoxes(w);
        // ServiceBtn is hidden outside service mode, as the theory above asserts, so the button
        // clicked here is the one whose TextBlock holds the inService_1 run.
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().First(b => b.Content is TextBlock t && t.Inlines!.Contains(w.inService_1)));
        ServicePassword? p = null;
        Ui.WaitFor(() => (p = w.OwnedWindows.OfType<ServicePassword>().FirstOrDefault()) != null, "the password window");
        p!.passwordServiceTb.Text = password;
        Ui.Click(p.serviceBtn);
        Ui.Press(Ui.Box(p, "Неверный пароль"), "Ok");
        var stored = new ConfiguratorPG411.HW.Settings();
        stored.LoadSettings();
        Assert.False(MainWindow.settings.service || stored.service);
        // After a wrong password the password window stays open, so it is closed here explicitly.
        Assert.True(p.IsVisible);
        p.Close();
        w.Close();
    }

    /// <summary>Opens the Service window through "Линеаризация" and waits for it.</summary>
    static Service Open(MainWindow w)
    {
        Service? sv = null;
        Ui.Click(w.ServiceBtn);
        Ui.WaitFor(() => (sv = w.OwnedWindows.OfType<Service>().FirstOrDefault()) != null, "the Service window");
        Ui.Pump(100);
        return sv!;
    }

    /// <summary>Clicks a table button and waits for the worker to finish the write and read-back.</summary>
    static void Table(MainWindow w, Service sv, Button b)
    {
        Ui.Click(b);
        // With the Service window open the worker rests on "Await" instead of "ReadInput", and
        // writeLbl is hidden once the write and its read-back are done.
        Ui.WaitFor(() => w.action == "Await" && !sv.writeLbl.IsVisible, "the table command");
    }

    static Button Btn(Panel p, string caption) =>
        p.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == caption);

    [AvaloniaFact]
    public void ServiceWindowReadsAndWritesItsTables()
    {
        using var s = new Session(new DeviceOptions { Profile = GasProfile.O2 });
        var (w, d) = (s.Window, s.Device);
        // Registers are set before the window opens so its first read must show them: 0x57 and
        // 0x5F become row 0's concentration and coefficient, 0x32 and 0x3C row 0's temperature and
        // coefficient, 0x68 the averaging and 0x20 the STEL time.
        d[0x57] = 250; d[0x5F] = 980; d[0x32] = 40; d[0x3C] = 1010; d[0x68] = 10; d[0x20] = 20;
        var sv = Open(w);
        Assert.Equal((250, 980), (sv.linears[0].Conc, sv.linears[0].CoefConc));
        Assert.Equal((40, 1010), (sv.temperatures[0].Temp, sv.temperatures[0].Coef));
        Assert.Same(sv.linears, sv.gridLinear.ItemsSource);
        Assert.Equal(("10", "20"), (sv.averageTxt.Text, sv.stelTimeTxt.Text));
        Assert.False(d.ServiceMode);

        sv.linears[1].Conc = 200; sv.linears[1].CoefConc = 1020;
        Table(w, sv, sv.WriteLinearBtn);
        // Row 1 lies one register after row 0 in each block, at 0x58 and 0x60.
        Assert.Equal((200, 1020), (d[0x58], d[0x60]));
        d[0x59] = 150;
        Table(w, sv, sv.ReadLinearBtn);
        Assert.Equal(150, sv.linears[2].Conc);
        Table(w, sv, sv.ResetLinearBtn);
        // Reset writes 65535 to all 16 registers from 0x57 to 0x66, eight concentrations followed
        // by eight coefficients.
        Assert.All(Enumerable.Range(0x57, 16), r => Assert.Equal(65535, d[r]));
        Table(w, sv, sv.WriteLinearO2);
        // The O2 preset puts 320 and 941 into row 0 and leaves the last concentration, 0x5E, at
        // 65535.
        Assert.Equal((320, 941, 65535), (d[0x57], d[0x5F], d[0x5E]));
        Assert.Equal(320, sv.linears[0].Conc);

        sv.temperatures[1].Temp = 50; sv.temperatures[1].Coef = 990;
        Table(w, sv, sv.WriteTempBtn);
        Assert.Equal((50, 990), (d[0x33], d[0x3D]));
        d[0x34] = 30;
        Table(w, sv, sv.ReadTempBtn);
        Assert.Equal(30, sv.temperatures[2].Temp);
        Table(w, sv, sv.ResetTempBtn);
        Assert.Equal((0xFFFF, 65535), (d[0x33], d[0x3D]));
        // The reset temperature register holds 0xFFFF and reads back as -1, its signed 16-bit
        // value.
        Assert.Equal(-1, sv.temperatures[1].Temp);
        Assert.False(d.ServiceMode);

        (sv.calibCoefTxt.Text, sv.averageTxt.Text, sv.warmTxt.Text, sv.coefFiltrTxt.Text) = ("205", "20", "30", "500");
        // The extra settings go to 0x67 to 0x6A in the order calibration coefficient, averaging,
        // warm-up and filter coefficient, and a box confirms the write.
        Ui.Click(Btn(sv.dopSetGrid, "Записать"));
        Ui.Press(Ui.Box(sv, "Записано успешно"), "Ok");
        Assert.Equal((205, 20, 30, 500), (d[0x67], d[0x68], d[0x69], d[0x6A]));
        Assert.False(d.ServiceMode);
        d[0x68] = 7;
        // The read is checked right after the click, without waiting on the worker.
        Ui.Click(Btn(sv.dopSetGrid, "Считать"));
        Assert.Equal("7", sv.averageTxt.Text);
        // "D" writes a fixed set of values, 209, 0, 60 and 1000, to the same four registers.
        Ui.Click(Btn(sv.dopSetGrid, "D"));
        Ui.Press(Ui.Box(sv, "Записано успешно"), "Ok");
        Assert.Equal((209, 0, 60, 1000), (d[0x67], d[0x68], d[0x69], d[0x6A]));

        (sv.stelTimeTxt.Text, sv.stelTxt.Text, sv.twaTxt.Text) = ("30", "80", "15");
        Ui.Click(Btn(sv.stelGrid, "Записать"));
        Ui.Press(Ui.Box(sv, "Записано успешно"), "Ok");
        // STEL time, STEL and TWA are stored in 0x20, 0x22 and 0x23.
        Assert.Equal((30, 80, 15), (d[0x20], d[0x22], d[0x23]));
        d[0x22] = 90;
        Ui.Click(Btn(sv.stelGrid, "Считать"));
        Assert.Equal("90", sv.stelTxt.Text);
        Assert.False(d.ServiceMode);

        Ui.Click(sv.CloseButton);
        Idle(s);
        // Closing the Service window returns the worker to polling, and the status list then loses
        // its service-mode entry.
        Ui.WaitFor(() => !w.logState.Items.Cast<object>().Any(o => o.ToString()!.Contains("Сервисный")), "the status without service mode");
    }

    [AvaloniaFact]
    public void DemoServiceWindowShowsTablesAndClosingResumesDemo()
    {
        var w = Start();
        Ui.CloseBoxes(w);
        Ui.Click(w.DemoBtn);
        var sv = Open(w);
        // In demo mode, with no device attached, each table is filled with eight rows.
        Assert.Equal(8, ((System.Collections.IList)sv.gridLinear.ItemsSource!).Count);
        Assert.Equal(8, ((System.Collections.IList)sv.gridTemperature.ItemsSource!).Count);
        Ui.Click(sv.CloseButton);
        // In demo mode, closing sets the action back to "ReadDemo" at once, as it is checked right
        // after the click.
        Assert.Equal("ReadDemo", w.action);
        string adc = w.TbADC.Text;
        Ui.WaitFor(() => w.TbADC.Text != adc, "the demo readouts to move");
        Ui.Click(w.DemoBtn);
        w.Close();
    }

    [AvaloniaFact]
    public void ExtraSettingsKeepTheirRanges()
    {
        using var s = new Session();
        var (sv, d) = (Open(s.Window), s.Device);
        // The rows trace the limits: averaging is accepted from 7 to 80, with 5, 6 and 81 refused,
        // and the filter from 0 to 1000, with -1 and 1001 refused; a non-number gets its own
        // message.
        foreach (var (average, filter, answer) in new[] {
            ("6", "0", "усреднения"), ("81", "0", "усреднения"), ("7", "1001", "фильтрации"), ("7", "-1", "фильтрации"),
            ("x", "0", "не число"), ("7", "1000", "Записано"), ("80", "0", "Записано"), ("5", "0", "усреднения") })
        {
            var before = ((int)d[0x68], (int)d[0x6A]);
            (sv.averageTxt.Text, sv.coefFiltrTxt.Text) = (average, filter);
            Ui.Click(Btn(sv.dopSetGrid, "Записать"));
            Ui.Press(Ui.Box(sv, answer), "Ok");
            // A refused row must leave both registers as they were just before the press.
            Assert.Equal(answer == "Записано" ? (int.Parse(average), int.Parse(filter)) : before, (d[0x68], d[0x6A]));
            Assert.False(d.ServiceMode);
        }
        Ui.Click(sv.CloseButton);
    }

    [AvaloniaFact]
    public void FirmwareWithoutLinearisationShowsTheTemperatureTable()
    {
        // Only the temperature grid is shown with this firmware value; the width check makes sure
        // it is laid out and not just visible.
        using var s = new Session(new DeviceOptions { Firmware = 0x0307 });
        s.Device[0x32] = 35;
        var sv = Open(s.Window);
        Assert.True(sv.tempGrid.IsVisible && sv.tempGrid.Bounds.Width > 150);
        Assert.False(sv.LinearGrid.IsVisible || sv.dopSetGrid.IsVisible || sv.stelGrid.IsVisible);
        Assert.Equal(35, sv.temperatures[0].Temp);
        Assert.Same(sv.temperatures, sv.gridTemperature.ItemsSource);
        Ui.Click(sv.CloseButton);
        Idle(s);
    }
}
