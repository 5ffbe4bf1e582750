/*
 * Event handlers of the main window: they filter typed input, switch gas formula and units, track
 * which settings were edited, and turn button clicks into requests. Edits set entries of the
 * shared write array, one index per group of settings. Buttons that talk to the device do no I/O
 * here; they only store a command name in action and usually show readLabel. The configuration
 * lives in pg and is saved to or loaded from .cfxml files with XmlSerializer, while demo mode
 * fills the controls from pgDemo and starts mainThread. Unit conversion depends on unit holding
 * the previous unit, captured when the drop-down opens, before the new selection is applied.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ConfiguratorPG411.HW;
using System.IO.Compression;
using System.Diagnostics;
using MsBox.Avalonia.Enums;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;
using SkiaSharp;
using Avalonia.Controls.Shapes;
using ConfiguratorPG411.UI.Windows;
using Avalonia.Interactivity;
using System.Runtime.CompilerServices;
using Avalonia.Input;
using Enum = System.Enum;
using MsBox.Avalonia;
using Avalonia;
using Path = System.IO.Path;
using Avalonia.Media;
using LiveChartsCore.Measure;
using ConfiguratorPG411.UI;
using System.Reflection;
using Avalonia.Media.Imaging;
using Brushes = Avalonia.Media.Brushes;
using Color = Avalonia.Media.Color;
using Point = Avalonia.Point;
using Application = Avalonia.Application;
using System.Threading.Channels;

namespace ConfiguratorPG411
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Filters characters before they reach the TextBox; setting e.Handled drops the character.
        /// index is the text length, or the length minus one once a comma is present, so the comma
        /// does not count toward the Tag limit and the caret position is ignored. Example with Tag
        /// 3: "123" gives index 3, which is not above 3, so a fourth digit is accepted; "1234"
        /// gives 4 and the next digit is refused; "123," gives 3, so one digit after the comma
        /// still passes.
        /// </summary>
        private void TextInputOther(object sender, TextInputEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Without an int Tag the limit is Int32.MaxValue, so only the character filter
                // applies.
                var max = Int32.MaxValue;

                int index = tb.Text?.Length ?? 0;
                if (tb.Text?.Contains(",") == true)
                {
                    index = tb.Text.Length - 1;
                }
                if (tb.Tag is int val)
                {
                    max = val;
                }
                // Accepts digits, backspace, comma, minus and dot; anything else is swallowed.
                // When Tag holds an int, a digit is also refused once the insertion index passes
                // it, so Tag caps the length of the typed value. Input of several characters at
                // once, as an IME may send, is refused if any of them is.
                foreach (char character in e.Text ?? "")
                {
                    // Characters strictly between '/' and ':' are exactly '0' to '9'; (char)8 is
                    // backspace.
                    if ((character > '/' && character < ':') || character is (char)8 or ',' or '-' or '.') { if (index > max) { e.Handled = true; } }
                    else { e.Handled = true; }
                }
            }

        }

        /// <summary>
        /// Blocks the space key in every TextBox that wires this handler, so a space cannot be
        /// typed there.
        /// </summary>
        private void TextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// A discreteness change marks write[1], the group these handlers share for range,
        /// thresholds, units, formula, ADC, calibration, dead zone and molar fields.
        /// </summary>
        private void cbDiscret_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            write[1] = true;
        }

        private void cbDiscret_DropDownOpened(object? sender, EventArgs e)
        {
            // Keeps the discreteness index that was active when the list opened, before the user's
            // new pick replaces it.
            disc = cbDiscret.SelectedIndex;
        }

        /// <summary>
        /// Converts thresholds and dead zone when the unit switches between ppm and мг/м³. unit
        /// still holds the previous unit, set in cbUnit_DropDownOpened, and the new unit comes from
        /// SelectedIndex: item 0 is ppm and item 1 is мг/м³ in the list built by
        /// cbFormula_SelectionChanged. The conversion uses pg.temperature and the molar mass parsed
        /// from tbMolar. The result gets as many decimals as the discreteness index, so index 0
        /// prints whole numbers and index 2 prints two decimals.
        /// </summary>
        private void cbUnit_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            write[1] = true;
            switch (unit)
            {
                case "мг/м³":
                    // The previous unit was мг/м³ and item 0 is now selected, so the values go to
                    // ppm; picking the unit that is already shown changes nothing.
                    if (cbUnit.SelectedIndex == 0)
                    {
                        tbPorog1.Text = ConvertToPPM(ParseNum(tbPorog1.Text), pg.temperature, ParseNum(tbMolar.Text)).ToString($"F{cbDiscret.SelectedIndex}");
                        tbPorog2.Text = ConvertToPPM(ParseNum(tbPorog2.Text), pg.temperature, ParseNum(tbMolar.Text)).ToString($"F{cbDiscret.SelectedIndex}");
                        tbPorog3.Text = ConvertToPPM(ParseNum(tbPorog3.Text), pg.temperature, ParseNum(tbMolar.Text)).ToString($"F{cbDiscret.SelectedIndex}");
                        tbDeathZone.Text = ConvertToPPM(ParseNum(tbDeathZone.Text), pg.temperature, ParseNum(tbMolar.Text)).ToString($"F{cbDiscret.SelectedIndex}");
                    }
                    break;
                case "ppm":
                    // The previous unit was ppm and item 1 is now selected, so the values go to
                    // мг/м³.
                    if (cbUnit.SelectedIndex == 1)
                    {
                        tbPorog1.Text = ConvertToMGM(ParseNum(tbPorog1.Text), pg.temperature, ParseNum(tbMolar.Text)).ToString($"F{cbDiscret.SelectedIndex}");
                        tbPorog2.Text = ConvertToMGM(ParseNum(tbPorog2.Text), pg.temperature, ParseNum(tbMolar.Text)).ToString($"F{cbDiscret.SelectedIndex}");
                        tbPorog3.Text = ConvertToMGM(ParseNum(tbPorog3.Text), pg.temperature, ParseNum(tbMolar.Text)).ToString($"F{cbDiscret.SelectedIndex}");
                        tbDeathZone.Text = ConvertToMGM(ParseNum(tbDeathZone.Text), pg.temperature, ParseNum(tbMolar.Text)).ToString($"F{cbDiscret.SelectedIndex}");
                    }
                    break;
            }
            // unit is updated last, so the next switch converts from the unit now shown. If
            // nothing is shown, unit keeps its old value.
            if (cbUnit.SelectionBoxItem != null)
                unit = cbUnit.SelectionBoxItem.ToString();
        }

        /// <summary>
        /// Captures the current unit before the user can change it; cbUnit_SelectionChanged uses it
        /// as the source unit.
        /// </summary>
        private void cbUnit_DropDownOpened(object? sender, EventArgs e)
        {
            try
            {
                unit = cbUnit.SelectionBoxItem.ToString();
            }
            catch
            {
                // With no selection SelectionBoxItem is null and ToString throws, so item 0 is
                // selected and the read is repeated.
                cbUnit.SelectedIndex = 0;
                unit = cbUnit.SelectionBoxItem.ToString();
            }
        }

        /// <summary>
        /// Applies a newly chosen formula. The molar mass is taken from listMolar at the same
        /// index, so listMolar must follow the order of cbFormula's items. The unit list and
        /// calibration concentration are unlocked first, and the range too in service mode; the
        /// formula-0 branch then locks them again.
        /// </summary>
        private void cbFormula_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            write[1] = true;
            tbMolar.Text = Convert.ToString(listMolar[cbFormula.SelectedIndex]);
            if (settings.service)
                tbDiapRW.IsReadOnly = false;
            cbUnit.IsEnabled = true;
            tbConcCal.IsReadOnly = false;
            // Formula 0 uses only "%об.д.". Unit, discreteness and range are fixed: the range is
            // 30,0, discreteness is item 1 (one decimal) and the thresholds are 19,5, 23,5 and
            // 0,0.
            if (cbFormula.SelectedIndex == 0)
            {
                cbUnit.Items.Clear();
                cbUnit.Items.Add("%об.д.");
                cbUnit.SelectedIndex = 0;
                cbUnit.IsEnabled = false;
                cbDiscret.SelectedIndex = 1;
                tbDiapRW.Text = "30,0";
                tbPorog1.Text = "19,5";
                tbPorog1.SelectedIndex = 1;
                tbPorog2.SelectedIndex = 0;
                tbPorog3.SelectedIndex = 0;
                tbPorog2.Text = "23,5";
                tbPorog3.Text = "0,0";
                cbUnit.IsEnabled = false;
                tbDiapRW.IsReadOnly = true;
                cbDiscret.IsEnabled = false;

                SetDefaultConfiguration();
            }
            else
            {
                // Clearing the items drops the selection, so the old index is saved first and
                // restored on the rebuilt ppm/мг/м³ list. Coming from formula 0, whose list has
                // one item, it is 0, which selects ppm.
                int ind = cbUnit.SelectedIndex;
                cbUnit.Items.Clear();
                cbUnit.Items.Add("ppm");
                cbUnit.Items.Add("мг/м³");
                cbUnit.SelectedIndex = ind;
            }
        }

        private void cbSignalPorog1_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            write[1] = true;
        }
        #region TextChange

        /// <summary>
        /// Serial number edits are tracked on their own in write[0].
        /// </summary>
        private void tbZavNum_TextChanged(object? sender, TextChangedEventArgs e)
        {
            write[0] = true;
        }

        /// <summary>
        /// Each of the following handlers marks its own group: 2 calibration day, 3 archive period,
        /// 4 hysteresis, 5 password, 6 auto-calibration, 7 bias and 8 emkostTb.
        /// </summary>
        private void DayCalibTxt_TextChanged(object? sender, TextChangedEventArgs e)
        {
            write[2] = true;
        }

        private void PeriodTxt_TextChanged(object? sender, TextChangedEventArgs e)
        {
            write[3] = true;
        }

        private void HystTxt_TextChanged(object? sender, TextChangedEventArgs e)
        {
            write[4] = true;
        }

        /// <summary>
        /// Caps the password at four characters by dropping the last one. Assigning Text raises
        /// this handler again, so a six-character paste is cut to five and then to four on the next
        /// pass.
        /// </summary>
        private void PasswordTxt_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (PasswordTxt.Text.Length > 4)
            {
                PasswordTxt.Text = PasswordTxt.Text.Remove(PasswordTxt.Text.Length - 1);
            }
            write[5] = true;
        }

        /// <summary>
        /// Decimal fields keep a comma as separator. A dot is replaced, and the reassignment
        /// re-enters the handler once, which finds no dot the second time. The empty catch ignores
        /// a null Text. Changes made while the range is read-only do not set write[1].
        /// </summary>
        private void tbDiapRW_TextChanged(object? sender, TextChangedEventArgs e)
        {
            try
            {
                if (!tbDiapRW.IsReadOnly)
                {
                    write[1] = true;
                    if (tbDiapRW.Text.Contains("."))
                    {
                        tbDiapRW.Text = tbDiapRW.Text.Replace('.', ',');
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same dot-to-comma rule, but every change marks write[1], whatever the field's read-only
        /// state.
        /// </summary>
        private void tbADC0_TextChanged(object? sender, TextChangedEventArgs e)
        {
            write[1] = true;
            if (tbADC0.Text.Contains("."))
            {
                tbADC0.Text = tbADC0.Text.Replace('.', ',');
            }
        }
        private void tbADCD_TextChanged(object? sender, TextChangedEventArgs e)
        {
            write[1] = true;
            if (tbADCD.Text.Contains("."))
            {
                tbADCD.Text = tbADCD.Text.Replace('.', ',');
            }
        }
        /// <summary>
        /// Thresholds, calibration concentration, dead zone and molar mass all follow this comma
        /// rule; ParseNum reads them back when the unit is converted.
        /// </summary>
        private void tbPorog1_TextChanged(object? sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                if (tbPorog1.Text.Contains("."))
                {
                    tbPorog1.Text = tbPorog1.Text.Replace('.', ',');
                }
            }
            catch { }
        }

        private void tbPorog2_TextChanged(object? sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                if (tbPorog2.Text.Contains("."))
                {
                    tbPorog2.Text = tbPorog2.Text.Replace('.', ',');
                }
            }
            catch { }
        }
        private void tbPorog3_TextChanged(object? sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                if (tbPorog3.Text.Contains("."))
                {
                    tbPorog3.Text = tbPorog3.Text.Replace('.', ',');
                }
            }
            catch { }
        }

        private void tbConcCal_TextChanged(object? sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                if (tbConcCal.Text.Contains("."))
                {
                    tbConcCal.Text = tbConcCal.Text.Replace('.', ',');
                }
            }
            catch { }
        }
        private void tbDeathZone_TextChanged(object? sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                if (tbDeathZone.Text.Contains("."))
                {
                    tbDeathZone.Text = tbDeathZone.Text.Replace('.', ',');
                }
            }
            catch { }
        }
        private void tbMolar_TextChanged(object? sender, TextChangedEventArgs e)
        {
            try
            {
                write[1] = true;
                if (tbMolar.Text.Contains("."))
                {
                    tbMolar.Text = tbMolar.Text.Replace('.', ',');
                }
            }
            catch { }
        }
        #endregion
        private void emkostTb_TextChanged(object? sender, TextChangedEventArgs e)
        {
            write[8] = true;
        }

        private void AutoCalibCheck_Checked(object? sender, RoutedEventArgs e)
        {
            write[6] = true;
        }

        private void BiasCheck_Checked(object? sender, RoutedEventArgs e)
        {
            write[7] = true;
        }

        /// <summary>
        /// Sets flag_input only while action is "ReadInput"; during any other action the tick is
        /// ignored.
        /// </summary>
        private void timer_Tick(object? sender, EventArgs e)
        {
            if (action == "ReadInput")
            {
                flag_input = true;
            }
        }

        /// <summary>
        /// checkUpdate is not awaited, so the click returns at once and the check continues on its
        /// own.
        /// </summary>
        private void checkUpdateBtn_Click(object? sender, RoutedEventArgs e)
        {
            checkUpdate();
        }

        private async Task checkUpdate()
        {
            var res =await HW.Update.CheckUpdate(versionProgramm, this, true);
            // A non-empty result shows the "latest version installed" message; an empty result
            // shows nothing here.
            if (!string.IsNullOrEmpty(res))
                await MessageBoxManager.GetMessageBoxStandard("", "У вас установлена самая последняя версия", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);

        }

        /// <summary>
        /// Only records the write request: "WriteService" in service mode, otherwise "WriteParams".
        /// readLabel shows the progress text.
        /// </summary>
        private void btnRecConfig_Click(object? sender, RoutedEventArgs e)
        {
            readLabel.Content = "Идет запись...";
            readLabel.IsVisible = true;
            if (settings.service)
                action = "WriteService";
            else
                action = "WriteParams";
        }
        /// <summary>
        /// Serializes the whole pg object as XML into a .cfxml file whose suggested name contains
        /// the device number. A cancelled picker returns null and nothing is written;
        /// FileMode.Create overwrites an existing file.
        /// </summary>
        private async Task SaveConfig()
        {
            var topLevel = GetTopLevel(this);
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Сохранить",
                SuggestedFileName = $"Конфигурация ПГ TELVIVAN {pg.device_number}",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Конфигурации ПГ TELVIVAN-411")
                    {
                        Patterns = new[] { "*.cfxml" },
                        MimeTypes = new[]{"application/cfx"}
                    }
                }
            });
            if (file != null)
            {
                using (Stream stream = new FileStream(file.Path.LocalPath, FileMode.Create))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(HW.PG_411));
                    xmlSerializer.Serialize(stream, pg);
                }
            }

        }
        /// <summary>
        /// Zeroes the traffic counters. Er is reset only on screen, while tx and rx are also reset
        /// in Modbus itself.
        /// </summary>
        private void ResetBtn_Click(object? sender, RoutedEventArgs e)
        {
            TxText.Content = "Tx: 0";
            RxText.Content = "Rx: 0";
            ErText.Content = "Er: 0";
            Modbus.tx = 0;
            Modbus.rx = 0;
        }

        /// <summary>
        /// Service mode reads everything ("ReadAll"); otherwise only the configuration is read.
        /// </summary>
        private void btnRead_Click(object? sender, RoutedEventArgs? e)
        {
            readLabel.Content = "Идет чтение...";
            readLabel.IsVisible = true;
            if (settings.service)
                action = "ReadAll";
            else
                action = "ReadConfiguration";
        }


        /// <summary>
        /// ConnectPort runs on a thread-pool thread so the window stays responsive while the port
        /// opens; the returned task is not observed.
        /// </summary>
        private void ConnectBtn_Click(object? sender, RoutedEventArgs e)
        {
            Task.Run(ConnectPort);
        }

        /// <summary>
        /// While mainThread is busy or the serial port is open, no dialog is shown here; the
        /// request is stored as "OpenConfig" instead. With neither, demo mode opens ImportManager,
        /// and otherwise the file is loaded directly without awaiting.
        /// </summary>
        private void OpenConfigBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (mainThread.IsBusy || Modbus.sp.IsOpen)
            {
                action = "OpenConfig";
            }
            else
            {
                if (demoMode)
                { import = new ImportManager(this); import.ShowDialog(this); }
                else
                    OpenConfig();
            }

        }

        /// <summary>
        /// Loads a .cfxml file into pg. The old object is kept in device so that, while connected,
        /// KeepIdentity is called on the new one with it. Then, when connected, ImportManager is
        /// shown, closing any earlier one first; otherwise ReadAll(true) runs. If deserialization
        /// throws, pg keeps its old object because the assignment never happens.
        /// </summary>
        private async Task OpenConfig()
        {
            var topLevel = GetTopLevel(this);
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Конфигурации ПГ TELVIVAN-411")
                    {
                        Patterns = new[] { "*.cfxml" },
                        MimeTypes = new[]{"application/cfxml"}
                    }
                }
            });
            // A cancelled picker gives an empty list, and action goes back to "ReadDemo" or
            // "ReadInput".
            if (files.Any())
            {
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(HW.PG_411));
                    PG_411 device = pg;
                    using (FileStream fs = File.OpenRead(files[0].Path.LocalPath))
                    {
                        pg = (PG_411)xmlSerializer.Deserialize(fs);
                    }
                    if (mainThread.IsBusy || Modbus.sp.IsOpen)
                        pg.KeepIdentity(device);

                    if (mainThread.IsBusy || Modbus.sp.IsOpen)
                    {
                        if (import != null)
                            import.Close();
                        import = new ImportManager(this);
                        import.ShowDialog(this);
                    }
                    else
                    {
                        ReadAll(true);
                    }
                    // Every change flag is cleared after loading, so values taken from the file
                    // are not sent as edits until something is changed again. ShowDialog is not
                    // awaited, so this runs while the import dialog is still open.
                    for (int i = 0; i < write.Count(); i++)
                    {
                        write[i] = false;
                    }
                }
                catch (Exception ex)
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Возникла ошибка при импорте конфигурации", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                    action = demoMode ? "ReadDemo" : "ReadInput";
                }
            }
            else
                action = demoMode ? "ReadDemo" : "ReadInput";
        }

        /// <summary>
        /// Saving is requested through action rather than by calling SaveConfig here.
        /// </summary>
        private void SaveConfigBtn_Click(object? sender, RoutedEventArgs e)
        {
            action = "SaveConfig";
        }



        /// <summary>
        /// The dialog is not awaited, so action becomes "CalibDiap" right after it opens.
        /// </summary>
        private void CalibDiapBtn_Click(object? sender, RoutedEventArgs e)
        {


            calibDiap = new CalibDiap(this);
            calibDiap.ShowDialog(this);
            action = "CalibDiap";
        }

        private void NullCalibBtn_Click(object? sender, RoutedEventArgs? e)
        {
            ClearCalib();
        }
        /// <summary>
        /// The label depends on the state in mutePath.Tag: "mute" means sound is off and is about
        /// to be turned on.
        /// </summary>
        private void MuteBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (mutePath.Tag == "mute") readLabel.Content = "Включаем звук...";
            else readLabel.Content = "Выключаем звук...";
            readLabel.IsVisible = true;
            action = "Mute";
        }

        private void ReadArchiveBtn_Click(object? sender, RoutedEventArgs e)
        {
            action = "ReadArchive";
        }


        /// <summary>
        /// Command item 2 shows no progress label.
        /// </summary>
        private void sendCommantBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (cbCommand.SelectedIndex != 2)
            {
                readLabel.Content = "Отправка команды...";
                readLabel.IsVisible = true;
            }
            // "Перепрошивка" is picked by its text: it opens the firmware-update window and does
            // not go through SendSelectedCommand.
            action = cbCommand.SelectedItem?.ToString() == "Перепрошивка" ? "UpdatePO" : "SendCommand";
        }

        private void writeDateBtn_Click(object? sender, RoutedEventArgs e)
        {
            readLabel.Content = "Запись даты и времени...";
            readLabel.IsVisible = true;
            action = "WriteDate";
        }

        private void Refresh_Click(object? sender, RoutedEventArgs e)
        {
            readLabel.Content = "Обновляем данные";
            readLabel.IsVisible = true;
            if (demoMode)
                action = "ReadDemo";
            else
                action = "ReadAll";
        }

        private void ServiceBtn_Click(object? sender, RoutedEventArgs? e)
        {
            action = "Linear";
        }

        /// <summary>
        /// Toggles demo mode and uses the button caption as the state: "В демо" enters it, any
        /// other caption leaves it. Entering enables the device buttons and fills pgDemo.acpTek
        /// with random readings from 0 to 29, because Next excludes its upper bound. It then copies
        /// pgDemo into the controls and starts mainThread with "ReadDemo". Leaving stops
        /// mainThread, resets defaults and disables the buttons again.
        /// </summary>
        private void DemoBtn_Click(object? sender, RoutedEventArgs e)
        {
            Random rnd = new Random();
            if (DemoBtn.Content.ToString() == "В демо")
            {
                demoMode = true;
                DemoBtn.Content = "Из демо";
                #region EnableButtons
                CalibDiapBtn.IsEnabled = true;
                ReadArchiveBtn.IsEnabled = true;
                MuteBtn.IsEnabled = true;
                RefreshBtn.IsEnabled = true;
                NullCalibBtn.IsEnabled = true;
                ServiceBtn.IsEnabled = true;
                SaveConfigBtn.IsEnabled = true;
                sendCommantBtn.IsEnabled = true;
                cbCommand.IsEnabled = true;
                writeDateBtn.IsEnabled = true;
                ConnectBtn.IsEnabled = false;
                demoLbl.IsVisible = true;
                #endregion
                #region DemoFillAcp
                for (int i = 0; i < pgDemo.acpTek.Length; i++)
                {
                    pgDemo.acpTek[i] = (short)rnd.Next(0, 30);
                }
                #endregion
                // The demo serial number is shown with the "ER" prefix.
                tbZavNum.Text = "ER" + Convert.ToString(pgDemo.device_number);
                tbVerPlate.Text = pgDemo.version[0];
                tbVerBoot.Text = pgDemo.version[1];
                tbVerProg.Text = pgDemo.version[2];
                dateTb.Text = pgDemo.dateTime.ToString("dd.MM.yyyy HH:mm");
                dateTb.OriginalText = dateTb.Text;
                cbFormula.SelectedValue = pgDemo.formula;
                // "%об.д." and "ppm" both select item 0, the first item of whichever unit list the
                // formula built.
                switch (pgDemo.ed_izm)
                {
                    case "%об.д.":
                        cbUnit.SelectedItem = cbUnit.Items[0];
                        break;
                    case "ppm":
                        cbUnit.SelectedItem = cbUnit.Items[0];
                        break;
                    case "мг/м³":
                        cbUnit.SelectedItem = cbUnit.Items[1];
                        break;
                }
                // Discreteness 1, 10 and 100 map to items 0, 1 and 2.
                switch (pgDemo.discret)
                {
                    case 1:
                        cbDiscret.SelectedItem = cbDiscret.Items[0];
                        break;
                    case 10:
                        cbDiscret.SelectedItem = cbDiscret.Items[1];
                        break;
                    case 100:
                        cbDiscret.SelectedItem = cbDiscret.Items[2];
                        break;
                }
                tbADC0.Text = $"{pgDemo.acp[0]}";
                tbADCD.Text = $"{pgDemo.acp[1]}";
                tbPorog1.Text = $"{pgDemo.porogs[0]}";
                tbPorog2.Text = $"{pgDemo.porogs[1]}";
                tbPorog3.Text = $"{pgDemo.porogs[2]}";
                tbConcCal.Text = $"{pgDemo.conc_calib}";
                tbDeathZone.Text = $"{pgDemo.dead_zone}";
                tbMolar.Text = $"{pgDemo.molar}";
                VoltageTxt.Text = $"{pgDemo.voltage}";
                DayCalibTxt.Text = $"{pgDemo.day_pover}";
                PasswordTxt.Text = $"{pgDemo.password}";
                PeriodTxt.Text = $"{pgDemo.period_archive}";
                HystTxt.Text = $"{pgDemo.hysteresis}";
                SetDefaultConfiguration();
                SetDefaultDeviceInfo();
                action = "ReadDemo";
                mainThread.RunWorkerAsync();

            }
            else
            {
                // The worker is asked to stop before demoMode is cleared and the fields are reset.
                mainThread.CancelAsync();
                demoMode = false;
                DemoBtn.Content = "В демо";
                #region DisableButtons
                CalibDiapBtn.IsEnabled = false;
                ReadArchiveBtn.IsEnabled = false;
                MuteBtn.IsEnabled = false;
                ServiceBtn.IsEnabled = false;
                RefreshBtn.IsEnabled = false;
                NullCalibBtn.IsEnabled = false;
                SaveConfigBtn.IsEnabled = false;
                ConnectBtn.IsEnabled = true;
                demoLbl.IsVisible = false;
                #endregion
                SetDefaultConfiguration();
                SetDefaultDeviceInfo();
                // DisableDeviceControls, not Window.Hide: it disables the controls that talk to
                // the device, the window stays shown.
                this.DisableDeviceControls();
            }
        }

        /// <summary>
        /// Leaving service mode clears the flag, resets dateService to the default DateTime and
        /// saves the settings. It then starts a new copy of this executable and exits, so the
        /// window is rebuilt in user mode. Entering service mode goes through the ServicePassword
        /// dialog.
        /// </summary>
        private void inServiceBtn_Click(object? sender, RoutedEventArgs e)
        {
            if (settings.service == true)
            {
                settings.service = false;
                settings.dateService = new DateTime();
                settings.SaveSettings();
                Process.Start(new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = true });
                Environment.Exit(0);
            }
            else
            {
                ServicePassword servicePassword = new ServicePassword();
                servicePassword.ShowDialog(this);
            }
        }

        /// <summary>
        /// The three manual buttons differ only in file extension; each one unpacks the matching
        /// embedded resource.
        /// </summary>
        private void userManualBtn_Click(object? sender, RoutedEventArgs e)
        {
            OpenFile("Руководство пользователя. Конфигуратор ПГ TELVIVAN-411.chm");
        }

        private void doc_Click(object? sender, RoutedEventArgs e)
        {
            OpenFile("Руководство пользователя. Конфигуратор ПГ TELVIVAN-411.docx");
        }

        private void pdf_Click(object? sender, RoutedEventArgs e)
        {
            OpenFile("Руководство пользователя. Конфигуратор ПГ TELVIVAN-411.pdf");
        }

        /// <summary>
        /// Hovering shows manualGrid and stops any pending hide.
        /// </summary>
        private void Button_PointerEntered(object? sender, PointerEventArgs e)
        {
            _hideTimer?.Stop();
            manualGrid.IsVisible = true;
        }

        /// <summary>
        /// Hiding is delayed by 300 ms. Each exit stops the previous timer and creates a new one,
        /// and a Button_PointerEntered within that time stops it, so the grid stays shown.
        /// </summary>
        private void Button_PointerExited(object? sender, PointerEventArgs e)
        {
            _hideTimer?.Stop();
            _hideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _hideTimer.Tick += (_, _) =>
            {
                // The timer stops itself, so it fires only once.
                _hideTimer?.Stop();
                manualGrid.IsVisible = false;
            };

            _hideTimer.Start();
        }

        /// <summary>
        /// Extracts an embedded manual to the temp folder and opens it with the system's default
        /// handler. The manifest name is the fixed prefix plus fileName and must match exactly. A
        /// missing resource throws FileNotFoundException out of the click handler. File.Create
        /// overwrites any earlier copy with the same name.
        /// </summary>
        private void OpenFile(string fileName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            string resourceFile = $"ConfiguratorPG411.Assets.UserManual.{fileName}";
            // Writes every manifest resource name to the console, which shows the exact names that
            // resourceFile must match.
            Console.WriteLine("start");
            foreach (var name in assembly.GetManifestResourceNames())
            {
                Console.WriteLine(name);
            }
            using (var stream = assembly.GetManifestResourceStream(resourceFile))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Файл не найден");
                }
                string tempFilePath = Path.Combine(Path.GetTempPath(), fileName);
                using (var fileStream = File.Create(tempFilePath))
                {
                    stream.CopyTo(fileStream);
                }
                // UseShellExecute lets the operating system choose the viewer from the file's
                // extension, .chm, .docx or .pdf.
                Process.Start(new ProcessStartInfo(tempFilePath) { UseShellExecute = true });
            }
        }

    }
}
