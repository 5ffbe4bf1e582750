/*
 * Builds the main window entirely in code, with no markup file. InitializeComponent stacks a
 * header, a three-column work area and a footer in a three-row root grid. Each named element goes
 * through the local Named helper, which also registers it in one NameScope. That scope is attached
 * to the window and completed only at the end, after every element exists. Event handlers from the
 * rest of the partial class are wired as each control is created, so they can rely on these fields
 * being set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.Avalonia;
using System;
using ConfiguratorPG411.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace ConfiguratorPG411
{
    public partial class MainWindow : Window
    {
        #region Элементы формы
        internal TextBlock TitleForm;
        internal Button setBlue;
        internal Button setLightBlue;
        internal Button setGreen;
        internal Button setRed;
        internal Button userManualBtn;
        internal Button MinimButton;
        internal Button CloseButton;
        /// <summary>
        /// Starts hidden and sits in root row 1 at the top right, over the work area. Its chm
        /// button reuses userManualBtn's click handler.
        /// </summary>
        internal Grid manualGrid;
        internal Button chmBtn;
        internal Button htmlBtn;
        internal Button docBtn;
        internal Button pdfBtn;
        internal ComboBox cbPort;
        internal Button ConnectBtn;
        /// <summary>
        /// Its Tag is set to "con". mutePath below gets the Tag "mute".
        /// </summary>
        internal Path connectPath;
        internal Button MuteBtn;
        internal Path mutePath;
        internal Button SaveConfigBtn;
        internal Path savePath;
        internal Button OpenConfigBtn;
        internal Path openPath;
        internal Button RefreshBtn;
        internal Path refPath;
        internal Button DemoBtn;
        internal Button NullCalibBtn;
        internal Button CalibDiapBtn;
        internal Button ReadArchiveBtn;
        internal Button writeDateBtn;
        internal Button ServiceBtn;
        /// <summary>
        /// These two runs are the only stored handle to the unnamed bottom-left button. They form
        /// its two lines of text, and the second starts empty.
        /// </summary>
        internal Run inService_1;
        internal Run inService_2;
        internal HeaderedContentControl SP_Info_o_pribore;
        internal Grid aboutDevice;
        /// <summary>
        /// The zip-number filter handles TextInput. Other editable boxes use TextInputOther. Both
        /// are attached on the tunnel route, so they run before the box takes the text.
        /// </summary>
        internal SmartTextBox tbZavNum;
        internal SmartTextBox tbVerPlate;
        internal SmartTextBox tbVerBoot;
        internal SmartTextBox tbVerProg;
        internal SmartTextBox TbConc;
        internal SmartTextBox TbADC;
        internal SmartTextBox TbTempCPU;
        internal SmartTextBox VoltageTxt;
        internal SmartTextBox dateTb;
        internal SmartTextBox DayCalibTxt;
        internal SmartTextBox PeriodTxt;
        internal SmartTextBox PasswordTxt;
        internal HeaderedContentControl SP_Parametrs;
        internal Grid configGrid;
        internal SmartComboBox cbFormula;
        internal SmartComboBox cbUnit;
        internal SmartTextBox tbDiapRW;
        internal SmartTextBox tbMolar;
        /// <summary>
        /// The item index matches the number of decimal places, from 0 for "X" to 2 for "X.XX".
        /// </summary>
        internal SmartComboBox cbDiscret;
        internal SmartTextBox tbConcCal;
        internal SmartTextBox tbADC0;
        internal SmartTextBox tbADCD;
        /// <summary>
        /// All three thresholds share one SelectionChanged handler but have separate TextChanged
        /// handlers.
        /// </summary>
        internal ThreshTextBox tbPorog1;
        internal ThreshTextBox tbPorog2;
        internal ThreshTextBox tbPorog3;
        internal SmartTextBox tbDeathZone;
        internal SmartTextBox emkostTb;
        internal SmartTextBox HystTxt;
        /// <summary>
        /// Checked and Unchecked both go to one handler, so it runs on every toggle.
        /// </summary>
        internal CheckBox AutoCalibCheck;
        internal Button btnRecConfig;
        internal Button btnRead;
        internal CartesianChart ReadingsChart;
        internal Image priborImage;
        internal Label concLbl;
        internal Label unitLbl;
        internal Label batteryLbl;
        internal ComboBox cbCommand;
        internal Button sendCommantBtn;
        internal ListBox logState;
        /// <summary>
        /// This label and reconLabel are hidden overlays over the centre and right columns. They
        /// are added after those panels, so they draw on top.
        /// </summary>
        internal Label readLabel;
        internal Label reconLabel;
        internal Label TxText;
        internal Label RxText;
        internal Label ErText;
        internal Button ResetBtn;
        internal Label demoLbl;
        internal Button checkUpdateBtn;
        #endregion


        /// <summary>
        /// Построение разметки окна
        /// </summary>
        private void InitializeComponent()
        {
            NameScope nameScope = new();

            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            void Place(Control control, int row, int column)
            {
                Grid.SetRow(control, row);
                Grid.SetColumn(control, column);
            }

            void Editable(Control box, RoutedEvent<TextChangedEventArgs> textChangedEvent,
                EventHandler<TextInputEventArgs> textInput, EventHandler<TextChangedEventArgs> textChanged)
            {
                box.AddHandler(InputElement.KeyDownEvent, TextBox_KeyDown);
                box.AddHandler(InputElement.TextInputEvent, textInput, RoutingStrategies.Tunnel);
                box.AddHandler(textChangedEvent, textChanged);
            }

            static Bitmap LoadBitmap(string uri)
            {
                using var stream = AssetLoader.Open(new Uri(uri));
                return new(stream);
            }

            static Path Icon(string data) => new() { Data = Geometry.Parse(data), Stretch = Stretch.Uniform };

            static TextBlock TwoLines(string first, string second) => new()
            {
                TextAlignment = TextAlignment.Center,
                Inlines = { new Run(first), new LineBreak(), new Run(second) }
            };

            static Line Separator()
            {
                Line line = new()
                {
                    Stroke = new ImmutableSolidColorBrush(0xFF555555),
                    StrokeThickness = 1,
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1000, 0)
                };
                Grid.SetRow(line, 1);
                return line;
            }

            Height = 800;
            Width = 1000;
            Title = "Конфигуратор ПГ TELVIVAN-411";

            Grid root = new() { RowDefinitions = new RowDefinitions("0.6*,12*,0.6*") };
            Content = root;

            #region Заголовок
            Grid header = new()
            {
                ColumnDefinitions = new ColumnDefinitions("30*,*,*,*,*,0.3*,10*,0.3*,1.8*,1.5*"),
                RowDefinitions = new RowDefinitions("*,6")
            };
            header.PointerPressed += StackPanel_PointerPressed;
            root.Children.Add(header);

            Border headerBackground = new();
            headerBackground.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HeaderFooterBackground"));
            Grid.SetRow(headerBackground, 0);
            Grid.SetColumnSpan(headerBackground, 10);
            header.Children.Add(headerBackground);

            TitleForm = Named(new TextBlock { Text = "Конфигуратор TELVIVAN ПГ-411 v." }, "TitleForm");
            header.Children.Add(new Label
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    Children =
                    {
                        new Image { Source = LoadBitmap("avares://ConfiguratorPG411/Assets/img/logo.ico") },
                        TitleForm
                    }
                }
            });

            // Кнопки выбора цвета
            Button ColorCircle(string name, uint color, int column, double left, double radius, double border, EventHandler<RoutedEventArgs> click)
            {
                Button button = Named(new Button
                {
                    Background = new ImmutableSolidColorBrush(color),
                    Margin = new Thickness(left, 0, 0, 0),
                    Height = 25,
                    Width = 25,
                    CornerRadius = new CornerRadius(radius),
                    BorderBrush = new ImmutableSolidColorBrush(0xFFFFFFFF),
                    BorderThickness = new Thickness(border)
                }, name);
                Grid.SetColumn(button, column);
                button.Classes.Add("ColorCircle");
                button.Click += click;
                header.Children.Add(button);
                return button;
            }

            setBlue = ColorCircle("setBlue", 0xFF0E4BF1, 1, 0, 25, 2, setBlue_Click);
            setLightBlue = ColorCircle("setLightBlue", 0xFF0095FF, 2, 5, 20, 0, setLightBlue_Click);
            setGreen = ColorCircle("setGreen", 0xFF04DE85, 3, 5, 20, 0, setGreen_Click);
            setRed = ColorCircle("setRed", 0xFFFF5500, 4, 5, 20, 0, setRed_Click);

            // Руководство пользователя
            Path helpPath = new()
            {
                Data = Geometry.Parse("M478-240q21 0 35.5-14.5T528-290q0-21-14.5-35.5T478-340q-21 0-35.5 14.5T428-290q0 21 14.5 35.5T478-240Zm-36-154h74q0-33 7.5-52t42.5-52q26-26 41-49.5t15-56.5q0-56-41-86t-97-30q-57 0-92.5 30T342-618l66 26q5-18 22.5-39t53.5-21q32 0 48 17.5t16 38.5q0 20-12 37.5T506-526q-44 39-54 59t-10 73Zm38 314q-83 0-156-31.5T197-197q-54-54-85.5-127T80-480q0-83 31.5-156T197-763q54-54 127-85.5T480-880q83 0 156 31.5T763-763q54 54 85.5 127T880-480q0 83-31.5 156T763-197q-54 54-127 85.5T480-80Z"),
                Stretch = Stretch.Uniform,
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            helpPath.Bind(Shape.StrokeProperty, new DynamicResourceExtension("GlobalForeground"));
            userManualBtn = Named(new Button
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        helpPath,
                        new TextBlock
                        {
                            Height = 16,
                            Text = "Руководство пользователя",
                            Margin = new Thickness(5, 0, 0, 0)
                        }
                    }
                }
            }, "userManualBtn");
            Grid.SetColumn(userManualBtn, 6);
            userManualBtn.Click += userManualBtn_Click;
            userManualBtn.PointerEntered += Button_PointerEntered;
            userManualBtn.PointerExited += Button_PointerExited;
            header.Children.Add(userManualBtn);

            // Свернуть и закрыть
            MinimButton = Named(new Button
            {
                FontWeight = FontWeight.Bold,
                Padding = new Thickness(0, 13, 0, 0),
                Content = new Path
                {
                    Data = Geometry.Parse("M5 12h14v2H5z"),
                    Stretch = Stretch.Uniform,
                    Width = 16,
                    Height = 16
                }
            }, "MinimButton");
            Grid.SetColumn(MinimButton, 8);
            MinimButton.Click += Minim_Click;
            header.Children.Add(MinimButton);

            CloseButton = Named(new Button
            {
                FontWeight = FontWeight.Bold,
                Content = new Path
                {
                    Data = Geometry.Parse("M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z"),
                    Stretch = Stretch.Uniform,
                    Width = 16,
                    Height = 16
                }
            }, "CloseButton");
            Grid.SetColumn(CloseButton, 9);
            CloseButton.Click += CloseButton_Click;
            header.Children.Add(CloseButton);

            header.Children.Add(Separator());
            #endregion


            #region Выбор формата руководства
            chmBtn = Named(new Button { Content = "chm" }, "chmBtn");
            chmBtn.Click += userManualBtn_Click;
            htmlBtn = Named(new Button { Content = "html" }, "htmlBtn");
            htmlBtn.Click += html_Click;
            docBtn = Named(new Button { Content = "docx" }, "docBtn");
            docBtn.Click += doc_Click;
            pdfBtn = Named(new Button { Content = "pdf" }, "pdfBtn");
            pdfBtn.Click += pdf_Click;

            manualGrid = Named(new Grid
            {
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -5, 80, 0),
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 1,
                        Children = { chmBtn, htmlBtn, docBtn, pdfBtn }
                    }
                }
            }, "manualGrid");
            Grid.SetRow(manualGrid, 1);
            manualGrid.PointerEntered += Button_PointerEntered;
            manualGrid.PointerExited += Button_PointerExited;
            root.Children.Add(manualGrid);
            #endregion


            #region Основная область
            Grid main = new()
            {
                Margin = new Thickness(5),
                ColumnDefinitions = new ColumnDefinitions("1.4*,7*,3*")
            };
            Grid.SetRow(main, 1);
            root.Children.Add(main);

            // Левая панель кнопок
            Grid buttons = new() { RowDefinitions = new RowDefinitions("*,*,*,*,*,*,*,1.3*,1.3*,*,1.3*,*,1.3*,*,*,1.3*") };
            Grid.SetColumn(buttons, 0);
            main.Children.Add(buttons);

            cbPort = Named(new ComboBox
            {
                PlaceholderText = "Выберите порт",
                Padding = new Thickness(5)
            }, "cbPort");
            cbPort.DropDownOpened += ComboBox_DropDownOpened;
            buttons.Children.Add(cbPort);

            connectPath = Named(Icon("F1 M760-130q-37.46 0-66.73-22.5Q664-175 654.69-210H440q-62.15 0-106.08-43.92Q290-297.85 290-360t43.92-106.08Q377.85-510 440-510h80q37.23 0 63.62-26.38Q610-562.77 610-600t-26.38-63.62Q557.23-690 520-690H305.31q-9.930 35-38.89 57.5T200-610q-45.77 0-77.88-32.12Q90-674.23 90-720q0-45.77 32.12-77.88Q154.23-830 200-830q37.46 0 66.42 22.5t38.89 57.5H520q62.15 0 106.08 43.92Q670-662.15 670-600t-43.92 106.08Q582.15-450 520-450h-80q-37.23 0-63.62 26.38Q350-397.23 350-360t26.38 63.62Q402.77-270 440-270h214.69q9.93-35 38.89-57.5T760-350q45.77 0 77.88 32.12Q870-285.77 870-240q0 45.77-32.12 77.88Q805.77-130 760-130ZM235.42-684.58Q250-699.15 250-720t-14.58-35.42Q220.85-770 200-770t-35.42 14.58Q150-740.85 150-720t14.58 35.42Q179.15-670 200-670t35.42-14.58Z"), "connectPath");
            connectPath.Tag = "con";
            ConnectBtn = Named(new Button { Content = connectPath }, "ConnectBtn");
            Grid.SetRow(ConnectBtn, 1);
            ToolTip.SetTip(ConnectBtn, "Подключиться");
            ConnectBtn.Click += ConnectBtn_Click;
            buttons.Children.Add(ConnectBtn);

            mutePath = Named(Icon("F1 M778.92-74.46 658.31-195.08q-20.77 13.31-43.77 23.08-23 9.77-47.62 16.38v-62q12.85-4.61 25-9.42 12.16-4.81 23-11.420L471.54-381.85v173.38L300-380H151.54v-200h121.85L79.85-773.54 122-815.69l699.07 699.07-42.15 42.16Zm-19.54-216.23-43-43q20.85-32.54 31.85-69.81t11-77.5q0-90.92-52.88-163.38-52.89-72.47-139.43-100v-62Q679-776.46 749.11-686.46q70.12 90 70.12 205.46 0 52.62-15.65 101.04-15.66 48.42-44.2 89.27ZM636.92-413.15l-70-70v-145q40.46 22 62.54 61.96T651.54-480q0 17.69-3.66 34.5-3.65 16.81-10.96 32.35ZM471.54-578.54l-86.31-86.69 86.31-86.3v172.99Zm-60 224.54v-87.85L333.39-520H211.54v80h114l86 86Zm-39.08-126.92Z"), "mutePath");
            mutePath.Tag = "mute";
            MuteBtn = Named(new Button { Content = mutePath, IsEnabled = false }, "MuteBtn");
            Grid.SetRow(MuteBtn, 2);
            ToolTip.SetTip(MuteBtn, "Включить звук");
            MuteBtn.Click += MuteBtn_Click;
            buttons.Children.Add(MuteBtn);

            savePath = Named(Icon("F1 M720-134.23 865.77-280 824-321.77l-74 74V-429h-60v181.23l-74-74L574.23-280 720-134.23ZM570-10v-60h300v60H570ZM170-170v-700h350l230 230v123.31h-60V-610H490v-200H230v580h252.31v60H170Zm60-60v-580 580Z"), "savePath");
            SaveConfigBtn = Named(new Button { Content = savePath, IsEnabled = false }, "SaveConfigBtn");
            Grid.SetRow(SaveConfigBtn, 3);
            ToolTip.SetTip(SaveConfigBtn, "Сохранить конфигурацию");
            SaveConfigBtn.Click += SaveConfigBtn_Click;
            buttons.Children.Add(SaveConfigBtn);

            openPath = Named(Icon("F1 M100-180v-600h291.92l80 80h384.62v60H447.38l-80-80H160v479.23l93.31-311.54h674L815.77-180H100Zm122.84-60h547.93l75.46-252.31H298.31L222.84-240Zm0 0 75.47-252.31L222.84-240ZM160-640v-80 80Z"), "openPath");
            OpenConfigBtn = Named(new Button { Content = openPath }, "OpenConfigBtn");
            Grid.SetRow(OpenConfigBtn, 4);
            ToolTip.SetTip(OpenConfigBtn, "Открыть конфигурацию");
            OpenConfigBtn.Click += OpenConfigBtn_Click;
            buttons.Children.Add(OpenConfigBtn);

            refPath = Named(Icon("F1 M206.69-334.92q-18.15-33.77-27.42-69.73Q170-440.62 170-478q0-129.77 90.31-220.88Q350.62-790 480-790h31.23l-74-74 42.15-42.15L625.54-760 479.38-613.85 437.23-656l74-74H480q-104.23 0-177.12 73.38Q230-583.23 230-478q0 24.85 5.42 49.65 5.43 24.81 16.27 48.43l-45 45ZM480.62-53.85 334.46-200l146.16-146.15L522.77-304l-74 74H480q104.23 0 177.12-73.38Q730-376.77 730-482q0-24.85-5.42-49.65-5.43-24.81-16.27-48.43l45-45q18.15 33.77 27.42 69.73Q790-519.38 790-482q0 129.77-90.31 220.88Q609.38-170 480-170h-31.23l74 74-42.15 42.15Z"), "refPath");
            RefreshBtn = Named(new Button
            {
                Content = refPath,
                IsEnabled = false,
                Foreground = new ImmutableSolidColorBrush(0xFF8F8F8F)
            }, "RefreshBtn");
            Grid.SetRow(RefreshBtn, 5);
            ToolTip.SetTip(RefreshBtn, "Обновить");
            RefreshBtn.Click += Refresh_Click;
            buttons.Children.Add(RefreshBtn);

            DemoBtn = Named(new Button { Content = "В демо" }, "DemoBtn");
            Grid.SetRow(DemoBtn, 6);
            DemoBtn.Click += DemoBtn_Click;
            buttons.Children.Add(DemoBtn);

            NullCalibBtn = Named(new Button { IsEnabled = false, Content = TwoLines("Корректировка", "нуля") }, "NullCalibBtn");
            Grid.SetRow(NullCalibBtn, 7);
            NullCalibBtn.Click += NullCalibBtn_Click;
            buttons.Children.Add(NullCalibBtn);

            CalibDiapBtn = Named(new Button { IsEnabled = false, Content = TwoLines("Корректировка", "диапазона") }, "CalibDiapBtn");
            Grid.SetRow(CalibDiapBtn, 8);
            CalibDiapBtn.Click += CalibDiapBtn_Click;
            buttons.Children.Add(CalibDiapBtn);

            ReadArchiveBtn = Named(new Button { Content = "Читать архив", IsEnabled = false }, "ReadArchiveBtn");
            Grid.SetRow(ReadArchiveBtn, 9);
            ReadArchiveBtn.Click += ReadArchiveBtn_Click;
            buttons.Children.Add(ReadArchiveBtn);

            writeDateBtn = Named(new Button { IsEnabled = false, Content = TwoLines("Задать текущую", "дату и время") }, "writeDateBtn");
            Grid.SetRow(writeDateBtn, 10);
            writeDateBtn.Click += writeDateBtn_Click;
            buttons.Children.Add(writeDateBtn);

            ServiceBtn = Named(new Button { Content = "Линеаризация", IsEnabled = false }, "ServiceBtn");
            Grid.SetRow(ServiceBtn, 11);
            ServiceBtn.Click += ServiceBtn_Click;
            buttons.Children.Add(ServiceBtn);

            inService_1 = Named(new Run("Сервисный"), "inService_1");
            inService_2 = Named(new Run(""), "inService_2");
            Button inServiceButton = new()
            {
                Content = new TextBlock
                {
                    TextAlignment = TextAlignment.Center,
                    Inlines = { inService_1, new LineBreak(), inService_2 }
                }
            };
            Grid.SetRow(inServiceButton, 15);
            inServiceButton.Click += inServiceBtn_Click;
            buttons.Children.Add(inServiceButton);

            // Центральная панель
            Grid center = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("3*,1.5*")
            };
            Grid.SetColumn(center, 1);
            main.Children.Add(center);

            // Информация о приборе
            aboutDevice = Named(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("*,*,*,*,*,*,*,*,0.9*")
            }, "aboutDevice");
            aboutDevice.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("ContentPanelBackground"));

            SP_Info_o_pribore = Named(new HeaderedContentControl
            {
                Header = "Информация о приборе",
                Margin = new Thickness(5, -5, 5, -13),
                Content = aboutDevice
            }, "SP_Info_o_pribore");
            center.Children.Add(SP_Info_o_pribore);

            tbZavNum = Named(new SmartTextBox { Header = "Зав. номер", Margin = new Thickness(5, 0, 5, 0) }, "tbZavNum");
            Editable(tbZavNum, SmartTextBox.TextChangedEvent, TextInputZavNum, tbZavNum_TextChanged);
            aboutDevice.Children.Add(tbZavNum);

            tbVerPlate = Named(new SmartTextBox { IsReadOnly = true, Header = "Версия платы", Margin = new Thickness(5, 0, 5, 0) }, "tbVerPlate");
            Place(tbVerPlate, 0, 1);
            aboutDevice.Children.Add(tbVerPlate);

            tbVerBoot = Named(new SmartTextBox { IsReadOnly = true, Header = "Версия загрузчика", Margin = new Thickness(5, 0, 5, 0) }, "tbVerBoot");
            Place(tbVerBoot, 1, 0);
            aboutDevice.Children.Add(tbVerBoot);

            tbVerProg = Named(new SmartTextBox { IsReadOnly = true, Header = "Версия прошивки", Margin = new Thickness(5, 0, 5, 0) }, "tbVerProg");
            Place(tbVerProg, 1, 1);
            aboutDevice.Children.Add(tbVerProg);

            TbConc = Named(new SmartTextBox { IsReadOnly = true, Header = "Концентрация", Margin = new Thickness(5, 0, 5, 0) }, "TbConc");
            ToolTip.SetTip(TbConc, "Текущая концентрация");
            Place(TbConc, 2, 0);
            aboutDevice.Children.Add(TbConc);

            TbADC = Named(new SmartTextBox { IsReadOnly = true, Header = "АЦП сенсора", Margin = new Thickness(5, 0, 5, 0) }, "TbADC");
            ToolTip.SetTip(TbADC, "Аналого-цифровой преобразователь");
            Place(TbADC, 2, 1);
            aboutDevice.Children.Add(TbADC);

            TbTempCPU = Named(new SmartTextBox { IsReadOnly = true, Header = "Температура", Margin = new Thickness(5, 0, 5, 0) }, "TbTempCPU");
            ToolTip.SetTip(TbTempCPU, "Текущая температура прибора");
            Place(TbTempCPU, 3, 0);
            aboutDevice.Children.Add(TbTempCPU);

            VoltageTxt = Named(new SmartTextBox { IsReadOnly = true, Header = "Напряжение", Margin = new Thickness(5, 0, 5, 0) }, "VoltageTxt");
            ToolTip.SetTip(VoltageTxt, "Текущее напряжение прибора");
            Place(VoltageTxt, 3, 1);
            aboutDevice.Children.Add(VoltageTxt);

            dateTb = Named(new SmartTextBox { IsReadOnly = true, Header = "Дата и время", Margin = new Thickness(5, 0, 5, 0) }, "dateTb");
            Place(dateTb, 4, 0);
            Grid.SetColumnSpan(dateTb, 2);
            aboutDevice.Children.Add(dateTb);

            DayCalibTxt = Named(new SmartTextBox { Header = "Дней до корректировки", Margin = new Thickness(5, 0, 5, 0) }, "DayCalibTxt");
            ToolTip.SetTip(DayCalibTxt, "Через сколько дней необходимо выполнить корректировку показаний прибора");
            Place(DayCalibTxt, 5, 0);
            Grid.SetColumnSpan(DayCalibTxt, 2);
            Editable(DayCalibTxt, SmartTextBox.TextChangedEvent, TextInputOther, DayCalibTxt_TextChanged);
            aboutDevice.Children.Add(DayCalibTxt);

            PeriodTxt = Named(new SmartTextBox { Header = "Периодичность записи в архив", Margin = new Thickness(5, 0, 5, 0) }, "PeriodTxt");
            ToolTip.SetTip(PeriodTxt, "Частота добавления новых записей в архив");
            Place(PeriodTxt, 6, 0);
            Grid.SetColumnSpan(PeriodTxt, 2);
            Editable(PeriodTxt, SmartTextBox.TextChangedEvent, TextInputOther, PeriodTxt_TextChanged);
            aboutDevice.Children.Add(PeriodTxt);

            PasswordTxt = Named(new SmartTextBox { Header = "Пароль корректировки", Margin = new Thickness(5, 0, 5, 0) }, "PasswordTxt");
            ToolTip.SetTip(PasswordTxt, "Пароль для корректировки прибора с кнопки");
            Place(PasswordTxt, 7, 0);
            Grid.SetColumnSpan(PasswordTxt, 2);
            Editable(PasswordTxt, SmartTextBox.TextChangedEvent, TextInputOther, PasswordTxt_TextChanged);
            aboutDevice.Children.Add(PasswordTxt);

            // Параметры прибора
            configGrid = Named(new Grid
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("*,*,*,*,*,*,*,0.9*,*")
            }, "configGrid");
            configGrid.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("ContentPanelBackground"));

            SP_Parametrs = Named(new HeaderedContentControl
            {
                Header = "Параметры прибора",
                IsEnabled = true,
                Margin = new Thickness(5, -5, 5, -10),
                VerticalAlignment = VerticalAlignment.Stretch,
                Content = configGrid
            }, "SP_Parametrs");
            Grid.SetColumn(SP_Parametrs, 1);
            center.Children.Add(SP_Parametrs);

            cbFormula = Named(new SmartComboBox { Header = "Формула газа", Margin = new Thickness(5, 0, 5, 0) }, "cbFormula");
            cbFormula.AddHandler(SelectingItemsControl.SelectionChangedEvent, cbFormula_SelectionChanged);
            configGrid.Children.Add(cbFormula);

            cbUnit = Named(new SmartComboBox { Header = "Ед. измерения", Margin = new Thickness(5, 0, 5, 0) }, "cbUnit");
            Grid.SetColumn(cbUnit, 1);
            cbUnit.AddHandler(SelectingItemsControl.SelectionChangedEvent, cbUnit_SelectionChanged);
            cbUnit.DropDownOpened += cbUnit_DropDownOpened;
            configGrid.Children.Add(cbUnit);

            tbDiapRW = Named(new SmartTextBox { Header = "Диапазон изм., ppm", IsEnabled = true, Margin = new Thickness(5, 0, 5, 0) }, "tbDiapRW");
            ToolTip.SetTip(tbDiapRW, "Максимальное значение концентрации, которое может измерить прибор");
            Place(tbDiapRW, 1, 0);
            Editable(tbDiapRW, SmartTextBox.TextChangedEvent, TextInputOther, tbDiapRW_TextChanged);
            configGrid.Children.Add(tbDiapRW);

            tbMolar = Named(new SmartTextBox { Header = "Молярная масса", IsReadOnly = true, Margin = new Thickness(5, 0, 5, 0) }, "tbMolar");
            ToolTip.SetTip(tbMolar, "Отношение массы вещества к его количеству");
            Place(tbMolar, 1, 1);
            Editable(tbMolar, SmartTextBox.TextChangedEvent, TextInputOther, tbMolar_TextChanged);
            configGrid.Children.Add(tbMolar);

            cbDiscret = Named(new SmartComboBox
            {
                Header = "Дискретность",
                Margin = new Thickness(5, 0, 5, 0),
                Items =
                {
                    new ComboBoxItem { Content = "X" },
                    new ComboBoxItem { Content = "X.X" },
                    new ComboBoxItem { Content = "X.XX" }
                }
            }, "cbDiscret");
            ToolTip.SetTip(cbDiscret, "Количество знаков после запятой");
            Place(cbDiscret, 2, 0);
            cbDiscret.AddHandler(SelectingItemsControl.SelectionChangedEvent, cbDiscret_SelectionChanged);
            cbDiscret.DropDownOpened += cbDiscret_DropDownOpened;
            configGrid.Children.Add(cbDiscret);

            tbConcCal = Named(new SmartTextBox { Header = "Коррект. конц.", Margin = new Thickness(5, 0, 5, 0) }, "tbConcCal");
            ToolTip.SetTip(tbConcCal, "Эталонная концентрация, используемая при корректировке прибора");
            Place(tbConcCal, 2, 1);
            Editable(tbConcCal, SmartTextBox.TextChangedEvent, TextInputOther, tbConcCal_TextChanged);
            configGrid.Children.Add(tbConcCal);

            tbADC0 = Named(new SmartTextBox { Header = "АЦП 0", Margin = new Thickness(5, 0, 5, 0) }, "tbADC0");
            ToolTip.SetTip(tbADC0, "Аналого-цифровой преобразователь");
            Place(tbADC0, 3, 0);
            Editable(tbADC0, SmartTextBox.TextChangedEvent, TextInputOther, tbADC0_TextChanged);
            configGrid.Children.Add(tbADC0);

            tbADCD = Named(new SmartTextBox { Header = "АЦП Д", Margin = new Thickness(5, 0, 5, 0) }, "tbADCD");
            ToolTip.SetTip(tbADCD, "Аналого-цифровой преобразователь");
            Place(tbADCD, 3, 1);
            Editable(tbADCD, SmartTextBox.TextChangedEvent, TextInputOther, tbADCD_TextChanged);
            configGrid.Children.Add(tbADCD);

            // Пороги
            ThreshTextBox Threshold(string name, string header, int row, int column, EventHandler<TextChangedEventArgs> textChanged)
            {
                ThreshTextBox box = Named(new ThreshTextBox { Header = header, Margin = new Thickness(5, 0, 5, 0) }, name);
                ToolTip.SetTip(box, "Значение при превышении/понижении которого, будет срабатывать сигнализация");
                Place(box, row, column);
                box.SelectionChanged += cbSignalPorog1_SelectionChanged;
                Editable(box, ThreshTextBox.TextChangedEvent, TextInputOther, textChanged);
                configGrid.Children.Add(box);
                return box;
            }

            tbPorog1 = Threshold("tbPorog1", "Порог 1", 4, 0, tbPorog1_TextChanged);
            tbPorog2 = Threshold("tbPorog2", "Порог 2", 4, 1, tbPorog2_TextChanged);
            tbPorog3 = Threshold("tbPorog3", "Порог 3", 5, 0, tbPorog3_TextChanged);

            tbDeathZone = Named(new SmartTextBox { Header = "Мертвая зона", Margin = new Thickness(5, 0, 5, 0) }, "tbDeathZone");
            ToolTip.SetTip(tbDeathZone, "Концентрация при которой прибор невосприимчив к изменениям");
            Place(tbDeathZone, 5, 1);
            Editable(tbDeathZone, SmartTextBox.TextChangedEvent, TextInputOther, tbDeathZone_TextChanged);
            configGrid.Children.Add(tbDeathZone);

            emkostTb = Named(new SmartTextBox { Header = "Емкость АКБ", Margin = new Thickness(5, 0, 5, 0) }, "emkostTb");
            ToolTip.SetTip(emkostTb, "Объем энергии, который батарея может накопить и отдать");
            Place(emkostTb, 6, 0);
            Editable(emkostTb, SmartTextBox.TextChangedEvent, TextInputOther, emkostTb_TextChanged);
            configGrid.Children.Add(emkostTb);

            HystTxt = Named(new SmartTextBox { Header = "Гистерезис", Margin = new Thickness(5, 0, 5, 0) }, "HystTxt");
            ToolTip.SetTip(HystTxt, "Запаздывание реакции системы на изменение внешнего воздействия");
            Place(HystTxt, 6, 1);
            Editable(HystTxt, SmartTextBox.TextChangedEvent, TextInputOther, HystTxt_TextChanged);
            configGrid.Children.Add(HystTxt);

            AutoCalibCheck = Named(new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 0),
                Content = new Label { Content = "Автокорректировка нуля" }
            }, "AutoCalibCheck");
            Place(AutoCalibCheck, 7, 0);
            Grid.SetColumnSpan(AutoCalibCheck, 2);
            ToolTip.SetTip(AutoCalibCheck, "Будет ли выполняться корректировка нуля при включении прибора после прогрева");
            AutoCalibCheck.AddHandler(ToggleButton.CheckedEvent, AutoCalibCheck_Checked);
            AutoCalibCheck.AddHandler(ToggleButton.UncheckedEvent, AutoCalibCheck_Checked);
            configGrid.Children.Add(AutoCalibCheck);

            btnRecConfig = Named(new Button
            {
                Content = "Записать",
                MaxHeight = 35,
                Margin = new Thickness(5, 0, 5, 5)
            }, "btnRecConfig");
            btnRecConfig.Click += btnRecConfig_Click;
            Grid.SetRow(btnRecConfig, 8);
            configGrid.Children.Add(btnRecConfig);

            btnRead = Named(new Button
            {
                Content = "Считать",
                MaxHeight = 35,
                Margin = new Thickness(5, 0, 5, 5)
            }, "btnRead");
            btnRead.Click += btnRead_Click;
            Place(btnRead, 8, 1);
            configGrid.Children.Add(btnRead);

            // График показаний
            ReadingsChart = Named(new CartesianChart
            {
                LegendPosition = LegendPosition.Top,
                Padding = new Thickness(0),
                Margin = new Thickness(5, 15, 0, 0)
            }, "ReadingsChart");
            Grid.SetRow(ReadingsChart, 1);
            Grid.SetColumnSpan(ReadingsChart, 2);
            center.Children.Add(ReadingsChart);

            // Правая панель
            Grid right = new()
            {
                Margin = new Thickness(0, 5, 0, 0),
                RowDefinitions = new RowDefinitions("10*,*,*,*,5.2*")
            };
            Grid.SetColumn(right, 2);
            main.Children.Add(right);

            Grid devicePanel = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                RowDefinitions = new RowDefinitions("1.13*,0.55*,*")
            };
            right.Children.Add(devicePanel);

            priborImage = Named(new Image { Source = LoadBitmap("avares://ConfiguratorPG411/Assets/img/pg zentaria-411.png") }, "priborImage");
            Grid.SetRowSpan(priborImage, 3);
            Grid.SetColumnSpan(priborImage, 3);
            devicePanel.Children.Add(priborImage);

            Grid display = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,4*,*,4*"),
                RowDefinitions = new RowDefinitions("*,*,*")
            };
            Place(display, 1, 1);
            devicePanel.Children.Add(display);

            concLbl = Named(new Label
            {
                Foreground = new ImmutableSolidColorBrush(0xFF000000),
                Padding = new Thickness(0)
            }, "concLbl");
            Place(concLbl, 1, 1);
            display.Children.Add(concLbl);

            unitLbl = Named(new Label
            {
                Foreground = new ImmutableSolidColorBrush(0xFF000000),
                Padding = new Thickness(0)
            }, "unitLbl");
            Place(unitLbl, 1, 2);
            Grid.SetColumnSpan(unitLbl, 2);
            display.Children.Add(unitLbl);

            batteryLbl = Named(new Label
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFF000000),
                Padding = new Thickness(0)
            }, "batteryLbl");
            Grid.SetColumn(batteryLbl, 3);
            display.Children.Add(batteryLbl);

            Label commandsLabel = new()
            {
                Content = "Команды:",
                FontWeight = FontWeight.SemiBold,
                VerticalContentAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0)
            };
            Grid.SetRow(commandsLabel, 1);
            right.Children.Add(commandsLabel);

            Grid commands = new() { ColumnDefinitions = new ColumnDefinitions("2*,*") };
            Grid.SetRow(commands, 2);
            right.Children.Add(commands);

            cbCommand = Named(new ComboBox
            {
                IsEnabled = false,
                Margin = new Thickness(0, 0, 5, 0),
                MaxHeight = 35,
                Items =
                {
                    new ComboBoxItem { Content = "Отключить ИК порт" },
                    new ComboBoxItem { Content = "Сброс до заводских настроек" },
                    new ComboBoxItem { Content = "Замена батареи питания" }
                }
            }, "cbCommand");
            commands.Children.Add(cbCommand);

            sendCommantBtn = Named(new Button
            {
                Content = "Отправить",
                Margin = new Thickness(0),
                IsEnabled = false,
                MaxHeight = 35
            }, "sendCommantBtn");
            Grid.SetColumn(sendCommantBtn, 1);
            sendCommantBtn.Click += sendCommantBtn_Click;
            commands.Children.Add(sendCommantBtn);

            Label statusLabel = new()
            {
                Content = "Статус устройства:",
                FontWeight = FontWeight.SemiBold,
                VerticalContentAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0)
            };
            Grid.SetRow(statusLabel, 3);
            right.Children.Add(statusLabel);

            logState = Named(new ListBox { FontWeight = FontWeight.Bold, IsEnabled = true }, "logState");
            Grid.SetRow(logState, 4);
            right.Children.Add(logState);

            // Надписи поверх основной области
            readLabel = Named(new Label
            {
                Content = "Идет чтение",
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                IsVisible = false,
                FontSize = 36,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            }, "readLabel");
            Grid.SetColumnSpan(readLabel, 2);
            Grid.SetColumn(readLabel, 1);
            readLabel.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("OverlayBackground"));
            main.Children.Add(readLabel);

            reconLabel = Named(new Label
            {
                Content = "Потеряна связь",
                Foreground = new ImmutableSolidColorBrush(0xFFFF0000),
                FontWeight = FontWeight.Bold,
                FontSize = 36,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsVisible = false
            }, "reconLabel");
            Grid.SetColumnSpan(reconLabel, 2);
            Grid.SetColumn(reconLabel, 1);
            reconLabel.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("OverlayBackground"));
            main.Children.Add(reconLabel);
            #endregion


            #region Нижняя панель
            Grid footer = new()
            {
                RowDefinitions = new RowDefinitions("6,*"),
                ColumnDefinitions = new ColumnDefinitions("3*,3*,3*,3*,14*,6*")
            };
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            Border footerBackground = new();
            footerBackground.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HeaderFooterBackground"));
            Grid.SetRow(footerBackground, 1);
            Grid.SetColumnSpan(footerBackground, 6);
            footer.Children.Add(footerBackground);

            // The footer's thin strip is its first row.
            Line footerSeparator = Separator();
            Grid.SetRow(footerSeparator, 0);
            footer.Children.Add(footerSeparator);

            TxText = Named(new Label { Content = "Tx: 0", VerticalAlignment = VerticalAlignment.Center }, "TxText");
            Grid.SetRow(TxText, 1);
            footer.Children.Add(TxText);

            RxText = Named(new Label { Content = "Rx: 0", VerticalAlignment = VerticalAlignment.Center }, "RxText");
            Place(RxText, 1, 1);
            footer.Children.Add(RxText);

            ErText = Named(new Label { Content = "Er: 0", VerticalAlignment = VerticalAlignment.Center }, "ErText");
            Place(ErText, 1, 2);
            footer.Children.Add(ErText);

            ResetBtn = Named(new Button
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { new TextBlock { Height = 16, Text = "Сбросить" } }
                }
            }, "ResetBtn");
            Place(ResetBtn, 1, 3);
            ResetBtn.Click += ResetBtn_Click;
            footer.Children.Add(ResetBtn);

            demoLbl = Named(new Label
            {
                Content = "Включен демо-режим",
                IsVisible = false,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFFFF0000),
                FontWeight = FontWeight.Bold
            }, "demoLbl");
            Place(demoLbl, 1, 4);
            footer.Children.Add(demoLbl);

            checkUpdateBtn = Named(new Button
            {
                Margin = new Thickness(5, 0, 5, 0),
                Padding = new Thickness(5, 0, 5, 0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { new TextBlock { Height = 16, Text = "Проверить обновления" } }
                }
            }, "checkUpdateBtn");
            checkUpdateBtn.Click += checkUpdateBtn_Click;
            Place(checkUpdateBtn, 1, 5);
            footer.Children.Add(checkUpdateBtn);
            #endregion

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }
    }
}
