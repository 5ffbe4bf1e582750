/*
 * Lets the user pick which of the device's current parameters to write back to it, shows progress
 * while writing, and closes when done. The main constructor fills the labels from mainWindow.pg,
 * and the parameter checkboxes are split into two groups, each with its own select-all box.
 * Checked and Unchecked handlers keep countImport in step with the selection. After the user
 * confirms, a new thread runs CheckToImportAsync. For each ticked box it marshals a pg write onto
 * the UI thread, pausing MainWindow.sleep between writes, and collects the names of failed writes
 * into one message. At the end it restores the controls, sets mainWindow.action to "ReadAll" or
 * "ReadDemo" and closes the window; in demo mode only the progress bar moves.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ConfiguratorPG411
{
    /// <summary>
    /// Окно импорта конфигурации в устройство.
    /// </summary>
    /// 
    /// С помощью этого окна можно настроить запись параметров в устройства.
    /// 
    /// Выбранные параметры записываются в устройство. Для выбора всех параметров есть
    /// специальные кнопки, которые выделяют все параметры на данном поле ввода.
    /// 
    /// После записи параметров окно закрывается.
    public partial class ImportManager : Window
    {
        /// <summary>
        /// Source of the pg object, the demoMode flag, the sleep interval and the action field that
        /// the import reads and sets; it stays null when the designer constructor is used, so the
        /// import and close paths need the main constructor.
        /// </summary>
        MainWindow mainWindow;  ///< Ссылка на главное окно приложения.
        /// <summary>
        /// Raised by one in each Checked handler and lowered by one in each Unchecked handler, and
        /// used as progressBar.Maximum so that one step per ticked box fills the bar exactly.
        /// </summary>
        int countImport;        ///< Количество параметров, готовых к импорту.
        /// <summary>
        /// Holds the worker started by ConfirmAndImport; it is replaced on every confirmed run and
        /// is not joined anywhere in this class.
        /// </summary>
        Thread checkThread;     ///< Поток для записи выбранных параметров.

        /// <summary>
        /// Создание экземпляра <see cref="ImportManager"/> для дизайнера.
        /// </summary>
        public ImportManager()
        {
            // Only builds the controls; mainWindow is left null, so this instance cannot run an
            // import.
            InitializeComponent();
        }
        /// <summary>
        /// Основной конструктор <see cref="ImportManager"/>. 
        /// </summary>
        /// 
        /// Заполняет подписи текущими значениями параметров устройства.
        public ImportManager(MainWindow mainWindow)
        {
            // InitializeComponent has to run first, because the named labels assigned below exist
            // only after it.
            InitializeComponent();
            this.mainWindow = mainWindow;
            // The labels show the values currently held in mainWindow.pg, which are the values the
            // Write methods send when their box is ticked.
            formulaLbl.Content = mainWindow.pg.formula;
            diapLbl.Content = mainWindow.pg.diap_izm;
            edIzmLbl.Content = mainWindow.pg.unit;
            discretLbl.Content = mainWindow.pg.discret.ToString();
            // porogs is read at indices 0 to 2 for thresholds 1 to 3, so it must hold at least
            // three elements; acp is read at index 0 for the zero point and index 1 for the range.
            porog1Lbl.Content = mainWindow.pg.porogs[0];
            porog2Lbl.Content = mainWindow.pg.porogs[1];
            porog3Lbl.Content = mainWindow.pg.porogs[2];
            deadZoneLbl.Content = mainWindow.pg.dead_zone;
            acp0Lbl.Content = mainWindow.pg.acp[0].ToString();
            acpDiapLbl.Content = mainWindow.pg.acp[1].ToString();
            molarLbl.Content = mainWindow.pg.molar;
            concCalibLbl.Content = mainWindow.pg.conc_calib;
            // The serial label prefixes the number with "ER", so for example device_number 123
            // displays as ER123.
            serialLbl.Content = "ER" + mainWindow.pg.device_number.ToString();
            hystLbl.Content = mainWindow.pg.hysteresis;
            periodLbl.Content = mainWindow.pg.period_archive.ToString();
        }
        /// <summary>
        /// 
        /// Обработка нажатия кнопки записи выделенных параметров на странице импорта конфигурации.
        /// 
        /// </summary>
        /// 
        /// Перед записью параметров выводится MessageBox для проверки выбранных параметров, а затем вызывается <see cref="CheckToImport"/>.
        private void Button_Click_1(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The returned task is not awaited, so the handler returns at once while the
            // confirmation dialog stays open.
            ConfirmAndImport();
        }
        /// <summary>
        /// Asks for confirmation modally and, only on Yes, starts the write on a separate thread.
        /// </summary>
        async Task ConfirmAndImport()
        {
            // The standard box offers Yes and No and is shown as a dialog owned by this window.
            var box = MessageBoxManager
                                    .GetMessageBoxStandard("Внимание", "Вы уверены, что хотите записать выбранные параметры?",
                                    ButtonEnum.YesNo, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen);
            var result = await box.ShowWindowDialogAsync(this);
            // Any other result, including closing the box, leaves the selection and the device
            // untouched.
            if (result == ButtonResult.Yes)
            {
                // The bar is reset on the UI thread before the worker starts, so each run counts
                // from zero up to countImport.
                progressBar.Value = 0;
                // A separate thread is used so that the Thread.Sleep pauses between writes do not
                // freeze the UI; the worker reaches the controls only through
                // Dispatcher.UIThread.Invoke.
                checkThread = new Thread(CheckToImport);
                checkThread.Start();
            }
        }

        /// <summary>
        /// Обработка нажатия кнопки "Выбрать все" на странице импорта конфигурации.
        /// </summary>
        private void Button_Click_2(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The button chooses its branch from its own caption, which must match the strings
            // assigned at the end of each branch exactly; any other caption falls into the
            // clearing branch.
            if (checkAllBtn.Content.ToString() == "Выбрать все")
            {
                // Setting IsChecked from code does not raise Click, so the group handlers are
                // called directly to push the new state down to every parameter box.
                allGroup1.IsChecked = true;
                allGroup2.IsChecked = true;
                allGroup1_Click(sender, e);
                allGroup2_Click(sender, e);
                // Flipping the caption makes the next press undo this one.
                checkAllBtn.Content = "Снять все";
            }
            else
            {
                allGroup1.IsChecked = false;
                allGroup2.IsChecked = false;
                allGroup1_Click(sender, e);
                allGroup2_Click(sender, e);
                checkAllBtn.Content = "Выбрать все";
            }
        }
        /// <summary>
        /// Запуск записи выделенных параметров из потока.
        /// </summary>
        private void CheckToImport()
        {
           // The returned task is not awaited, so everything in CheckToImportAsync up to its first
           // await, including every write and pause, runs on this worker thread.
           CheckToImportAsync();
        }
        /// <summary>
        /// Запись выделенных параметров в устройства.
        /// </summary>
        /// Вызывается в потоке <see cref="CheckToImport"/>
        private async Task CheckToImportAsync()
        {
            // Invoke blocks the worker until this block has run on the UI thread. It empties
            // mainWindow.action for the duration of the import, shows the overlay and the bar,
            // sets the bar's maximum from countImport and disables every control that could change
            // the selection mid-write.
            Dispatcher.UIThread.Invoke(() =>
            {
                mainWindow.action = "";
                recordLabel.IsVisible = true;
                opacityGrid.IsVisible = true;
                progressBar.IsVisible = true;
                progressBar.Maximum = countImport;
                checkAllBtn.IsEnabled = false;
                Button3.IsEnabled = false;
                labelService.IsEnabled = false;
                labelGeneral.IsEnabled = false;
                listBoxService.IsEnabled = false;
                listBoxGeneral.IsEnabled = false;
                allGroup1.IsEnabled = false;
                allGroup2.IsEnabled = false;
            });
            // Collects one line per failed parameter. The lambdas below capture it and append to
            // it on the UI thread, and an empty string at the end means no write reported failure.
            string erMes = string.Empty;
            // Device path: Service is called before the writes and ExitService after them, and the
            // parameters are written in a fixed order regardless of the order in which they were
            // ticked.
            if (!mainWindow.demoMode)
            {
                // Service is called on the worker thread, outside the dispatcher, and is followed
                // by a MainWindow.sleep pause before the first write.
                mainWindow.pg.Service();
                Thread.Sleep(MainWindow.sleep);
                // Both reading the checkbox and calling the write happen inside Invoke, because
                // Avalonia controls may only be read on the UI thread; the device call therefore
                // also runs on the UI thread while the worker waits.
                Dispatcher.UIThread.Invoke(() =>
                {
                    // A null IsChecked counts as unticked here and in every block below.
                    if (checkboxACP0.IsChecked.HasValue)
                    {
                        if (checkboxACP0.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WriteACP0())
                            {
                                // Plain assignment is enough here because erMes is still empty at
                                // this point; the later blocks append with +=.
                                erMes = "АЦП 0\n";

                            }
                            // The bar advances after the attempt whether or not the write
                            // succeeded, so it still reaches its maximum when writes fail.
                            progressBar.Value++;
                        }
                    }
                });
                // Each write is followed by a MainWindow.sleep pause on the worker thread before
                // the next one is dispatched.
                Thread.Sleep(MainWindow.sleep);

                // Same pattern for the ADC range: write if ticked, note failure, advance the bar.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxACPDiap.IsChecked.HasValue)
                    {
                        if (checkboxACPDiap.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WriteACPDiap())
                            {
                                erMes += "АЦП Д\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);

                // Dead zone write, same pattern.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxDeadZone.IsChecked.HasValue)
                    {
                        if (checkboxDeadZone.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WriteDeadZone())
                            {
                                erMes += "Мертвая зона\n";
                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);

                // Measurement range write, same pattern.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxDiap.IsChecked.HasValue)
                    {
                        if (checkboxDiap.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WriteDiap())
                            {
                                erMes += "Диапазон\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);

                // Units and discreteness share the single call WriteEdIzmAndDiscret. When both
                // boxes are ticked it is called once, the bar advances by 2 (both boxes were
                // counted in countImport) and the lambda returns. For example, with both ticked
                // and a failed write, erMes gains only the combined line.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxDiscret.IsChecked.HasValue)
                    {
                        if (checkboxDiscret.IsChecked.Value)
                        {
                            if (checkboxEdIzm.IsChecked.HasValue)
                            {
                                if (checkboxEdIzm.IsChecked.Value)
                                {
                                    if (!mainWindow.pg.WriteEdIzmAndDiscret())
                                    {
                                        erMes += "Ед. изм. и дискретность\n";
                                    }
                                    progressBar.Value += 2;
                                    // This return leaves only the lambda, not CheckToImportAsync,
                                    // so the sequence carries on with the formula after the pause.
                                    return;
                                }
                            }
                        }
                    }

                    // Reached when at most one of the two boxes is ticked. Either one alone
                    // triggers the same combined write once, with its own error text, and advances
                    // the bar by 1.
                    if (checkboxDiscret.IsChecked.HasValue)
                    {
                        if (checkboxDiscret.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WriteEdIzmAndDiscret())
                            {
                                erMes += "Дискретность\n";

                            }
                            progressBar.Value++;
                        }
                    }
                    if (checkboxEdIzm.IsChecked.HasValue)
                    {
                        if (checkboxEdIzm.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WriteEdIzmAndDiscret())
                            {
                                erMes += "Ед. изм.\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);

                // Gas formula write, same pattern.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxFormula.IsChecked.HasValue)
                    {
                        if (checkboxFormula.IsChecked.Value)
                        {
                            if (!mainWindow.pg.WriteFormula())
                            {
                                erMes += "Формула газа\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);
                // Hysteresis write, same pattern.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkBoxHyst.IsChecked.HasValue)
                    {
                        if (checkBoxHyst.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WriteHysteresis())
                            {
                                erMes += "Гистерезис\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);
                // Archive period write, same pattern.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxPeriodArchive.IsChecked.HasValue)
                    {
                        if (checkboxPeriodArchive.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WritePeriodArchive())
                            {
                                erMes += "Периодичность записи в архив\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);
                // Serial number write, same pattern.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxSerialNumber.IsChecked.HasValue)
                    {
                        if (checkboxSerialNumber.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WriteDeviceNumber())
                            {
                                erMes += "Заводской номер\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);
                // Thresholds 1, 2 and 3 are written by separate calls, in that order.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxThreshhold1.IsChecked.HasValue)
                    {
                        if (checkboxThreshhold1.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WritePorog1())
                            {
                                erMes += "Порог 1\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxThreshhold2.IsChecked.HasValue)
                    {
                        if (checkboxThreshhold2.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WritePorog2())
                            {
                                erMes += "Порог 2\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxThreshhold3.IsChecked.HasValue)
                    {
                        if (checkboxThreshhold3.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WritePorog3())
                            {
                                erMes += "Порог 3\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);
                // Molar mass write, same pattern.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxMolar.IsChecked.HasValue)
                    {
                        if (checkboxMolar.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WriteMolar())
                            {
                                erMes += "Молярная масса\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);
                // Correction concentration write, the last one in the sequence.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxConcCalib.IsChecked.HasValue)
                    {
                        if (checkboxConcCalib.IsChecked.Value)
                        {

                            if (!mainWindow.pg.WriteConcCalib())
                            {
                                erMes += "Корректировочная концентрация\n";

                            }
                            progressBar.Value++;
                        }
                    }
                });
                Thread.Sleep(MainWindow.sleep);
                // ExitService runs on the worker thread after the last pause and before any
                // failure is reported.
                mainWindow.pg.ExitService();
                // Only when at least one write failed: the error box listing the failed parameters
                // is created and shown on the UI thread. The worker awaits the task Invoke returns
                // until the user dismisses it, and after that await the method continues on
                // whichever thread completes that task.
                if (!string.IsNullOrEmpty(erMes))
                {
                    await Dispatcher.UIThread.Invoke(() =>
                    {
                        return MessageBoxManager
                                    .GetMessageBoxStandard("Ошибка", "Не удалось записать:\n" + erMes,
                                    ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                    });
                }
            }
            else
            {
                // Demo path: no device calls and no pauses. The bar advances by the same rules as
                // the device path, so it still ends at countImport.
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxACP0.IsChecked.HasValue)
                    {
                        if (checkboxACP0.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });

                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxACPDiap.IsChecked.HasValue)
                    {
                        if (checkboxACPDiap.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });

                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxDeadZone.IsChecked.HasValue)
                    {
                        if (checkboxDeadZone.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });

                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxDiap.IsChecked.HasValue)
                    {
                        if (checkboxDiap.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });

                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxDiscret.IsChecked.HasValue)
                    {
                        if (checkboxDiscret.IsChecked.Value)
                        {
                            if (checkboxEdIzm.IsChecked.HasValue)
                            {
                                if (checkboxEdIzm.IsChecked.Value)
                                {
                                    // Same combined rule as the device path: both boxes ticked
                                    // give 2 steps in one go.
                                    progressBar.Value += 2;
                                    return;
                                }
                            }
                        }
                    }

                    if (checkboxDiscret.IsChecked.HasValue)
                    {
                        if (checkboxDiscret.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                    if (checkboxEdIzm.IsChecked.HasValue)
                    {
                        if (checkboxEdIzm.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });

                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxFormula.IsChecked.HasValue)
                    {
                        if (checkboxFormula.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkBoxHyst.IsChecked.HasValue)
                    {
                        if (checkBoxHyst.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxPeriodArchive.IsChecked.HasValue)
                    {
                        if (checkboxPeriodArchive.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxSerialNumber.IsChecked.HasValue)
                    {
                        if (checkboxSerialNumber.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxThreshhold1.IsChecked.HasValue)
                    {
                        if (checkboxThreshhold1.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxThreshhold2.IsChecked.HasValue)
                    {
                        if (checkboxThreshhold2.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                });
                Dispatcher.UIThread.Invoke(() =>
                {
                    if (checkboxThreshhold3.IsChecked.HasValue)
                    {
                        if (checkboxThreshhold3.IsChecked.Value)
                        {
                            progressBar.Value++;
                        }
                    }
                    // `== true` is the compact form of the HasValue and Value pair used elsewhere;
                    // null or false add nothing.
                    if (checkboxMolar.IsChecked == true) progressBar.Value++;
                    if (checkboxConcCalib.IsChecked == true) progressBar.Value++;
                });
            }
            // Keeps the full bar visible for 200 ms before the final block hides it.
            Thread.Sleep(200);
            // Final UI block. It hides the overlay, re-enables the controls and restores
            // mainWindow.action. It shows the success box only when erMes is empty, because
            // failures were already reported, and closes the window after that box is dismissed.
            await Dispatcher.UIThread.Invoke(async () =>
            {
                progressBar.IsVisible = false;
                recordLabel.IsVisible = false;
                opacityGrid.IsVisible = false;
                checkAllBtn.IsEnabled = true;
                Button3.IsEnabled = true;
                labelService.IsEnabled = true;
                labelGeneral.IsEnabled = true;
                listBoxService.IsEnabled = true;
                listBoxGeneral.IsEnabled = true;
                allGroup1.IsEnabled = true;
                allGroup2.IsEnabled = true;
                // "ReadDemo" or "ReadAll" is chosen by demoMode, the same choice CloseButton_Click
                // makes.
                if (mainWindow.demoMode)
                {
                    mainWindow.action = "ReadDemo";

                }
                else
                {
                    mainWindow.action = "ReadAll";
                }
                if (string.IsNullOrEmpty(erMes))
                {
                    await MessageBoxManager
                                    .GetMessageBoxStandard("Успешно", "Конфигурация записана успешно",
                                    ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Success, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);


                }
                // Close runs in both outcomes, so the window never stays open after an import.
                Close();
            });
        }
        /// <summary>
        /// Проерка кнопки выбора всего первого блока на странице импорта.
        /// </summary>
        /// 
        /// Если кнопка выделена, отмечаются все параметры блока. Иначе отметки со всех параметров блока снимаются.
        private void allGroup1_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {

            // A null or false state both fall through to the clearing branch. Group 1 holds nine
            // boxes; units, thresholds, dead zone and correction concentration belong to group 2.
            if (allGroup1.IsChecked.HasValue)
            {
                if (allGroup1.IsChecked.Value)
                {
                    checkboxFormula.IsChecked = true;
                    checkboxDiap.IsChecked = true;
                    checkboxDiscret.IsChecked = true;
                    checkboxACP0.IsChecked = true;
                    checkboxACPDiap.IsChecked = true;
                    checkboxPeriodArchive.IsChecked = true;
                    checkBoxHyst.IsChecked = true;
                    checkboxSerialNumber.IsChecked = true;
                    checkboxMolar.IsChecked = true;
                    return;
                }
            }
            // Unlike the select branch, this branch is reached both for false and for null.
            checkboxFormula.IsChecked = false;
            checkboxDiap.IsChecked = false;
            checkboxDiscret.IsChecked = false;
            checkboxACP0.IsChecked = false;
            checkboxACPDiap.IsChecked = false;
            checkboxPeriodArchive.IsChecked = false;
            checkBoxHyst.IsChecked = false;
            checkboxSerialNumber.IsChecked = false;
            checkboxMolar.IsChecked = false;
        }

        /// <summary>
        /// Проверка выделения первого группового блока при отметке любого из параметров,содержащихся в нем.         
        /// </summary>
        /// 
        /// Если выделены все параметры, также выделяется кнопка выбора всех параметров первого блока. 
        /// Если хотя бы один из параметров не отмечен, то кнопка выбора всех параметров блока не отмечена.
        void CheckGroup1()
        {
            // True only when all nine group-1 boxes are ticked. For example, ticking everything
            // except molar mass leaves the group box cleared, and ticking molar mass afterwards
            // sets it.
            allGroup1.IsChecked = checkboxACP0.IsChecked.HasValue && checkboxACP0.IsChecked.Value &&
                checkboxACPDiap.IsChecked.HasValue && checkboxACPDiap.IsChecked.Value &&
                checkboxDiap.IsChecked.HasValue && checkboxDiap.IsChecked.Value &&
                checkboxDiscret.IsChecked.HasValue && checkboxDiscret.IsChecked.Value &&
                checkboxFormula.IsChecked.HasValue && checkboxFormula.IsChecked.Value &&
                checkboxPeriodArchive.IsChecked.Value && checkboxPeriodArchive.IsChecked.HasValue &&
                checkBoxHyst.IsChecked.Value && checkBoxHyst.IsChecked.HasValue &&
                checkboxSerialNumber.IsChecked.Value && checkboxSerialNumber.IsChecked.HasValue &&
                checkboxMolar.IsChecked.Value && checkboxMolar.IsChecked.HasValue;
        }
        /// <summary>
        /// При выделении параметра первого блока проверяется первый групповой блок.
        /// </summary>
        private void checkBox_Checked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {

            // The group box is re-evaluated before the counter changes. Each box that becomes
            // ticked adds one, so ticking all nine in group 1 and all six in group 2 gives 15.
            CheckGroup1();

            countImport++;

        }

        /// <summary>
        /// Mirror of checkBox_Checked: the group box is re-evaluated and the box's step is removed
        /// from the count.
        /// </summary>
        private void checkBox_Unchecked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            CheckGroup1();
            countImport--;
        }

        /// <summary>
        /// Проерка кнопки выбора всего второго блока на странице импорта.
        /// </summary>
        /// 
        /// Если кнопка выделена, отмечаются все параметры блока. Иначе отметки со всех параметров блока снимаются.
        private void allGroup2_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {

            // Same logic as allGroup1_Click, over the six group-2 boxes.
            if (allGroup2.IsChecked.HasValue)
            {
                if (allGroup2.IsChecked.Value)
                {
                    checkboxThreshhold1.IsChecked = true;
                    checkboxThreshhold2.IsChecked = true;
                    checkboxThreshhold3.IsChecked = true;
                    checkboxEdIzm.IsChecked = true;
                    checkboxDeadZone.IsChecked = true;
                    checkboxConcCalib.IsChecked = true;
                    return;
                }
            }
            checkboxThreshhold1.IsChecked = false;
            checkboxThreshhold2.IsChecked = false;
            checkboxThreshhold3.IsChecked = false;
            checkboxEdIzm.IsChecked = false;
            checkboxDeadZone.IsChecked = false;
            checkboxConcCalib.IsChecked = false;
        }
        /// <summary>
        /// Проверка выделения второго группового блока при отметке любого из параметров,содержащихся в нем.  
        /// </summary>
        /// 
        /// Если выделены все параметры, также выделяется кнопка выбора всех параметров второго блока. 
        /// Если хотя бы один из параметров не отмечен, то кнопка выбора всех параметров блока не отмечена.
        void CheckGroup2()
        {
            // True only when all six group-2 boxes are ticked; otherwise it clears the group-2
            // box.
            allGroup2.IsChecked = checkboxThreshhold1.IsChecked.Value && checkboxThreshhold1.IsChecked.HasValue &&
                checkboxThreshhold2.IsChecked.Value && checkboxThreshhold2.IsChecked.HasValue &&
                checkboxThreshhold3.IsChecked.Value && checkboxThreshhold3.IsChecked.HasValue &&
                checkboxEdIzm.IsChecked.Value && checkboxEdIzm.IsChecked.HasValue &&
                checkboxDeadZone.IsChecked.Value && checkboxDeadZone.IsChecked.HasValue &&
                checkboxConcCalib.IsChecked.Value && checkboxConcCalib.IsChecked.HasValue;
        }
        /// <summary>
        /// При выделении параметра второго блока проверяется второй групповой блок.
        /// </summary>
        private void checkBoxGroup2_Checked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Group-2 counterpart of checkBox_Checked; it uses the same counter, so both groups
            // add to one total.
            CheckGroup2();

            countImport++;



        }
        /// <summary>
        /// Group-2 counterpart of checkBox_Unchecked.
        /// </summary>
        private void checkBoxGroup2_Unchecked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            CheckGroup2();
            countImport--;
        }
        /// <summary>
        /// Обработка нажатия крестика на окне импорта конфигурации.
        /// </summary>
        /// 
        /// Окно закрывается
        private void CloseButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Closing without importing sets the same action as the end of an import, "ReadDemo"
            // in demo mode and "ReadAll" otherwise.
            if (mainWindow.demoMode)
            {
                mainWindow.action = "ReadDemo";

            }
            else
            {
                mainWindow.action = "ReadAll";
            }
            Close();
        }
        private void Minim_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Minimises this window only; the main window's state is unchanged.
            WindowState = WindowState.Minimized;
        }

        private void StackPanel_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Pressing the pointer on this panel starts moving the window with the pointer.
            BeginMoveDrag(e);
        }
    }
}
