/*
 * Pushes the settings the user has edited in this window to the device over the `pg` object, and
 * provides small helpers for the connection and reading state of the interface.
 * `WriteQueuedSettings` opens a service session with `pg.Service()` and then checks the flags in
 * `write`. For each set flag it copies the related controls into `pg` fields, calls the matching
 * write method and pauses `sleep` milliseconds. It closes with `pg.ExitService()`. Each failed
 * group adds a line to `message`, while the remaining groups are still written. The other methods
 * confirm the battery command, read the port choice, toggle labels and icons, and adapt the
 * interface to the firmware level in `pg.newSoft`.
 */
using Avalonia.Controls;
using ConfiguratorPG411.HW;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.IO.Compression;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using Avalonia.Platform.Storage;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.Defaults;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using SkiaSharp;
using System.ComponentModel.Design;

namespace ConfiguratorPG411
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Does nothing when `write` is null; otherwise the whole sequence runs between `Service`
        /// and `ExitService`, so every write happens inside one service session.
        /// </summary>
        private void WriteQueuedSettings()
        {
            if (write != null)
            {
                pg.Service();
                Thread.Sleep(sleep);

                if (write[0])
                {
                    // The flag is cleared before the attempt, so a group that fails is only
                    // written again if something sets its flag anew.
                    write[0] = false;
                    try
                    {
                        // The first two characters are dropped before parsing, e.g. "AB123" gives
                        // 123; text shorter than two characters, or a result outside the `UInt32`
                        // range, throws and is reported as an invalid value.
                        pg.device_number = Convert.ToUInt32(tbZavNum.Text.Remove(0, 2));
                        if (!pg.WriteDeviceNumber())
                            message += "\nзаводской номер";
                        Thread.Sleep(sleep);
                    }
                    catch { message += "\nзаводской номер (неверное значение)"; }
                }
                if (write[1])
                {
                    write[1] = false;

                    // Decimal text is passed on with each period turned into a comma, e.g. "2.5"
                    // becomes "2,5"; the same conversion is used for the fields below.
                    pg.conc_calib = tbConcCal.Text.Replace(".", ",");
                    pg.formula = cbFormula.SelectedValue.ToString();
                    // Index 0, 1 and 2 give 1, 10 and 100; any other index leaves `pg.discret` at
                    // its previous value.
                    switch (cbDiscret.SelectedIndex)
                    {
                        case 0: pg.discret = 1; break;
                        case 1: pg.discret = 10; break;
                        case 2: pg.discret = 100; break;
                    }
                    pg.unit = cbUnit.SelectionBoxItem.ToString();
                    pg.molar = tbMolar.Text.Replace(".", ",");
                    pg.diap_izm = tbDiapRW.Text.Replace(".", ",");
                    pg.dead_zone = tbDeathZone.Text.Replace(".", ",");

                    // When the threshold selector is at index 1, the value is stored with a
                    // leading minus, e.g. text "10" becomes "-10"; thresholds 2 and 3 follow the
                    // same rule.
                    if (tbPorog1.SelectedIndex == 1)
                        pg.porogs[0] = "-" + tbPorog1.Text.Replace(".", ",");
                    else
                        pg.porogs[0] = tbPorog1.Text.Replace(".", ",");
                    if (tbPorog2.SelectedIndex == 1)
                        pg.porogs[1] = "-" + tbPorog2.Text.Replace(".", ",");
                    else
                        pg.porogs[1] = tbPorog2.Text.Replace(".", ",");
                    if (tbPorog3.SelectedIndex == 1)
                        pg.porogs[2] = "-" + tbPorog3.Text.Replace(".", ",");
                    else
                        pg.porogs[2] = tbPorog3.Text.Replace(".", ",");
                    // A value that is not a number in this block or in the ones below is reported
                    // as an invalid value, as the serial number is, and the other groups are still
                    // written.
                    try
                    {
                        // Both ADC values must fit in `Int16`; a parse failure here skips
                        // `WriteConfiguration`, so none of the fields assigned above reach the
                        // device in this pass.
                        pg.acp[0] = Convert.ToInt16(tbADC0.Text);
                        pg.acp[1] = Convert.ToInt16(tbADCD.Text);
                        if (!pg.WriteConfiguration())
                            message += "\nконфигурацию";
                        Thread.Sleep(sleep);
                    }
                    catch { message += "\nконфигурацию (неверное значение)"; }
                }
                if (write[2])
                {
                    write[2] = false;
                    try
                    {
                        // Non-numeric text, negative text or values above 65535 throw and land in
                        // the catch; the same holds for the archive period and the password.
                        pg.day_pover = Convert.ToUInt16(DayCalibTxt.Text);
                        if (!pg.WriteDayPover())
                            message += "\nдней до корректировки";
                        Thread.Sleep(sleep);
                    }
                    catch { message += "\nдней до корректировки (неверное значение)"; }
                }
                if (write[3])
                {
                    write[3] = false;
                    try
                    {
                        pg.period_archive = Convert.ToUInt16(PeriodTxt.Text);
                        if (!pg.WritePeriodArchive())
                            message += "\nпериодичность записи в архив";
                        Thread.Sleep(sleep);
                    }
                    catch { message += "\nпериодичность записи в архив (неверное значение)"; }
                }
                if (write[4])
                {
                    write[4] = false;
                    try
                    {
                        // The text is stored unparsed, so the catch reports an invalid value only
                        // if `WriteHysteresis` itself throws.
                        pg.hysteresis = HystTxt.Text;
                        if (!pg.WriteHysteresis())
                            message += "\nгистерезис";
                        Thread.Sleep(sleep);
                    }
                    catch { message += "\nгистерезис (неверное значение)"; }
                }
                if (write[5])
                {
                    write[5] = false;
                    try
                    {
                        pg.password = Convert.ToUInt16(PasswordTxt.Text);

                        if (!pg.WritePassword())
                            message += "\nпароль корректировки";
                        Thread.Sleep(sleep);
                    }
                    catch { message += "\nпароль корректировки (неверное значение)"; }
                }
                if (write[6])
                {
                    write[6] = false;
                    // The checkbox state picks which of the two commands is sent; only a failure
                    // of the chosen command is reported.
                    if ((bool)AutoCalibCheck.IsChecked)
                    {
                        if (!pg.Autocaliz_On())
                            message += "\nвключение автокорректировки нуля";
                    }
                    else
                    {
                        if (!pg.AutoCaliz_Off())
                            message += "\nвыключение автокорректировки нуля";
                    }
                    Thread.Sleep(sleep);
                }

                if (write[8])
                {
                    write[8] = false;
                    try
                    {
                        // As with hysteresis, the capacity is passed as raw text.
                        pg.fullEmkostAKB = emkostTb.Text;
                        if (!pg.WriteEmkost())
                            message += "\nполная емкость батарейки";
                        Thread.Sleep(sleep);
                    }
                    catch { message += "\nполная емкость батарейки (неверное значение)"; }
                }
                // Ends the service session opened at the top, after every flagged group has been
                // handled.
                pg.ExitService();
            }
        }

        /// <summary>
        /// Shows a modal Yes/No question over this window and returns the button the user pressed,
        /// so the caller can go on only on Yes.
        /// </summary>
        private async Task<ButtonResult> ConfirmNewBattery()
        {
            return await MessageBoxManager.GetMessageBoxStandard(
                    "Внимание",
                    "Вы уверены, что хотите выполнить команду \"Новая батарейка\"?",
                    ButtonEnum.YesNo,
                    MsBox.Avalonia.Enums.Icon.Question,
                    WindowStartupLocation.CenterScreen)
                .ShowWindowDialogAsync(this);
        }

        /// <summary>
        /// True while the connection icon's Tag is "con"; ShowConnected sets it to "noCon".
        /// </summary>
        private bool IsDisconnected()
        {
            return (string)connectPath.Tag == ("con");
        }

        private bool IsPortSelected()
        {
            // The null-conditional treats a missing selection the same as an empty one, so both
            // return false.
            return !string.IsNullOrEmpty(cbPort.SelectionBoxItem?.ToString());
        }

        private string StoreSelectedPort()
        {
            // The assignment expression yields the stored name, so the caller gets the same string
            // that was written to `pg.portName`; it is null when nothing is selected.
            return pg.portName = cbPort.SelectionBoxItem?.ToString();
        }

        private void ShowReadingLabel()
        {
            readLabel.Content = "Идет чтение...";
            readLabel.IsVisible = true;
        }

        private async Task ShowDeviceError()
        {
            // The reading label is hidden before the dialog opens, and the returned task finishes
            // only after the user closes the dialog showing `pg.message`.
            readLabel.IsVisible = false;
            await MessageBoxManager.GetMessageBoxStandard(
                    "ошибка",
                    pg.message,
                    ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.None,
                    WindowStartupLocation.CenterScreen)
                .ShowWindowDialogAsync(this);
        }

        /// <summary>
        /// Interface features are switched on in steps by `pg.newSoft`. For example, a value of 1
        /// relabels the voltage field, hides the capacity box and adds no command; a value of 4 or
        /// more enables all three changes.
        /// </summary>
        private void AdaptToFirmware()
        {
            if (pg.newSoft > 0)
            {
                // From level 1 the field shows used battery capacity instead of voltage, and its
                // header and tooltip are changed to match.
                VoltageTxt.Header = "Использ. емкость";
                VoltageTxt.SetValue(ToolTip.TipProperty, "Объем израсходованной энергии батареи");
            }
            else
            {
                VoltageTxt.Header = "Напряжение";
                VoltageTxt.SetValue(ToolTip.TipProperty, "Текущее напряжение прибора");
            }
            if (pg.newSoft > 1)
            {
                // The capacity box is only shown from level 2; it holds the text that
                // `WriteQueuedSettings` sends with `WriteEmkost`.
                emkostTb.IsVisible = true;
            }
            else
            {
                emkostTb.IsVisible = false;
            }
            if (pg.newSoft >= 4)
            {
                bool find_long_save = true;
                // The command list is scanned first, so repeated calls after reconnecting never
                // add the long-term storage command twice.
                for (int i = 0; i < cbCommand.Items.Count; i++)
                {
                    if (cbCommand.Items[i].ToString() == "Долгосрочное хранение")
                        find_long_save = false;
                }
                if (find_long_save)
                    cbCommand.Items.Add("Долгосрочное хранение");
            }
        }

        /// <summary>
        /// Sets the interface up for a new connection: clears the chart points, switches the icon
        /// and Tag to "noCon" and changes the connect button tooltip to "Отключиться".
        /// </summary>
        private void ShowConnected()
        {
            (lineSeries.Values as ObservableCollection<ObservablePoint>)?.Clear();
            // Blocks the calling thread for `sleep` milliseconds before the icon is changed.
            Thread.Sleep(sleep);
            connectPath.Data = StreamGeometry.Parse("F1 M831.08-43.39 50.62-823.85l42.77-42.76L873.85-86.15l-42.77 42.76ZM440-210q-62.15 0-106.08-43.92Q290-297.85 290-360t43.92-106.08Q377.85-510 440-510h10l60 60h-70q-37.23 0-63.62 26.38Q350-397.23 350-360t26.38 63.62Q402.77-270 440-270h250l124.69 124.69q-12.46 6.85-26.040 11.08Q775.08-130 760-130q-37.46 0-66.73-22.5Q664-175 654.69-210H440Zm424.92 1.69L728.31-344.92q7.46-2.23 15.23-3.66Q751.31-350 760-350q45.77 0 77.88 32.12Q870-285.77 870-240q0 8.69-1.42 16.46-1.43 7.770-3.66 15.23ZM600.31-472.92l-44.39-44.39q24.16-10.54 39.12-32.65Q610-572.08 610-600q0-37.23-26.38-63.62Q557.23-690 520-690H383.23l-60-60H520q62.15 0 106.08 43.92Q670-662.15 670-600q0 40.08-19.23 73.54-19.23 33.46-50.46 53.54ZM200-610q-45.77 0-77.88-32.12Q90-674.23 90-720q0-30.08 15.23-55.15 15.23-25.08 40.08-39.54l149.77 149.77q-14.47 24.84-39.93 39.88Q229.69-610 200-610Z");
            // After this line `IsDisconnected` returns false, since it compares the Tag with
            // "con".
            connectPath.Tag = "noCon";
            // The tooltip now offers to disconnect, because the same button is used to end the
            // connection.
            ToolTip.SetTip(ConnectBtn, "Отключиться");
        }
    }
}
