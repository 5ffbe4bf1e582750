using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Pg411Device;
using ArchiveRecord = ConfiguratorPG411.HW.ArchiveRecord;

namespace ConfiguratorPG411.Tests;

/// <summary>
/// The main window connected to a stand-in with the Archive window opened through "Читать архив".
/// The program is a Russian one and reads its dates as a Russian machine does, so the culture is
/// ru-RU meanwhile. Disposing closes the Archive window (if still open) and the session.
/// </summary>
sealed class ArchiveSession : IDisposable
{
    public readonly Session S;
    public readonly Archive A;

    public ArchiveSession(DeviceOptions? options = null, Action<Device>? beforeConnect = null)
    {
        // This is set before the session starts so its threads take ru-RU. DateTime.Parse in these
        // tests then reads the grid's dates the same way. Dispose sets it back to null.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
        // The session is made unconnected so beforeConnect can change the device first. Records
        // appended there are counted when the archive opens.
        S = new Session(options, connect: false);
        beforeConnect?.Invoke(S.Device);
        S.Connect();
        Ui.Click(S.Window.ReadArchiveBtn);
        Archive? a = null;
        // The predicate stores the window it finds, so the one that satisfied the wait is the one
        // kept.
        Ui.WaitFor(() => (a = S.Window.OwnedWindows.OfType<Archive>().FirstOrDefault()) != null, "the archive window");
        A = a!;
        Ui.Pump(100);
    }

    public List<string> Log => A.mainRich.Items.Cast<object>().Select(o => o.ToString()!).ToList();
    public List<ArchiveRecord> Rows => ((IEnumerable<ArchiveRecord>)A.dGrid.ItemsSource).ToList();

    /// <summary>Clicks a read button and waits for the read to end.</summary>
    public void Read(Button button)
    {
        // Only log lines after this count are checked, so a "Чтение завершено" from an earlier
        // read does not end the wait.
        int n = A.mainRich.ItemCount;
        Ui.Click(button);
        Ui.WaitFor(() => Log.Skip(n).Contains("Чтение завершено") && !A.labelWait.IsVisible, "the read", 30000);
        Ui.Pump(50);
    }

    /// <summary>Clicks a button and presses Ok on the error box with this text.</summary>
    public void Refused(Button button, string text)
    {
        Ui.Click(button);
        Ui.Press(Ui.Box(A, text), "Ok");
        Ui.WaitFor(() => !A.labelWait.IsVisible, "the overlay to go");
    }

    public void Close()
    {
        Ui.Click(A.CloseButton);
        Ui.WaitFor(() => S.Window.action == "ReadInput", "polling to resume");
    }

    public void Dispose()
    {
        // Close only while it is visible; A.Close still runs for a window already hidden.
        if (A.IsVisible) Close();
        A.Close();
        S.Dispose();
        CultureInfo.DefaultThreadCurrentCulture = null;
    }
}

public class ArchiveTests
{
    static void Same(ArchiveRecord row, Pg411Device.ArchiveRecord r, string[] types, double d)
    {
        // Time is seconds since 1970. It is compared with the grid's date as parsed under ru-RU.
        Assert.Equal(DateTime.UnixEpoch.AddSeconds(r.Time), DateTime.Parse(row.Date));
        // The type is looked up by index in the window's own list, and the concentration is raw ÷
        // d.
        Assert.Equal((r.Status, r.Temperature, r.Errors, types[r.Type], r.Concentration / d),
            (row.Status, row.Temperature, row.Errors, row.Type, row.Conc));
    }

    [AvaloniaFact]
    public void OpeningShowsTheCountAndAllFillsTheGrid()
    {
        using var t = new ArchiveSession();
        var a = t.A;
        Assert.True(t.S.Device.ArchiveMode);
        Assert.Equal("Количество записей в архиве: 300", a.CountArchiveLabel.Content);
        Assert.False(a.ReadUnreadBtn.IsVisible);
        t.Read(a.GetArchiveButton);
        var records = t.S.Device.Records;
        Assert.Equal(Enumerable.Range(0, 300).Select(i => (uint)i), t.Rows.Select(r => r.ID));
        for (int i = 0; i < 300; i++)
            Same(t.Rows[i], records[i], a.typeOfRec, 1);
        Assert.Equal(a.progressRead.Maximum, a.progressRead.Value);
        Assert.DoesNotContain(t.Log, l => l.StartsWith("Не удалось"));
        // The grid draws the rows.
        var cells = a.dGrid.GetVisualDescendants().OfType<DataGridRow>().SelectMany(r => r.GetVisualDescendants().OfType<TextBlock>());
        Assert.Contains("включение прибора", cells.Select(c => c.Text));
    }

    [AvaloniaFact]
    public void ByNumberReadsThatSliceAgainAndAgain()
    {
        using var t = new ArchiveSession();
        var a = t.A;
        foreach (var (from, to) in new[] { (10, 20), (250, 300) })
        {
            a.cntStart.Text = from.ToString();
            a.cntEnd.Text = to.ToString();
            t.Read(a.ReadNumberBtn);
            // The end number is exclusive: 10..20 gives IDs 10 to 19, and 250..300 gives the last
            // 50.
            Assert.Equal(Enumerable.Range(from, to - from).Select(i => (uint)i), t.Rows.Select(r => r.ID));
        }
        // 300 is accepted as an end above, but 301 is past the 300 records and is refused.
        a.cntEnd.Text = "301";
        t.Refused(a.ReadNumberBtn, "Записей в архиве");
    }

    /// <summary>
    /// The cases are an empty start, a non-numeric end, and a start above the end.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("", "100")]
    [InlineData("0", "сто")]
    [InlineData("20", "10")]
    public void BadNumbersAskForNumbersAndTheWindowGoesOn(string from, string to)
    {
        using var t = new ArchiveSession();
        var a = t.A;
        a.cntStart.Text = from;
        a.cntEnd.Text = to;
        t.Refused(a.ReadNumberBtn, "Введите номера");
        // A refusal leaves the window usable for a good read.
        a.cntStart.Text = "0";
        a.cntEnd.Text = "5";
        t.Read(a.ReadNumberBtn);
        Assert.Equal(5, t.Rows.Count);
    }

    /// <summary>
    /// On a machine east of UTC (the device's clock counts local time): the window repaints while
    /// the unread records are read, and a day read by date is that day of the device's clock.
    /// </summary>
    [AvaloniaFact]
    public void OldFirmwareReadsUnreadAndByDate()
    {
        string? zone = Environment.GetEnvironmentVariable("TZ");
        // The zone is east of UTC. ClearCachedData makes TimeZoneInfo.Local read TZ again, and the
        // finally restores the old value (null removes it) even when an assertion fails.
        Environment.SetEnvironmentVariable("TZ", "Europe/Moscow");
        TimeZoneInfo.ClearCachedData();
        try
        {
            ReadUnreadAndByDate();
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    static void ReadUnreadAndByDate()
    {
        using var t = new ArchiveSession(new DeviceOptions { Firmware = 0x0307 });
        var a = t.A;
        var records = t.S.Device.Records;
        // With this firmware the window offers the unread read and the date fields.
        Assert.True(a.ReadUnreadBtn.IsVisible && a.dateGrid.IsVisible);
        Ui.Click(a.ReadUnreadBtn);
        // This is checked while the read is still running: progress and the overlay must show
        // before the end.
        Ui.WaitFor(() => a.progressRead.Value > 0 && a.labelWait.IsVisible, "the progress of the read");
        Ui.WaitFor(() => t.Log.Contains("Чтение завершено") && !a.labelWait.IsVisible, "the read");
        // The unread records are the last 25, IDs 275 to 299. Reading them leaves none unread.
        Assert.Equal(Enumerable.Range(275, 25).Select(i => (uint)i), t.Rows.Select(r => r.ID));
        Assert.DoesNotContain(t.Log, l => l.StartsWith("Не удалось"));
        Assert.Equal(0u, t.S.Device.UnreadCount);

        Ui.Click(a.CleardGridButton);
        Ui.WaitFor(() => a.recordsList.Count == 0, "the grid to clear");
        // The day before the last record's day, typed as ddMMyyyy.
        var day = DateTime.UnixEpoch.AddSeconds(records[^1].Time).Date.AddDays(-1);
        a.dateStart.Text = day.ToString("ddMMyyyy");
        a.dateEnd.Text = day.AddDays(1).ToString("ddMMyyyy");
        t.Read(a.ReadDateBtn);
        // 86400 s is one day. Both ends are inclusive, so a record at 00:00 of the next day is
        // expected too.
        long from = (long)(day - DateTime.UnixEpoch).TotalSeconds, to = from + 86400;
        var expected = Enumerable.Range(0, records.Count).Where(i => records[i].Time >= from && records[i].Time <= to);
        Assert.Equal(expected.Select(i => (uint)i), t.Rows.Select(r => r.ID));
        Assert.InRange(t.Rows.Count, 140, 150);

        a.dateEnd.Text = null;
        // An empty end date is refused.
        t.Refused(a.ReadDateBtn, "Введите дату");
    }

    [AvaloniaFact]
    public void EventAndDateFiltersNarrowAndResetRestores()
    {
        using var t = new ArchiveSession();
        var a = t.A;
        t.Read(a.GetArchiveButton);
        // The filter gets its items as a user clicks it open.
        var p = a.eventFilter.TranslatePoint(new Point(10, 10), a)!.Value;
        a.MouseDown(p, MouseButton.Left);
        a.MouseUp(p, MouseButton.Left);
        Ui.Pump(50);
        Assert.Equal(23, a.eventFilter.ItemCount);
        a.eventFilter.SelectedIndex = 2;
        Ui.Pump(50);
        // The third item selects records that recur every 50 from ID 10.
        Assert.Equal(new uint[] { 10, 60, 110, 160, 210, 260 }, t.Rows.Select(r => r.ID));

        var day = DateTime.Parse(t.Rows[^1].Date).Date;
        a.dateFromFilter.Text = day.ToString("ddMMyyyy");
        Ui.Pump(50);
        Assert.NotEmpty(t.Rows);
        Assert.All(t.Rows, r => Assert.True(DateTime.Parse(r.Date) >= day));
        // From and to on the same day keep only that day, and that must be fewer than all 300
        // rows.
        a.dateToFilter.Text = day.ToString("ddMMyyyy");
        Ui.Pump(50);
        Assert.All(t.Rows, r => Assert.Equal(day, DateTime.Parse(r.Date).Date));
        Assert.InRange(t.Rows.Count, 1, 299);

        Ui.Click(a.ResetFilterBtn);
        // Reset puts back the full list itself as the grid's source.
        Assert.Same(a.recordsList, a.dGrid.ItemsSource);
        Assert.Equal(300, t.Rows.Count);
        Assert.Null(a.eventFilter.SelectedItem);
    }

    /// <summary>
    /// Saving twice to the same file leaves one header and loads back; a cancelled load leaves the
    /// records.
    /// </summary>
    [AvaloniaFact]
    public void SaveOverwritesCancelledLoadKeepsRecordsAndClearButtonsClear()
    {
        using var t = new ArchiveSession();
        var a = t.A;
        t.Read(a.GetArchiveButton);
        string csv = Path.Combine(TestApp.Home, "archive.csv");
        foreach (var _ in new[] { 1, 2 })
        {
            Dialogs.Answers.Enqueue(csv);
            Ui.Click(a.SaveExcelBtn);
            Ui.WaitFor(() => Dialogs.Answers.Count == 0 && File.Exists(csv), "the save");
            Ui.Pump(300);
        }
        // 301 lines are one header and 300 records, so the second save replaced the file instead
        // of appending.
        Assert.Equal(301, File.ReadAllLines(csv).Length);
        Dialogs.Answers.Enqueue(csv);
        Ui.Click(a.ReadFromExcel);
        Ui.Pump(500);
        Assert.Equal(300, t.Rows.Count);
        // A null answer stands for a cancelled file dialog, which must keep the 300 rows.
        Dialogs.Answers.Enqueue(null);
        Ui.Click(a.ReadFromExcel);
        Ui.Pump(500);
        Assert.Equal(300, t.Rows.Count);

        Ui.Click(a.CleardGridButton);
        Ui.WaitFor(() => t.Log.Contains("Очистка"), "the clear");
        Assert.Empty(t.Rows);
        Ui.Click(a.CleardJournalButton);
        // After clearing, only the clearing message remains in the log.
        Ui.WaitFor(() => t.Log.SequenceEqual(new[] { "Очистка журнала\n" }), "the log to clear");
    }

    [AvaloniaFact]
    public void ClosingLeavesArchiveModeAndPollingResumes()
    {
        using var t = new ArchiveSession();
        t.Close();
        Assert.False(t.S.Device.ArchiveMode);
        Assert.False(t.A.IsVisible);
        // The new value reaching the main window shows that polling resumed after the archive
        // closed.
        t.S.Device.Gas = 42;
        Ui.WaitFor(() => t.S.Window.TbConc.Text == "42", "the poll to show the new concentration");
    }

    /// <summary>
    /// IDs are 24 bits (here across 0xFFFF), times seconds since 1970, temperatures signed,
    /// concentrations raw ÷ the discreteness (here 10), and a type above 22 drops the record.
    /// </summary>
    [AvaloniaFact]
    public void RecordsDecodeByTheirRules()
    {
        using var t = new ArchiveSession(new DeviceOptions { Records = 65533 }, d =>
        {
            d[0x0F] = 0x21;
            // -7 is written as its 16-bit pattern 0xFFF9, and Rows[3] must read it back as signed
            // -7.
            d[0x19] = unchecked((ushort)-7);
            d.Errors = 0x41;
            d.Gas = 12.3;
            // Appended records get IDs 65533 to 65536, so IDs past 0xFFFF need more than 16 bits.
            d.AppendRecord(13);
            d.AppendRecord(23);
            d.Errors = 0;
            d.AppendRecord(9);
            d.AppendRecord(22);
        });
        var a = t.A;
        var records = t.S.Device.Records;
        Assert.Equal("Количество записей в архиве: 65537", a.CountArchiveLabel.Content);
        a.cntStart.Text = "65530";
        a.cntEnd.Text = "65537";
        t.Read(a.ReadNumberBtn);
        // 65534 is missing because its record has type 23. The count label above still includes
        // it, giving 65537.
        var ids = new uint[] { 65530, 65531, 65532, 65533, 65535, 65536 };
        Assert.Equal(ids, t.Rows.Select(r => r.ID));
        for (int i = 0; i < ids.Length; i++)
            Same(t.Rows[i], records[(int)ids[i]], a.typeOfRec, 10);
        Assert.Equal((sbyte)-7, t.Rows[3].Temperature);
        Assert.Equal(0x41, t.Rows[3].Errors);
    }
}
