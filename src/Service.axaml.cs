/*
 * Shows and edits a gas device's service settings in a separate window. The window reads its data
 * from the MainWindow passed to the constructor and sends its requests through it. The
 * linearization and temperature tables are filled once from eight-entry main.pg arrays. Their read
 * and write buttons only store a command string in main.action and show a status label. The extra
 * settings (registers from 103) and the STEL/TWA values (registers 32 to 35) are exchanged here
 * directly over HW.Modbus, and each write and the extra-settings read are wrapped between
 * main.pg.Service() and main.pg.ExitService() with MainWindow.sleep pauses.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ConfiguratorPG411.PG;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace ConfiguratorPG411
{
    public partial class Service : Window
    {
        /// <summary>
        /// Supplies pg, the demo flag, the formula selector and the action field that the buttons
        /// set; the parameterless constructor leaves it null and only builds the controls.
        /// </summary>
        MainWindow main;
        /// <summary>
        /// Write-only setter that takes a "major.minor" string and shows or hides the averaging and
        /// filter fields. The major part is tested first, so the minor part is read only when the
        /// major is exactly 4: "5" alone is accepted, while "4" with no dot puts version[1] out of
        /// range and any non-numeric part makes int.Parse throw. Null or empty leaves visibility
        /// unchanged.
        /// </summary>
        public string vers
        {
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    string[] version = value.Split('.');
                    if (int.Parse(version[0]) > 4 || (int.Parse(version[0]) == 4 && int.Parse(version[1]) >= 20))
                    {
                        coefFiltrTxt.IsVisible = true;
                        coefFiltrLbl.IsVisible = true;
                    }
                    else
                    {
                        coefFiltrTxt.IsVisible = false;
                        coefFiltrLbl.IsVisible = false;
                    }
                    // Averaging needs 4.12 or later, compared as numbers: "4.15" gives 4 and 15 ≥
                    // 12 and shows it, while "4.9" gives 9 < 12 and hides it.
                    if (int.Parse(version[0]) > 4 || (int.Parse(version[0]) == 4 && int.Parse(version[1]) >= 12))
                    {
                        averageLbl.IsVisible = true;
                        averageTxt.IsVisible = true;
                    }
                    else
                    {
                        averageLbl.IsVisible = false;
                        averageTxt.IsVisible = false;
                    }
                    if (int.Parse(version[0]) > 4 || (int.Parse(version[0]) == 4 && int.Parse(version[1]) >= 11))
                    {
                        coefFiltrLbl.IsVisible = true;
                        coefFiltrTxt.IsVisible = true;
                    }
                    else
                    {
                        coefFiltrLbl.IsVisible = false;
                        coefFiltrTxt.IsVisible = false;
                    }
                }

            }
        }
        /// <summary>
        /// Список температур для дга
        /// </summary>
        public ObservableCollection<Temperature> temperatures { get; set; } = new ObservableCollection<Temperature>();
        /// <summary>
        /// Список линеаризация
        /// </summary>
        public ObservableCollection<Linear> linears { get; set; } = new ObservableCollection<Linear>();
        /// <summary>
        /// Holds register 33 from the last successful ReadStelTwa so WriteStelTwa can send it back;
        /// it is 0 until such a read.
        /// </summary>
        short highConc;
        public Service()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the tables from main.pg, reading tempetatures and coef at indexes 0 to 7, and
        /// linear and coefLinear as well in the wide layout, so each of these arrays needs at least
        /// eight entries.
        /// </summary>
        public Service(MainWindow mainWindow)
        {
            InitializeComponent();
            main = mainWindow;
            // The tables bind to linears and temperatures of this window.
            DataContext = this;
            // In demo mode the O2 preset button keeps its visibility from the markup; otherwise it
            // shows only when main.pg.formula is exactly "O2".
            if (!main.demoMode)
            {
                if (main.pg.formula != "O2")
                {
                    WriteLinearO2.IsVisible = false;
                }
                else
                {
                    WriteLinearO2.IsVisible = true;
                }
            }
            // Each temperature is paired with the coefficient at the same index, giving eight
            // rows.
            for (int i = 0; i < 8; i++)
            {
                temperatures.Add(new Temperature(main.pg.tempetatures[i], main.pg.coef[i]));
            }
            // When newSoft > 0, or in demo mode, the wide layout is used with both tables.
            // Otherwise the window is 220 wide and shows only the temperature table, across the
            // whole width; the linear, extra-settings and STEL/TWA panels are hidden.
            if (main.pg.newSoft > 0 || mainWindow.demoMode)
            {
                // With newSoft below 5, or in demo mode, the filter and warm fields are hidden; at
                // 5 or higher they stay as they are until vers changes them.
                if (main.pg.newSoft < 5 || mainWindow.demoMode)
                {
                    coefFiltrLbl.IsVisible = false;
                    coefFiltrTxt.IsVisible = false;
                    warmLbl.IsVisible = false;
                    warmTxt.IsVisible = false;
                }
                // linears is filled only here, so it stays empty in the narrow layout, while the
                // preset and reset handlers index rows 0 to 7.
                for (int i = 0; i < 8; i++)
                {
                    linears.Add(new Linear(main.pg.linear[i], main.pg.coefLinear[i]));
                }
                Width = 1000;
                headerLbl.Content = "Линеаризация и температурная коррекция";
            }
            else
            {
                LinearGrid.IsVisible = false;
                Width = 220;
                headerLbl.Content = "Температурная коррекция";
                dopSetGrid.IsVisible = false;
                stelGrid.IsVisible = false;
                Grid.SetColumn(tempGrid, 0);
                Grid.SetColumnSpan(tempGrid, 4);
            }
            // Only configured here; nothing in this window calls Start, so the timer stays idle
            // until something starts it through the public field.
            timer.Tick += Timer_Tick;
            timer.Interval = TimeSpan.FromSeconds(1);
        }

        public DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// The tick, a second after Start, hides both status labels and stops the timer, so a
        /// single Start shows them for a second without holding up the window.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            statusLinearLbl.IsVisible = false;
            statusTempLbl.IsVisible = false;
            timer.Stop();
        }

        /// <summary>
        /// Перерисовывает значения ЛСХ в таблице
        /// </summary>
        public void UpdLinear()
        {
            // Clearing ItemsSource first makes the grid drop and rebuild its rows, so values
            // changed inside linears are shown even if the rows do not report the change
            // themselves.
            gridLinear.ItemsSource = null;
            gridLinear.ItemsSource = linears;
        }
        /// <summary>
        /// команда считать ЛСХ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReadLinearBtn_Click(object sender, RoutedEventArgs e)
        {
            // Click handlers already run on the UI thread, so Invoke runs the label update at
            // once, before the command is stored.
            Dispatcher.UIThread.Invoke(() =>
            {
                writeLbl.Content = "Идет чтение...";
                writeLbl.IsVisible = true;
            });
            // No device exchange happens here, only the string in main.action, and nothing in this
            // window hides writeLbl again.
            main.action = "ReadLinear";
        }
        /// <summary>
        /// Команда записать ЛСХ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WriteLinearBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                writeLbl.Content = "Идет запись...";
                writeLbl.IsVisible = true;
            });
            main.action = "WriteLinear";
        }


        /// <summary>
        /// Перерисовывает значения температуры в таблице
        /// </summary>
        public void UpdTemp()
        {
            gridTemperature.ItemsSource = null;
            gridTemperature.ItemsSource = temperatures;
        }

        /// <summary>
        /// Команда считать температуру
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReadTempBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                writeLbl.Content = "Идет чтение...";
                writeLbl.IsVisible = true;
            });
            main.action = "ReadTemp";
        }

        /// <summary>
        /// Команда записать температуру
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WriteTempBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                writeLbl.Content = "Идет запись...";
                writeLbl.IsVisible = true;
            });
            main.action = "WriteTemp";
        }

        /// <summary>
        /// Overwrites all eight linearization rows with a fixed O2 preset and then requests a
        /// write, so the values the table held before are replaced before they are sent.
        /// </summary>
        private void WriteLinearO2_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                writeLbl.Content = "Идет запись...";
                writeLbl.IsVisible = true;
            });
            Dispatcher.UIThread.Invoke(() =>
            {
                linears[0].Conc = 320;
                linears[1].Conc = 250;
                linears[2].Conc = 209;
                linears[3].Conc = 150;
                linears[4].Conc = 100;
                linears[5].Conc = 50;
                linears[6].Conc = 20;
                // The eighth point gets 65535 in both fields, the same value the reset handler
                // writes to every row.
                linears[7].Conc = 65535;

                linears[0].CoefConc = 941;
                linears[1].CoefConc = 955;
                linears[2].CoefConc = 1000;
                linears[3].CoefConc = 993;
                linears[4].CoefConc = 1015;
                linears[5].CoefConc = 1004;
                linears[6].CoefConc = 968;
                linears[7].CoefConc = 65535;
            });
            // The command is stored only after the synchronous Invoke has finished the
            // assignments, so the preset is already in linears.
            main.action = "WriteLinear";
        }

        /// <summary>
        /// Sets every concentration and coefficient to 65535 and then requests the write, so the
        /// cleared table is what gets sent.
        /// </summary>
        private void ResetLinearBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                writeLbl.Content = "Идет запись...";
                writeLbl.IsVisible = true;
            });
            Dispatcher.UIThread.Invoke(() =>
            {
                for (int i = 0; i < 8; i++)
                {
                    linears[i].Conc = 65535;
                    linears[i].CoefConc = 65535;
                }
            });
            main.action = "WriteLinear";
        }

        private void ResetTempBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                writeLbl.Content = "Идет запись...";
                writeLbl.IsVisible = true;
            });
            Dispatcher.UIThread.Invoke(() =>
            {
                // Each temperature row is cleared to -1 with coefficient 65535 before WriteTemp is
                // requested.
                for (int i = 0; i < 8; i++)
                {
                    temperatures[i].Temp = -1;
                    temperatures[i].Coef = 65535;
                }
            });
            main.action = "WriteTemp";
        }

        /// <summary>
        /// Resets the extra settings and writes them at once. The calibration coefficient becomes
        /// 209 when the formula selected in main.cbFormula is "O2" and 0 otherwise, and averaging 0
        /// (off) passes WriteDopSet's check. The formula comes from the selector, not from
        /// main.pg.formula as in the constructor, and SelectedValue must not be null.
        /// </summary>
        private void Default_DopSet_Click(object sender, RoutedEventArgs e)
        {
            if(main.cbFormula.SelectedValue.ToString() == "O2")
            {
                calibCoefTxt.Text = "209";
            }
            else
            {
                calibCoefTxt.Text = "0";
            }
            averageTxt.Text = "0";
            warmTxt.Text = "60";
            coefFiltrTxt.Text = "1000";
            // The returned task is not awaited, so the handler returns while the write and its
            // message boxes are still pending; the other button handlers here work the same way.
            WriteDopSet();
        }

        private void ReadDopSet_Click(object sender, RoutedEventArgs e)
        {
            ReadDopSet();
        }

        /// <summary>
        /// Reads calibration, averaging, warm and filter values from registers starting at 103
        /// inside service mode. Devices with newSoft 5 or higher are asked for four registers and
        /// older ones for two, but all four text boxes are filled from data in both cases.
        /// </summary>
        public async Task ReadDopSet()
        {
            short[] data = new short[4];
            if (main.pg.Service())
            {
                // Blocks the calling thread for MainWindow.sleep after entering service mode and
                // again before leaving it; called from a click handler, this holds up the window
                // for that time.
                Thread.Sleep(MainWindow.sleep);
                if (HW.Modbus.SendFc3(255, 3, 103, main.pg.newSoft >= 5 ? (byte)4 : (byte)2, ref data))
                {
                    calibCoefTxt.Text = data[0].ToString();
                    averageTxt.Text = data[1].ToString();
                    warmTxt.Text = data[2].ToString();
                    coefFiltrTxt.Text = data[3].ToString();
                }
                else
                {
                    await MessageBoxManager.GetMessageBoxStandard("", "Не удалось считать доп настройки", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
                }
                // Service mode is left whether or not the read succeeded.
                Thread.Sleep(MainWindow.sleep);
                main.pg.ExitService();
            }
            else
            {
                await MessageBoxManager.GetMessageBoxStandard("", "Не удалось войти в сервисный режим", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
            }
        }

        private void WriteDopSet_Click(object sender, RoutedEventArgs e)
        {
            WriteDopSet();
        }

        /// <summary>
        /// Parses the four boxes, checks their ranges and writes them to registers from 103 inside
        /// service mode, showing a message for each outcome. Parsing comes before Service(), so
        /// text that fails to parse never enters service mode.
        /// </summary>
        private async Task WriteDopSet()
        {
            try
            {
                short[] data = new short[4];
                data[0] = short.Parse(calibCoefTxt.Text);
                data[1] = short.Parse(averageTxt.Text);
                data[2] = short.Parse(warmTxt.Text);
                data[3] = short.Parse(coefFiltrTxt.Text);
                // Averaging must be 0 or lie in 7 to 80: 5 is refused, and 7 and 80 pass.
                if (data[1] == 0 || (data[1] >= 7 && data[1] <= 80))
                {
                    // The upper limit of 1000 applies only when newSoft is 5 or higher; with
                    // newSoft 4 a value of 1500 passes, while negatives fail on every device.
                    if (data[3] >= 0 && (data[3] <= 1000 || main.pg.newSoft < 5))
                    {
                        if (main.pg.Service())
                        {
                            Thread.Sleep(MainWindow.sleep);
                            // The register count is 4 for newSoft 5 or higher and 2 below it, the
                            // same as in ReadDopSet.
                            if (HW.Modbus.SendFc16(255, 103, main.pg.newSoft >= 5 ? (byte)4 : (byte)2, data))
                            {
                                await MessageBoxManager.GetMessageBoxStandard("", "Записано успешно", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
                            }
                            else
                            {
                                await MessageBoxManager.GetMessageBoxStandard("", "Не удалось запистаь", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
                            }
                            Thread.Sleep(MainWindow.sleep);
                            main.pg.ExitService();
                        }
                        else
                        {
                            await MessageBoxManager.GetMessageBoxStandard("", "Не удалось войти в сервисный режим", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
                        }
                    }
                    else
                    {
                        await MessageBoxManager.GetMessageBoxStandard("", "Коэффициент фильтрации должен быть от 0 до 1000", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
                    }
                }
                else
                {
                    await MessageBoxManager.GetMessageBoxStandard("", "Коэффициент усреднения должен быть 0(выкл) или от 7 до 80", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
                }
            }
            catch
            {
                // short.Parse fails on text that is not an integer or lies outside -32768 to
                // 32767; either case lands here, as would any other exception thrown in the block.
                await MessageBoxManager.GetMessageBoxStandard("", "Вы ввели не число", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ReadStelTwa();
        }
        public async Task ReadStelTwa()
        {
            short[] data = new short[4];
            // Registers 32..35 are read without entering service mode. Register 33 is kept in
            // highConc so that a later write sends it back unchanged.
            if (HW.Modbus.SendFc3(255, 3, 32, 4, ref data))
            {
                stelTimeTxt.Text = data[0].ToString();
                highConc = data[1];
                stelTxt.Text = data[2].ToString();
                twaTxt.Text = data[3].ToString();
            }
            else
            {
                await MessageBoxManager.GetMessageBoxStandard("", "Не удалось считать", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
            }
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            WriteStelTwa();
        }

        /// <summary>
        /// Writes the three edited values and the kept highConc to registers 32 to 35 in one
        /// request, inside service mode. Unlike WriteDopSet, it parses after entering service mode
        /// and checks no ranges beyond what a short holds.
        /// </summary>
        private async Task WriteStelTwa()
        {
            try
            {
                if (main.pg.Service())
                {
                    Thread.Sleep(MainWindow.sleep);
                    short[] data = new short[4];
                    data[0] = short.Parse(stelTimeTxt.Text);
                    // Register 33 goes back exactly as last read; if ReadStelTwa has not succeeded
                    // since the window opened, 0 is sent.
                    data[1] = highConc;
                    data[2] = short.Parse(stelTxt.Text);
                    data[3] = short.Parse(twaTxt.Text);
                    if (HW.Modbus.SendFc16(255, 32, 4, data))
                    {
                        await MessageBoxManager.GetMessageBoxStandard("", "Записано успешно", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);

                    }
                    else
                    {
                        await MessageBoxManager.GetMessageBoxStandard("", "Не удалось записать", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
                    }
                    Thread.Sleep(MainWindow.sleep);
                    main.pg.ExitService();
                }
                else
                {
                    await MessageBoxManager.GetMessageBoxStandard("", "Не удалось войти в сервисный режим", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
                }
            }
            catch
            {
                // The numbers are read after entering service mode, so it is left here too.
                main.pg.ExitService();
                await MessageBoxManager.GetMessageBoxStandard("", "Вы ввели не число", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None).ShowWindowDialogAsync(this);
            }
        }

        private void StackPanel_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Pressing this panel starts a move drag, so the window follows the pointer while the
            // button is held.
            BeginMoveDrag(e);
        }

        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Replaces whatever service command main.action holds with the string for the current mode
        /// before closing the window.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (!main.demoMode)
            {
                main.action = "ReadInput";
            }
            else
            {
                // In demo mode it hands it back to the demo readouts.
                main.action = "ReadDemo";
            }
            this.Close();
        }
    }
}
