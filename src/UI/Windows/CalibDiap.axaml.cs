/*
 * Dialog for a range calibration of the device: the user enters the concentration of the gas being
 * supplied, the window checks it against the measuring range shown in the main window, and then
 * writes it through main.pg. It reaches MainWindow only through main.pg, a few MainWindow flags
 * and the main.action string, which each handler overwrites. A real write needs service mode
 * first: Service() is called, then either an unflagged WriteCalib that the user may override on
 * failure, or the flagged WriteCalib directly when settings.service is set. Typed input to the
 * concentration box is filtered as it arrives.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace ConfiguratorPG411.UI.Windows
{
    public partial class CalibDiap : Window
    {
        /// <summary>
        /// Set only by the one-argument constructor; every handler below dereferences it.
        /// </summary>
        MainWindow main;

        public CalibDiap()
        {
        }

        public CalibDiap(MainWindow mainWindow)
        {
            InitializeComponent();
            // Tunnel routing lets the filter see each input before the box inserts it, so marking
            // the event handled keeps the character out.
            calibTxt.AddHandler(TextInputEvent, TextBox_TextInput, RoutingStrategies.Tunnel);

            main = mainWindow;
            // The unit label depends on the gas: O2 is shown in percent by volume, any other
            // formula in ppm.
            if (main.pg.formula == "O2")
            {
                unit.Content = "%об.д.";
            }
            else
            {
                unit.Content = "ppm";
            }
        }

        //Закрыть окно
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Records which read the main window should do next, matching demo or device mode,
            // before the window closes.
            if (!main.demoMode)
            {
                main.action = "ReadConfiguration";
            }
            else
            {
                main.action = "ReadDemo";
            }
            Close();
        }

        //Свернуть окно
        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        //Перемещение окна
        private void StackPanel_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        private void calibBtn_Click(object sender, RoutedEventArgs e)
        {
            // The button only records the request in main.action; it does not call calibDiap
            // itself.
            main.action = "CalibDiapazon";
        }

        /// <summary>
        /// A non-empty conc replaces the typed value before it is checked, so a caller can run the
        /// calibration with its own concentration.
        /// </summary>
        public async Task calibDiap(string conc = "")
        {
            main.action = "CalibDiap";
            if (!String.IsNullOrEmpty(conc))
            {
                calibTxt.Text = conc;
            }
            if (!main.demoMode)
            {
                // Both texts are read with a dot as separator, so "2,5" becomes 2.5; with a range
                // of "5" it passes, and a value equal to the range also passes.
                if (double.Parse(calibTxt.Text.Replace(',', '.'), CultureInfo.InvariantCulture) <= double.Parse(main.tbDiapRW.Text.Replace(',', '.'), CultureInfo.InvariantCulture))
                {
                    System.Threading.Thread.Sleep(MainWindow.sleep);
                    if (main.pg.Service())
                    {
                        System.Threading.Thread.Sleep(MainWindow.sleep);
                        // With settings.service set, the unflagged attempt and its warning are
                        // skipped and the flagged write runs at once.
                        if (!MainWindow.settings.service)
                        {
                            // The device value is sent with a comma as separator, so "2.5" goes
                            // out as "2,5".
                            if (main.pg.WriteCalib(calibTxt.Text.Replace('.', ','), false))
                            {
                                // As after the flagged write, service mode is left on success.
                                System.Threading.Thread.Sleep(MainWindow.sleep);
                                main.pg.ExitService();
                                await MessageBoxManager.GetMessageBoxStandard("", "Корректировка выполнена успешно!",
                                ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                            }
                            else
                            {
                                // On an unflagged failure the user chooses between cancelling and
                                // confirming that gas is supplied; only the confirming button
                                // leads on to the flagged write.
                                var msgboxparam = new MessageBoxCustomParams
                                {
                                    ContentTitle = "",
                                    ContentMessage = "Не удалось выполнить корректировку.\nУбедитесь, что вы подаете газовую смесь на прибор\nЕсли вы уверены, что подаете газовую смесь, то нажмите на кнопку \"Ознакомлен, продолжить\"\nЕсли вы не подали газовую смесь, то некорректные показания после корректировки не будут являться гарантийным случаем",
                                    ButtonDefinitions = new[] { new ButtonDefinition { Name = "Отмена"}, new ButtonDefinition { Name = "Ознакомлен, продолжить" }}
                                };
                                var box = MessageBoxManager.GetMessageBoxCustom(msgboxparam);
                                var result = await box.ShowWindowDialogAsync(this);
                                if (result == "Ознакомлен, продолжить")
                                {
                                    await WriteCalibInServiceMode();
                                }
                            }
                        }
                        else
                        {
                            await WriteCalibInServiceMode();
                        }
                    }
                    else
                    {
                        await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось войти в сервисный режим",
                        ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                    }
                }
                else
                {
                    await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Подаваемый газ превышает диапазон измерений." +
                        "\nПодаваемый газ: " + calibTxt.Text + "\nДиапазон измерений: " +
                        main.tbDiapRW.Text, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, 
                        WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                }
            }
            else
            {
                // Demo mode writes nothing and closes at once, leaving the main window set to a
                // demo read.
                main.action = "ReadDemo";
                Close();
            }
        }

        /// <summary>
        /// Retries the write with the flag set; unlike the unflagged success path, success here
        /// also closes the window.
        /// </summary>
        async Task WriteCalibInServiceMode()
        {
            if (main.pg.WriteCalib(calibTxt.Text.Replace('.', ','), true))
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                main.pg.ExitService();
                await MessageBoxManager.GetMessageBoxStandard("", "Корректировка выполнена успешно!", ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
                Close();
            }
            else
            {
                // On failure the device's calibError text is shown and the window stays open, so
                // the user can run the calibration again.
                await MessageBoxManager.GetMessageBoxStandard("", "Не удалось выполнить корректировку\n" +
                    main.pg.calibError + "\nПопытка сместить АЦП ближе к текущей концентрации не помогла, можете попробовать еще раз.",
                    ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
            }
        }

        private void TextBox_TextInput(object sender, TextInputEventArgs e)
        {
            // l counts characters without the comma: "12,34" gives 2 + 2 = 4, so one more
            // character is still accepted, and at "12,345" (l = 5) all further input is refused.
            int l = calibTxt.Text.Length;
            if (calibTxt.Text.Contains(","))
            {
                l = calibTxt.Text.Split(',')[0].Length + calibTxt.Text.Split(',')[1].Length;
            }
            // Only digits, backspace, one comma and minus pass; a second comma is rejected. Input
            // of several characters at once, as an IME may send, is refused if any of them is.
            foreach (char ch in e.Text ?? "")
            {
                if (!(ch >= '0' && ch <= '9' || ch == 8 || ch == ',' || ch == '-') || calibTxt.Text.Contains(",") && e.Text == "," || l > 4)
                {
                    e.Handled = true;
                }
            }
        }
    }
}
