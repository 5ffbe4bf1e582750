/*
 * Works as a connected device's main window: it reads status, configuration and live readings from
 * the device object pg on a worker thread and pushes them into the UI. UI writes always go through
 * Dispatcher.UIThread.Invoke. ReadAll fills the device-info fields, the status/error log, the mute
 * icon, the reading labels and the button states. SetDefaultDeviceInfo and SetDefaultConfiguration
 * then store each control's current value as its Original value for later comparison. The shared
 * field sleep spaces out requests on the port, and UpdateGraph appends the current concentration
 * to a chart series that holds at most 50 points.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System.IO.Ports;
using LiveChartsCore;
using SkiaSharp;

using MsBox.Avalonia.Enums;
using System.IO.Compression;
using ConfiguratorPG411.HW;
using Avalonia;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using System.Collections.ObjectModel;
using LiveChartsCore.Defaults;

using System.Runtime.InteropServices;
using MsBox.Avalonia;

namespace ConfiguratorPG411
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows a modal warning that the password has expired, centred on screen and owned by this
        /// window; async void, so callers do not wait for it to close.
        /// </summary>
        async void OpenMessage()
        {
            var box = MessageBoxManager.GetMessageBoxStandard("Внимание", "Срок действия вашего пароля истек",
                    ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Warning, WindowStartupLocation.CenterScreen);

            await box.ShowWindowDialogAsync(this);
        }

        /// <summary>
        /// Sets the shared oc field from the runtime OS check, falling back to OC.none when the
        /// platform is not Windows, Linux or macOS, and logs the result to the console.
        /// </summary>
        private void GetOC()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                oc = OC.win;
                Console.WriteLine("OC: Windows");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                oc = OC.linux;
                Console.WriteLine("OC: Linux");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                oc = OC.mac;
                Console.WriteLine("OC: macOS");
            }
            else
            {
                oc = OC.none;
                Console.WriteLine("OC: не удалось определить");
            }
        }

        /// <summary>
        /// Rebuilds the port list each time the drop-down opens, so ports plugged in after start-up
        /// appear without a restart.
        /// </summary>
        private void ComboBox_DropDownOpened(object? sender, EventArgs e)
        {
            GetPorts();
        }

        private void GetPorts()
        {
            // The list is cleared first so repeated openings do not duplicate entries.
            cbPort.Items.Clear();
            foreach (string port in SerialPort.GetPortNames())
            {
                cbPort.Items.Add(port);
            }

        }

        /// <summary>
        /// Pressing on the panel starts a drag of the whole window, which acts as the title bar.
        /// </summary>
        private void StackPanel_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void Minim_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Both background workers are asked to cancel; any exception here is swallowed so the
            // log file is still deleted and the process still exits.
            try
            {
                mainThread.CancelAsync();
                if (archive != null)
                {
                    archive.archiveThread.CancelAsync();
                }
            }
            catch
            {

            }
            // The log file is removed on close, so it does not outlive the session.
            if (File.Exists(logPath))
                File.Delete(logPath);
            // Ends the process outright rather than closing only the window.
            Environment.Exit(0);
        }

        private void SetDefaultConfiguration()
        {
            //для сравнения в кнопке "Записать конфигурацию"
            cbFormula.OriginalIndex = cbFormula.SelectedIndex;
            // Each Original value is what the current value is compared against, so this must run
            // after the fields are filled from the device.
            cbUnit.OriginalIndex = cbUnit.SelectedIndex;
            cbDiscret.OriginalIndex = cbDiscret.SelectedIndex;
            // The range is stored with a comma decimal separator to match how the fields display
            // numbers; it is skipped when the device sent no range.
            if (pg.diap_izm != null)
                tbDiapRW.OriginalText = pg.diap_izm.Replace('.', ',');
            tbADC0.OriginalText = tbADC0.Text;
            tbADCD.OriginalText = tbADCD.Text;
            tbPorog1.OriginalText = tbPorog1.Text;
            tbPorog2.OriginalText = tbPorog2.Text;
            tbPorog3.OriginalText = tbPorog3.Text;
            tbConcCal.OriginalText = tbConcCal.Text;
            tbDeathZone.OriginalText = tbDeathZone.Text;
            tbMolar.OriginalText = tbMolar.Text;
            HystTxt.OriginalText = HystTxt.Text;
            emkostTb.OriginalText = emkostTb.Text;
            tbPorog1.OriginalSelectedIndex = tbPorog1.SelectedIndex;
            tbPorog2.OriginalSelectedIndex = tbPorog2.SelectedIndex;
            tbPorog3.OriginalSelectedIndex = tbPorog3.SelectedIndex;
            //для сравнения в кнопке "Записать конфигурацию"
        }

        private void SetDefaultDeviceInfo()
        {
            //для сравнения в кнопке "Записать информацию о приборе"
            tbZavNum.OriginalText = tbZavNum.Text;
            tbVerPlate.OriginalText = tbVerPlate.Text;
            tbVerBoot.OriginalText = tbVerBoot.Text;
            tbVerProg.OriginalText = tbVerProg.Text;
            TbConc.OriginalText = TbConc.Text;
            TbTempCPU.OriginalText = TbTempCPU.Text;
            TbADC.OriginalText = TbADC.Text;
            VoltageTxt.OriginalText = VoltageTxt.Text;
            dateTb.OriginalText = dateTb.Text;
            DayCalibTxt.OriginalText = DayCalibTxt.Text;
            PeriodTxt.OriginalText = PeriodTxt.Text;
            PasswordTxt.OriginalText = PasswordTxt.Text;
            //для сравнения в кнопке "Записать информацию о приборе"
        }

        /// <summary>
        /// Records only the four live readings, so a refresh can reset their baseline without
        /// touching the other device-info fields.
        /// </summary>
        private void SetDefaultDynamicData()
        {
            TbConc.OriginalText = TbConc.Text;
            TbADC.OriginalText = TbADC.Text;
            TbTempCPU.OriginalText = TbTempCPU.Text;
            VoltageTxt.OriginalText = VoltageTxt.Text;
        }

        /// <summary>
        /// Sleeps for the shared interval, then asks the device for status and error text in 16
        /// slots each. Only on success does it fill the status table on the UI thread. Returns
        /// whether the read succeeded.
        /// </summary>
        private bool ReadInput()
        {
            string[] statusList = new string[16];
            string[] errorList = new string[16];
            Thread.Sleep(sleep);
            if (pg.ReadInput(ref statusList, ref errorList))
            {
                Dispatcher.UIThread.Invoke(() =>
                {
                    new StatusTable { window = this, statusList = statusList, errorList = errorList }.SetTblText();
                });

                return true;
            }
            return false;
        }

        /// <summary>
        /// Suppresses readings inside the dead zone. For O2 with a dead zone of 0.5, any value from
        /// 20.4 to 21.4 becomes "20.9". An exact 0 becomes "0.0", and other values pass through
        /// unchanged.
        /// </summary>
        private string RemoveConc(string conc)
        {
            if (pg.formula == "O2")
            {
                double val = ParseNum(conc);
                double dead = ParseNum(pg.dead_zone);
                if ((val < 20.9 - dead) || (val > 20.9 + dead))
                {
                    if (val == 0)
                        return "0.0";
                    else
                        return conc;
                }
                else
                {
                    return "20.9";
                }
            }
            else
            {
                // For other gases the comparison is strict: with a dead zone of 0.5 and discret
                // 10, a reading of 0.5 or 0.3 is shown as "0.0". A discret other than 1, 10 or 100
                // yields "err".
                if (ParseNum(conc) > ParseNum(pg.dead_zone))
                    return conc;
                else
                    switch (pg.discret)
                    {
                        case 1:
                            return "0";
                        case 10:
                            return "0.0";
                        case 100:
                            return "0.00";
                    }
                return "err";
            }
        }
        /// <summary>
        /// When isImport is true, the UI is filled even if the device read fails. The status and
        /// error arrays then keep whatever pg.ReadAll left in them. Because the UI-thread Invoke
        /// waits for the delegate, true is returned only after the window has been updated.
        /// </summary>
        bool ReadAll(bool isImport = false)
        {
            string[] errorList = new string[16];
            string[] statusList = new string[16];
            if (pg.ReadAll(ref statusList, ref errorList) || isImport)
            {
                // The pause before reading the configuration uses the same sleep as the other device
                // reads, so requests are spaced out on the port. Both run on this worker, before
                // the UI is filled.
                Thread.Sleep(sleep);
                pg.ReadConfiguration();
                Dispatcher.UIThread.Invoke(() =>
        {
            // Battery capacity is shown only when newSoft is above 1, while the battery percentage
            // below needs newSoft above 0.
            if (pg.newSoft > 1)
                emkostTb.Text = pg.fullEmkostAKB.Replace('.', ',');
            tbZavNum.Text = "ER" + Convert.ToString(pg.device_number);
            tbVerPlate.Text = pg.version[0];
            tbVerBoot.Text = pg.version[1];
            tbVerProg.Text = pg.version[2];
            dateTb.Text = pg.dateTime.ToString("dd.MM.yyyy HH:mm");
            // The date's Original value is set right away, so a fresh read does not count as an
            // edit.
            dateTb.OriginalText = dateTb.Text;
            DayCalibTxt.Text = pg.day_pover.ToString();
            PasswordTxt.Text = pg.password.ToString();
            HystTxt.Text = pg.hysteresis.Replace('.', ',');
            PeriodTxt.Text = pg.period_archive.ToString();


            logState.Items.Clear();
            logState.Items.Add($"Статус:");
            // Empty slots and "Норма" entries are skipped, so the log lists only abnormal status
            // lines under the header.
            for (int i = 0; i <= 15; i++)
                {
                    if (statusList[i] == null)
                        continue;
                    if (statusList[i] != "Норма")
                    {
                        logState.Items.Add(statusList[i]);
                    }
                }
            string joined = "";
            // If the log text joined together is just the header, no abnormal status was added,
            // and "Норма" is shown instead.
            for (int i = 0; i < logState.ItemCount; i++)
            {
                joined += logState.Items[i]?.ToString();
            }
            if (joined == "Статус:")
            {
                logState.Items.Add("Норма");
            }
            if (errorList != null)
            {
                logState.Items.Add($"Ошибки:");

                for (int i = 0; i <= 15; i++)
                {
                    if (errorList[i] == null)
                        continue;
                    logState.Items.Add(errorList[i]);

                }
            }
            // Slot 12 of the status list being filled is what ticks the auto-calibration box; slot
            // 14's text picks the mute icon below.
            if (statusList[12] != null)
            {
                AutoCalibCheck.IsChecked = true;
            }
            else
            {
                AutoCalibCheck.IsChecked = false;
            }
            ReadConfiguration();

            if (statusList[14] == "Звук выключен")
            {
                mutePath.Data = Avalonia.Media.Geometry.Parse("F1 M561.54-155.62v-62q86.54-27.53 139.42-100 52.89-72.46 52.89-163.38t-52.89-163.38q-52.88-72.47-139.42-100v-62q111.69 29.92 182 119.92 70.3 90 70.3 205.46 0 115.46-70.3 205.46-70.31 90-182 119.92ZM146.16-380v-200h148.46l171.53-171.53v543.06L294.62-380H146.16Zm415.38 46.15v-294.3q40.46 22 62.54 61.96 22.07 39.96 22.07 86.19 0 45.61-22.27 84.88-22.27 39.27-62.34 61.27ZM406.15-606l-86 86h-114v80h114l86 86v-252Zm-100 126Z");
                // The Tag records the current icon state, "mute" or "sound".
                mutePath.Tag = "mute";
                ToolTip.SetTip(MuteBtn, "Включить звук");
            }
            else
            {
                // The path text has one substring replaced before it is parsed.
                mutePath.Data = Avalonia.Media.Geometry.Parse("F1 M778.92-74.46 658.31-195.08q-20.77 13.31-43.77 23.08-23 9.77-47.62 16.38v-62q12.85-4.61 25-9.420 12.16-4.81 23-11.42L471.54-381.85v173.38L300-380H151.54v-200h121.85L79.85-773.54 122-815.69l699.07 699.07-42.15 42.16Zm-19.54-216.23-43-43q20.85-32.54 31.85-69.81t11-77.5q0-90.92-52.88-163.38-52.89-72.47-139.43-100v-62Q679-776.46 749.11-686.46q70.12 90 70.12 205.46 0 52.62-15.65 101.04-15.66 48.42-44.2 89.27ZM636.92-413.15l-70-70v-145q40.46 22 62.54 61.96T651.54-480q0 17.69-3.66 34.5-3.65 16.81-10.96 32.35ZM471.54-578.54l-86.31-86.69 86.31-86.3v172.99Zm-60 224.54v-87.85L333.39-520H211.54v80h114l86 86Zm-39.08-126.92Z".Replace("9.420 ", "9.42 "));
                mutePath.Tag = "sound";
                ToolTip.SetTip(MuteBtn, "Выключить звук");
            }

            TbConc.Text = RemoveConc(pg.conc).Replace('.', ',');
            // The label uses the mg/m³ value when that unit is selected. Both readings go through
            // the dead-zone filter and get a comma decimal separator.
            concLbl.Content = RemoveConc(pg.unit == "мг/м³" ? pg.concMg : pg.conc).Replace('.', ',');
            unitLbl.Content = pg.unit;
            TbADC.Text = Convert.ToString(pg.acp[2]).Replace('.', ',');
            TbTempCPU.Text = Convert.ToString(pg.temperature).Replace('.', ',');
            VoltageTxt.Text = pg.voltage.Replace('.', ',');
            if (pg.newSoft > 0)
                batteryLbl.Content = (pg.procentAKB + "%").Replace('.', ',');
            // Once connected, the port choice and demo mode are locked and the device controls are
            // enabled.
            cbPort.IsEnabled = false;
            MuteBtn.IsEnabled = true;
            RefreshBtn.IsEnabled = true;
            SaveConfigBtn.IsEnabled = true;
            CalibDiapBtn.IsEnabled = true;
            NullCalibBtn.IsEnabled = true;
            ServiceBtn.IsEnabled = true;
            DemoBtn.IsEnabled = false;
            SP_Info_o_pribore.IsEnabled = true;
            SP_Parametrs.IsEnabled = true;
            ReadArchiveBtn.IsEnabled = true;
            btnRead.IsEnabled = true;
            btnRecConfig.IsEnabled = true;
            sendCommantBtn.IsEnabled = true;
            cbCommand.IsEnabled = true;
            writeDateBtn.IsEnabled = true;
            readLabel.IsVisible = false;
            // Called last, so the Original values reflect the fields just filled.
            SetDefaultDeviceInfo();
        });   
                return true;
            }
            return false;
        }   
        /// <summary>
        /// Runs FillConfiguration through the UI dispatcher, so it can be called from the worker or
        /// from inside a UI-thread delegate, as ReadAll does.
        /// </summary>
        private void ReadConfiguration()
        {

            void FillFields()
            {
                FillConfiguration();
            }

            Dispatcher.UIThread.Invoke(FillFields);
        }
        /// <summary>
        /// Each call advances the x value by 1 and waits 100 ms before appending a point. In demo
        /// mode the value comes from the demo data at index ind, divided by 10, instead of the
        /// device.
        /// </summary>
        private void UpdateGraph()
        {
            time+=1.0;

            Thread.Sleep(100);
            Dispatcher.UIThread.Invoke(() =>
            {
                // Nothing is plotted unless the series values are an ObservableCollection of
                // ObservablePoint.
                if ((lineSeries.Values as ObservableCollection<ObservablePoint>) != null)
                {
                    if (!demoMode)
                         AddGraphic(ParseNum(RemoveConc(pg.unit == "мг/м³" ? pg.concMg : pg.conc)));
                    else
                        AddGraphic(Convert.ToDouble(pgDemo.conc[ind] / 10));
                }
            });
        }


        private void AddGraphic(double value)
        {
            ObservableCollection<ObservablePoint>? values = lineSeries.Values as ObservableCollection<ObservablePoint>;
            if (values != null)
            {
                values.Add(new ObservablePoint(time,value));
                // Keeps a sliding window: adding the 51st point drops the oldest, so the chart
                // always shows the last 50 samples.
                if (values.Count>50)
                     values.RemoveAt(0); 
            }
        }
    }
}
