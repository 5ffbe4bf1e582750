/*
 * A small window that unlocks service mode when the user types the right password. A click on the
 * service button compares the text box with a code computed from today's date, and then with one
 * fixed string. On a match it turns on the service flag in the shared MainWindow.settings, saves
 * it, starts the same executable again and ends the current process. Otherwise it shows an error
 * dialog owned by this window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Diagnostics;

namespace ConfiguratorPG411
{
    public partial class ServicePassword : Window
    {
        public ServicePassword()
        {
            InitializeComponent();
        }

        //-------------------------------------------------------------------------------------------
        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        } //-----------------------------------------------------------------

        //-------------------------------------------------------------------------------------------
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        //-------------------------------------------------------------------------------------------
        private void StackPanel_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Pressing on the panel starts a window move, so the window can be dragged by that
            // area.
            BeginMoveDrag(e);
        }
        //-------------------------------------------------------------------------------------------
        private async void serviceBtn_Click(object? sender, RoutedEventArgs e)
        {
            // The empty check comes first, so an empty box never reaches the comparison.
            if(!string.IsNullOrEmpty(passwordServiceTb.Text) && passwordServiceTb.Text == GeneratePassword())
            {
                MainWindow.settings.service = true;
                // The current time is stored as the moment service mode was turned on.
                MainWindow.settings.dateService = DateTime.Now;
                MainWindow.settings.SaveSettings();
                // Settings are saved before the restart, so the new process reads service = true
                // on start-up.
                Process.Start(new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = true });
                Environment.Exit(0);
            }
            else if(!string.IsNullOrEmpty(passwordServiceTb.Text) && passwordServiceTb.Text == "SERVICE_MASTER_PASSWORD_PLACEHOLDER")
            {
                MainWindow.settings.service = true;
                // A default DateTime is 0001-01-01, which sets this login's date apart from the
                // date-code login.
                MainWindow.settings.dateService = new DateTime();
                MainWindow.settings.SaveSettings();
                Process.Start(new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = true });
                Environment.Exit(0);
            }
            else
            {
                // The title reads "Error" and the text "Wrong password".
                var msg = MessageBoxManager.GetMessageBoxStandard("Ошибка", "Неверный пароль", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error, WindowStartupLocation.CenterScreen);
                await msg.ShowWindowDialogAsync(this);
            }
        }
        //-------------------------------------------------------------------------------------------
        private string GeneratePassword()
        {
            //date_now.day + date_now.month + date_now.year + model_expert(411))
            DateTime date_now = DateTime.Now;
            // The date parts are added as numbers, not joined. For 5 March 2024 the sum is 5 + 3 +
            // 2024 + 411 = 2443, so the code is "2443".
            return (date_now.Day + date_now.Month + date_now.Year + 411).ToString();
        }
    }
}
