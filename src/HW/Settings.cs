/*
 * Stores two public properties as JSON in a fixed file under the user's application-data folder.
 * LoadSettings first writes the current values to a new file when none exists, creating its
 * folder, then reads the file and copies both properties into this instance. SaveSettings
 * overwrites the file; settingsPath is private, so it is not serialized.
 */
using Avalonia.Controls;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using System;
using System.Text.Json;
using System.IO;
using Avalonia.Media;

namespace ConfiguratorPG411.HW
{
    public class Settings
    {
        private string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Конфигуратор ПГ TELVIVAN-411/settings.settings");

        public bool service { get; set; }
        public DateTime dateService { get; set; }
        public void SaveSettings()
        {
            // Unlike LoadSettings, this does not create the folder, so it relies on LoadSettings
            // having run at least once.
            File.WriteAllText(settingsPath, JsonSerializer.Serialize(this));
        }
        public void LoadSettings()
        {
            if (!File.Exists(settingsPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                File.WriteAllText(settingsPath, JsonSerializer.Serialize(this));
            }
            var config = JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsPath));
            this.service = config.service;
            this.dateService = config.dateService;
        }
    }
}
