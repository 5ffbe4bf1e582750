/*
 * Connects the window to the device on the selected serial port, shows its readings, and runs
 * calibration and service commands on it. ConnectPort opens the port through pg, checks
 * identification, and uses the firmware level pg.newSoft to relabel fields and extend the
 * cbCommand list. It then sets action to "ReadAll" and starts mainThread. StatusTable.SetTblText
 * turns pg's status and error strings and its measurements into the logState list and text fields.
 * SendSelectedCommand maps cbCommand.SelectedIndex to a pg call, and the meaning of an index
 * depends on settings.service.
 */
using System;
using System.Threading.Tasks;
namespace ConfiguratorPG411;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.IO.Ports;
using System.Linq;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;
using Path = System.IO.Path;
using File = System.IO.File;
using System.Collections.ObjectModel;
using Avalonia.Media;
using System.Threading;

public partial class MainWindow : Window
{
    /// <summary>
    /// Its members are the values none, win, linux and mac.
    /// </summary>
    public enum OC
    {
        none, win, linux, mac,
    }



    /// <summary>
    /// The Tag of connectPath selects the branch: "con" runs the connect sequence, and any other
    /// value only records "Disconnect" in action. Every control access is wrapped in
    /// Dispatcher.UIThread.Invoke, so each one runs on the UI thread.
    /// </summary>
    private async Task ConnectPort()
    {
        if (Dispatcher.UIThread.Invoke(() => (String)connectPath.Tag == "con"))
        {
            // With no port selected SelectedValue is null, which leads to the "Выберите порт" message.
            if (Dispatcher.UIThread.Invoke(() => !String.IsNullOrEmpty((cbPort.SelectedValue)?.ToString())))
            {
                // pg.portName has to be set before pg.OpenPort is called.
                Dispatcher.UIThread.Invoke(() => pg.portName = (cbPort.SelectedValue).ToString());
                if (pg.OpenPort())
                {
                    Dispatcher.UIThread.Invoke(() =>
                    {
                        readLabel.Content = "Идет чтение...";
                        readLabel.IsVisible = true;
                    });
                    // If identification fails, the read label is hidden, pg.message is shown in a
                    // dialog, and the port is closed again.
                    if (pg.Identification())
                    {
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            // The firmware level pg.newSoft sets three thresholds. Above 0 the
                            // voltage field becomes a used-capacity field, above 1 emkostTb is
                            // shown, and at 4 or more "Долгосрочное хранение" is added once.
                            if (pg.newSoft > 0)
                            {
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
                                emkostTb.IsVisible = true;
                            }
                            else
                            {
                                emkostTb.IsVisible = false;
                            }

                            if (pg.newSoft >= 4)
                            {
                                bool add = true;
                                // The scan over existing items means that reconnecting does not
                                // add the entry a second time.
                                for (int i = 0; i < cbCommand.Items.Count; i++)
                                {
                                    if (cbCommand.Items[i].ToString() == "Долгосрочное хранение")
                                    {
                                        add = false;
                                    }
                                }
                                if (add)
                                {
                                    cbCommand.Items.Add("Долгосрочное хранение");
                                }
                            }
                        });

                        Dispatcher.UIThread.Invoke(() =>
                        {
                            // Because && binds tighter than ||, this reads as (newSoft >= 5 and
                            // service mode with 6 items) or (not service mode with 3 items). The
                            // inner check stops the second case from adding anything when newSoft
                            // is below 5.
                            if ((pg.newSoft >= 5 && settings.service) && cbCommand.Items.Count() == 6 || (!settings.service && cbCommand.Items.Count() == 3))
                            {
                                if (pg.newSoft >= 5)
                                {
                                    cbCommand.Items.Add("Долгосрочное хранение");
                                }
                            }
                            // "Перепрошивка" goes after all of them, once, so that the commands
                            // SendSelectedCommand picks by index keep their numbers.
                            if (!cbCommand.Items.Contains("Перепрошивка")) cbCommand.Items.Add("Перепрошивка");
                        });
                        // Old chart points are cleared so a new session does not continue the
                        // previous curve; the icon and tooltip switch to "Отключиться".
                        Dispatcher.UIThread.Invoke(ShowConnected);

                        // The read is started only after the command list and labels have been
                        // rebuilt.
                        action = "ReadAll";
                        mainThread.RunWorkerAsync();
                    }
                    else
                    {
                        // The async lambda returns a Task from Invoke, so the dialog is awaited
                        // before pg.ClosePort runs.
                        await Dispatcher.UIThread.Invoke(async () =>
                        {
                            readLabel.IsVisible = false;

                            await MessageBoxManager.GetMessageBoxStandard("ошибка", pg.message).ShowWindowDialogAsync(this);
                        });
                        pg.ClosePort();
                    }
                }
                else
                {
                    await Dispatcher.UIThread.Invoke(() => MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось открыть порт").ShowWindowDialogAsync(this));
                }
            }
            else
            {
                await Dispatcher.UIThread.Invoke(() => MessageBoxManager.GetMessageBoxStandard("Ошибка", "Выберите порт").ShowWindowDialogAsync(this));
            }
        }
        else
        {
            action = "Disconnect";
        }
    }

    /// <summary>
    /// Holds the window it writes to and two arrays read at indexes 0 to 15, so each non-null array
    /// needs at least 16 elements. A null errorList skips the error section, but statusList is read
    /// without a null check.
    /// </summary>
    private sealed class StatusTable
    {
        public MainWindow window;
        public string[] statusList;
        public string[] errorList;

        /// <summary>
        /// Rebuilds logState from scratch. It adds a "Статус:" header, every status that is not
        /// "Норма", the vibration state when newSoft is 5 or more, "Норма" if nothing else was
        /// added, and then the errors. After that it refreshes the concentration, ADC, temperature,
        /// voltage, battery and date fields.
        /// </summary>
        internal void SetTblText()
        {
            window.logState.Items.Clear();
            window.logState.Items.Add("Статус:");
            for (int i = 0; i <= 15; i++)
            {
                if (statusList[i] != null)
                {
                    if (statusList[i] != "Норма")
                    {
                        window.logState.Items.Add(statusList[i]);
                    }
                }
            }

            if (window.pg.newSoft >= 5)
            {
                // Pauses for sleep milliseconds before making one more device request.
                Thread.Sleep(sleep);
                if (window.pg.ReadVibro())
                {
                    // A true pg.vibro means vibration is currently off, so the command slot is
                    // relabelled to offer turning it on. A false value offers turning it off.
                    // Changing the text also selects that item.
                    if (window.pg.vibro)
                    {
                        window.logState.Items.Add("Вибрация выключена");
                        if (settings.service)
                        {
                            // The vibration toggle sits at index 5 in service mode and index 3
                            // otherwise, matching the switch in SendSelectedCommand.
                            if (window.cbCommand.Items[5].ToString() != "Включить вибрацию")
                            {
                                window.cbCommand.Items[5] = "Включить вибрацию";
                                window.cbCommand.SelectedIndex = 5;
                            }
                        }
                        else
                        {
                            if (window.cbCommand.Items[3].ToString() != "Включить вибрацию")
                            {
                                window.cbCommand.Items[3] = "Включить вибрацию";
                                window.cbCommand.SelectedIndex = 3;
                            }
                        }
                    }
                    else
                    {
                        if (settings.service)
                        {
                            if (window.cbCommand.Items[5].ToString() != "Выключить вибрацию")
                            {
                                window.cbCommand.Items[5] = "Выключить вибрацию";
                                window.cbCommand.SelectedIndex = 5;
                            }
                        }
                        else
                        {
                            if (window.cbCommand.Items[3].ToString() != "Выключить вибрацию")
                            {
                                window.cbCommand.Items[3] = "Выключить вибрацию";
                                window.cbCommand.SelectedIndex = 3;
                            }
                        }
                    }
                }
            }
            // A count of 1 means only the header is present: no abnormal status and no vibration
            // line were added.
            if (window.logState.Items.Count == 1)
            {
                window.logState.Items.Add("Норма");
            }
            if (errorList != null)
            {
                window.logState.Items.Add("Ошибки:");
                for (int i = 0; i <= 15; i++)
                {
                    if (errorList[i] != null)
                    {
                        window.logState.Items.Add(errorList[i]);
                    }
                }
            }

            // In mg/m³ mode the reading goes through ConvertToMGM, then RemoveConc, then
            // ConvertToPPM, each using pg.temperature and the molar value parsed by ParseNum. In
            // any other unit RemoveConc is applied to pg.conc directly. Dots are swapped for
            // commas, so 20.9 appears as 20,9.
            if (window.pg.unit == "мг/м³")
            {
                window.TbConc.Text = window.ConvertToPPM(ParseNum(window.RemoveConc(window.ConvertToMGM(ParseNum(window.pg.conc), window.pg.temperature, ParseNum(window.pg.molar)).ToString())),
                    window.pg.temperature, ParseNum(window.pg.molar)).ToString().Replace('.', ',');
            }
            else
            {
                window.TbConc.Text = window.RemoveConc(window.pg.conc).Replace('.', ',');
            }

            // The large label uses concMg in mg/m³ mode and conc otherwise.
            window.concLbl.Content = window.RemoveConc(window.pg.unit == "мг/м³" ? window.pg.concMg : window.pg.conc).Replace('.', ',');
            window.unitLbl.Content = window.pg.unit;
            // Only the third element of pg.acp is displayed.
            window.TbADC.Text = Convert.ToString(window.pg.acp[2]).Replace('.', ',');
            window.TbTempCPU.Text = Convert.ToString(window.pg.temperature).Replace('.', ',');
            window.VoltageTxt.Text = window.pg.voltage.Replace('.', ',');
            // The battery percentage is shown under the same newSoft > 0 condition that relabels
            // the voltage field in ConnectPort.
            if (window.pg.newSoft > 0)
            {
                window.batteryLbl.Content = window.pg.procentAKB + "%";
            }

            // The date is copied only while isUpdDate is set, and clearing the flag leaves later
            // edits to dateTb in place. OriginalText records the value the device reported.
            if (window.isUpdDate)
            {
                window.dateTb.Text = window.pg.dateTime.ToString("dd.MM.yyyy HH:mm");
                window.dateTb.OriginalText = window.dateTb.Text;
                window.isUpdDate = false;
            }
            window.SetDefaultDynamicData();
        }

    }

    /// <summary>
    /// For O2 the zero is adjusted against ambient air. Service mode skips the confirmation:
    /// response stays None, but the settings.service test still lets the adjustment through. In
    /// demo mode the step is queued in action instead of calling CalibDiap. Every other formula
    /// only sets action to "Calib0".
    /// </summary>
    private async Task ClearCalib()
    {
        readLabel.Content = "Корректируем...";
        readLabel.IsVisible = true;
        if (cbFormula.SelectedValue.ToString() == "O2")
        {

            ButtonResult response;
            if (settings.service)
            {
                response = ButtonResult.None;
            }
            else
            {
                response = await MessageBoxManager.GetMessageBoxStandard("Внимание", "Корректировка нуля производится по окружающему воздуху\nПосле корректировки значение на приборе установится 20,9\nКорректируем?", ButtonEnum.YesNo
                    ).ShowWindowDialogAsync(this);
            }

            if (settings.service || response == ButtonResult.Yes)
            {
                if (demoMode)
                {
                    action = "CalibDiap";
                }
                else
                {
                    CalibDiap();
                }
            }
            else
            {
                // The busy label is hidden here only when the user declines; in the other paths it
                // stays visible.
                readLabel.IsVisible = false;
            }
        }
        else
        {
            action = "Calib0";
        }
    }

    /// <summary>
    /// Any pg call that fails returns false straight away, skipping ExitService. Every other path,
    /// including a declined confirmation and any index above 6, ends with ExitService and returns
    /// true.
    /// </summary>
    public async Task<bool> SendSelectedCommand()
    {
        switch (cbCommand.SelectedIndex)
        {
            case 0:
                {
                    // Index 0 switches the IR off and then queues a disconnect.
                    pg.IrOff();
                    action = "Disconnect";
                    break;
                }
            case 1:
                {
                    // After factory defaults are restored, the device is re-read with
                    // ReadAll(false) and every write flag is cleared, so nothing pending is
                    // written back over the restored values.
                    if (pg.Default() == false)
                    {
                        return false;
                    }
                    Thread.Sleep(sleep);
                    ReadAll(false);
                    for (int i = 0; i < write.Count(); i++)
                    {
                        write[i] = false;
                    }
                    break;
                }
            case 2:
                {

                    // Service mode skips the "Новая батарейка" confirmation. Otherwise the dialog
                    // is awaited on the UI thread through InvokeAsync.
                    if (settings.service || await Dispatcher.UIThread.InvokeAsync(async () => await MessageBoxManager.GetMessageBoxStandard("Внимание", "Вы уверены, что хотите выполнить команду \"Новая батарейка\"?",
                        ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.Question).ShowWindowDialogAsync(this)) == ButtonResult.Yes)
                    {
                        if (!pg.NewBattery())
                        {
                            return false;
                        }
                    }
                    break;
                }
            case 3:
                {

                    // Index 3 runs Save in service mode and toggles vibration otherwise, which
                    // matches the slot SetTblText relabels.
                    if (settings.service)
                    {
                        if (!pg.Save())
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // The current pg.vibro value is passed in, and SetTblText uses that same
                        // flag to label this slot.
                        if (!pg.OnOffvibro(pg.vibro))
                        {
                            return false;
                        }
                    }
                    break;
                }
            case 4:
                {

                    // Indexes 4, 5 and 6 act only in service mode; outside it they fall through to
                    // ExitService.
                    if (settings.service)
                    {
                        if (!pg.ResetArchive())
                        {
                            return false;
                        }
                    }
                    break;
                }
            case 5:
                {

                    if (settings.service)
                    {
                        if (!pg.OnOffvibro(pg.vibro))
                        {
                            return false;
                        }
                    }
                    break;
                }
            case 6:
                {
                    if (settings.service)
                    {
                        if (!pg.FactoryOff())
                        {
                            return false;
                        }
                    }
                    break;
                }
        }
        pg.ExitService();
        return true;
    }


}
