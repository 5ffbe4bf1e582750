/*
 * Checks a web endpoint for a newer version and, if the user agrees, downloads it and replaces the
 * running program. CheckUpdate first tests connectivity by resolving the update host. It then
 * downloads a version string and compares its first two dot-separated parts with the current
 * version. When the server's version is newer, it calls UpdateConf, which sets the shared static
 * flag update; CheckUpdate reads that flag to decide its returned message. UpdateConf downloads a
 * platform-specific file, starts a shell command that waits, swaps the executable and relaunches
 * it, then ends the process.
 */
using MsBox.Avalonia;
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using MsBox.Avalonia.Enums;
using Avalonia.Controls;
using System.IO.Compression;
using System.Collections.Generic;
using MsBox.Avalonia.Models;
using MsBox.Avalonia.Dto;

namespace ConfiguratorPG411.HW
{
    public class Update
    {
        /// <summary>
        /// Shared between CheckUpdate and UpdateConf and reset at the start of each check; it is
        /// true only when an update was offered.
        /// </summary>
        private static bool update = false;
        public static async Task<string> CheckUpdate(string curVer, Window window, bool checkVer = true)
        {
            string mes = "";
            update = false;
            if (!CheckInternet())
            {
                var box = MessageBoxManager.GetMessageBoxStandard("Ошибка Интернета", "Нет подключения к интернету, версия конфигуратора не была проверена", ButtonEnum.Ok, icon: Icon.Error, WindowStartupLocation.CenterScreen);
                await box.ShowWindowDialogAsync(window);
            }
            else
            {
                string updVer = "";
                using (WebClient wc = new WebClient())
                {
                    updVer = wc.DownloadString("https://updates.example/checkpg411.php");
                }
                // A reply containing this phrase counts as a server-side error rather than a
                // version.
                if (updVer.Contains("не найден"))
                {
                    var box = MessageBoxManager.GetMessageBoxStandard("Ошибка", "Возникла ошибка при проверке версии, попробуйте позже", ButtonEnum.Ok, icon: Icon.None, WindowStartupLocation.CenterScreen);
                    await box.ShowWindowDialogAsync(window);
                }
                else
                {
                    // Only major and minor are compared. For example, current "1.4.2" against
                    // "1.5.0" is equal at i=0 and 4<5 at i=1, so an update is offered. "2.0"
                    // against "1.9" stops at i=0. "1.4.2" against "1.4.9" offers nothing because
                    // the third part is ignored.
                    var curVerArr = curVer.Split('.');
                    var updVerArr = updVer.Split('.');
                    for (int i = 0; i < 2; i++)
                    {
                        if (Convert.ToInt32(curVerArr[i]) < Convert.ToInt32(updVerArr[i]))
                        {
                            // UpdateConf is not awaited, but it sets update before its first
                            // await, so the flag is already true when the check below runs.
                            UpdateConf(window);
                            break;
                        }
                        else if (Convert.ToInt32(curVerArr[i]) > Convert.ToInt32(updVerArr[i]))
                        {
                            break;
                        }
                        else continue;
                    }
                    // mes stays empty when there is no connection, when the server reports an
                    // error, or when an update was offered.
                    if (!update)
                    {
                        mes = "У вас установлена самая последняя версия!";
                    }
                }
            }
            return mes;
        }

        /// <summary>
        /// Only DNS resolution is tested, not an HTTP request; any exception counts as offline.
        /// </summary>
        private static bool CheckInternet()
        {
            try
            {
                Dns.GetHostEntry("updates.example");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        private static async void UpdateConf(Window window)
        {
            update = true;
            var box = new MessageBoxCustomParams
            {
                ContentMessage = "Найдена новая версия конфигуратора\nОбновить?\"",
                ButtonDefinitions = new List<ButtonDefinition>
                {
                    new ButtonDefinition { Name = "Да", IsDefault = true },
                    new ButtonDefinition { Name = "Нет", IsDefault = true },
                },
                Topmost = true,
            };
            // Any result other than "Да" leaves the program running unchanged.
            if (await MessageBoxManager.GetMessageBoxCustom(box).ShowWindowDialogAsync(window) == "Да")
            {
                // The program's folder: the download goes there, and the commands that replace the
                // program run there, wherever the program was started from.
                string curPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Quoted because the name contains spaces; it is passed to cmd as is.
                    string curExec = @"""Конфигуратор ПГ TELVIVAN-411.exe""";
                    string newExec = "konfigurator-pg-zentaria-411.exe";
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile("https://updates.example/uploads/files/ru/2/641/konfigurator-pg-zentaria-411.exe", curPath + "/" + newExec);
                    }
                    // The two-second wait lets this process exit and release its executable before
                    // del runs. The steps are chained with &&, so a failed step stops the rename
                    // and relaunch.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $@"/c timeout /t 2 && del {curExec} /q && rename {newExec} {curExec} && {curExec}",
                        WorkingDirectory = curPath,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    });
                }
                else
                {
                    string curExec = "Configurator_PG_ZENTARIA-411";
                    string debug = "Configurator_PG_ZENTARIA-411.pdb";
                    string newExec = "konfigurator-pg-zentaria-411-linux.zip";
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile("https://updates.example/uploads/files/ru/2/642/konfigurator-pg-zentaria-411-linux.zip", curPath + "/" + newExec);
                    }

                    try
                    {
                        // The using blocks close the archive before the zip is deleted below.
                        using (FileStream zipToOpen = new FileStream(curPath + "/" + newExec, FileMode.Open))
                        {
                            using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read))
                            {
                                ZipArchiveEntry debugFile = archive.GetEntry(debug);
                                ZipArchiveEntry curFile = archive.GetEntry(curExec);
                                if (debugFile != null)
                                {
                                    // ExtractToFile without overwrite throws if the target exists,
                                    // so an existing debug file is kept.
                                    if (!File.Exists(curPath + "/" + debug))
                                        debugFile.ExtractToFile(curPath + "/" + debug);
                                }
                                // The new binary gets a _new suffix because the running file is
                                // still in place; the bash command swaps them after this process
                                // exits.
                                if (curFile != null)
                                    curFile.ExtractToFile(curPath + "/" + curExec + "_new");
                            }
                        }
                        File.Delete(curPath + "/" + newExec);
                        // After the wait, the command removes the old binary, renames the new one,
                        // marks it executable and starts it from the program folder.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "bash",
                            Arguments = $"-c \"sleep 2 && rm \"{curExec}\" && mv \"{curExec}_new\" \"{curExec}\" && chmod +x \"{curExec}\" && ./\"{curExec}\"\"",
                            WorkingDirectory = curPath,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            CreateNoWindow = true,
                            UseShellExecute = false
                        });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        // Nothing would start the program again, so it stays open and says so.
                        await MessageBoxManager.GetMessageBoxStandard("Ошибка", "Не удалось обновить конфигуратор\n" + ex.Message, ButtonEnum.Ok, icon: Icon.Error, WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(window);
                        return;
                    }
                }
                // Reached on Windows and after a successful Linux extraction; exiting releases the
                // executable so the shell command can replace it.
                Environment.Exit(0);
            }
        }
    }
}
