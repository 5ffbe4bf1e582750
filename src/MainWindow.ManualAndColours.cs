/*
 * Extracts the HTML user manual embedded as assembly resources into a fixed temp folder and opens
 * its index page in the system's default handler, showing any failure in an error dialog. The four
 * colour handlers share one pattern: NoBorder clears every colour button's border, the clicked
 * button gets a 2-pixel border, and a single hex value is applied both to the GlobalBtnBackground
 * brush in resources and to the paints of lineSeries, so the buttons and the chart match.
 * FillConfiguration copies the device values held in pg into the form, turning decimal points into
 * commas, shows the Modbus counters and then calls SetDefaultConfiguration.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ConfiguratorPG411.HW;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using MsBox.Avalonia;
using SkiaSharp;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Xml.Serialization;
using Avalonia.Markup.Xaml;

namespace ConfiguratorPG411
{
    //Главное окно
    public partial class MainWindow : Window  
    {
        /// <summary>
        /// Keeps only the part before "+", so an informational version of "1.4.0+abc123" gives
        /// "1.4.0"; it is null when the attribute is absent.
        /// </summary>
        public static string? versionProgramm = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split("+")[0];
        public static int sleep = 200;
        public static Settings settings = new();
        /// <summary>
        /// The manual is extracted again on every click, and File.Create truncates any file already
        /// written there by an earlier click.
        /// </summary>
        private void html_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                var resourceNames = assembly.GetManifestResourceNames();

                // The folder name is fixed, so every extraction writes into the same temp
                // location.
                string tempDir = Path.Combine(Path.GetTempPath(), "Руководство конфигуратора ПГ TELVIVAN-411");
                Directory.CreateDirectory(tempDir);

                foreach (string resourceName in resourceNames)
                {
                    // Manifest resource names separate folders with dots as well, so the folder
                    // structure must be rebuilt by splitting the remainder of the name.
                    if (resourceName.StartsWith("ConfiguratorPG411.Assets.UserManual.html.",
                                                StringComparison.OrdinalIgnoreCase))
                    {
                        // Удаляем префикс ресурса и разбиваем имя на части
                        string manifestPath = resourceName.Substring("ConfiguratorPG411.Assets.UserManual.html.".Length);
                        // The dots cannot tell folders from the file name, so by default the last
                        // two parts are taken as name and extension:
                        // "ConfiguratorPG411.Assets.UserManual.html.images.logo.png" gives parts
                        // [images, logo, png], hence folder "images" and file "logo.png".
                        var parts = manifestPath.Split('.');

                        // drexplain.data.index.js has four dot-separated parts in its own name, so
                        // the last four parts form the file name; as
                        // "…html.drexplain.data.index.js" it lands directly in tempDir.
                        string fileName;
                        string[] folderParts;

                        // Особая логика для файла drexplain.data.index.js
                        if (resourceName.EndsWith("drexplain.data.index.js"))
                        {
                            // Имя файла состоит из четырёх последних частей
                            fileName = parts[parts.Length - 4] + "." + parts[parts.Length - 3] + "."+ parts[parts.Length - 2] + "." + parts[parts.Length - 1];
                            // Папки будут из оставшихся частей
                            folderParts = parts.Take(parts.Length - 4).ToArray();
                        }
                        else if (parts.Length >= 2)
                        {
                            // Имя файла — две последние части (имя и расширение)
                            fileName = parts[parts.Length - 2] + "." + parts[parts.Length - 1];
                            folderParts = parts.Take(parts.Length - 2).ToArray();
                        }
                        else
                        {
                            // Резервный вариант
                            fileName = parts[0];
                            // A single-part name becomes the file name with no folders, because
                            // Take(0) yields an empty array.
                            folderParts = parts.Take(parts.Length - 1).ToArray();
                        }

                        // Формируем подкаталог и его полный путь
                        string subfolderPath = Path.Combine(folderParts);
                        // With no folder parts, Path.Combine returns an empty string, so the file
                        // is written at the root of tempDir.
                        string filePath = Path.Combine(tempDir, subfolderPath, fileName);

                        // Создаем нужные директории
                        Directory.CreateDirectory(Path.Combine(tempDir, subfolderPath));

                        // Извлекаем и записываем файл
                        using var resourceStream = assembly.GetManifestResourceStream(resourceName);
                        using var outputFile = File.Create(filePath);
                        resourceStream.CopyTo(outputFile);
                    }
                }

                // Путь к главному html-файлу
                string indexFilePath = Path.Combine(tempDir, "index.htm");

                // index.htm has to come from a resource named "…html.index.htm" for it to end up
                // at the root.
                if (File.Exists(indexFilePath))
                {
                    // UseShellExecute lets the operating system open the .htm file with its
                    // associated program instead of trying to run it as an executable.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(indexFilePath)
                    {
                        UseShellExecute = true
                    });
                }
                else
                {
                    // Throwing here sends a missing index page through the same error dialog as
                    // any extraction failure.
                    throw new FileNotFoundException("Главный html-файл не найден в извлечённой папке.");
                }
            }
            catch (Exception ex)
            {
                // The dialog is not awaited, so the handler returns as soon as the window is
                // shown; the full exception text, stack trace included, is displayed.
                MessageBoxManager.GetMessageBoxStandard(
                "Ошибка",
                ex.ToString(),
                MsBox.Avalonia.Enums.ButtonEnum.Ok,
                MsBox.Avalonia.Enums.Icon.Error,
                WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(this);
            }
        }
        /// <summary>
        /// Called before a new colour is chosen so that only the button clicked last keeps a
        /// border.
        /// </summary>
        private void NoBorder()
        {
            setBlue.BorderThickness = new Thickness(0);
            setLightBlue.BorderThickness = new Thickness(0);
            setGreen.BorderThickness = new Thickness(0);
            setRed.BorderThickness = new Thickness(0);
        }
        /// <summary>
        /// The same hex string is parsed once for Avalonia and once for SkiaSharp, because the UI
        /// brush and the chart paint are separate types.
        /// </summary>
        private void setBlue_Click(object sender, RoutedEventArgs e)
        {
            string color = "#0E4BF1";
            NoBorder();
            setBlue.BorderThickness = new Thickness(2);
            resources["GlobalBtnBackground"] = new SolidColorBrush(Color.Parse(color));
            // Line stroke, point fill and point outline all get the same colour, so the series is
            // drawn in one colour.
            lineSeries.Stroke = new SolidColorPaint(SKColor.Parse(color));
            lineSeries.GeometryFill = new SolidColorPaint(SKColor.Parse(color));
            lineSeries.GeometryStroke = new SolidColorPaint(SKColor.Parse(color));
        }

        /// <summary>
        /// Same steps as setBlue_Click with a different colour.
        /// </summary>
        private void setLightBlue_Click(object sender, RoutedEventArgs e)
        {
            string color = "#0095FF";
            NoBorder();
            setLightBlue.BorderThickness = new Thickness(2);
            resources["GlobalBtnBackground"] = new SolidColorBrush(Color.Parse(color));
            lineSeries.Stroke = new SolidColorPaint(SKColor.Parse(color));
            lineSeries.GeometryFill = new SolidColorPaint(SKColor.Parse(color));
            lineSeries.GeometryStroke = new SolidColorPaint(SKColor.Parse(color));
        }

        private void setGreen_Click(object sender, RoutedEventArgs e)
        {
            string color = "#04DE85";
            NoBorder();
            setGreen.BorderThickness = new Thickness(2);
            resources["GlobalBtnBackground"] = new SolidColorBrush(Color.Parse(color));
            lineSeries.Stroke = new SolidColorPaint(SKColor.Parse(color));
            lineSeries.GeometryFill = new SolidColorPaint(SKColor.Parse(color));
            lineSeries.GeometryStroke = new SolidColorPaint(SKColor.Parse(color));
        }

        private void setRed_Click(object sender, RoutedEventArgs e)
        {
            string color = "#FF5500";
            NoBorder();
            setRed.BorderThickness = new Thickness(2);
            resources["GlobalBtnBackground"] = new SolidColorBrush(Color.Parse(color));
            lineSeries.Stroke = new SolidColorPaint(SKColor.Parse(color));
            lineSeries.GeometryFill = new SolidColorPaint(SKColor.Parse(color));
            lineSeries.GeometryStroke = new SolidColorPaint(SKColor.Parse(color));
        }

        /// <summary>
        /// pg holds its numeric values as strings with a dot separator, while the text boxes use
        /// commas.
        /// </summary>
        private void FillConfiguration()
        {
            cbFormula.SelectedValue = pg.formula;
            // "%об.д." and "ppm" both select the first unit item; any unit not listed leaves the
            // current selection as it is.
            switch (pg.unit)
            {
                case "%об.д.":
                    cbUnit.SelectedItem = cbUnit.Items[0];
                    break;
                case "ppm":
                    cbUnit.SelectedItem = cbUnit.Items[0];
                    break;
                case "мг/м³":
                    cbUnit.SelectedItem = cbUnit.Items[1];
                    break;
            }

            // Discreteness 1, 10 and 100 map to items 0, 1 and 2; any other value leaves the
            // selection unchanged.
            switch (pg.discret)
            {
                case 1:
                    cbDiscret.SelectedItem = cbDiscret.Items[0];
                    break;
                case 10:
                    cbDiscret.SelectedItem = cbDiscret.Items[1];
                    break;
                case 100:
                    cbDiscret.SelectedItem = cbDiscret.Items[2];
                    break;
            }

            // Every unit other than "%об.д.", including "мг/м³", gets the ppm header.
            if (pg.unit == "%об.д.")
            {
                tbDiapRW.Header = "Диапазон изм., %об.д.";
            }
            else
            {
                tbDiapRW.Header = "Диапазон изм., ppm";
            }

            tbDiapRW.Text = pg.diap_izm.Replace('.', ',');
            tbADC0.Text = Convert.ToString(pg.acp[0]).Replace('.', ',');
            tbADCD.Text = Convert.ToString(pg.acp[1]).Replace('.', ',');
            tbPorog1.Text = pg.porogs[0].Replace('.', ',');
            tbPorog2.Text = pg.porogs[1].Replace('.', ',');
            tbPorog3.Text = pg.porogs[2].Replace('.', ',');

            // A threshold's sign is held by the control's SelectedIndex rather than in its text:
            // "-1.5" gives SelectedIndex 1 and text "1,5", while "2.0" gives SelectedIndex 0 and
            // text "2,0".
            if (tbPorog1.Text.Contains("-")) { tbPorog1.SelectedIndex = 1; tbPorog1.Text = pg.porogs[0].Replace("-", "").Replace('.', ','); }
            else{tbPorog1.SelectedIndex = 0;}
            if (tbPorog2.Text.Contains("-")) { tbPorog2.SelectedIndex = 1; tbPorog2.Text = pg.porogs[1].Replace("-", "").Replace('.', ','); }
            else { tbPorog2.SelectedIndex = 0; }
            if (tbPorog3.Text.Contains("-")) { tbPorog3.SelectedIndex = 1; tbPorog3.Text = pg.porogs[2].Replace("-", "").Replace('.', ','); }
            else { tbPorog3.SelectedIndex = 0; }

            tbConcCal.Text = pg.conc_calib.Replace('.', ',');
            tbDeathZone.Text = pg.dead_zone.Replace('.', ',');
            tbMolar.Text = pg.molar.Replace('.',',');

            // The molar mass is padded to at least two decimals: "44" becomes "44,00" and "44,1"
            // becomes "44,10"; three or more decimals stay as they are.
            if (!tbMolar.Text.Contains(","))
            {
                tbMolar.Text += ",00";
            }
            else if(tbMolar.Text.Split(',')[1].Length < 2)
            {
                tbMolar.Text += '0';
            }

            // Er is the number of requests without a reply, sent minus received: tx 120 and rx 117
            // give "Er: 3".
            TxText.Content = "Tx: " + Convert.ToString(Modbus.tx);
            RxText.Content = "Rx: " + Convert.ToString(Modbus.rx);
            ErText.Content = "Er: " + Convert.ToString(Modbus.tx - Modbus.rx);

            readLabel.IsVisible = false;

            // Runs only after every field has been filled from pg.
            SetDefaultConfiguration();
        }

    }
}
