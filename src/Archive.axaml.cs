/*
 * Shows a device's event archive in a grid. Button handlers only set the archive field to an
 * operation name; a worker loop started by the constructor picks that name up, runs the matching
 * method and resets the name to an empty string. Reading operations build a command in the command
 * list, hand the serial line from main.pg to a private SerialPort, send the command and gather the
 * reply into buffer. ParseRec then walks buffer from each 0x24 marker in 16-byte steps and adds
 * decoded ArchiveRecord items to recordsList. Every control change made from the worker goes
 * through Dispatcher.UIThread.Invoke, and records can also be saved to or loaded from
 * semicolon-separated files and narrowed by event type or date without changing recordsList.
 */
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Threading;
using ConfiguratorPG411.UI.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Threading;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using ConfiguratorPG411.HW;
using System.Timers;
namespace ConfiguratorPG411
{
    public partial class Archive : Window
    {
        /// <summary>
        /// Owner window: it supplies the device object pg (port, counts, scale, unit), the demoMode
        /// flag and the action string that CloseButton_Click sets when this window is left.
        /// </summary>
        private MainWindow main;
        /// <summary>
        /// Records shown in dGrid. Worker-side code adds to the list only through the UI thread,
        /// and the type and date filters read it without changing it.
        /// </summary>
        public ObservableCollection<ArchiveRecord> recordsList { get; set; } = new ObservableCollection<ArchiveRecord>();
        /// <summary>
        /// Name of the pending operation. Button handlers write it on the UI thread, and
        /// ArchiveThread reads it in a loop, runs the matching method and sets it back to an empty
        /// string, so each press runs once. An unknown or empty name does nothing.
        /// </summary>
        private string archive = "";
        /// <summary>
        /// Runs ArchiveThread until CloseButton_Click asks it to cancel. The loop checks
        /// CancellationPending only between operations, so a read in progress finishes first.
        /// </summary>
        public BackgroundWorker archiveThread = new BackgroundWorker();
        /// <summary>
        /// Event names indexed by the type byte at marker+14 of each record: 23 entries, indices 0
        /// to 22. A larger byte throws in ParseRec, which then reports failure. The event filter
        /// combo box also takes this list as its items.
        /// </summary>
        public string[] typeOfRec { get; set; } = ["нет", "включение прибора", "концентрация выше порога 1", "концентрация выше порога 2", "концентрация выше порога 3", "концентрация ниже порога 1", "концентрация ниже порога 2", "концентрация ниже порога 3", "корректировка нуля", "корректировка диапазона",
           "выключение звука (MUTE ON)", "включение звука (MUTE OFF)", "включение ИК-порта (IRDA)", "ошибка измерительной схемы", "включение сигнализации STEL", "включение сигнализации TWA", "выключение сигнализации STEL", "выключение сигнализации TWA", "Выключение IRDA", "Выключение прибора",
        "сброс питания", "вибрация выключена", "вибрация включена"];

        /// <summary>
        /// Builds the layout only. With no owner set and no worker started, a button press here
        /// sets archive but no operation runs.
        /// </summary>
        public Archive()
        {
            InitializeComponent();
        }
        //-------------------Архив-------------------
        public Archive(MainWindow mains)
        {
            InitializeComponent();
            main = mains;
            // When main.pg.newSoft is above zero, the unread-records button and the date-range
            // controls are hidden; at zero or below, both are shown.
            if (main.pg.newSoft > 0)
            {
                ReadUnreadBtn.IsVisible = false;
                dateGrid.IsVisible = false;
            }
            else
            {
                ReadUnreadBtn.IsVisible = true;
                dateGrid.IsVisible = true;
            }
            // The label gets the archive size appended, capped at 70000. RequestReadOnNumber and
            // the All case later parse the number after the ':' back out of this label, so its
            // text must keep that form.
            if (main.pg.count_archive > 70000)
            {
                CountArchiveLabel.Content += "70000";
            }
            else
            {
                CountArchiveLabel.Content += main.pg.count_archive.ToString();
            }
            // The worker starts at once and keeps running for the window's life, waiting for
            // archive to be set.
            archiveThread.DoWork += ArchiveThread;
            archiveThread.WorkerSupportsCancellation = true;
            archiveThread.RunWorkerAsync();
        }
        /// <summary>
        /// Decodes one record whose 0x24 marker m sits at offset. Multi-byte fields are
        /// little-endian, built by joining hex digits from the highest byte down and padding single
        /// digits with '0'. Layout: m+1..m+3 record number, m+4..m+7 seconds since 1970, m+8..m+9
        /// status, m+10..m+11 raw concentration, m+12 temperature, m+13 error flags, m+14 index
        /// into typeOfRec. The method returns true both after adding a record and after skipping
        /// one. Any exception, such as reading past the end of arr, returns false.
        /// </summary>
        private bool ParseRec(byte[] arr, int offset)
        {
            ArchiveRecord rec = new ArchiveRecord();
            string tempStr = "";
            try
            {
                // The record is skipped when the byte at offset is zero or when the first byte of
                // the whole buffer is 0x23.
                if ((arr[offset] != 0) && (arr[0] != 0x23)) //Проверка на пустые массивы
                {
                    // offset now points at m+3, the highest byte of the 24-bit number. For
                    // example, bytes 0x05, 0x01, 0x00 at m+1..m+3 give "0" + "01" + "05" =
                    // "00105", which parses as 0x105 = 261.
                    offset += 3;
                    if (arr[offset - 1].ToString("X").Length < 2)
                    {
                        if (arr[offset - 2].ToString("X").Length < 2)
                        {
                            tempStr = arr[offset].ToString("X") + "0" + arr[offset - 1].ToString("X") + "0" + arr[offset - 2].ToString("X");
                        }
                        else
                        {
                            tempStr = arr[offset].ToString("X") + "0" + arr[offset - 1].ToString("X") + arr[offset - 2].ToString("X");
                        }
                    }
                    else
                    {
                        if (arr[offset - 2].ToString("X").Length < 2)
                        {
                            tempStr = arr[offset].ToString("X") + arr[offset - 1].ToString("X") + "0" + arr[offset - 2].ToString("X");
                        }
                        else
                        {
                            tempStr = arr[offset].ToString("X") + arr[offset - 1].ToString("X") + arr[offset - 2].ToString("X");
                        }
                    }
                    rec.ID = UInt32.Parse(tempStr, System.Globalization.NumberStyles.HexNumber);
                    // offset moves to m+7. The four date bytes are joined from m+7 down to m+4,
                    // each lower byte padded to two digits, giving an unsigned 32-bit count of
                    // seconds.
                    offset += 4;
                    tempStr = arr[offset].ToString("X");
                    if (arr[offset - 1].ToString("X").Length < 2)
                    {
                        tempStr += "0";
                    }
                    tempStr += arr[offset - 1].ToString("X");
                    if (arr[offset - 2].ToString("X").Length < 2)
                    {
                        tempStr += "0";
                    }
                    tempStr += arr[offset - 2].ToString("X");
                    if (arr[offset - 3].ToString("X").Length < 2)
                    {
                        tempStr += "0";
                    }
                    tempStr += arr[offset - 3].ToString("X");
                    // The seconds are added to midnight of the 1970 epoch with no time zone shift.
                    // The result is stored as text in the dd.MM.yyyy HH:mm:ss form, which
                    // MakeDateFilter later parses back.
                    rec.Date = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(UInt32.Parse(tempStr, System.Globalization.NumberStyles.HexNumber)).ToString("dd.MM.yyyy   HH:mm:ss");
                    // Status is the 16-bit value with its low byte at m+8 and its high byte at
                    // m+9.
                    offset += 2;
                    if (arr[offset-1].ToString("X").Length < 2)
                    {
                        tempStr = arr[offset].ToString("X") + "0" + arr[offset - 1].ToString("X");
                    }
                    else
                    {
                        tempStr = arr[offset].ToString("X") + arr[offset - 1].ToString("X");
                    }
                    rec.Status = (UInt16)UInt32.Parse(tempStr, System.Globalization.NumberStyles.HexNumber);
                    // Concentration is the 16-bit value at m+10..m+11 divided by main.pg.discret.
                    // For example, a raw 0x01F4 (500) with discret 10 gives 50.
                    offset += 2;
                    if (arr[offset - 1].ToString("X").Length < 2)
                    {
                        tempStr = arr[offset].ToString("X") + "0" + arr[offset - 1].ToString("X");
                    }
                    else
                    {
                        tempStr = arr[offset].ToString("X") + arr[offset - 1].ToString("X");
                    }
                    rec.Conc = Convert.ToDouble(UInt32.Parse(tempStr, System.Globalization.NumberStyles.HexNumber)) / main.pg.discret;
                    offset++;
                    // The temperature byte is read as signed, so 0xFB becomes -5.
                    rec.Temperature = (sbyte)arr[offset];
                    offset++;
                    rec.Errors = arr[offset];
                    offset++;
                    // A type byte above 22 makes this index throw, so the record is dropped and
                    // false is returned.
                    rec.Type = typeOfRec[arr[offset]];
                    // The add runs synchronously on the UI thread because recordsList is bound to
                    // the grid.
                    Dispatcher.UIThread.Invoke(() => { recordsList.Add(rec); });
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Adds a line to the journal list through the UI thread, so the worker can call it as well
        /// as UI code.
        /// </summary>
        private void AppendToJournal(string val)
        {
            Dispatcher.UIThread.Invoke(() => { return mainRich.Items.Add(val); });
        }
        /// <summary>
        /// Drops the raw reply buffer and rebinds dGrid to recordsList. Setting the source to null
        /// first makes the grid reload even though the collection object is the same, and any
        /// filtered view is replaced by the full list.
        /// </summary>
        private void RefreshGrid()
        {
            buffer = null;
            dGrid.ItemsSource = null;
            dGrid.ItemsSource = recordsList;
        }
        /// <summary>
        /// Raw reply from the last device command. SendCommandArchive allocates it and RefreshGrid
        /// sets it to null; the decode loops read it between those two points.
        /// </summary>
        public byte[] buffer;
        /// <summary>
        /// The loop polls archive with no pause, refreshing the wait label on every pass, and runs
        /// one operation at a time. A button pressed while an operation runs is lost, because the
        /// case resets archive to empty after the operation returns.
        /// </summary>
        private void ArchiveThread(object? sender, DoWorkEventArgs e)
        {
            while (!archiveThread.CancellationPending)
            {
                Dispatcher.UIThread.Invoke(() => { return labelWait.Content = "Идет чтение..."; });
                switch (archive)
                {
                    case "Number":
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            labelWait.IsVisible = true;
                            // Each record takes 16 bytes, so the progress maximum is the record
                            // count times 16, matching the byte offsets that SendCommandArchive
                            // reports. A number that does not parse counts as 0 here; ReadOnNumber
                            // then asks for the numbers.
                            int.TryParse(cntStart.Text, out int start); int.TryParse(cntEnd.Text, out int end);
                            progressRead.Maximum = (end - start) * 16;
                            progressRead.Value = 0;
                        });
                        ReadOnNumber(); archive = "";
                        break;
                    case "Date":
                        Dispatcher.UIThread.Invoke(() => { return labelWait.IsVisible = true; });
                        ReadOnDate(); archive = "";
                        break;
                    case "All":
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            labelWait.IsVisible = true;
                            // The transfer's progress maximum comes from the number after ':' in
                            // CountArchiveLabel, spaces removed, times 16 bytes per record. A
                            // label ending in ': 1200' gives 19200.
                            progressRead.Maximum = Convert.ToDouble(CountArchiveLabel.Content.ToString().Split(':')[1].Replace(" ", "")) * 16;
                            progressRead.Value = 0;
                        });
                        ReadAll(); archive = "";
                        break;
                    case "ReadUnread":
                        Dispatcher.UIThread.Invoke(() => { return labelWait.IsVisible = true; });
                        ReadUnread(); archive = "";
                        break;
                    // Clear, ClearJournal, SaveExcel and OpenExcel do all their work on the UI
                    // thread and never show labelWait.
                    case "Clear":
                        Clear(); archive = "";
                        break;
                    case "ClearJournal":
                        ClearJournal(); archive = "";
                        break;
                    case "SaveExcel":
                        SaveExcel(); archive = "";
                        break;
                    case "OpenExcel":
                        OpenExcel(); archive = "";
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Reads the records the device marks as unread and appends them to recordsList without
        /// clearing it first, so they add to what the grid already shows. In demo mode it only
        /// waits half a second.
        /// </summary>
        private void ReadUnread()
        {
            // The read and decode run on this worker, as in ReadAll; only the controls are set
            // through the UI thread, so the window repaints meanwhile.
            // As in ReadAll, -1 discounts the failed parse at the end of the buffer.
            int errorCount = -1; AppendToJournal("Чтение непрочитанных записей");
            if (main.demoMode == false)
            {
                ReadArchiveUnread();
                Dispatcher.UIThread.Invoke(() =>{ return labelWait.Content = "Идет расшифровка..."; });
                Dispatcher.UIThread.Invoke(() => { return progressRead.Maximum = buffer.Length; });

                // The loop steps 16 bytes per record, then scans forward to the next 0x24 marker,
                // so stray bytes between records are passed over. Once the scan runs off the end,
                // ParseRec is called with j equal to buffer.Length and fails.
                for (int j = 0; j < buffer.Length; j += 16)
                {
                    while (j < buffer.Length && buffer[j] != 0x24)
                        j++;
                    if (!ParseRec(buffer, j))
                    {
                        errorCount++;
                    }
                    // Invoke waits for the UI thread, so the bar shows the byte position j reached
                    // at this point.
                    Dispatcher.UIThread.Invoke(() => { return progressRead.Value = j; });
                }
                // Only failures beyond the end-of-buffer one are reported.
                if (errorCount > 0)
                {
                    AppendToJournal("Не удалось расшифровать " + errorCount.ToString() + " записей");
                }
                Dispatcher.UIThread.Invoke(() => { RefreshGrid(); });
            }
            else Thread.Sleep(500);
            Dispatcher.UIThread.Invoke(() => { return labelWait.IsVisible = false; }); AppendToJournal("Чтение завершено");
        }
        /// <summary>
        /// Reads a numbered range of records. Both fields must be unsigned integers with start not
        /// above end, or an error dialog asks for numbers. The list is cleared before the read, and
        /// a number above 69999 stops the read with a message.
        /// </summary>
        private void ReadOnNumber()
        {
            if (Dispatcher.UIThread.Invoke(() => { return uint.TryParse(cntStart.Text, out uint start) && uint.TryParse(cntEnd.Text, out uint end) && start <= end; }))
            {
                Dispatcher.UIThread.Invoke(() => { recordsList.Clear(); });
                AppendToJournal("Чтение по номеру");

                uint[] numbers = new uint[2];
                Dispatcher.UIThread.Invoke(() =>
                {
                    numbers[0] = Convert.ToUInt32(cntStart.Text);
                    numbers[1] = Convert.ToUInt32(cntEnd.Text);
                });
                // 69999 is the top record number allowed; the constructor caps the count label at
                // 70000.
                if (numbers[0] > 69999 || numbers[1] > 69999)
                {
                    // This dialog also hides the wait label and clears archive itself, because the
                    // return below skips the hide at the end of the method.
                    Dispatcher.UIThread.Invoke(async () =>
                    {
                        await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Максимальное количество записей 69999", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                        labelWait.IsVisible = false; archive = "";
                    });
                    return;
                }
                else
                {
                    AppendToJournal($"Чтение с {numbers[0]} по {numbers[1]}");
                    if (main.demoMode == false)
                    {
                        // ReadArchiveZapis fills buffer. The decode below does not count failures,
                        // so bad records are dropped without a journal note.
                        ReadArchiveZapis(numbers);
                        Dispatcher.UIThread.Invoke(() => { return labelWait.Content = "Идет расшифровка..."; });
                        Dispatcher.UIThread.Invoke(() => { return progressRead.Maximum = buffer.Length; });

                        for (int j = 0; j < buffer.Length; j += 16)
                        {
                            while (j < buffer.Length && buffer[j] != 0x24)
                                j++;
                            ParseRec(buffer, j);
                            Dispatcher.UIThread.Invoke(() => { return progressRead.Value = j; });
                        }
                        Dispatcher.UIThread.Invoke(() => { RefreshGrid(); });
                    }
                    else Thread.Sleep(500);
                    AppendToJournal("Чтение завершено");
                }
            }
            else
            {
                Dispatcher.UIThread.Invoke(async () =>
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Введите номера", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                });
            }
            Dispatcher.UIThread.Invoke(() => { return labelWait.IsVisible = false; });
        }
        /// <summary>
        /// Reads the whole archive. It clears recordsList, sends the read-all command with buffer
        /// sized from main.pg.count_archive, decodes as ReadUnread does, and reports how many
        /// records failed. Demo mode leaves the list as it is.
        /// </summary>
        private void ReadAll()
        {
            int errorCount = -1; AppendToJournal("Чтение всего архива");
            if (main.demoMode == false)
            {
                Dispatcher.UIThread.Invoke(() => { recordsList.Clear(); });
                ReadArchiveAll();
                Dispatcher.UIThread.Invoke(() => { return labelWait.Content = "Идет расшифровка..."; });
                Dispatcher.UIThread.Invoke(() => { return progressRead.Maximum = buffer.Length; });

                for (int j = 0; j < buffer.Length; j += 16)
                {
                    while (j < buffer.Length && buffer[j] != 0x24)
                        j++;
                    if (!ParseRec(buffer, j))
                    {
                        errorCount++;
                    }
                    Dispatcher.UIThread.Invoke(() => { return progressRead.Value = j; });
                }
                if (errorCount > 0)
                {
                    AppendToJournal("Не удалось расшифровать " + errorCount.ToString() + " записей");
                }
                Dispatcher.UIThread.Invoke(() => { RefreshGrid(); });
            }
            else Thread.Sleep(500);
            Dispatcher.UIThread.Invoke(() => { return labelWait.IsVisible = false; });
            AppendToJournal("Чтение завершено");
        }
        /// <summary>
        /// Reads the records between two entered dates. Both must parse in the current culture, or
        /// an error dialog is shown.
        /// </summary>
        private void ReadOnDate()
        {
            // A MaskedTextBox's Text is never empty (it holds the mask's prompt), so the dates
            // must parse.
            if (Dispatcher.UIThread.Invoke(() => { return DateTime.TryParse(dateStart.Text, out _) & DateTime.TryParse(dateEnd.Text, out _); }))
            {
                DateTime dtStart = new DateTime(), dtEnd = new DateTime();
                Dispatcher.UIThread.Invoke(() =>
                {
                    dtStart = DateTime.Parse(dateStart.Text);
                    dtEnd = DateTime.Parse(dateEnd.Text);
                    AppendToJournal("Чтение с " + dtStart.ToString("dd.MM.yyyy hh:mm") + " по " + dtEnd.ToString("dd.MM.yyyy hh:mm"));
                });
                uint[] date = new uint[2];
                // The entered dates are converted to seconds since 1970 as they stand, with no time
                // zone shift, as the device counts its clock and ParseRec reads it back.
                date[0] = (uint)(dtStart - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
                date[1] = (uint)(dtEnd - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
                if (main.demoMode == false)
                {
                    // The reply buffer is sized for main.pg.count_archive records, the whole
                    // archive, whatever the date range.
                    ReadArchiveDate(date);
                    Dispatcher.UIThread.Invoke(() => { return labelWait.Content = "Идет расшифровка..."; });
                    Dispatcher.UIThread.Invoke(() => { return progressRead.Maximum = buffer.Length; });

                    for (int j = 0; j < buffer.Length; j += 16)
                    {
                        while (j < buffer.Length && buffer[j] != 0x24)
                            j++;
                        // Failures are not counted here, as in ReadOnNumber.
                        ParseRec(buffer, j);
                        Dispatcher.UIThread.Invoke(() => { return progressRead.Value = j; });
                    }
                    Dispatcher.UIThread.Invoke(() => { RefreshGrid(); });
                }
                else Thread.Sleep(500);
                AppendToJournal("Чтение завершено");
            }
            else
            {
                Dispatcher.UIThread.Invoke(async () =>
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Введите дату", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                });
            }
            Dispatcher.UIThread.Invoke(() => { return labelWait.IsVisible = false; });
        }
        /// <summary>
        /// Empties recordsList and the grid; RefreshGrid also releases buffer.
        /// </summary>
        private void Clear()
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                recordsList.Clear();
                RefreshGrid();
                AppendToJournal("Очистка");
            });
        }
        /// <summary>
        /// Loads records from a semicolon-separated file in SaveExcel's layout. The first line is
        /// skipped as the header, and every other line must hold at least seven columns in
        /// SaveExcel's order. recordsList is cleared only after a file is chosen; cancelling the
        /// picker just rebinds the grid.
        /// </summary>
        private void OpenExcel()
        {
            Dispatcher.UIThread.Invoke(async () =>
            {
                var topLevel = TopLevel.GetTopLevel(this);
                var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "",
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new FilePickerFileType("Архив ПГ TELVIVAN-411") { Patterns = new[] { "*.csv" }, MimeTypes = new[] { "application/csv" } } }
                });
                if (files.Any())
                {
                    recordsList.Clear();
                    string[] rows = System.IO.File.ReadAllLines(files[0].Path.LocalPath, Encoding.UTF8);
                    for (int i = 1; i < rows.Length; i++)
                    {
                        string[] columns = rows[i].Split(';');
                        ArchiveRecord rec = new ArchiveRecord();
                        rec.ID = UInt32.Parse(columns[0]);
                        // The Date column is kept as text, in the same form ParseRec stores.
                        rec.Date = columns[1];
                        rec.Status = UInt16.Parse(columns[2]);
                        rec.Temperature = sbyte.Parse(columns[3]);
                        rec.Errors = byte.Parse(columns[4]);
                        rec.Type = columns[5];
                        // Commas become dots, so a concentration saved in a comma-decimal culture
                        // still parses with the invariant culture. For example, "12,5" becomes
                        // 12.5.
                        rec.Conc = double.Parse(columns[6].Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                        recordsList.Add(rec);
                    }
                }
                RefreshGrid();
            });
        }
        /// <summary>
        /// Writes all of recordsList, not the filtered view, as UTF-8 lines: a header whose last
        /// column names main.pg.unit, then ID;Date;Status;Temperature;Errors;Type;Conc for each
        /// record. The suggested file name is the device number followed by today's date as
        /// yyyy_MM_dd.
        /// </summary>
        private void SaveExcel()
        {
            Dispatcher.UIThread.Invoke(async () =>
            {
                var topLevel = TopLevel.GetTopLevel(this);
                var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Сохранить",
                    SuggestedFileName = main.pg.device_number.ToString() + DateTime.Now.ToString("yyyy_MM_dd"),
                    FileTypeChoices = new[] { new FilePickerFileType("Архив ПГ TELVIVAN-411") { Patterns = new[] { "*.csv" }, MimeTypes = new[] { "application/csv" } } }
                });

                if (file is not null)
                {
                    string line = "Номер; Дата и время; Статус; Температура; Ошибки; Тип записи; Концентрация, " + main.pg.unit + ";";
                    List<string> lines = new List<string>(); lines.Add(line);
                    for (int i = 0; i < recordsList.Count; i++)
                    {
                        line = recordsList[i].ID.ToString();
                        line += ";" + recordsList[i].Date;
                        line += ";" + recordsList[i].Status.ToString();
                        line += ";" + recordsList[i].Temperature.ToString();
                        line += ";" + recordsList[i].Errors.ToString();
                        line += ";" + recordsList[i].Type;
                        // Conc uses the current culture's decimal separator, which OpenExcel
                        // accepts in either form.
                        line += ";" + recordsList[i].Conc.ToString();
                        lines.Add(line);
                    }
                    // An existing file is overwritten, so it keeps one header.
                    System.IO.File.WriteAllLines(file.Path.LocalPath, lines, Encoding.UTF8);
                }
            });
        }
        /// <summary>
        /// Empties the journal list, then writes a note that it was cleared.
        /// </summary>
        private void ClearJournal()
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                mainRich.Items.Clear();
                AppendToJournal("Очистка журнала\n");
            });
        }
        //++++++++++++++++++Фильтр событий++++++++++++++++++
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows only the records whose Type contains the chosen name as an ordinal,
            // case-sensitive substring. The view starts again from recordsList, so it replaces any
            // date filter rather than narrowing it. A null selection, as Button_Click_2 sets,
            // leaves the grid alone.
            if (((ComboBox)sender).SelectedItem != null)
            {
                dGrid.ItemsSource = recordsList.Where(x => x.Type.Contains(((ComboBox)sender).SelectedItem.ToString()));
            }
        }
        //...............Фильтр дат...............
        private void MakeDateFilter(object sender, TextChangedEventArgs e)
        {
            // Runs on each text change in either date box and rebuilds the view from all of
            // recordsList, so it replaces the type filter. Text that does not parse counts as no
            // bound, and with both boxes unparsed every record is shown.
            List<ArchiveRecord> tempData;
            List<ArchiveRecord> baseData = recordsList.ToList();

            if (DateTime.TryParse(dateFromFilter.Text, out var dateFrom))
            {
                if (DateTime.TryParse(dateToFilter.Text, out var dateTo))
                {
                    // The To bound adds one day, so records through the whole of that day, up to
                    // the next midnight, are kept; the From bound is inclusive. Each record's Date
                    // string is parsed again for every comparison.
                    tempData = baseData.Where(x => DateTime.Parse(x.Date) <= DateTime.Parse(dateToFilter.Text).AddDays(1) && DateTime.Parse(x.Date) >= DateTime.Parse(dateFromFilter.Text)).ToList();
                }
                else
                {
                    tempData = baseData.Where(x => DateTime.Parse(x.Date) >= DateTime.Parse(dateFromFilter.Text)).ToList();
                }
            }
            else if (DateTime.TryParse(dateToFilter.Text, out var dateTo))
            {
                tempData = baseData.Where(x => DateTime.Parse(x.Date) <= DateTime.Parse(dateToFilter.Text).AddDays(1)).ToList();
            }
            else
            {
                tempData = baseData;
            }
            dGrid.ItemsSource = tempData;
        }
        //++++++++++++++++++Обработка кнопок++++++++++++++++++
        //---------------Считать всё---------------
        private void GetArchiveButton_Click(object sender, RoutedEventArgs e)
        {
            // Only sets the name; the worker picks it up on its next pass.
            archive = "All";
        }
        //----------------Считать номера----------------
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The task is not awaited, so its error dialog runs on its own after the handler
            // returns.
            RequestReadOnNumber();
        }
        private async Task RequestReadOnNumber()
        {
            // A by-number read is allowed only when the end number does not exceed the record
            // count shown in the label. An end that does not parse reads as 0, so ReadOnNumber
            // reports it.
            uint.TryParse(cntEnd.Text, out uint end);
            // Convert.ToUInt32 accepts the space after ':'. For example, with a label count of 500
            // and an end of 600, the count is shown in an error instead of reading.
            if (Convert.ToUInt32(CountArchiveLabel.Content.ToString().Split(':')[1]) >= end)
            {
                archive = "Number";
            }
            else
            {
                await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Записей в архиве: " + CountArchiveLabel.Content.ToString().Split(':')[1], ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
            }
        }
        private void CleardGridButton_Click(object sender, RoutedEventArgs e)
        {
            archive = "Clear";
        }
        //-----------------Считать дни-------------------
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            archive = "Date";
        }
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Clears both filters and restores the full list. The type filter's handler ignores
            // the null selection, while the date boxes' text changes run MakeDateFilter, which
            // with empty boxes also shows every record.
            eventFilter.SelectedItem = null;
            dateFromFilter.Text = null;
            dateToFilter.Text = null;
            dGrid.ItemsSource = recordsList;
        }
        //------------------Чистка журнала------------------
        private void CleardJournalButton_Click(object sender, RoutedEventArgs e)
        {
            archive = "ClearJournal";
        }
        /// <summary>
        /// Fills the combo box from typeOfRec each time it is pressed.
        /// </summary>
        private void ComboBox_PointerPressed_1(object? sender, PointerPressedEventArgs e)
        {
            ((ComboBox)sender).ItemsSource = typeOfRec;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Outside demo mode, the device gets the exit command, main.pg's port is reopened and
            // main resumes reading input; in demo mode, main goes back to demo reading.
            // ExitArchive runs on the UI thread, so the window waits through its delays and reply
            // polling. The worker is then asked to stop, and the window is hidden, not closed.
            if (!main.demoMode)
            {
                ExitArchive();
                main.pg.OpenPort();
                main.action = "ReadInput";
            }
            else
            {
                main.action = "ReadDemo";
            }
            archiveThread.CancelAsync();
            this.Hide();
        }

        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void StackPanel_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            archive = "ReadUnread";
        }

        private void ReadFromExcel_Click(object sender, RoutedEventArgs e)
        {
            archive = "OpenExcel";
        }

        private void SaveExcelBtn_Click(object sender, RoutedEventArgs e)
        {
            archive = "SaveExcel";
        }

        /// <summary>
        /// Private port used only while an archive command runs. SendCommandArchive opens it after
        /// closing main.pg's port, and closes it before returning.
        /// </summary>
        private SerialPort serialPort = new SerialPort();
        /// <summary>
        /// Command bytes built by one ReadArchive* or ExitArchive call. SendCommandArchive sends
        /// them and then empties the list, so each command starts from an empty list.
        /// </summary>
        private List<byte> command = new List<byte>();
        /// <summary>
        /// Sends the bytes queued in command, then collects the reply into buffer, sized for
        /// recordCount records.
        /// </summary>
        private void SendCommandArchive(uint recordCount)
        {
            int offset = 0;
            int toRead;
            // main.pg's own port is opened just long enough to call its Archive method, then
            // closed so that this window's SerialPort can open the same port name.
            main.pg.OpenPort();
            Thread.Sleep(MainWindow.sleep);
            main.pg.Archive();
            main.pg.ClosePort();
            OpenPortArchive(main.pg.portName);

            byte[] commands = command.ToArray();
            // Pauses before sending, then waits half a second for the reply to begin.
            Thread.Sleep(300);
            serialPort.Write(commands, 0, commands.Length);
            // The buffer holds twice the expected reply: recordCount records of 16 bytes plus 5,
            // doubled. For 50 records that is (800 + 5) * 2 = 1610 bytes; unused bytes stay zero,
            // and the decode scans pass over them.
            buffer = new byte[((int)recordCount * 16 + 5) * 2];
            Thread.Sleep(500);
            int zeroReadCount = 0;
            // Keeps reading while bytes are waiting and stops after three polls in a row find
            // none, with MainWindow.sleep between polls. Any read exception ends the loop early,
            // including one from a reply longer than buffer, because Read rejects an offset plus
            // count past the array's end.
            while (serialPort.BytesToRead > 0 | zeroReadCount < 3)//тупой костыль
            {
                if (serialPort.BytesToRead == 0)
                {
                    zeroReadCount++;
                }
                else
                {
                    zeroReadCount = 0;
                }
                toRead = serialPort.BytesToRead;
                try
                {
                    serialPort.Read(buffer, offset, toRead);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    break;
                }
                offset += toRead;
                // Progress shows the bytes received so far against the maximum set before the
                // transfer.
                Dispatcher.UIThread.Invoke(() => { return progressRead.Value = offset; });
                Thread.Sleep(MainWindow.sleep);
            }
            // Emptying command here lets the next call build a fresh one.
            command.Clear();
            ClosePortArchive();
        }
        /// <summary>
        /// Opens the private port at 115200 baud, 8 data bits, no parity and one stop bit, with 300
        /// ms timeouts. It returns true only when it opened the port itself; an already open port
        /// keeps its settings and gives false, as does a failed open.
        /// </summary>
        private bool OpenPortArchive(string portName)
        {
            if (!serialPort.IsOpen)
            {
                serialPort.PortName = portName;
                serialPort.BaudRate = 115200;
                serialPort.DataBits = 8;
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.One;
                serialPort.ReadTimeout = 300;
                serialPort.WriteTimeout = 300;
                try
                {
                    serialPort.Open();
                }
                catch
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true only when it closed an open port; an already closed port or a failing close
        /// gives false.
        /// </summary>
        private bool ClosePortArchive()
        {
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Close();
                }
                catch
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Number-range command: 0x23, 0x43, the start number as four bytes, then the count end -
        /// start as four bytes, both in BitConverter's machine byte order. Start 100 and end 150
        /// send a count of 50 and size buffer for 50 records.
        /// </summary>
        public void ReadArchiveZapis(uint[] number)
        {
            command.Add(0x23);
            command.Add(0x43);
            command.AddRange(BitConverter.GetBytes(number[0]));
            // ReadOnNumber passes only a start not above the end, so the count does not wrap.
            command.AddRange(BitConverter.GetBytes(number[1] - number[0]));
            SendCommandArchive(number[1] - number[0]);
        }
        /// <summary>
        /// Date-range command: 0x23, 0x44, then the start and end as seconds since 1970, four bytes
        /// each. The reply buffer is sized for the whole archive.
        /// </summary>
        public void ReadArchiveDate(uint[] dateArchive)
        {
            command.Add(0x23);
            command.Add(0x44);
            command.AddRange(BitConverter.GetBytes(dateArchive[0]));
            command.AddRange(BitConverter.GetBytes(dateArchive[1]));
            SendCommandArchive(main.pg.count_archive);
        }
        /// <summary>
        /// Read-all command 0x23, 0x41, with the buffer sized for main.pg.count_archive records.
        /// </summary>
        public void ReadArchiveAll()
        {
            command.Add(0x23);
            command.Add(0x41);
            SendCommandArchive(main.pg.count_archive);
        }
        /// <summary>
        /// Exit command 0x23, 0x45. The buffer is sized for 5 records, and CloseButton_Click does
        /// not decode the reply.
        /// </summary>
        public void ExitArchive()
        {
            command.Add(0x23);
            command.Add(0x45);
            SendCommandArchive(5);
        }
        /// <summary>
        /// Unread-records command 0x23, 0x55, with the buffer sized for
        /// main.pg.count_unread_archive records.
        /// </summary>
        public void ReadArchiveUnread()
        {
            command.Add(0x23);
            command.Add(0x55);
            SendCommandArchive(main.pg.count_unread_archive);
        }
    }
}
