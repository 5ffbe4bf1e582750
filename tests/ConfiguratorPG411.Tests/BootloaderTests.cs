/*
 * Drives the firmware-update window against the simulated device's bootloader. Helpers build Intel
 * HEX files from numbered 16-byte records, optionally AES-encrypted, write them under TestApp.Home
 * and start a write through the window's own controls, then wait until the write and stop buttons
 * show an idle window. Expected page contents are rebuilt from the same record numbers and XORed
 * with the window's key, which is read by reflection, so they can be compared with the pages the
 * device stored by address. Each test opens the window through the main window's command list and
 * ends with Close, which checks that the port is shut and polling stopped.
 */
using System.Reflection;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PG_411_Configurator;

namespace ConfiguratorPG411.Tests;

/// <summary>
/// The firmware-update window, opened through "Перепрошивка" and driven against the stand-in's
/// bootloader (#INFO: pages of 256 bytes, 16 records of 16 bytes).
/// </summary>
public class BootloaderTests
{
    /// <summary>Chooses "Перепрошивка" and sends it; the window is connected once it is shown.</summary>
    static Bootloader Open(Session s)
    {
        PG_411_Configurator.Device.port.ClosePort();   // left open by a test that failed
        // Selecting the item alone opens nothing; the window appears only after the send button is
        // clicked, as a window owned by the main window.
        s.Window.cbCommand.SelectedItem = "Перепрошивка";
        Ui.Click(s.Window.sendCommantBtn);
        Bootloader? b = null;
        // The lambda assigns b while it searches, so the window found on the successful poll is
        // the one returned.
        Ui.WaitFor(() => (b = s.Window.OwnedWindows.OfType<Bootloader>().FirstOrDefault()) != null, "the firmware window");
        return b!;
    }

    /// <summary>
    /// Joins the output list with "|" so a test can search the whole log with one Contains, or
    /// count occurrences of a line with Split.
    /// </summary>
    static string Log(Bootloader b) => string.Join("|", b.richTextBoxOutput.Items.Cast<string>());

    /// <summary>The timer that shows what the device sends unasked.</summary>
    static DispatcherTimer Polling(Bootloader b) =>
        (DispatcherTimer)typeof(Bootloader).GetField("timerCheckComPort", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(b)!;

    /// <summary>The window's key, read at run time.</summary>
    static byte[] Key(Bootloader b) =>
        (byte[])typeof(Bootloader).GetField("key_bytes", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(b)!;

    /// <summary>16 data bytes of record number n.</summary>
    static byte[] Bytes(int n) => Enumerable.Range(0, 16).Select(j => (byte)(n * 31 + j * 7)).ToArray();

    /// <summary>One Intel HEX line; 16-byte data is AES-encrypted with key when given, the checksum stays the plain one's.</summary>
    static string Line(byte type, int address, byte[] data, byte[]? key = null, int spoil = 0)
    {
        // Intel HEX header: data length, address high byte, address low byte, record type. Only
        // the low 16 bits of address are kept, so higher addresses need type 02 or 04 records.
        byte[] head = [(byte)data.Length, (byte)(address >> 8), (byte)address, type];
        // The checksum is the two's complement of the byte sum, shifted by spoil to break it on
        // purpose. For Line(4, 0, [0x08, 0x00]) the bytes 02 00 00 04 08 00 sum to 14, so sum is
        // (byte)-14 = 0xF2; spoil 1 makes it 0xF3.
        byte sum = (byte)(spoil - head.Concat(data).Sum(x => x));
        // Only full 16-byte records are encrypted, because ECB with no padding works on whole
        // 16-byte blocks; shorter records such as the 8-byte tail stay plain.
        if (key != null && data.Length == 16)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            data = aes.EncryptEcb(data, PaddingMode.None);
        }
        // The hex digits come out in upper case from Convert.ToHexString, and each line ends in
        // CRLF.
        return ":" + Convert.ToHexString([.. head, .. data, sum]) + "\r\n";
    }

    /// <summary>
    /// End-of-file record: no data, type 01, and a checksum of (byte)-1 = 0xFF, giving
    /// ":00000001FF".
    /// </summary>
    static readonly string Eof = Line(1, 0, []);

    /// <summary>count data records numbered from first, at consecutive addresses from address.</summary>
    static IEnumerable<string> Records(int first, int count, int address, byte[]? key = null) =>
        Enumerable.Range(0, count).Select(i => Line(0, address + 16 * i, Bytes(first + i), key));

    static string File(string name, IEnumerable<string> lines)
    {
        // Files go into the test home directory, so a later call with the same name overwrites the
        // earlier file.
        string path = Path.Combine(TestApp.Home, name);
        System.IO.File.WriteAllText(path, string.Concat(lines));
        return path;
    }

    /// <summary>A page as the stand-in must hold it: records first..first+count-1, XORed with the key.</summary>
    static byte[] Page(Bootloader b, int first, int count, byte[]? tail = null)
    {
        // Concatenates the plain bytes of the records and then the optional short tail before the
        // XOR; 16 records make a 256-byte page.
        byte[] data = [.. Enumerable.Range(first, count).SelectMany(Bytes), .. tail ?? []];
        byte[] key = Key(b);
        // XORed in place through ref, with the key as read from the window at the time of the
        // call.
        AES.XOR_bytes(ref data, ref key);
        return data;
    }

    static void Write(Bootloader b, string path, bool erase = false)
    {
        // The path is typed straight into the text box, so no file dialog is involved.
        b.tBoxFile.Text = path;
        b.checkBoxEraseFlash.IsChecked = erase;
        Ui.Click(b.btnWriteFlash);
    }

    /// <summary>
    /// Idle means the write button is enabled and the stop button is not; while a write runs it is
    /// the other way round.
    /// </summary>
    static void WaitIdle(Bootloader b, string what) =>
        Ui.WaitFor(() => b.btnWriteFlash.IsEnabled && !b.btnStop.IsEnabled, what);

    static void Close(Bootloader b)
    {
        Ui.Click(b.CloseButton);
        // Pumps the dispatcher so the close handlers run before the port and the timer are
        // checked.
        Ui.Pump(50);
        Assert.False(PG_411_Configurator.Device.port.Port.IsOpen);
        Assert.False(Polling(b).IsEnabled);
    }

    /// <summary>
    /// "Перепрошивка" comes after every command SendSelectedCommand picks by index, once across
    /// reconnects, in both command lists.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(false, 4)]
    [InlineData(true, 7)]
    public void ReflashCommandOpensTheWindowInBootloaderMode(bool service, int index)
    {
        // Loads, changes and saves the settings so the main window built by Session picks up the
        // service flag, with dateService set to now alongside it.
        MainWindow.settings.LoadSettings();
        MainWindow.settings.service = service;
        MainWindow.settings.dateService = DateTime.Now;
        MainWindow.settings.SaveSettings();
        try
        {
            using var s = new Session();
            // Disconnecting and connecting again rebuilds the command list; Assert.Single then
            // shows the reflash item is not added a second time.
            s.Window.action = "Disconnect";
            Ui.WaitFor(() => (string)s.Window.connectPath.Tag == "con", "the disconnection");
            Ui.Pump(500);
            s.Connect();
            var items = s.Window.cbCommand.Items.Select(x => x as string).ToList();
            // The reflash item is at index 4 in the normal list and at index 7 in the service
            // list.
            Assert.Equal(index, items.IndexOf("Перепрошивка"));
            Assert.Single(items, "Перепрошивка");

            var b = Open(s);
            Assert.True(s.Device.BootloaderMode);
            Assert.Equal("Отключить", b.btnConnect.Content);
            Assert.Contains("Bootloader start\r", Log(b));
            Assert.True(b.btnWriteFlash.IsEnabled);
            // While the firmware window is open, the main window's action stays at "Await".
            Assert.Equal("Await", s.Window.action);
            Close(b);
        }
        finally
        {
            // The finally block turns service off again whether or not the assertions passed, so
            // later tests get the normal list.
            MainWindow.settings.service = false;
            MainWindow.settings.SaveSettings();
        }
    }

    /// <summary>
    /// With encrypted set, the 16-byte records are encrypted with the window's key, yet the
    /// expected pages are built from plain bytes, so the window must decrypt before it sends. With
    /// erase set, the log must show "Erasing flash".
    /// </summary>
    [AvaloniaTheory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void WriteStoresTheFileAndStartsTheApplication(bool encrypted, bool erase)
    {
        using var s = new Session();
        var b = Open(s);
        // The 8-byte tail sits at 0x4280, right after 40 records at 0x4000 to 0x4270. The third
        // page at 0x4200 therefore holds records 32 to 39 and then the tail, 136 bytes in all.
        byte[] tail = [1, 2, 3, 4, 5, 6, 7, 8];
        // Two full pages and a short one that ends in an 8-byte record (never encrypted).
        Write(b, File("write.hex", [.. Records(0, 40, 0x4000, encrypted ? Key(b) : null), Line(0, 0x4280, tail), Eof]), erase);
        WaitIdle(b, "the end of the write");

        Assert.Equal(erase, Log(b).Contains("Erasing flash"));
        Assert.Equal("3 из 3", b.labelPagesCount.Content);
        Assert.Equal(100, b.progressBarWriting.Value);
        var pages = s.Device.Pages;
        Assert.Equal([0x4000u, 0x4100u, 0x4200u], pages.Keys);
        Assert.Equal(Page(b, 0, 16), pages[0x4000]);
        Assert.Equal(Page(b, 16, 16), pages[0x4100]);
        Assert.Equal(Page(b, 32, 8, tail), pages[0x4200]);
        // A valid image, followed by the device leaving bootloader mode, shows that the write was
        // accepted and the application started.
        Assert.True(s.Device.ImageValid);
        Ui.WaitFor(() => !s.Device.BootloaderMode, "the application to start");
        Close(b);
    }

    [AvaloniaTheory]
    [InlineData("stop", "continue")]
    [InlineData("refuse", "continue")]
    [InlineData("refuse", "write")]
    [InlineData("unplug", "continue")]
    public void InterruptedWriteResumesOrStartsOver(string interrupt, string then)
    {
        using var s = new Session();
        var b = Open(s);
        // 48 × 16 = 768 records fill 48 full pages, from 0x4000 up to 0x6F00 (0x4000 + 47 × 256).
        string path = File("long.hex", [.. Records(0, 48 * 16, 0x4000), Eof]);
        Write(b, path);
        // Waits for at least three stored pages so that every interruption lands in the middle of
        // the write.
        Ui.WaitFor(() => s.Device.Pages.Count >= 3, "the first pages");
        if (interrupt == "stop")
            Ui.Click(b.btnStop);
        else if (interrupt == "unplug")
        {
            // The port goes while the window waits for the reply to a page.
            s.Device.RefuseReply = "";
            // RefuseReply is set empty before RefusePages. RefusePages falling back to 0 shows
            // that the refused page has been received and is waiting for its reply.
            s.Device.RefusePages = 1;
            Ui.WaitFor(() => s.Device.RefusePages == 0, "the unanswered page");
            // Closes the serial port underneath the window rather than going through the window's
            // own disconnect.
            PG_411_Configurator.Device.port.Port.Close();
        }
        else
            s.Device.RefusePages = 4;
        // In the refuse case four pages are refused, which ends the run with a write error. Every
        // interruption ends with Continue enabled.
        Ui.WaitFor(() => b.btnContinue.IsEnabled, "the end of the run");
        WaitIdle(b, "the buttons of an idle window");
        if (interrupt == "stop")
        {
            // Stopping logs "CANCELLED" and resets the progress bar to 0.
            Assert.Contains("CANCELLED", Log(b));
            Assert.Equal(0, b.progressBarWriting.Value);
            // #SYSRESET with a half-written image leaves the bootloader, which says so again.
            Ui.WaitFor(() => Log(b).Split("Bootloader start").Length == 3, "the reply to the reset");
        }
        else
            Assert.Contains(interrupt == "unplug" ? "No response from device" : "Error occured while writing flash", Log(b));
        // No interruption reports a loaded firmware or leaves bootloader mode.
        Assert.DoesNotContain("Firmware loaded", Log(b));
        Assert.True(s.Device.BootloaderMode);
        // done counts the pages stored before the interruption. The range 3 to 47 means at least
        // one page is still left to write.
        int done = s.Device.Pages.Count;
        Assert.InRange(done, 3, 47);

        var shown = new List<string>();
        // Records each later label content, so the first entry is the page where the second run
        // starts and the last is where it ends.
        b.labelPagesCount.PropertyChanged += (_, e) =>
        {
            if (e.Property == ContentControl.ContentProperty) shown.Add((string)e.NewValue!);
        };
        // After the port was closed, the window has to be reconnected with its own button before
        // the second run.
        if (interrupt == "unplug")
            Ui.Click(b.btnConnect);
        if (then == "continue")
            Ui.Click(b.btnContinue);
        else
            Write(b, path, erase: true);
        // The write button is already disabled when the click returns, so the second run has
        // started before WaitIdle looks for its end.
        Assert.False(b.btnWriteFlash.IsEnabled);
        WaitIdle(b, "the end of the second run");

        // Continue resumes at the first unwritten page: with done = 10 the first label is "11 из
        // 48". A fresh write with erase starts over at "1 из 48".
        Assert.Equal((then == "continue" ? done + 1 : 1) + " из 48", shown[0]);
        Assert.Equal("48 из 48", shown[^1]);
        var pages = s.Device.Pages;
        Assert.Equal(48, pages.Count);
        // Every page, whether rewritten or not, must match the plain records for its address: page
        // p holds records 16p to 16p+15 at 0x4000 + 256p.
        for (int p = 0; p < 48; p++)
            Assert.Equal(Page(b, p * 16, 16), pages[(uint)(0x4000 + p * 256)]);
        Assert.True(s.Device.ImageValid);
        Close(b);
    }

    [AvaloniaFact]
    public void ResetBootModeAtAnAddressClearAndClose()
    {
        using var s = new Session();
        // Register 0x06 holds the device's Modbus address, so here the device answers at 17.
        s.Device[0x06] = 17;
        var b = Open(s);
        Ui.Click(b.btnResetMC);
        Ui.WaitFor(() => !s.Device.BootloaderMode, "the restart");

        // Address 18 must not enter bootloader mode, while 255 and the device's own 17 must. After
        // each entry the device is reset, so the next address starts outside bootloader mode.
        foreach (var (address, enters) in new[] { ("18", false), ("255", true), ("17", true) })
        {
            b.tBoxAddress.Text = address;
            Ui.Click(b.btnStartBootMode);
            // A fixed pump is used instead of a wait, because for address 18 the expected outcome
            // is that nothing changes.
            Ui.Pump(300);
            Assert.Equal(enters, s.Device.BootloaderMode);
            if (enters)
            {
                Ui.Click(b.btnResetMC);
                Ui.WaitFor(() => !s.Device.BootloaderMode, "the restart");
            }
        }
        Assert.Contains("Bootloader mode is off\r", Log(b));

        Ui.Click(b.btnClear);
        // Clear leaves exactly these two log lines and resets the page counter to "0".
        Assert.Equal("Очищено\rOutput:\r", Log(b));
        Assert.Equal("0", b.labelPagesCount.Content);
        Close(b);
        // Closing also removes the window from the main window's owned windows.
        Assert.DoesNotContain(b, s.Window.OwnedWindows);
    }

    /// <summary>
    /// Page addresses: a page takes the address of its first data record plus the count of type 02
    /// records so far in bits 16 and up; types 02, 03, 04 and 05 take no record slot, and one in a
    /// page's last slot ends that page; type 01 ends the file.
    /// </summary>
    [AvaloniaFact]
    public void RecordTypesSetPageAddresses()
    {
        using var s = new Session();
        var b = Open(s);
        // Trace: the type 04 record takes no slot, and records 0–15 at 0x4000 fill page 0x4000.
        // The first type 02 makes the count 1, so records 16–31 at 0x0000 form page 0x10000 and
        // records 32–35 at 0x0100 start page 0x10100. Types 05 and 03 take no slot, so that page
        // reaches 15 records with record 46. The second type 02 falls in its 16th slot and ends
        // it, and count 2 puts records 47 and 48 at 0x20000. Records 49 and 50 come after
        // end-of-file and must not be written.
        Write(b, File("types.hex", [
            Line(4, 0, [0x08, 0x00]),
            .. Records(0, 16, 0x4000),
            Line(2, 0, [0x10, 0x00]),
            .. Records(16, 20, 0x0000),
            Line(5, 0, [0x08, 0x00, 0x40, 0x00]),
            .. Records(36, 4, 0x0140),
            Line(3, 0, [0, 0, 0, 0]),
            .. Records(40, 7, 0x0180),
            Line(2, 0, [0x20, 0x00]),
            .. Records(47, 2, 0x0000),
            Eof,
            .. Records(49, 2, 0x0020)]));
        WaitIdle(b, "the end of the write");

        var pages = s.Device.Pages;
        Assert.Equal([0x4000u, 0x10000u, 0x10100u, 0x20000u], pages.Keys);
        Assert.Equal(Page(b, 0, 16), pages[0x4000]);
        Assert.Equal(Page(b, 16, 16), pages[0x10000]);
        // Page 0x10100 holds the 15 records 32 to 46.
        Assert.Equal(Page(b, 32, 15), pages[0x10100]);
        Assert.Equal(Page(b, 47, 2), pages[0x20000]);
        Close(b);
    }

    /// <summary>
    /// For "other key", the checksums are over plain bytes while the data is encrypted with a
    /// different key. Once decrypted with the window's key the bytes no longer match, so the file
    /// fails as a checksum error.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("checksum", "File checksum error")]
    [InlineData("other key", "File checksum error")]
    [InlineData("no records", "FAIL")]
    [InlineData("not hex", "box")]
    public void BadFileIsRefused(string kind, string message)
    {
        using var s = new Session();
        var b = Open(s);
        // XORing every byte with 0x5A gives a key that differs from the window's key in every
        // byte.
        byte[] otherKey = Key(b).Select(x => (byte)(x ^ 0x5A)).ToArray();
        var lines = kind switch
        {
            "checksum" => [.. Records(0, 20, 0x4000), Line(0, 0x4140, Bytes(20), spoil: 1), Eof],
            "other key" => [.. Records(0, 20, 0x4000, otherKey), Eof],
            "no records" => ["PG-411 firmware\r\n"],
            _ => new[] { "PG-411 firmware\r\nversion: 4.19\r\n" },
        };
        Write(b, File("bad.hex", lines));
        // Only the "not hex" case shows a box, and it is dismissed with "Ok" before waiting for
        // the idle window.
        if (message == "box")
            Ui.Press(Ui.Box(b, ""), "Ok");
        WaitIdle(b, "the refusal");
        // After a refusal, polling for unasked device output is running again.
        Assert.True(Polling(b).IsEnabled);
        Assert.Contains(message == "box" ? "FAIL" : message, Log(b));
        // The bad checksum is in record 20, which belongs to the second page. An empty page set
        // therefore shows the whole file is checked before the first page is sent.
        Assert.Empty(s.Device.Pages);
        Close(b);
    }
}
