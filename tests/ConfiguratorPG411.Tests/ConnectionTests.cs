/*
 * Exercises the connection at two levels. One is the main window with a device started by Session;
 * the other is the static Modbus class and PG_411 directly, against a device from Device.Start at
 * a link path under TestApp.Home. Checks cover identification and read-out, polling counters,
 * error boxes for a silent device or a missing port, reconnection after loss, CRC, exception
 * replies and timeouts. They also cover how the firmware version sets the tier and which registers
 * are read and written. Each direct test closes its port in a finally block.
 */
using System.IO.Ports;
using Avalonia.Headless.XUnit;
using ConfiguratorPG411.HW;
using Pg411Device;

namespace ConfiguratorPG411.Tests;

public class ConnectionTests
{
    [AvaloniaFact]
    public void ConnectIdentifiesAndFillsBothPanels()
    {
        using var s = new Session();
        var w = s.Window;
        Assert.Equal("ER12345", w.tbZavNum.Text);
        Assert.Equal("v.04.19", w.tbVerProg.Text);
        Assert.Equal("CO", w.cbFormula.SelectedValue);
        Assert.Equal("100", w.tbConcCal.Text);
        Assert.Equal("20", w.tbPorog1.Text);
        // The tag reads "noCon" while connected; the disconnection tests wait for "con".
        Assert.Equal("noCon", w.connectPath.Tag);
        Assert.Equal("Отключиться", Avalonia.Controls.ToolTip.GetTip(w.ConnectBtn));
        Assert.Contains("Норма", w.logState.Items.Cast<object>().Select(o => o.ToString()));
    }

    [AvaloniaFact]
    public void PollingUpdatesReadoutsAndCountersWhichResetZeroes()
    {
        using var s = new Session();
        var w = s.Window;
        // tx is taken before the change, so the later assertion shows that polling sent more
        // frames.
        int tx = Modbus.tx;
        s.Device.Gas = 50;
        Ui.WaitFor(() => w.TbConc.Text == "50" && (string)w.concLbl.Content == "50", "the new concentration");
        Assert.True(Modbus.tx > tx);
        Ui.WaitFor(() => w.TxText.Content as string != "Tx: 0", "the counters shown");

        Ui.Click(w.ResetBtn);
        Assert.Equal("Tx: 0", w.TxText.Content);
        // The range allows up to two frames sent by polling between the reset and the check.
        Assert.InRange(Modbus.tx, 0, 2);
    }

    [AvaloniaFact]
    public void RefreshAndReadShowWhatTheDeviceHolds()
    {
        using var s = new Session();
        var w = s.Window;
        s.Device[0x24] = 150;
        s.Device[0x13] = 30;
        Ui.Click(w.RefreshBtn);
        Ui.WaitFor(() => w.DayCalibTxt.Text == "150" && w.tbPorog1.Text == "30", "the refreshed fields");

        // btnRead is clicked only after polling has resumed following the refresh.
        Ui.WaitFor(() => w.action == "ReadInput", "polling");
        s.Device[0x14] = 70;
        Ui.Click(w.btnRead);
        Ui.WaitFor(() => w.tbPorog2.Text == "70" && !w.readLabel.IsVisible, "the configuration read");
    }

    [AvaloniaFact]
    public void ConnectingWithoutAnAnswerOrAPortShowsTheError()
    {
        using var s = new Session(connect: false);
        var w = s.Window;
        // In bootloader mode the device does not answer Modbus, so the connect attempt fails on
        // the answer while the port itself opens.
        s.Device.BootloaderMode = true;
        Ui.Click(w.ConnectBtn);
        Ui.Press(Ui.Box(w, "Не удалось подключить устройство"), "Ok");
        Assert.False(Modbus.sp.IsOpen);

        // A port path that does not exist fails when opening; a null selection is refused before
        // any port is tried.
        w.cbPort.Items.Add("/nonexistent/ttyUSB9");
        w.cbPort.SelectedItem = "/nonexistent/ttyUSB9";
        Ui.Click(w.ConnectBtn);
        Ui.Press(Ui.Box(w, "Не удалось открыть порт"), "Ok");

        w.cbPort.SelectedItem = null;
        Ui.Click(w.ConnectBtn);
        Ui.Press(Ui.Box(w, "Выберите порт"), "Ok");
        Assert.Equal("con", w.connectPath.Tag);
    }

    [AvaloniaFact]
    public void LostDeviceIsReconnectedWhenItComesBack()
    {
        var s = new Session();
        var w = s.Window;
        // Disposing the device drops the link, which the window must notice while polling.
        s.Device.Dispose();
        Ui.WaitFor(() => w.reconLabel.IsVisible && w.reconLabel.Content is string text && text.StartsWith("Связь с прибором потеряна"), "the lost-connection overlay");

        // A new device at the same link path acts as the device coming back.
        using var again = Device.Start(s.Link);
        Ui.WaitFor(() => w.reconLabel.Content is string text && text.StartsWith("Связь восстановлена"), "the reconnection");
        Ui.WaitFor(() => w.action == "ReadInput" && !w.reconLabel.IsVisible, "polling again");

        Ui.Click(w.ConnectBtn);
        Ui.WaitFor(() => (string)w.connectPath.Tag == "con", "the disconnection");
        // After disconnecting, the port is closed, port choice and demo are enabled again, and the
        // device-only buttons are disabled.
        Assert.False(Modbus.sp.IsOpen);
        Assert.True(w.cbPort.IsEnabled && w.DemoBtn.IsEnabled);
        Assert.False(w.MuteBtn.IsEnabled || w.btnRecConfig.IsEnabled);
        Ui.Pump(300);
        w.Close();
    }

    [Fact]
    public void ModbusFramesCarryTheCrcAndReportExceptionsAndTimeouts()
    {
        // 0x4B37 is the well-known CRC-16/MODBUS check value for the ASCII bytes "123456789".
        Assert.Equal(0x4B37, Modbus.Crc16("123456789"u8.ToArray(), 9));
        string link = Path.Combine(TestApp.Home, "ttyModbus");
        using var device = Device.Start(link);
        Assert.True(Modbus.Open(link, 115200, 8, Parity.None, StopBits.One, false));
        try
        {
            short[] values = new short[1];
            // values is passed by ref and comes back holding the six words from register 0; words
            // 3 to 5 are the version words read by Identification.
            Assert.True(Modbus.SendFc3(255, 3, 0, 6, ref values));
            Assert.Equal(new short[] { 1041, 0, 12345, 0x0102, 0x0105, 0x0413 }, values);

            // Reading register 0x100 and writing register 0 are both answered with Modbus
            // exception 2, which is reported in Modbus.message.
            Assert.False(Modbus.SendFc3(255, 3, 0x100, 1, ref values));
            Assert.Contains("код исключения 2", Modbus.message);
            Assert.False(Modbus.SendFc6(255, 0x00, 7));
            Assert.Contains("код исключения 2", Modbus.message);

            // In bootloader mode the device stays silent, so the write times out with the
            // no-answer message.
            device.BootloaderMode = true;
            Assert.False(Modbus.SendFc16(255, 0x13, 1, new short[] { 30 }));
            Assert.Equal("Нет ответа от прибора", Modbus.message);
        }
        finally
        {
            Modbus.Close();
        }
    }

    /// <summary>
    /// Each firmware word sets newSoft: the neighbouring 0x0413 and 0x0412 already fall in
    /// different tiers, and 0x0307 gives tier 0.
    /// </summary>
    [Theory]
    [InlineData(0x0413, 5)]
    [InlineData(0x0412, 4)]
    [InlineData(0x0410, 3)]
    [InlineData(0x0405, 2)]
    [InlineData(0x0308, 1)]
    [InlineData(0x0307, 0)]
    public void IdentificationTakesTheTierFromTheFirmwareVersion(int firmware, int tier)
    {
        string link = Path.Combine(TestApp.Home, "ttyTier");
        using var device = Device.Start(link, new DeviceOptions { Firmware = (ushort)firmware });
        var pg = new PG_411 { portName = link };
        Assert.True(pg.OpenPort());
        try
        {
            Assert.True(pg.Identification());
            Assert.Equal(tier, pg.newSoft);
            string[] status = new string[16], errors = new string[16];
            // ReadAll must take the archive period from whichever register the tier selects; in
            // every case it reads 60.
            Assert.True(pg.ReadAll(ref status, ref errors));
            // The archive period sits at 0x28 before tier 1 and at 0x25 from it.
            Assert.Equal("60", pg.period_archive.ToString());
        }
        finally
        {
            pg.ClosePort();
        }
    }

    /// <summary>A version word below 0x100 is padded to four digits; 0xFFFF shows as absent.</summary>
    [Theory]
    [InlineData(0x03, 0x0009, "v.00.09", 5)]
    [InlineData(0x03, 0xFFFF, "Отсутствует", 5)]
    [InlineData(0x05, 0xFFFF, "Отсутствует", 0)]
    public void IdentificationShowsShortAndAbsentVersionWords(int register, int word, string shown, int tier)
    {
        string link = Path.Combine(TestApp.Home, "ttyVersion");
        using var device = Device.Start(link);
        // The word overrides the device's value at that register. The tier follows register 5
        // only: 0xFFFF at register 3 keeps tier 5, while at register 5 it gives 0.
        device[register] = (ushort)word;
        var pg = new PG_411 { portName = link };
        Assert.True(pg.OpenPort());
        try
        {
            Assert.True(pg.Identification());
            // version is indexed from register 3, so version[0] is register 3 and version[2] is
            // register 5.
            Assert.Equal(shown, pg.version[register - 3]);
            Assert.Equal(tier, pg.newSoft);
        }
        finally
        {
            pg.ClosePort();
        }
    }

    /// <summary>
    /// Writes that follow a two-word write still have their buffer; the Modbus address is changed
    /// to the one set; commands that cannot enter service mode say so.
    /// </summary>
    [Fact]
    public void WritesKeepTheBufferChangeTheAddressAndReportAFailedServiceMode()
    {
        string link = Path.Combine(TestApp.Home, "ttyWrites");
        using var device = Device.Start(link);
        var pg = new PG_411 { portName = link, discret = 1 };
        Assert.True(pg.OpenPort());
        try
        {
            pg.device_number = 777;
            // Device number 777 lands in register 0x02. The threshold write that follows must
            // still put 40, the second of the three thresholds, at 0x14.
            Assert.True(pg.WriteDeviceNumber());
            pg.porogs = ["10", "40", "90"];
            Assert.True(pg.WritePorog());
            Assert.Equal((777, 40), (device[0x02], (int)device[0x14]));

            pg.modbus_address = 17;
            Assert.True(pg.WriteModbus());
            Assert.Equal(17, device[0x06]);
            // Identification still succeeds after the address change to 17.
            Assert.True(pg.Identification());

            // modbus_address is set to 9 but not written, so the device still holds 17, and both
            // service-mode commands return false.
            pg.modbus_address = 9;
            Assert.False(pg.NewBattery());
            Assert.False(pg.ResetArchive());
        }
        finally
        {
            pg.ClosePort();
        }
    }

    [Fact]
    public void ReadAllDecodesDiscretenessSignedThresholdsFormulaAndUnit()
    {
        string link = Path.Combine(TestApp.Home, "ttyO2");
        using var device = Device.Start(link, new DeviceOptions { Profile = GasProfile.O2 });
        // Registers 0x30 and 0x31 form count_unread_archive as high and low words: 1 × 0x10000 + 2
        // = 0x10002.
        device[0x30] = 1;
        device[0x31] = 2;
        var pg = new PG_411 { portName = link };
        Assert.True(pg.OpenPort());
        try
        {
            Assert.True(pg.Identification());
            Assert.True(pg.ReadConfiguration());
            Assert.Equal("20.9", pg.conc_calib);
            string[] status = new string[16], errors = new string[16];
            Assert.True(pg.ReadAll(ref status, ref errors));
            Assert.Equal("O2", pg.formula);
            Assert.Equal("%об.д.", pg.unit);
            // With discreteness 10, the thresholds and the range are shown with one decimal, and
            // the first threshold reads as negative, so its word is taken as signed.
            Assert.Equal(10, pg.discret);
            Assert.Equal(new[] { "-19.5", "23.5", "0.0" }, pg.porogs);
            Assert.Equal("30.0", pg.diap_izm);
            Assert.Equal("32.00", pg.molar);
            Assert.Equal(0x10002u, pg.count_unread_archive);
            Assert.Equal("Отсутствуют", errors[0]);
        }
        finally
        {
            pg.ClosePort();
        }
    }
}
