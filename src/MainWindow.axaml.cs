/*
 * Builds the main window of the device configurator: it loads settings, decides whether service
 * mode stays on for today, fills the gas, port and unit lists, and sets up a live concentration
 * chart. The chart reads from one line series whose point collection is observable, so points
 * added later show up without reassigning the series. A one-second DispatcherTimer drives
 * timer_Tick, and a cancellable BackgroundWorker runs MainThread. InitializeComponent must run
 * first, because every later step touches named controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using ConfiguratorPG411.HW;
using ConfiguratorPG411.UI.Windows;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace ConfiguratorPG411
{
    public partial class MainWindow : Window
    {
        private IResourceDictionary? resources;
        int tryCon;
        private Bootloader bootloader;
        private Service service;
        private ImportManager import;
        private Archive archive;
        private CalibDiap calibDiap;
        /// <summary>
        /// The line, its markers and the marker outlines all use the same colour. Values starts
        /// empty and is filled later.
        /// </summary>
        private LineSeries<LiveChartsCore.Defaults.ObservablePoint> lineSeries = new LineSeries<LiveChartsCore.Defaults.ObservablePoint>
        {
            GeometrySize = 8,
            Stroke = new SolidColorPaint(SKColor.Parse("006EBD"), 3),
            GeometryFill = new SolidColorPaint(SKColor.Parse("006EBD")),
            GeometryStroke = new SolidColorPaint(SKColor.Parse("006EBD")),
            Values = new ObservableCollection<LiveChartsCore.Defaults.ObservablePoint>()
        };

        public ObservableCollection<ISeries> SeriesCollection;
        public OC oc;
        public Demo pgDemo = new Demo();
        public bool demoMode = false;
        string? message;
        const double gazPost = 8.3144598;
        const double normalPressure = 101.325;
        /// <summary>
        /// Ten flags, each set to false again by the loop in the constructor.
        /// </summary>
        bool[] write = new bool[10];
        bool flag_input;
        private DispatcherTimer TimerPoll = new DispatcherTimer();
        private ushort ind;
        public string action;
        public PG_411 pg = new PG_411();

        /// <summary>
        /// WorkerSupportsCancellation lets a running MainThread be asked to stop.
        /// </summary>
        private BackgroundWorker? mainThread = new BackgroundWorker { WorkerSupportsCancellation = true };
        private double time;
        private int disc;
        private string unit;
        private bool isUpdDate = true;

        /// <summary>
        /// The log sits next to the executable. If the process path has no directory, the empty
        /// fallback leaves just the file name, which then resolves against the working directory.
        /// </summary>
        string logPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? "", $"log_pg411.log");

        /// <summary>
        /// listGas feeds cbFormula. listMolar below holds one value per gas at the same index: both
        /// have 27 entries, so O2 pairs with 32 and CO with 28.01. Any edit must keep the order and
        /// count the same in both arrays.
        /// </summary>
        public readonly string[] listGas = new string[] { "O2", "SO2", "H2S", "HCN", "HF", "PH3", "CO", "NH3", "Cl2", "H2",
            "CO2", "C2H4O", "NO", "NO2", "O3", "CH3OH", "C2H5SH", "CH3SH", "CH2O", "HCl",
            "SiH4", "COCl2", "F2", "AsH3", "C2H4O2", "N2H4", "C2H8N2"
        };


        private readonly double[] listMolar = new double[] { 32, 64.07, 34.08, 27.03, 20.01, 34, 28.01, 17.03, 70.91, 2.02, 44.01,
            44.05, 30.01, 46.01, 48, 32.04, 62.13, 48.11, 30.03, 36.46, 32.12, 98.92, 38.0, 77.95, 60.05, 32.05, 60.1
        };

        private DispatcherTimer _hideTimer;

        private static Action<object> dl;


        public MainWindow()
        {
            InitializeComponent();
            GetOC();

            resources = Avalonia.Application.Current.Resources;

            // GetOC runs first because this line reads oc.
            chmBtn.IsVisible = oc == OC.win;
            settings.LoadSettings();
            // Service mode survives a restart only if dateService falls on today's day, month and
            // year. A date from yesterday brings up OpenMessage and clears the flag and saves it.
            // A default date leaves the loaded flag untouched.
            if (settings.service)
            {
                if (settings.dateService != default)
                {
                    if (settings.dateService.Day == DateTime.Now.Day && settings.dateService.Month == DateTime.Now.Month &&
                        settings.dateService.Year == DateTime.Now.Year)
                    {
                        settings.service = true;
                    }
                    else
                    {
                        OpenMessage();
                        settings.service = false;
                        settings.SaveSettings();
                    }
                }
            }

            Update.CheckUpdate(versionProgramm, this, false);
            for (int i = 0; i < write.Length; i++)
            {
                write[i] = false;
            }
            cbFormula.ItemsSource = listGas;

            lineSeries.Name = "Текущая концентрация";

            // The chart is given this collection, so adding or removing series here changes what
            // it draws.
            SeriesCollection = new ObservableCollection<ISeries>
            {
                lineSeries,
            };

            ReadingsChart.LegendTextPaint = new SolidColorPaint(SKColors.White);
            ReadingsChart.Series = SeriesCollection;
            // ForceStepToMin with MinStep 10 keeps time labels at least 10 units apart.
            ReadingsChart.XAxes = new List<Axis>
            {
               new Axis
                {
                     LabelsPaint = new SolidColorPaint(SKColors.White),
                     NamePaint = new SolidColorPaint(SKColors.White),
                     Name = "Время",
                     MinStep = 10,
                     ForceStepToMin = true,
                }
            };
            ReadingsChart.YAxes = new List<Axis>
            {
               new Axis
               {
                     LabelsPaint = new SolidColorPaint(SKColors.White),
                     NamePaint = new SolidColorPaint(SKColors.White),
                     NamePadding = new LiveChartsCore.Drawing.Padding(-20, 0, 0, -10),
                     Name = "Концентрация",
               }
           };
           mainThread.DoWork += MainThread;

           connectPath.Tag = "con";

            // Outside service mode, calibration, serial number and capacity fields are read-only,
            // the formula and discrete selectors are disabled, and the button reads as an entry
            // into service mode. In service mode, two extra factory commands are added to
            // cbCommand and the same fields become editable.
            if (!settings.service)
            {
                HystTxt.IsVisible = false;
                PasswordTxt.IsVisible = false;
                ServiceBtn.IsVisible = false;
                cbFormula.IsEnabled = false;
                cbDiscret.IsEnabled = false;
                tbDiapRW.IsReadOnly = true;
                tbADC0.IsReadOnly = true;
                tbADCD.IsReadOnly = true;
                tbZavNum.IsReadOnly = true;
                emkostTb.IsReadOnly = true;
                inService_1.Text = "Сервисный";
                inService_2.Text = "режим";
            }

            else
            {
                cbFormula.IsEnabled = true;
                cbDiscret.IsEnabled = true;
                cbCommand.Items.Add("Сохранить заводские настройки");
                cbCommand.Items.Add("Очистить архив");
                ServiceBtn.IsVisible = true;
                tbDiapRW.IsReadOnly = false;
                DayCalibTxt.IsReadOnly = false;
                tbADC0.IsReadOnly = false;
                tbADCD.IsReadOnly = false;
                tbZavNum.IsReadOnly = false;
                emkostTb.IsReadOnly = false;
                PasswordTxt.IsReadOnly = false;
                inService_1.Text = "Выйти из";
                inService_2.Text = "сервиса";
            }

            TitleForm.Text += versionProgramm;
            DemoBtn.IsEnabled = true;
            DisableDeviceControls();
            GetPorts();

            // A placeholder is added when no ports were found, so SelectedIndex 0 below always
            // points at an existing item.
            if (cbPort.Items.Count < 1)
            {
                cbPort.Items.Add("--Выберите порт--");
            }

            cbPort.SelectedIndex = 0;

            // The timer is only set up here. Polling starts once something else calls Start.
            TimerPoll.Tick += timer_Tick;
            TimerPoll.Interval = new TimeSpan(0, 0, 1);

            cbUnit.Items.Add("ppm");
            cbUnit.Items.Add("мг/м³");
        }
    }
}
