/*
 * Tests of the main window's writes, reads, clock, sound, commands and corrections against a
 * connected Device. Each test opens a Session, sets fields or registers, starts an action by
 * clicking, then answers message boxes or waits for the worker before it compares registers and
 * fields. Send picks a command in cbCommand by caption, whether the item is a ComboBoxItem or a
 * plain string, and sends it; WaitIdle waits until the worker is back on polling with the read
 * label hidden. Tests that need another device state create the Session without connecting and set
 * registers first, so that the first read already sees them.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using ConfiguratorPG411.UI.Windows;
using Pg411Device;

namespace ConfiguratorPG411.Tests;

public class WriteTests
{
    static void Send(Session s, string command)
    {
        s.Window.cbCommand.SelectedItem = s.Window.cbCommand.Items.Cast<object>().First(i => (i as ComboBoxItem)?.Content as string == command || i as string == command);
        Ui.Click(s.Window.sendCommantBtn);
    }

    static void WaitIdle(Session s) => Ui.WaitFor(() => !s.Window.readLabel.IsVisible && s.Window.action == "ReadInput", "the worker to return to polling");

    [AvaloniaFact]
    public void WriteParamsWritesTheFieldsAndReadBackShowsThem()
    {
        using var s = new Session();
        var w = s.Window;
        w.tbPorog1.Text = "25";
        w.tbPorog2.SelectedIndex = 1;
        w.tbDeathZone.Text = "4";
        w.tbConcCal.Text = "90";
        w.DayCalibTxt.Text = "100";
        w.PeriodTxt.Text = "30";
        w.AutoCalibCheck.IsChecked = true;
        Ui.Click(w.btnRecConfig);
        Ui.Press(Ui.Box(w, "Параметры записаны успешно!"), "Ok");
        Assert.Equal(25, s.Device[0x13]);
        // Register 0x14 holds -50 when read as signed 16 bits after picking index 1 of tbPorog2,
        // while the read-back shows that index with the text "50".
        Assert.Equal(-50, (short)s.Device[0x14]);
        Assert.Equal(4, s.Device[0x12]);
        Assert.Equal(90, s.Device[0x0B]);
        Assert.Equal(100, s.Device[0x24]);
        Assert.Equal(30, s.Device[0x25]);
        Assert.True(s.Device.AutoZero);

        // 0x15 is changed only on the device, so only an explicit read through btnRead brings 120
        // into tbPorog3.
        s.Device[0x15] = 120;
        WaitIdle(s);
        Ui.Click(w.btnRead);
        Ui.WaitFor(() => w.tbPorog3.Text == "120", "the threshold read back");
        Assert.Equal(1, w.tbPorog2.SelectedIndex);
        Assert.Equal("50", w.tbPorog2.Text);
        Assert.Equal("90", w.tbConcCal.Text);
    }

    [AvaloniaFact]
    public void WriteParamsRefusesInvalidFieldsWithTheirMessages()
    {
        using var s = new Session();
        var w = s.Window;
        // Each case changes one field and expects its refusal, waits for polling, then resets the
        // four fields to 20, 50, 100 and 100 so the next case is refused only for its own reason.
        void Expect(Action change, string message)
        {
            change();
            Ui.Click(w.btnRecConfig);
            Ui.Press(Ui.Box(w, message), "Ok");
            Ui.WaitFor(() => w.action == "ReadInput", "polling");
            w.tbPorog1.Text = "20"; w.tbPorog2.Text = "50"; w.tbPorog3.Text = "100"; w.tbConcCal.Text = "100";
        }
        Expect(() => w.tbPorog2.Text = "", "Заполните все поля параметров прибора");
        Expect(() => w.tbConcCal.Text = "-", "Заполните все поля параметров прибора");
        // Threshold 1 of 2 is below the dead zone, 60 is above threshold 2 at 50, and threshold 3
        // of 40 is below threshold 2.
        Expect(() => w.tbPorog1.Text = "2", "Мертвая зона должна быть не больше порога");
        Expect(() => w.tbPorog1.Text = "60", "Порог 2 должен быть больше порога 1");
        Expect(() => w.tbPorog3.Text = "40", "Порог 3 должен быть больше порога 2");

        // The write waits for its message to be answered, so the value it is about stays.
        w.tbConcCal.Text = "160";
        Ui.Click(w.btnRecConfig);
        var box = Ui.Box(w, "Концентрация газа при корректировке не подходит");
        // The box is left open for 600 ms to show that the field keeps 160 while the message
        // waits.
        Ui.Pump(600);
        Assert.Equal("160", w.tbConcCal.Text);
        Ui.Press(box, "Ok");
        Ui.WaitFor(() => w.action == "ReadInput", "polling");
        // Nothing from the refused presses reached the device: threshold 1 and the calibration
        // concentration keep 20 and 100.
        Assert.Equal(20, s.Device[0x13]);
        Assert.Equal(100, s.Device[0x0B]);
    }

    /// <summary>
    /// The stand-in keeps the register map of its own firmware (4.19), where 0x28 is read-only,
    /// while the program takes that of 3.07, whose archive period is 0x28: the period is refused.
    /// </summary>
    [AvaloniaFact]
    public void RefusedArchivePeriodIsReportedAndServiceModeLeft()
    {
        using var s = new Session(connect: false);
        s.Device[0x05] = 0x0307;
        s.Connect();
        s.Window.PeriodTxt.Text = "30";
        Ui.Click(s.Window.btnRecConfig);
        Ui.Press(Ui.Box(s.Window, "Не удалось записать периодичность записи в архив"), "Ok");
        WaitIdle(s);
        // The device leaves service mode even after the refusal.
        Assert.False(s.Device.ServiceMode);
    }

    [AvaloniaFact]
    public void ScaledValuesAreRoundedNotTruncated()
    {
        using var s = new Session(connect: false);
        // With 0x0022 in register 0x0F, a stored 20 shows as "0,20", so values are scaled by 100;
        // "0,29" must then store 29, where truncating 0.29·100 = 28.999999999999996 in double
        // arithmetic would give 28.
        s.Device[0x0F] = 0x0022;
        s.Connect();
        Assert.Equal("0,20", s.Window.tbPorog1.Text);
        s.Window.tbPorog1.Text = "0,29";
        Ui.Click(s.Window.btnRecConfig);
        Ui.Press(Ui.Box(s.Window, "Параметры записаны успешно!"), "Ok");
        Assert.Equal(29, s.Device[0x13]);
    }

    [AvaloniaFact]
    public void UnitSwitchConvertsThresholdsBetweenPpmAndMg()
    {
        using var s = new Session();
        var w = s.Window;
        void Pick(int index)
        {
            // The list is opened first, so the change comes the way a user's pick would.
            w.cbUnit.IsDropDownOpen = true;
            Ui.Pump(50);
            w.cbUnit.SelectedIndex = index;
            w.cbUnit.IsDropDownOpen = false;
        }
        // 20 ppm of CO (28.01 g/mol) at 23 °C is 28.01·20/(8.3144598·296/101.325) ≈ 23 mg/m³.
        Pick(1);
        Assert.Equal("23", w.tbPorog1.Text);
        // 50 ppm converts the same way: 28.01·50/24.29 ≈ 57.7, rounded to 58.
        Assert.Equal("58", w.tbPorog2.Text);
        Pick(0);
        Assert.Equal("20", w.tbPorog1.Text);
        Assert.Equal("50", w.tbPorog2.Text);

        Pick(1);
        Ui.Click(w.btnRecConfig);
        Ui.Press(Ui.Box(w, "Параметры записаны успешно!"), "Ok");
        // Writing in mg/m³ sets both bits of mask 0x30 in 0x0F and stores threshold 1 as the
        // converted 23.
        Assert.Equal(0x30, s.Device[0x0F] & 0x30);
        Assert.Equal(23, s.Device[0x13]);
        WaitIdle(s);
        Ui.Click(w.btnRead);
        Ui.WaitFor(() => !w.readLabel.IsVisible, "the configuration read");
        // After a configuration read mg/m³ stays selected, taken from what the device now holds.
        Assert.Equal("мг/м³", w.cbUnit.SelectionBoxItem);
    }

    [AvaloniaFact]
    public void WriteDateSetsTheDeviceClock()
    {
        using var s = new Session();
        // The clock registers first hold another value, so the check shows the write replaced it.
        s.Device[0x1C] = 0x5E0B;
        s.Device[0x1D] = 0xE100;
        Ui.Click(s.Window.writeDateBtn);
        WaitIdle(s);
        // 0x1C is the high word and 0x1D the low word of seconds from the Unix epoch; the result
        // is compared with local DateTime.Now, so the device holds local time counted that way.
        var clock = DateTime.UnixEpoch.AddSeconds(s.Device[0x1C] << 16 | s.Device[0x1D]);
        Assert.InRange((DateTime.Now - clock).TotalSeconds, -5, 5);
        Assert.Equal(DateTime.Now.ToString("dd.MM.yyyy"), s.Window.dateTb.Text[..10]);
    }

    [AvaloniaFact]
    public void MuteButtonTogglesTheSoundConnectedAndInDemo()
    {
        using (var s = new Session())
        {
            var w = s.Window;
            Ui.Click(w.MuteBtn);
            // Muting goes through the worker: the device flag and the icon tag both change, and
            // the tooltip then offers the opposite action.
            Ui.WaitFor(() => s.Device.Muted && (string)w.mutePath.Tag == "mute", "sound off");
            Assert.Equal("Включить звук", ToolTip.GetTip(w.MuteBtn));
            // Waits for polling before the second click so the first command has finished.
            Ui.WaitFor(() => w.action == "ReadInput", "polling");
            Ui.Click(w.MuteBtn);
            Ui.WaitFor(() => !s.Device.Muted && (string)w.mutePath.Tag == "sound", "sound on");
            Assert.Equal("Выключить звук", ToolTip.GetTip(w.MuteBtn));
        }

        var demo = Ui.OpenMain();
        Ui.Click(demo.DemoBtn);
        // In demo mode only the icon tag changes, and the worker has to stay on "ReadDemo"; the
        // first demo click is expected to show "sound", after which the tag alternates.
        foreach (string tag in new[] { "sound", "mute", "sound" })
        {
            Ui.Click(demo.MuteBtn);
            Ui.WaitFor(() => (string)demo.mutePath.Tag == tag && demo.action == "ReadDemo", "demo sound " + tag);
        }
        Ui.Click(demo.DemoBtn);
        Ui.Pump(800);
        demo.Close();
    }

    [AvaloniaFact]
    public void CommandsActOnTheDevice()
    {
        using var s = new Session();
        var w = s.Window;
        // 0x13 is moved away from 20 so the factory reset shows by bringing it back.
        s.Device[0x13] = 33;
        Send(s, "Сброс до заводских настроек");
        Ui.WaitFor(() => s.Device[0x13] == 20, "the factory threshold");
        WaitIdle(s);
        Assert.Equal("20", w.tbPorog1.Text);

        Send(s, "Замена батареи питания");
        // Battery replacement asks for confirmation; afterwards 0x28 and 0x29 hold 100 and 0.
        Ui.Press(Ui.Box(w, "Новая батарейка"), "Yes");
        Ui.WaitFor(() => s.Device[0x28] == 100 && s.Device[0x29] == 0, "the new battery");
        WaitIdle(s);

        Send(s, "Отключить ИК порт");
        Ui.WaitFor(() => (string)w.connectPath.Tag == "con", "the disconnection");
        // Turning off the IR port disconnects the window and leaves a record of type 18 as the
        // last in the device archive.
        Assert.Equal(18, s.Device.Records[^1].Type);
    }

    [AvaloniaFact]
    public void ServiceModeCommandsActOnTheDevice()
    {
        // Service mode is stored before the Session opens, because the service commands are listed
        // only in that mode; finally clears it again for later tests.
        MainWindow.settings.service = true;
        MainWindow.settings.dateService = DateTime.Now;
        MainWindow.settings.SaveSettings();
        try
        {
            using var s = new Session();
            s.Device[0x13] = 44;
            // Saving factory settings while 0x13 holds 44 makes the later reset restore 44 instead
            // of 20.
            Send(s, "Сохранить заводские настройки");
            WaitIdle(s);
            s.Device[0x13] = 55;
            Send(s, "Сброс до заводских настроек");
            Ui.WaitFor(() => s.Device[0x13] == 44, "the saved factory settings restored");
            WaitIdle(s);

            Send(s, "Очистить архив");
            Ui.WaitFor(() => s.Device.Records.Count == 0, "the archive cleared");
            WaitIdle(s);

            // The sixth command's caption follows the vibration state, so it is awaited before
            // sending and again after it flips to the turn-on caption, once mask 4 is set in 0x3A.
            Ui.WaitFor(() => (string)s.Window.cbCommand.Items[5] == "Выключить вибрацию", "the vibration command");
            Send(s, "Выключить вибрацию");
            Ui.WaitFor(() => (s.Device[0x3A] & 4) != 0, "vibration off");
            Ui.WaitFor(() => (string)s.Window.cbCommand.Items[5] == "Включить вибрацию", "the command to turn it on");
            WaitIdle(s);

            Send(s, "Долгосрочное хранение");
            WaitIdle(s);
            Assert.Empty(s.Window.OwnedWindows);
            // Long-term storage leaves no message box open and the device out of service mode.
            Assert.False(s.Device.ServiceMode);
        }
        finally
        {
            MainWindow.settings.service = false;
            MainWindow.settings.SaveSettings();
        }
    }

    [AvaloniaFact]
    public void ZeroCorrectionAsksWhenTheAdcDiffersAndCalibrates()
    {
        using var s = new Session(connect: false);
        // 0x16 is set before connecting so the first read shows it; the correction then asks about
        // an ADC difference above 200, and after Yes the zero reads back as 1000.
        s.Device[0x16] = 700;
        s.Connect();
        Ui.Click(s.Window.NullCalibBtn);
        Ui.Press(Ui.Box(s.Window, "Разница в АЦП более 200"), "Yes");
        Ui.WaitFor(() => s.Window.tbADC0.Text == "1000", "the new zero read back");
        Assert.Equal(0x20, s.Device[0x2E]);
        Assert.False(s.Device.ServiceMode);
    }

    [AvaloniaFact]
    public void O2ZeroCorrectionIsRefusedOnFaultsAndRunsAfterConfirmation()
    {
        using var s = new Session(new DeviceOptions { Profile = GasProfile.O2 });
        var w = s.Window;
        // Bit 3 of Errors appears as a sensor fault in the status list; while it is there, the
        // correction is refused after the air confirmation and 0x2E does not reach 0x30.
        s.Device.Errors = 1 << 3;
        Ui.WaitFor(() => w.logState.Items.Contains("Ошибка сенсора"), "the sensor fault in the status list");
        Ui.Click(w.NullCalibBtn);
        Ui.Press(Ui.Box(w, "Корректировка нуля производится по окружающему воздуху"), "Yes");
        Ui.Press(Ui.Box(w, "При данных ошибках выполнять корректировку запрещено"), "Ok");
        Assert.NotEqual(0x30, s.Device[0x2E]);

        s.Device.Errors = 0;
        Ui.WaitFor(() => !w.logState.Items.Contains("Ошибка сенсора"), "the fault cleared");
        Ui.Click(w.NullCalibBtn);
        Ui.Press(Ui.Box(w, "Корректировка нуля производится по окружающему воздуху"), "Yes");
        Ui.Press(Ui.Box(w, "корректировка выполнена успешно"), "Ok");
        Assert.Equal(0x30, s.Device[0x2E]);
    }

    [AvaloniaFact]
    public void RangeCorrectionCalibratesRetriesAndRefusesAboveTheRange()
    {
        using var s = new Session();
        var w = s.Window;
        Ui.Click(w.CalibDiapBtn);
        var calib = w.OwnedWindows.OfType<CalibDiap>().Single();
        WaitIdle(s);
        calib.calibTxt.Focus();
        // Each string is typed into the focused box: "5" and "0" are kept, "x" and "1x" are
        // dropped whole, leaving "50".
        foreach (string key in new[] { "5", "x", "0", "1x" })
            calib.KeyTextInput(key);
        Assert.Equal("50", calib.calibTxt.Text);

        calib.calibTxt.Text = "500";
        Ui.Click(calib.calibBtn);
        Ui.Press(Ui.Box(calib, "Подаваемый газ превышает диапазон измерений"), "Ok");

        calib.calibTxt.Text = "100";
        Ui.Click(calib.calibBtn);
        Ui.Press(Ui.Box(calib, "Корректировка выполнена успешно!"), "Ok");
        Assert.Equal(0x30, s.Device[0x2E]);

        // The next correction answers with 0x31 instead, which brings up the acknowledgement box;
        // pressing it retries, the retry succeeds and the window closes by itself.
        s.Device.NextCalibrationCode = 0x31;
        Ui.Click(calib.calibBtn);
        Ui.Press(Ui.Box(calib, "Ознакомлен, продолжить"), "Ознакомлен, продолжить");
        Ui.Press(Ui.Box(calib, "Корректировка выполнена успешно!"), "Ok");
        Ui.WaitFor(() => !calib.IsVisible, "the window to close after the retry");
        Assert.Equal(0x30, s.Device[0x2E]);
        Assert.False(s.Device.ServiceMode);

        Ui.Click(w.CalibDiapBtn);
        WaitIdle(s);
        // 0x17 is changed while the window is open, and closing the window reads it back into
        // tbADCD.
        s.Device[0x17] = 3210;
        Ui.Click(w.OwnedWindows.OfType<CalibDiap>().Single().CloseButton);
        Ui.WaitFor(() => w.tbADCD.Text == "3210", "the span ADC read back on closing");
    }
}
