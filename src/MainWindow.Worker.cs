/*
 * Runs the window's background polling loop as a state machine keyed by the string field action:
 * each pass handles one action, pushes any UI work onto the Avalonia UI thread, and usually sets
 * the action for the next pass. After a one-off action, control returns to ReadInput for a device,
 * or ReadDemo in demo mode; the values Await and "" match no case, so the loop idles until other
 * code sets action. Every pass then refreshes the Tx/Rx/Er counters and logs read failures. Three
 * failed reads in a row switch to TryConnect, and the pass ends with a pause of sleep
 * milliseconds. ReadLinear, ReadTemp, WriteService and CalibDiap are helpers for these states, and
 * TextInputZavNum filters typed input.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using ConfiguratorPG411.HW;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using Avalonia.Input.Platform;
using MsBox.Avalonia.Models;


namespace ConfiguratorPG411;

public partial class MainWindow : Window
{
    /// <summary>
    /// The loop has the signature of a BackgroundWorker DoWork handler and runs until cancellation
    /// is requested on mainThread. Handlers share action, tryCon, demoMode, the write flags and the
    /// service window with the rest of MainWindow.
    /// </summary>
    public async void MainThread(object sender, DoWorkEventArgs e)
    {
        // CancellationPending is checked only at the top of each pass. After the Disconnect case
        // calls CancelAsync, the current pass still finishes, including the final sleep, before
        // the loop exits.
        while (!mainThread.CancellationPending)
        {
            try
            {
                // Глобальный Try-Catch внутри цикла гарантирует, что исключение не уронит поток
                switch (action)
                {
                    // A full read that fails leaves action at ReadAll, so it is retried every
                    // pass. Each failure raises tryCon, and after three failures the check at the
                    // end of the pass switches to TryConnect.
                    case "ReadAll":
                        if (ReadAll(false))
                        { 
                            UpdateGraph();
                            // After a successful full read, polling moves to lighter input reads.
                            // The labels are hidden here, so the TryConnect message "Связь
                            // восстановлена" stays on screen until this read succeeds.
                            action = "ReadInput";
                            Dispatcher.UIThread.Invoke(() =>
                            {
                                reconLabel.IsVisible = false;
                                readLabel.IsVisible = false;
                            });
                            tryCon = 0;
                        }
                        else
                        {
                            tryCon += 1;
                        }
                        // Every entry of write is reset to false after each full-read attempt,
                        // whether it succeeded or failed.
                        for (int i = 0; i < write.Count(); i++) write[i] = false;
                        break;

                    case "ReadInput":
                        // TimerPoll is started on the first ReadInput pass and is not stopped in
                        // this loop.
                        if (!TimerPoll.IsEnabled) TimerPoll.Start();
                        // A read happens only when flag_input is set. The flag is cleared before
                        // the read, so one set flag gives exactly one read, however many passes
                        // run in between.
                        if (flag_input)
                        {
                            flag_input = false;
                            if (ReadInput())
                            {
                                UpdateGraph();
                                tryCon = 0;
                            }
                            else
                            {
                                // Only ReadAll and ReadInput count failures toward the reconnect
                                // threshold. Any successful read resets tryCon to 0, so only
                                // consecutive failures add up.
                                tryCon++;
                            }
                        }
                        break;

                    case "WriteParams":
                        // The configuration is re-read only after a successful write, so the
                        // screen shows what the device accepted. On failure only the reading label
                        // is hidden; WriteParams has set action to ReadAll, so the next pass reads
                        // the device's values back and clears the write flags.
                        if (WriteParams())
                        {
                            // The pause of sleep milliseconds separates the write from the two
                            // reads that follow, as between other back-to-back device requests in
                            // this loop.
                            Thread.Sleep(sleep);
                            pg.ReadConfiguration();
                            ReadConfiguration();
                        }
                        else
                        {
                            Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                        }
                        break;

                    case "Calib0":
                        // Calib0 is awaited on the UI thread. This case does not change action, so
                        // the next state depends on whatever Calib0 or other code sets.
                        await Dispatcher.UIThread.InvokeAsync(() => Calib0());
                        Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                        break;

                    // This case only hides the reading label and resumes polling. It makes no
                    // device call of its own.
                    case "CalibDiap":
                        if (!demoMode)
                        {
                            Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                            action = "ReadAll";
                        }
                        else
                        {
                            Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                            action = "ReadDemo";
                        }
                        break;

                    case "SaveConfig":
                        // SaveConfig runs synchronously on the UI thread, and polling resumes only
                        // after it returns.
                        Dispatcher.UIThread.Invoke(() => SaveConfig());
                        if (!demoMode) action = "ReadInput";
                        else action = "ReadDemo";
                        break;

                    case "OpenConfig":
                        // action is assigned before OpenConfig is invoked. A value that OpenConfig
                        // sets therefore overrides it, and with a real device the loop otherwise
                        // idles at Await.
                        if (demoMode) action = "ReadDemo";
                        else action = "Await";
                        Dispatcher.UIThread.Invoke(() => OpenConfig());
                        break;

                    case "ReadConfiguration":
                        // The results of the configuration reads are not checked; polling resumes
                        // at ReadInput either way.
                        pg.ReadConfiguration();
                        ReadConfiguration();
                        Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                        action = "ReadInput";
                        break;

                    case "ReadArchive":
                        // Setting Await first keeps later passes idle while the archive dialog is
                        // open. ShowDialog is not awaited, so Invoke returns as soon as the dialog
                        // is shown.
                        action = "Await";
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            // The device requests, the pauses between them and the port closing
                            // all run inside the UI-thread delegate, before the window is built.
                            // In demo mode the dialog opens with no device calls.
                            if (!demoMode)
                            {
                                pg.ReadCountArchive();
                                Thread.Sleep(sleep);
                                pg.ReadCountUnreadArchive();
                                Thread.Sleep(sleep);
                                pg.Archive();
                                pg.ClosePort();
                            }
                            archive = new Archive(this);
                            archive.ShowDialog(this);
                        });
                        break;

                    case "Mute":
                        // With a device, Mute() does the work and polling resumes. In demo mode
                        // the icon is only toggled locally and the loop returns to ReadDemo.
                        if (!demoMode)
                        {
                            Mute();
                            action = "ReadInput";
                        }
                        else
                        {
                            Dispatcher.UIThread.Invoke(() =>
                            {
                                // The demo toggle chooses its direction from the reading label's
                                // text. If the label contains "Включаем", sound is turned on: the
                                // Tag becomes "sound" and the log list is cleared. Otherwise the
                                // state becomes "mute" and a "Звук выключен" entry is added.
                                if (readLabel.Content.ToString().Contains("Включаем"))
                                {
                                    mutePath.Data =
                                        StreamGeometry.Parse("F1 M778.92-74.46 658.31-195.08q-20.77 13.31-43.77 23.08-23 9.77-47.62 16.38v-62q12.85-4.61 25-9.42 12.16-4.81 23-11.42L471.54-381.85v173.38L300-380H151.54v-200h121.85L79.85-773.54 122-815.69l699.07 699.07-42.15 42.16Zm-19.54-216.23-43-43q20.85-32.54 31.85-69.81t11-77.5q0-90.92-52.88-163.38-52.89-72.47-139.43-100v-62Q679-776.46 749.11-686.46q70.12 90 70.12 205.46 0 52.62-15.650 101.04-15.66 48.42-44.2 89.27ZM636.92-413.15l-70-70v-145q40.46 22 62.54 61.96T651.54-480q0 17.69-3.66 34.5-3.65 16.81-10.96 32.35ZM471.54-578.54l-86.31-86.69 86.31-86.3v172.99Zm-60 224.54v-87.85L333.39-520H211.54v80h114l86 86Zm-39.08-126.92Z".Replace("15.650", "15.65"));
                                    mutePath.Tag = "sound";
                                    ToolTip.SetTip(MuteBtn, "Выключить звук");
                                    logState.Items.Clear();
                                }
                                else
                                {
                                    mutePath.Data = StreamGeometry.Parse("F1 M561.54-155.62v-62q86.54-27.53 139.42-100 52.89-72.46 52.89-163.38t-52.89-163.38q-52.88-72.47-139.42-100v-62q111.69 29.92 182 119.92 70.3 90 70.3 205.46 0 115.46-70.3 205.46-70.31 90-182 119.92ZM146.16-380v-200h148.46l171.53-171.53v543.06L294.62-380H146.16Zm415.38 46.15v-294.3q40.46 22 62.54 61.96 22.07 39.96 22.07 86.19 0 45.61-22.27 84.88-22.27 39.27-62.34 61.27ZM406.15-606l-86 86h-114v80h114l86 86v-252Zm-100 126Z");
                                    mutePath.Tag = "mute";
                                    ToolTip.SetTip(MuteBtn, "Включить звук");
                                    logState.Items.Add("Звук выключен\n");
                                }
                            });
                            action = "ReadDemo";
                        }
                        // The reading label is hidden in both branches.
                        Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                        break;

                    case "Disconnect":
                        // Cancellation is requested first, so this is the last pass of the loop.
                        // The rest restores the disconnected UI: port and demo selection enabled
                        // again, device controls disabled, connect icon and tooltip reset with Tag
                        // "con".
                        Dispatcher.UIThread.Invoke(() => {
                            // The empty catch keeps a failure in this UI teardown from reaching
                            // the loop's outer handler.
                            try {
                                mainThread.CancelAsync();
                                pg.ClosePort();
                                cbPort.IsEnabled = true;
                                DemoBtn.IsEnabled = true;  
                                reconLabel.IsVisible = false;
                                DisableDeviceControls();
                                connectPath.Data = StreamGeometry.Parse("M760-130q-37.46 0-66.73-22.5Q664-175 654.69-210H440q-62.15 0-106.08-43.92Q290-297.85 290-360t43.92-106.08Q377.85-510 440-510h80q37.23 0 63.62-26.38Q610-562.77 610-600t-26.38-63.62Q557.23-690 520-690H305.31q-9.93 35-38.89 57.5T200-610q-45.77 0-77.88-32.12Q90-674.23 90-720q0-45.77 32.12-77.88Q154.23-830 200-830q37.46 0 66.42 22.5t38.89 57.5H520q62.15 0 106.08 43.92Q670-662.15 670-600t-43.92 106.08Q582.15-450 520-450h-80q-37.23 0-63.62 26.38Q350-397.23 350-360t26.38 63.62Q402.77-270 440-270h214.69q9.93-35 38.89-57.5T760-350q45.77 0 77.88 32.12Q870-285.77 870-240q0 45.77-32.12 77.88Q805.77-130 760-130ZM235.42-684.58Q250-699.15 250-720t-14.58-35.42Q220.85-770 200-770t-35.42 14.58Q150-740.85 150-720t14.58 35.42Q179.15-670 200-670t35.42-14.58Z");
                                connectPath.Tag = "con";
                                ToolTip.SetTip(ConnectBtn, "Подключиться");
                            }
                            catch {}
                        });
                        break;

                    case "TryConnect":
                        // The first Invoke blocks the device controls and shows a red message.
                        // OpenConfigBtn is disabled here separately because DisableDeviceControls
                        // does not cover it.
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            reconLabel.IsVisible = true;
                            reconLabel.Content = "Связь с прибором потеряна\nПовторное подключение...";
                            reconLabel.Foreground = Brushes.Red;
                            DisableDeviceControls();
                            // Блокируем интерфейс
                            OpenConfigBtn.IsEnabled = false;
                        });

                        // Identification runs on the UI thread. On failure action stays TryConnect
                        // and tryCon stays at 3 or more, so the attempt is repeated, and a log
                        // line is written, on every pass until a device answers or the user
                        // disconnects.
                        Dispatcher.UIThread.Invoke(() => {
                            // Попытка переопросить прибор
                            if(pg.Identification())
                            {
                                OpenConfigBtn.IsEnabled = true;
                                reconLabel.Content = "Связь восстановлена\nЧтение данных...";
                                reconLabel.Foreground = Brushes.Green;
                                tryCon = 0;
                                // A successful identification resets tryCon and forces a full
                                // reread. ReadAll then hides the green message once that read
                                // succeeds.
                                action = "ReadAll";
                            }
                        });
                        break;

                    case "SendCommand":
                        if (!demoMode)
                        {
                            // SendSelectedCommand reads the command list, so it runs on the UI thread. It
                            // may itself set action to Disconnect (IR port off); that value is kept
                            // so the command leads to disconnection instead of further polling.
                            if (!(await Dispatcher.UIThread.InvokeAsync(SendSelectedCommand)))
                            {
                                // Invoking an async lambda returns at its first await, so the loop
                                // does not wait for the user to close the error box.
                                Dispatcher.UIThread.Invoke(async () =>
                                {
                                    await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось отправить команду",
                                        ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                                });
                            }
                            if (action != "Disconnect") action = "ReadInput";
                        }
                        else { action = "ReadDemo"; }
                        // pg.ExitService is called after both branches, demo mode included.
                        pg.ExitService();
                        Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                        break;

                    case "UpdatePO":
                        // The device is switched to its bootloader and the Modbus port is freed.
                        // The window is created while action is still UpdatePO, so it connects to
                        // the same port by itself. Polling then stays idle at Await.
                        pg.Boot();
                        pg.ClosePort();
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            readLabel.IsVisible = false;
                            // ShowDialog is not awaited, so the loop moves on to Await while the
                            // bootloader window stays open.
                            bootloader = new Bootloader(this);
                            bootloader.ShowDialog(this);
                        });
                        action = "Await";
                        break;

                    case "WriteDate":
                        if (!demoMode)
                        {
                            // The current PC time is written and then read back after a pause, and
                            // the box shows the read-back value in dd.MM.yyyy HH:mm format.
                            // Setting OriginalText to the same string keeps the two equal after
                            // the update.
                            pg.dateTime = DateTime.Now;
                            pg.WriteDate();
                            isUpdDate = true;
                            Thread.Sleep(sleep);
                            pg.ReadDate();
                            Dispatcher.UIThread.Invoke(() =>
                            {
                                dateTb.Text = pg.dateTime.ToString("dd.MM.yyyy HH:mm");
                                dateTb.OriginalText = dateTb.Text;
                            });
                            action = "ReadInput";
                        }
                        else
                        {
                            // Demo mode only simulates the delay and shows the PC clock.
                            Thread.Sleep(500);
                            Dispatcher.UIThread.Invoke(() =>
                            {
                                dateTb.Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                                dateTb.OriginalText = dateTb.Text;
                            });
                            action = "ReadDemo";
                        }
                        Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                        break;

                    case "Linear":
                        // A new Service window is created on every Linear pass. ReadLinear and
                        // ReadTemp below write into it, so it must exist before they run.
                        Dispatcher.UIThread.Invoke(() => service = new Service(this));
                        if (!demoMode)
                        {
                            // Firmware without linearisation (newSoft 0) has no linear table.
                            if (pg.newSoft > 0)
                                ReadLinear();
                            Thread.Sleep(sleep);
                            ReadTemp();
                            Thread.Sleep(sleep);
                            // The extra reads and the Show call run in one UI-thread delegate with
                            // pauses between them. Setting action to "" there parks the loop until
                            // the service window sets another action.
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                await service.ReadDopSet();
                                Thread.Sleep(sleep);
                                await service.ReadStelTwa();
                                service.Show(this);
                                action = "";
                            });
                        }
                        else
                        {
                            Dispatcher.UIThread.Invoke(() =>
                            {
                                service.Show(this);
                            });
                            action = "";
                        }
                        break;

                    case "ReadDemo":
                        // Each demo pass shows one sample from the pgDemo arrays at index ind.
                        // conc is divided by 10 and temperature by 100 before display.
                        UpdateGraph();
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            TbConc.Text = Convert.ToString(pgDemo.conc[ind] / 10);
                            TbADC.Text = Convert.ToString(pgDemo.acpTek[ind]);
                            TbTempCPU.Text = Convert.ToString(pgDemo.temperature[ind] / 100);
                            readLabel.IsVisible = false;
                            SetDefaultDynamicData();
                        });
                        // ind cycles through 512 samples: it rises up to 511, and on the pass
                        // after 511 it wraps to 0.
                        if (ind < 511) ind++;
                        else ind = 0;
                        // The extra 400 ms pause is added to the usual end-of-pass pause of sleep
                        // milliseconds.
                        Thread.Sleep(400);
                        break;

                    case "CalibDiapazon":
                        // This case does not change action, so calibDiap.calibDiap("") runs again
                        // on every pass until something else sets action.
                        Dispatcher.UIThread.Invoke(() => calibDiap.calibDiap(""));
                        break;

                    case "ResetArchive":
                        if (!demoMode)
                        {
                            // A failed reset only shows an error box that is not awaited; polling
                            // resumes at ReadInput either way.
                            if (!pg.ResetArchive())
                            {
                                Dispatcher.UIThread.Invoke(async () =>
                                {
                                    await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось обнулить архив",
                                        ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                                });
                            }
                            Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                            action = "ReadInput";
                        }
                        else
                        {
                            Thread.Sleep(sleep);
                            Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                            action = "ReadDemo";
                        }
                        break;

                    case "WriteService":
                        // A successful write is followed by a full reread, but the reread's result
                        // is ignored. On failure the box shows the list of failed items that
                        // WriteService built in message.
                        if (WriteService())
                        {
                            Thread.Sleep(sleep);
                            ReadAll(false);
                        }
                        else
                        {
                            Dispatcher.UIThread.Invoke(async () =>
                            {
                                await MessageBoxManager.GetMessageBoxStandard("Ошибка", message,
                                    ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                            });
                        }
                        Dispatcher.UIThread.Invoke(() => readLabel.IsVisible = false);
                        action = "ReadInput";
                        // The write flags are cleared whatever the outcome, as in the ReadAll
                        // case.
                        for (int i = 0; i < write.Count(); i++) write[i] = false;
                        break;

                    case "WriteTemp":
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            if (!demoMode)
                            {
                                // All eight temperature rows are copied from the service window
                                // into pg's arrays before a single write call. The nested Invoke
                                // calls already run on the UI thread.
                                for (int i = 0; i < 8; i++)
                                {
                                    pg.tempetatures[i] = service.temperatures[i].Temp;
                                    pg.coef[i] = service.temperatures[i].Coef;
                                }

                                if (pg.WriteCoefTemp())
                                {
                                    Dispatcher.UIThread.Invoke(() =>
                                    {
                                        service.statusTempLbl.Content = "Записано!";
                                        service.statusTempLbl.IsVisible = true;
                                        service.timer.Start();
                                    });
                                }
                                else
                                {
                                    Dispatcher.UIThread.Invoke(async () =>
                                    {
                                        await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось записать",
                                            ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen)
                                            .ShowWindowDialogAsync(this);
                                    });
                                }
                            }
                            else
                            {
                                Dispatcher.UIThread.Invoke(async () =>
                                {
                                    await MessageBoxManager.GetMessageBoxStandard("", "Записано успешно",
                                        ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                                });
                            }
                        });
                        Dispatcher.UIThread.Invoke(() => service.writeLbl.IsVisible = false);
                        // The next pass reads the table back into the window, then the loop idles
                        // at Await, or returns to ReadDemo in demo mode.
                        action = "ReadTemp";
                        break;

                    case "ReadTemp":
                        ReadTemp();
                        if (demoMode) action = "ReadDemo";
                        else action = "Await";
                        break;

                    case "WriteLinear":
                        Dispatcher.UIThread.Invoke(() =>
                        {
                            if (!demoMode)
                            {
                                // The linear table is written between pg.Service() and
                                // pg.ExitService(), with a 300 ms pause before the write and a
                                // pause of sleep milliseconds before leaving. Both pauses block
                                // the UI thread, since they run inside this delegate.
                                pg.Service();
                                for (int i = 0; i < 8; i++)
                                {
                                    pg.linear[i] = service.linears[i].Conc;
                                    pg.coefLinear[i] = service.linears[i].CoefConc;
                                }

                                Thread.Sleep(300);
                                if (pg.WriteLinear())
                                {
                                    Dispatcher.UIThread.Invoke(() =>
                                    {
                                        service.statusLinearLbl.Content = "Записано!";
                                        service.statusLinearLbl.IsVisible = true;
                                        service.timer.Start();
                                    });
                                }
                                else
                                {
                                    Dispatcher.UIThread.Invoke(async () =>
                                    {
                                        await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось записать",
                                            ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen)
                                            .ShowWindowDialogAsync(this);
                                    });
                                }
                                Thread.Sleep(sleep);
                                pg.ExitService();
                            }
                            else
                            {
                                Dispatcher.UIThread.Invoke(async () =>
                                {
                                await MessageBoxManager.GetMessageBoxStandard("", "Записано успешно",
                                        ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                                });
                            }
                        });
                        Dispatcher.UIThread.Invoke(() => service.writeLbl.IsVisible = false);
                        // After the write, the next pass reads the linear table back, so the
                        // window shows the stored values.
                        action = "ReadLinear";
                        break;

                    case "ReadLinear":
                        ReadLinear();
                        if (demoMode) action = "ReadDemo";
                        else action = "Await";
                        break;
                }
                Dispatcher.UIThread.Invoke(() =>
                {
                    // Er is the difference between the two counters; for example, Tx 120 and Rx
                    // 117 give "Er: 3".
                    TxText.Content = $"Tx: {ConfiguratorPG411.HW.Modbus.tx}";
                    RxText.Content = $"Rx: {ConfiguratorPG411.HW.Modbus.rx}";
                    ErText.Content = $"Er: {ConfiguratorPG411.HW.Modbus.tx - ConfiguratorPG411.HW.Modbus.rx}";
                });

                // A log line with Modbus.message is appended on every pass while tryCon is above
                // zero, so one failure is logged again on each later pass until a read succeeds.
                if (tryCon > 0) File.AppendAllText(logPath, DateTime.Now.ToString("[dd.MM.yyyy HH:mm:ss]") + " Ошибка чтения: " + Modbus.message + "\n");
                // Example: three failed ReadInput passes raise tryCon 1, 2, 3, and the third
                // switches to TryConnect. A success in between resets tryCon to 0.
                if (tryCon >= 3)
                {
                    action = "TryConnect";
                }

                Thread.Sleep(sleep);
            }
            catch (Exception ex)
            {
                // ГЛОБАЛЬНЫЙ ПЕРЕХВАТ
                try { 
                    // The logging itself is wrapped so a file error cannot escape the loop. An
                    // exception skips the end-of-pass sleep and leaves action unchanged, so the
                    // same case starts again at once.
                    File.AppendAllText(logPath, DateTime.Now.ToString("[dd.MM.yyyy HH:mm:ss]") + " Критическая ошибка потока: " + ex.Message + "\n");
                } catch {}
                // Не делаем return, цикл продолжается, программа живет
            }
        }
    }

    /// <summary>
    /// Can be called from the worker thread, because all of its work is sent to the UI thread. The
    /// service window must already exist.
    /// </summary>
    private void ReadLinear()
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            if (!demoMode)
            {
                // The window's rows and the "Считано!" status are updated only when the device
                // read succeeds. On failure the old values stay, yet the second Invoke still hides
                // writeLbl and refreshes the view.
                if (pg.ReadLinear())
                {
                    Dispatcher.UIThread.Invoke(() =>
                        {
                            for (int i = 0; i < 8; i++)
                            {
                                service.linears[i].Conc = pg.linear[i];
                                service.linears[i].CoefConc = pg.coefLinear[i];
                            }
                            service.statusLinearLbl.Content = "Считано!";
                            service.statusLinearLbl.IsVisible = true;
                            service.timer.Start();
                        });
                }
            }
            else
            {
                // Demo mode copies the eight rows from pgDemo and shows no status text.
                for (int i = 0; i < 8; i++)
                {
                    service.linears[i].Conc = pgDemo.linear[i];
                    service.linears[i].CoefConc = pgDemo.coefLinear[i];
                }
            }
        });
        Dispatcher.UIThread.Invoke(() =>
        {
            service.writeLbl.IsVisible = false;
            service.UpdLinear();
        });
    }

    /// <summary>
    /// Works like ReadLinear for the temperature table. The second Invoke hides writeLbl and
    /// refreshes the view even when the device read failed.
    /// </summary>
    private void ReadTemp()
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            if (!demoMode)
            {
                if (pg.ReadTempAndCoef())
                {
                    for (int i = 0; i < 8; i++)
                    {
                        service.temperatures[i].Temp = pg.tempetatures[i];
                        service.temperatures[i].Coef = pg.coef[i];
                    }
                    service.statusTempLbl.Content = "Считано!";
                    service.statusTempLbl.IsVisible = true;
                    service.timer.Start();
                }
            }
            else
            {
                for (int i = 0; i < 8; i++)
                {
                    service.temperatures[i].Temp = pgDemo.tempetatures[i];
                    service.temperatures[i].Coef = pgDemo.coef[i];
                }
            }
        });
        Dispatcher.UIThread.Invoke(() =>
        {
            service.writeLbl.IsVisible = false;
            service.UpdTemp();
        });
    }

    /// <summary>
    /// The delegate WriteQueuedSettings appends the name of each failed item to message. Any change from the
    /// starting text means at least one write failed.
    /// </summary>
    private bool WriteService()
    {
        // message is reset to the exact starting text before each run; the comparison below
        // depends on it being unchanged.
        message = "Не удалось записать:";
        Dispatcher.UIThread.Invoke(WriteQueuedSettings);

        if (message == "Не удалось записать:") return true;
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Must run on the UI thread, because it reads logState and hides readLabel directly. Its
    /// Thread.Sleep pauses therefore block the window.
    /// </summary>
    private async Task CalibDiap()
    {
        bool error = false;
        for (int i = 0; i < logState.ItemCount; i++)
        {
            // Each log entry is tested for the three substrings with the non-short-circuit |, so
            // all three tests run for every entry. A single match anywhere in the log blocks the
            // correction.
            if (logState.Items[i].ToString().Contains("схемы") | logState.Items[i].ToString().Contains("сенсора") | logState.Items[i].ToString().Contains("АЦП")) error = true;
        }
        if(error)
            await MessageBoxManager.GetMessageBoxStandard("Ошибка", "При данных ошибках выполнять корректировку запрещено",ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
        else
        {
            Thread.Sleep(sleep);
            // The calibration write is attempted only after pg.Service() succeeds, with a pause
            // before each request.
            if (pg.Service())
            {
                Thread.Sleep(sleep);
                if (pg.WriteCalib("20,9", settings.service))
                {
                    await MessageBoxManager.GetMessageBoxStandard("Успех", "корректировка выполнена успешно",
                        ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                }
                else
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось выполнить корректировку. \n" + pg.calibError,
                        ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                }
            }
            else
            {
                await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось войти в сервисный режим",
                    ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
            }
            // pg.ExitService runs whether or not entering service mode succeeded.
            Thread.Sleep(sleep);
            pg.ExitService();
        }
        readLabel.IsVisible = false;
    }

    /// <summary>
    /// Must run on the UI thread. It leaves cbPort, DemoBtn, ConnectBtn and OpenConfigBtn alone, so
    /// callers set those themselves.
    /// </summary>
    private void DisableDeviceControls()
    {
        MuteBtn.IsEnabled = false;
        RefreshBtn.IsEnabled = false;
        SaveConfigBtn.IsEnabled = false;
        CalibDiapBtn.IsEnabled = false;
        NullCalibBtn.IsEnabled = false;
        ServiceBtn.IsEnabled = false;
        SP_Info_o_pribore.IsEnabled = false;
        SP_Parametrs.IsEnabled = false;
        ReadArchiveBtn.IsEnabled = false;
        btnRead.IsEnabled = false;
        btnRecConfig.IsEnabled = false;
        sendCommantBtn.IsEnabled = false;
        cbCommand.IsEnabled = false;
        writeDateBtn.IsEnabled = false;
    }

    /// <summary>
    /// Allows only the digits 0-9, backspace and the letters E, R, e, r. Input of several
    /// characters at once, as an IME may send, is refused if any of them is not allowed.
    /// </summary>
    private void TextInputZavNum(object? sender, TextInputEventArgs e)
    {
        // A null Text is treated as empty, so such an event is never blocked.
        foreach (char symb in e.Text ?? "")
        {
            // Codes 48 to 57 are '0' to '9', so the first test is true for any other character.
            // For example, 'x' (120) passes that test, is not one of the listed letters, and marks
            // the whole input as handled. Code 8 is backspace.
            if ((symb <= 47 || symb >= 58) && !(symb == 8 || symb == 'E' || symb == 'R' || symb == 'e' || symb == 'r'))
            {
                e.Handled = true;
            }
        }
    }

}
