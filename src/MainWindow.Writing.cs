/*
 * Validates the parameter fields and writes them to the gas device, runs a zero-point correction,
 * toggles the device's sound, and converts concentrations between mg/m3 and ppm. WriteParams and
 * Calib0 follow the same sequence: enter service mode with pg.Service, pause for sleep between
 * device calls, then leave with pg.ExitService. Both report outcomes through message boxes and set
 * the shared action field. WriteParams copies the validated control values into pg before any
 * device call, because the pg write methods send what pg holds. The write flags array decides
 * which optional writes follow the main configuration write.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using ConfiguratorPG411.HW;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace ConfiguratorPG411
{
    public partial class MainWindow : Window
    {
        //Запись параметров в устройство
        private bool WriteParams()
        {
            bool ret = true;
            // action is set before any validation, so it holds "ReadAll" however the checks and
            // writes turn out.
            action = "ReadAll";
            // The whole check-and-write sequence runs through the UI thread dispatcher because it
            // reads control values. This worker waits for the async lambda to finish, message
            // boxes included, so the return below sees every value it assigns to ret.
            Dispatcher.UIThread.Invoke(async () =>
            {
                // Every field parsed below must hold a number.
                bool filled(string text) => double.TryParse(text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                // All nine numeric fields must parse, with a comma or a dot as the separator.
                // DayCalibTxt is only checked for being non-empty, and PeriodTxt is not checked
                // here at all. This check comes before ParseNum, so ParseNum cannot throw on these
                // fields below.
                if (filled(tbPorog1.Text) && filled(tbPorog2.Text) && filled(tbPorog3.Text) && filled(tbConcCal.Text) && filled(tbDeathZone.Text) && !string.IsNullOrEmpty(DayCalibTxt.Text) && filled(tbDiapRW.Text) && filled(tbMolar.Text) && filled(TbTempCPU.Text))
                {
                    double porog1 = ParseNum(tbPorog1.Text);
                    double porog2 = ParseNum(tbPorog2.Text);
                    double porog3 = ParseNum(tbPorog3.Text);
                    double rwTo = ParseNum(tbDiapRW.Text);
                    double molar = ParseNum(tbMolar.Text);
                    double concKorrect = ParseNum(tbConcCal.Text);
                    double deadZone = ParseNum(tbDeathZone.Text);

                    // short.Parse throws on text that is not a whole number.
                    short TempCPUADC = short.Parse(TbTempCPU.Text);

                    // A threshold passes when it is zero, when its sign selector is index 1, or
                    // when its selector is index 0 and the dead zone is strictly below it. For
                    // example, with selector 0 and a dead zone of 5, a threshold of 3 fails, 5
                    // also fails, and 0 passes.
                    if (((tbPorog1.SelectedIndex == 0 && deadZone < porog1 || porog1 == 0) || tbPorog1.SelectedIndex == 1)
                        && ((tbPorog2.SelectedIndex == 0 && deadZone < porog2 || porog2 == 0) || tbPorog2.SelectedIndex == 1)
                        && ((tbPorog3.SelectedIndex == 0 && deadZone < porog3 || porog3 == 0) || tbPorog3.SelectedIndex == 1))
                    {
                        // The condition comes down to: either threshold is zero, or threshold 1 is
                        // below threshold 2. For example, 10 and 0 pass, 10 and 20 pass, and 10
                        // and 5 fail. The comparison uses the unsigned numbers, so the sign
                        // selectors have no effect here.
                        if ((porog1 == 0 && porog2 == 0) || (porog1 == 0 || porog2 == 0 || porog1 < porog2) || (porog1 == 0 && porog2 == 0))
                        {
                            // This applies the same rule to thresholds 2 and 3: a zero skips the
                            // check, otherwise 2 must be below 3.
                            if ((porog2 == 0 && porog3 == 0) || (porog2 == 0 || porog3 == 0 || porog2 < porog3) || (porog2 == 0 && porog3 == 0))
                            { 
                                // Unless the gas formula is "O2", the correction concentration
                                // must lie between 25% and 75% of the range upper bound, bounds
                                // included. With a range of 100, values from 25 to 75 are
                                // accepted, and 20 or 80 are rejected.
                                if (((rwTo * 0.25) > concKorrect || (rwTo * 0.75) < concKorrect) && pg.formula != "O2")
                                {
                                    await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Концентрация газа при корректировке не подходит, введите другую!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                                    ret = false;
                                    return;
                                }
                                // From here on, pg is filled from the controls. These assignments
                                // happen before service mode is entered, so pg keeps the new
                                // values even if the device write fails.
                                pg.unit = cbUnit.SelectionBoxItem.ToString();
                                if (tbPorog1.SelectedIndex == 1)
                                {
                                    // The stored threshold text uses a comma as its decimal
                                    // separator. A selector at index 1 adds a leading minus sign,
                                    // so "2.5" becomes "-2,5".
                                    pg.porogs[0] = "-" + tbPorog1.Text.Replace(".", ",");
                                }
                                else
                                {
                                    pg.porogs[0] = tbPorog1.Text.Replace(".", ",");
                                }
                                if (tbPorog2.SelectedIndex == 1)
                                {
                                    pg.porogs[1] = "-" + tbPorog2.Text.Replace(".", ",");
                                }
                                else
                                {
                                    pg.porogs[1] = tbPorog2.Text.Replace(".", ",");
                                }
                                if (tbPorog3.SelectedIndex == 1)
                                {
                                    pg.porogs[2] = "-" + tbPorog3.Text.Replace(".", ",");
                                }
                                else
                                {
                                    pg.porogs[2] = tbPorog3.Text.Replace(".", ",");
                                }
                                // The correction concentration and dead zone are stored as typed,
                                // without the dot-to-comma replacement used for the thresholds.
                                pg.conc_calib = tbConcCal.Text;
                                pg.dead_zone = tbDeathZone.Text;

                                // Every write needs service mode first. Service mode is left at
                                // the end whether the write succeeded or not, and before each
                                // early return.
                                if (!pg.Service())
                                {
                                    // Here ret becomes false, and no device write is attempted.
                                    Dispatcher.UIThread.Invoke(async () => {
                                        await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось войти в сервисный режим", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                                    });
                                    ret = false;
                                }
                                else
                                {
                                    Thread.Sleep(sleep);
                                        {
                                            // WriteConfiguration sends the pg fields assigned
                                            // above. The optional archive period, day count and
                                            // auto-correction writes are attempted only after it
                                            // succeeds.
                                            if (pg.WriteConfiguration())
                                            {
                                                // write[3] triggers the archive period write but is
                                                // not reset here. write[2] and write[6] are reset
                                                // after use.
                                                if (write[3])
                                                {
                                                    Thread.Sleep(sleep);
                                                    // Convert.ToUInt16 throws if the text is not a whole
                                                    // number from 0 to 65535.
                                                    pg.period_archive = Convert.ToUInt16(PeriodTxt.Text);
                                                    // On failure, this branch waits for its message box
                                                    // and leaves service mode before returning, so the
                                                    // writes after it are skipped.
                                                    if (!pg.WritePeriodArchive())
                                                    {
                                                        await Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось записать периодичность записи в архив" + "\n" + Modbus.message, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                                                        ret = false;
                                                        Thread.Sleep(sleep);
                                                        pg.ExitService();
                                                        return;
                                                    }
                                                }
                                                if (write[2])
                                                {
                                                    write[2] = false;
                                                    Thread.Sleep(sleep);
                                                    // DayCalibTxt passed only a non-empty check above,
                                                    // so text that is not a number in the UInt16 range
                                                    // throws here.
                                                    pg.day_pover = Convert.ToUInt16(DayCalibTxt.Text);
                                                    if (!pg.WriteDayPover())
                                                    {
                                                        Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось записать количество дней до корректировки." + "\n" + Modbus.message, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                                                        ret = false;
                                                        Thread.Sleep(sleep);
                                                        pg.ExitService();
                                                        return;
                                                    }
                                                }
                                                // When write[6] is set, the success or failure
                                                // message comes from the auto-correction step.
                                                // Otherwise the general success message below is
                                                // shown, so one outcome message follows a successful
                                                // configuration write. A failed auto-correction
                                                // shows an error but leaves ret true.
                                                if (write[6])
                                                {
                                                    Thread.Sleep(sleep);
                                                    // IsChecked is a nullable bool, and .Value throws if
                                                    // it is null.
                                                    if (AutoCalibCheck.IsChecked.Value)
                                                    {
                                                        if (pg.Autocaliz_On())
                                                        {
                                                            Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Успех", "Параметры записаны успешно!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                                                        }
                                                        else
                                                        {
                                                            Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось включить автокорректировку." + "\n" + Modbus.message, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (pg.AutoCaliz_Off())
                                                        {
                                                            Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("", "Параметры записаны успешно!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                                                        }
                                                        else
                                                        {
                                                            Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось выключить автокорректировку." + "\n" + Modbus.message, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                                                        }
                                                    }
                                                    write[6] = false;
                                                }
                                                else
                                                {
                                                    Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Успех", "Параметры записаны успешно!", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                                                }
                                            }
                                            else
                                            {
                                                Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось записать параметры." + "\n" + Modbus.message, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                                                ret = false;
                                            }
                                            // Service mode is left after the configuration write
                                            // whether it succeeded or failed. Only the two early
                                            // returns above leave it on their own.
                                            Thread.Sleep(sleep);
                                            pg.ExitService();
                                        }
                                }
                            }
                            else
                            {
                                // Both ordering failures show an error but do not change ret, so
                                // WriteParams returns true for them. The dead-zone failure below
                                // does the same.
                                Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Порог 3 должен быть больше порога 2", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                            }
                        }
                        else
                        {
                            Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Порог 2 должен быть больше порога 1", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                        }
                    }
                    else
                    {
                        // The dead-zone check is strict, so a dead zone equal to a threshold also
                        // leads here.
                        Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Мертвая зона должна быть не больше порога", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                    }
                }
                else
                {
                    // Only the empty or unparsable field case sets ret to false among the
                    // validation failures.
                    Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Заполните все поля параметров прибора", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                    ret = false;
                }
            }).Wait();
            // ret holds the value set inside the dispatched lambda, because Wait returns only
            // after that lambda has finished.
            return ret;
        }

        /// <summary>
        /// Runs a zero-point correction on the device after an optional confirmation. It then sets
        /// action to "ReadConfiguration", or to "ReadDemo" in demo mode, where no device call is
        /// made.
        /// </summary>
        private async Task Calib0()
        {
            if (!demoMode)
            {
                // The absolute difference between ADC readings 0 and 2 is compared with sleep. If
                // the difference is at least that value, the user must confirm before the
                // correction continues.
                if (Math.Abs((pg.acp[0] - pg.acp[2])) >= sleep)
                {
                    if (await MessageBoxManager.GetMessageBoxStandard("Внимание", "Разница в АЦП более 200\nУбедитесь, что не подаете газ\nВыполнить корректировку?", ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Setting, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this) == ButtonResult.No)
                    {
                        // Declining leaves the device untouched and sets action back to "ReadAll",
                        // not "ReadConfiguration".
                        action = "ReadAll";
                        return;
                    }
                }

                Thread.Sleep(sleep);

                if (!pg.Service())
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось войти в сервисный режим", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                }
                else
                {
                    Thread.Sleep(sleep);
                    // A failed correction shows pg.calibError, but the sequence still continues to
                    // ExitService and sets action to "ReadConfiguration".
                    if (!pg.WriteCalib("0", settings.service))
                    {
                        await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось выполнить корректировку\n" + pg.calibError, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                    }
                    Thread.Sleep(sleep);
                    pg.ExitService();
                }
                action = "ReadConfiguration";
            }
            else
            {
                action = "ReadDemo";
            }
        }

        //Обработка нажатия кнопки звука
        private bool Mute()
        {
            short[] status = new short[1];
            // Unlike WriteParams and Calib0, this read and the Mute or Sound command are sent
            // without entering service mode. The read result is not checked, so a failed read
            // leaves status[0] at 0 and bit 14 clear.
            Modbus.SendFc3(pg.modbus_address, 3, 7, 1, ref status);
            Thread.Sleep(sleep);
            // BitConverter uses the machine byte order. On a little-endian machine, index 14 is
            // bit 14 of the register value, mask 0x4000. For a value of 0x4000, arr[14] is true,
            // and the Sound branch runs.
            BitArray arr = new BitArray(BitConverter.GetBytes(status[0]));
            if (!arr[14])
            {
                if (pg.Mute())
                {
                    // Invoke is used because the controls may only be changed on the UI thread.
                    // The tag "mute" marks which icon is shown.
                    Dispatcher.UIThread.Invoke(() =>
                    {
                        mutePath.Data = StreamGeometry.Parse("F1 M561.54-155.62v-62q86.54-27.53 139.42-100 52.89-72.46 52.89-163.38t-52.89-163.38q-52.88-72.47-139.42-100v-62q111.69 29.92 182 119.92 70.3 90 70.3 205.46 0 115.46-70.3 205.46-70.31 90-182 119.92ZM146.16-380v-200h148.46l171.53-171.53v543.06L294.62-380H146.16Zm415.38 46.15v-294.3q40.46 22 62.54 61.96 22.07 39.96 22.07 86.19 0 45.61-22.27 84.88-22.27 39.27-62.34 61.27ZM406.15-606l-86 86h-114v80h114l86 86v-252Zm-100 126Z");
                        mutePath.Tag = "mute";
                        ToolTip.SetTip(MuteBtn, "Включить звук");
                    });
                    return true;
                }
                else
                {
                    Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось выключить звук", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                    return false;
                }
            }
            else
            {
                if (pg.Sound())
                {
                    Dispatcher.UIThread.Invoke(() =>
                    {
                        // The Replace rewrites one number fragment in the path text before
                        // StreamGeometry.Parse reads it.
                        mutePath.Data = StreamGeometry.Parse("F1 M778.92-74.46 658.31-195.08q-20.77 13.31-43.77 23.08-23 9.77-47.62 16.38v-62q12.85-4.61 25-9.42 12.16-4.81 23-11.42L471.54-381.85v173.38L300-380H151.54v-200h121.85L79.85-773.54 122-815.69l699.07 699.07-42.15 42.16Zm-19.54-216.23-43-43q20.85-32.54 31.85-69.81t11-77.5q0-90.92-52.88-163.38-52.89-72.47-139.43-100v-62Q679-776.46 749.11-686.46q70.12 90 70.12 205.46 0 52.62-15.65 101.04-15.66 48.42-44.2 89.27ZM636.92-413.15l-70-70v-145q40.46 22 62.54 61.96T651.54-480q0 17.69-3.66 34.5-3.650 16.81-10.96 32.35ZM471.54-578.54l-86.31-86.69 86.31-86.3v172.99Zm-60 224.54v-87.85L333.39-520H211.54v80h114l86 86Zm-39.08-126.92Z".Replace("3.650 16.81", "3.65 16.81"));
                        mutePath.Tag = "sound";
                        ToolTip.SetTip(MuteBtn, "Выключить звук");
                    });
                    return true;
                }
                else
                {
                    Dispatcher.UIThread.Invoke(async () => { await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось включить звук", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this); });
                    return false;
                }
            }
        }

        //Перевод из мг/м3 в ppm
        private double ConvertToPPM(double mgm, short temp, double molarM)
        {
            // temp is in degrees Celsius and is converted to kelvin by adding 273, so 20 becomes
            // 293.
            temp += 273;
            // ppm is mg/m3 times (gazPost × T / normalPressure), divided by the molar mass. The
            // result is rounded to as many decimals as the index selected in cbDiscret, so index 2
            // gives two decimal places.
            return Math.Round(mgm * ((gazPost * temp) / normalPressure) / molarM, cbDiscret.SelectedIndex);
        }

        //Из PPM to mg/m3
        public double ConvertToMGM(double ppm, short temp, double molarM)
        {
            // Like ConvertToPPM, this adds 273 to the Celsius temperature to get kelvin.
            temp += 273;
            // This reverses ConvertToPPM's formula for the same temperature and molar mass.
            // Converting a value one way and back returns it unchanged, apart from the rounding to
            // cbDiscret.SelectedIndex decimals applied at each step.
            return Math.Round(molarM * ppm / ((gazPost * temp) / normalPressure), cbDiscret.SelectedIndex);
        }

        //Хак для замены , на .
        public static double ParseNum(string s)
        {
            // Replacing the comma with a dot lets "1,5" and "1.5" both parse as 1.5 whatever the
            // system culture is. Text that is not a number throws FormatException.
            return double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);
        }
    }
}
