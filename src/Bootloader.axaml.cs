/*
 * Updates a device's firmware over a serial port from a window: Connect opens the port, and
 * WriteFlash asks the device for its application address, section size and packet size, parses the
 * Intel HEX text into page frames (decrypting records when the first 16-byte record shows the file
 * is encrypted), optionally erases flash and starts a background worker that sends the frames one
 * by one with retries. RunWorkerCompleted reports the outcome on the UI thread, and on success
 * asks for a flash CRC and starts the application. A 200 ms timer prints whatever the device
 * sends; it is stopped around each command exchange and the write, so its reads do not take the
 * replies those exchanges wait for. WriteData, pages_count, PagesWrittenCounter and result are
 * shared between parsing, the worker and the completion handler, and Continue resumes from
 * PagesWrittenCounter without parsing again.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using PG_411_Configurator;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Brush = Avalonia.Media.Brush;
using SolidColorBrush = Avalonia.Media.SolidColorBrush;
using System.Linq;

namespace ConfiguratorPG411
{
    public partial class Bootloader : Window
    {
        /// <summary>
        /// Runs DoWork off the UI thread. Progress and completion events come back on the UI
        /// thread, and cancellation is polled between pages.
        /// </summary>
        private BackgroundWorker BgWorker_communication = new BackgroundWorker();
        /// <summary>
        /// Polls the port for unsolicited device output while no exchange is in progress; started
        /// and stopped around every command sequence.
        /// </summary>
        private DispatcherTimer timerCheckComPort = new DispatcherTimer();
        /// <summary>
        /// Ticks once a second while a write runs. Each tick adds one to SecondsCounter, which the
        /// completion handler turns into minutes and seconds.
        /// </summary>
        private DispatcherTimer timerWritingFlash = new DispatcherTimer();
        MainWindow main;

        /// <summary>
        /// Serial settings copied from the main window in the constructor; portName is set from the
        /// combo box on connect.
        /// </summary>
        public static string portName;
        public static int baudRate;
        public static int dataBits;
        public static Parity parity;
        public static StopBits stopBits;

        /// <summary>
        /// Number of pages the device has acknowledged with OK in the current write. DoWork starts
        /// from it, so it is also the resume point for Continue.
        /// </summary>
        private int PagesWrittenCounter;
        /// <summary>
        /// Set by GetInfo from the device's reply. packsize / 16 gives the number of record slots
        /// per page in CheckHexFile.
        /// </summary>
        private uint packsize;
        private uint sectsize;
        /// <summary>
        /// Application start address reported by the device; CheckHexFile refuses records at or
        /// above app_addr + sectsize.
        /// </summary>
        private uint app_addr;
        /// <summary>
        /// Number of filled pages in WriteData, set when the parse reaches the end record; DoWork
        /// sends indices PagesWrittenCounter to pages_count - 1.
        /// </summary>
        private int pages_count;
        private int SecondsCounter;

        /// <summary>
        /// Whole HEX file text as read by WriteFlash; CheckHexFile walks it record by record.
        /// </summary>
        private string flash_data_str;
        /// <summary>
        /// Suffix " из N" appended to the current page number in the progress label.
        /// </summary>
        private string pages_counts_str;

        /// <summary>
        /// Written by DoWork on the worker thread and read by RunWorkerCompleted after the worker
        /// has finished.
        /// </summary>
        private WritingResult result;

        /// <summary>
        /// Outcome of one worker run; Failed and NoResponse leave Continue enabled, OK disables it.
        /// </summary>
        enum WritingResult
        {
            OK = 0,
            Failed = 1,
            NoResponse = 2,
            Cancelled = 3
        }

        /// <summary>
        /// Device replies end with a carriage return and are matched with Contains, so other text
        /// around them in the buffer does not stop a match.
        /// </summary>
        public static string response_ok = "OK\r";
        private readonly string FAIL_str = "FAIL\r";
        private readonly string DONE_str = "DONE\r";
        private readonly string CANC_str = "CANCELLED\r";
        private readonly string BLOFF_str = "Bootloader mode is off\r";

        /// <summary>
        /// Commands are ASCII text ending in a carriage return. cmd_writx is the prefix placed in
        /// every page frame; cmd_write is only used for its length, which is the same seven
        /// characters.
        /// </summary>
        private readonly string cmd_make_flash_crc = "#MAKEFLASHCRC\r";
        private readonly string cmd_erase_flash = "#ERASEFLASH\r";
        private readonly string cmd_start_app = "#STARTAPP\r";
        private readonly string cmd_reset_mc = "#SYSRESET\r";
        private readonly string cmd_write = "#WRITE\r";
        private readonly string cmd_writx = "#WRITX\r";
        private readonly string cmd_info = "#INFO\r";
        private readonly string cmd_mode = "#BLMODE?\r";
        private readonly string cmd_bootlmode = "#BOOTLMODE\r";

        private readonly string response_crc_err = "CRC ERROR\r";

        /// <summary>
        /// PC and MC brushes are both white, so lines sent by the program and by the device look
        /// alike.
        /// </summary>
        private readonly Brush color_PC = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        private readonly Brush color_MC = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        private readonly Brush color_done = new SolidColorBrush(Color.FromRgb(0, 255, 0));
        private readonly Brush color_fail = new SolidColorBrush(Color.FromRgb(255, 0, 0));

        /// <summary>
        /// File path of the last write or stop; Continue compares it with the text box before
        /// resuming.
        /// </summary>
        private string pathFirmware = "";

        /// <summary>
        /// One page frame as sent to the device: command prefix, 32-bit address, byte count, page
        /// data and a 16-bit CRC, laid out by GetBytesFromStruct.
        /// </summary>
        public struct DataStruct
        {
            public byte[] WriteCmd;
            public uint Address;
            public ushort CountBytes;
            public byte[] Data;
            public ushort CheckSum;
        }

        /// <summary>
        /// One parsed Intel HEX record: byte count, 16-bit address, record type, data bytes and the
        /// one-byte record checksum.
        /// </summary>
        public struct HexStrStruct
        {
            public byte CountBytes;
            public ushort Address;
            public byte RecType;
            public byte[] Data;
            public byte CheckSum;
        }

        /// <summary>
        /// One entry per page. Parsing grows it one entry per pass, so it can hold one empty entry
        /// past the last filled page.
        /// </summary>
        private DataStruct[] WriteData = new DataStruct[0];

        /// <summary>
        /// Used both as the AES key set in the constructor and as the second operand of
        /// AES.XOR_bytes on every page's data.
        /// </summary>
        private byte[] key_bytes = "KEY_PLACEHOLDER!"u8.ToArray();

        /// <summary>
        /// Builds only the controls; worker handlers, timers, port settings and the AES key stay
        /// unset with this constructor.
        /// </summary>
        public Bootloader()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets up serial settings, AES key, worker and timers, copies the port list from the main
        /// window and connects at once when the main window asked for a firmware update.
        /// </summary>
        public Bootloader(MainWindow mainWindow)
        {
            InitializeComponent();

            AppendText(richTextBoxOutput, "Output:\r", color_PC);

            main = mainWindow;

            baudRate = main.pg.baudrate;
            dataBits = main.pg.databits;
            parity = main.pg.parity;
            stopBits = main.pg.stopBits;

            // The key must be set before CheckHexFile runs, since both decryption and the page XOR
            // go through AES with key_bytes.
            AES.SetKey(key_bytes, AES.KeyLengthType._128);
            SwitchMode(0);

            // The worker is created once per window and reused by WriteFlash and Continue;
            // RunWorkerAsync would throw if it were started while still busy.
            BgWorker_communication.DoWork += BgWorker_communication_DoWork;
            BgWorker_communication.ProgressChanged += BgWorker_communication_ProgressChanged;
            BgWorker_communication.RunWorkerCompleted += BgWorker_communication_RunWorkerCompleted;
            BgWorker_communication.WorkerReportsProgress = true;
            BgWorker_communication.WorkerSupportsCancellation = true;

            timerCheckComPort.Interval = TimeSpan.FromMilliseconds(200);
            timerCheckComPort.Tick += Timer_Tick;
            timerWritingFlash.Interval = TimeSpan.FromMilliseconds(1000);
            timerWritingFlash.Tick += TimerWriting_Tick;


            cBoxPorts.Items.Clear();

            // The main window's own list is copied, so that its selected index names the same port
            // here even when the ports have changed since that list was filled.
            foreach (object s in main.cbPort.Items)
            {
                cBoxPorts.Items.Add(s);
            }

            if (main.cbPort.SelectedIndex != -1)
            {
                cBoxPorts.SelectedIndex = main.cbPort.SelectedIndex;
            }

            // Connect returns a task that is not awaited here, so the constructor finishes while a
            // message box from it may still be open.
            if (main.action == "UpdatePO")
            {
                Connect();
            }
        }

        /// <summary>
        /// Must be called on the UI thread. The brush is set on the whole ListBox, not on the added
        /// line, so each call recolours every line shown.
        /// </summary>
        private void AppendText(ListBox box, string text, Brush brush)
        {
            box.Foreground = brush;
            box.Items.Add(text);
        }

        /// <summary>
        /// Marshals to the UI thread with Invoke, so it can be called from any thread; brush and
        /// weight again apply to the whole ListBox.
        /// </summary>
        private void AppendText(ListBox box, string text, Brush brush, FontWeight FontWeight)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                box.Foreground = brush;
                box.FontWeight = FontWeight;
                box.Items.Add(text);
            });
        }

        /// <summary>
        /// Sets button states for mode 0 (disconnected), 1 (connected), 2 (writing) or 3 (waiting
        /// for a reply). Modes 1 to 3 leave btnContinue as it is, so its state comes from the
        /// completion handler; other values change nothing.
        /// </summary>
        private void SwitchMode(int Mode)
        {
            switch (Mode)
            {
                case 0: // отключено
                    cBoxPorts.IsEnabled = true;
                    btnConnect.Content = "Подключить";
                    btnWriteFlash.IsEnabled = false;
                    btnResetMC.IsEnabled = false;
                    btnStop.IsEnabled = false;
                    btnContinue.IsEnabled = false;
                    btnStartBootMode.IsEnabled = false;
                    break;
                case 1: // подключен
                    cBoxPorts.IsEnabled = false;
                    btnConnect.Content = "Отключить";
                    btnWriteFlash.IsEnabled = true;
                    btnResetMC.IsEnabled = true;
                    btnStop.IsEnabled = false;
                    btnStartBootMode.IsEnabled = true;
                    break;
                case 2: // запись
                    btnWriteFlash.IsEnabled = false;
                    btnResetMC.IsEnabled = false;
                    btnStartBootMode.IsEnabled = false;
                    btnStop.IsEnabled = true;
                    break;
                case 3: // ожидание ответа
                    btnWriteFlash.IsEnabled = false;
                    btnResetMC.IsEnabled = false;
                    btnStop.IsEnabled = false;
                    btnStartBootMode.IsEnabled = false;
                    break;
                default:
                    break;
            }
        }

        private void TimerWriting_Tick(object sender, EventArgs e)
        {
            SecondsCounter++;
        }

        /// <summary>
        /// Prints any pending device output. A reply holding DONE or FAIL is shown bold in green or
        /// red; anything else in the device brush.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (Device.port.Port != null)
            {
                if (Device.port.Port.IsOpen)
                {
                    if (Device.port.Port.BytesToRead > 0)
                    {
                        Device.port.ReadPort();
                        string strIn = Device.port.Buffer_str;

                        if (strIn.Contains(DONE_str))
                        {
                            AlignColumn();
                            AppendText(richTextBoxOutput, strIn, color_done, FontWeight.Bold);
                        }
                        else if (strIn.Contains(FAIL_str))
                        {
                            AlignColumn();
                            AppendText(richTextBoxOutput, strIn, color_fail, FontWeight.Bold);
                        }
                        else
                        {
                            AppendText(richTextBoxOutput, strIn, color_MC);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends #INFO and, if a reply arrives within WaitRX(200), reads three 32-bit values from
        /// it. Returns false with a message when nothing comes back.
        /// </summary>
        private bool GetInfo()
        {
            AppendText(richTextBoxOutput, "\rGetting bootloader info ... ", color_PC);

            Device.SendCmd(cmd_info);

            if (Device.port.WaitRX(200))
            {
                Device.port.ReadPort();

                // Reply layout: bytes 0-3 application address, 4-7 section size, 8-11 packet size,
                // each read in machine byte order by BitConverter.
                app_addr = BitConverter.ToUInt32(Device.port.Buffer, 0);
                sectsize = BitConverter.ToUInt32(Device.port.Buffer, 4);
                packsize = BitConverter.ToUInt32(Device.port.Buffer, 8);

                Result_Out(Device.OperationResult.Done);
                return true;
            }

            Result_Out(Device.OperationResult.Fail);
            AppendText(richTextBoxOutput, "\rNo response from device", color_fail);
            return false;
        }

        /// <summary>
        /// Writes DONE, FAIL or CANCELLED in bold with its colour; any other result prints an empty
        /// line in the PC brush.
        /// </summary>
        private void Result_Out(Device.OperationResult result)
        {
            string str = "";
            Brush color = color_PC;

            switch (result)
            {
                case Device.OperationResult.Fail:
                    str = FAIL_str;
                    color = color_fail;
                    break;
                case Device.OperationResult.Done:
                    str = DONE_str;
                    color = color_done;
                    break;
                case Device.OperationResult.Cancelled:
                    str = CANC_str;
                    color = color_fail;
                    break;
            }
            AlignColumn();
            AppendText(richTextBoxOutput, str, color, FontWeight.Bold);
        }

        private void AlignColumn()
        {
        }

        /// <summary>
        /// Parses flash_data_str into WriteData pages and sets pages_count. Returns 0 on success,
        /// -2 when packsize or sectsize is zero, -3 when a record address is out of range, -1 on a
        /// record checksum error; malformed text throws to the caller. Each page holds up to
        /// StrCount records, is XORed and gets a CRC.
        /// </summary>
        private int CheckHexFile()
        {
            bool AesFlag = false;
            bool Checked = false;
            bool probeDecrypted = false;
            bool hex_end = false;

            // Both values come from GetInfo, which WriteFlash runs first; the parse cannot size
            // pages without them.
            if (packsize == 0)
            {
                AppendText(richTextBoxOutput, "Pack size = 0", color_PC);
                return -2;
            }

            if (sectsize == 0)
            {
                AppendText(richTextBoxOutput, "Section size = 0", color_PC);
                return -2;
            }

            // Starts from an empty array so pages from an earlier parse are not kept.
            WriteData = new DataStruct[0];

            uint BytesCount = packsize;
            uint BytesPerStr = 16;
            int RecordStart = 0;
            int StrLen;
            int recordCount = 0;
            bool UpperAddressFlag = false;
            int upperAddress = 0;
            int pageIndex = 0;
            int i;

            int index = 0;
            // recordCount counts every ':' in the text and is used as an upper bound on the number of
            // pages the loop may create.
            while ((index = flash_data_str.IndexOf(':', index)) != -1) { index++; recordCount++; }

            // Slots per page, e.g. packsize 256 gives 256 / 16 = 16 records per page.
            uint StrCount = BytesCount / BytesPerStr;// кол-во строк в сообщении

            // One page per pass; the pass ends when StrCount slots are used or the end record is
            // found.
            for (int countHEXs = 0; countHEXs < recordCount; countHEXs++)
            {
                Array.Resize(ref WriteData, WriteData.Length + 1);

                for (i = 0; i < StrCount; i++)// парсинг блока рекордов
                {
                    // At i = 0 the record that set the flag took the last slot of the previous
                    // page, so this page starts at slot 0 as any other.
                    if (UpperAddressFlag)
                    {
                        UpperAddressFlag = false;
                        if (i > 0)
                        {
                            i--;
                        }
                    }
                    // Length of one record with its line ending, assuming "\r\n" endings: for a
                    // line ":10000000" + 32 hex digits + checksum, '\r' sits 43 characters after
                    // the colon, so StrLen = 45.
                    StrLen = (flash_data_str.IndexOf('\r', RecordStart) + 2) - RecordStart;
                    // Drops the leading ':' and the trailing "\r\n"; in the example this leaves 42
                    // hex digits, i.e. 21 bytes.
                    string TempStr = flash_data_str.Substring(RecordStart + 1, StrLen - 3);

                    // Byte 0 is the data count, bytes 1-2 the address in big-endian order, byte 3
                    // the record type, then the data, then the checksum; 21 bytes give 21 - 5 = 16
                    // data bytes.
                    byte[] TempStrB = ConvertHexStringToByteArray(0, TempStr, 0);
                    HexStrStruct TempStruct = new HexStrStruct
                    {
                        CountBytes = TempStrB[0],
                        Address = Swap_16(BitConverter.ToUInt16(TempStrB, 1)),
                        RecType = TempStrB[3],
                        CheckSum = TempStrB[^1],
                        Data = new byte[TempStrB.Length - 5]
                    };

                    Array.Copy(TempStrB, 4, TempStruct.Data, 0, TempStruct.Data.Length);

                    // Only the first record with 16 data bytes decides whether the file is
                    // encrypted: a valid plain checksum means plain, a valid checksum after
                    // decryption means encrypted. If neither holds, AesFlag stays false and the
                    // changed bytes make the type 0 checksum check below fail with -1.
                    if (!Checked && TempStruct.Data.Length == 16)
                    {
                        if (CheckSumIsOk(ref TempStrB, TempStruct.CheckSum) == true)
                        {
                            AesFlag = false;
                        }
                        else
                        {
                            TempStruct.Data = AES.Decrypt(TempStruct.Data);
                            Array.Copy(TempStruct.Data, 0, TempStrB, 4, TempStruct.Data.Length);

                            if (CheckSumIsOk(ref TempStrB, TempStruct.CheckSum) == true)
                            {
                                AesFlag = true;
                                probeDecrypted = true;
                            }
                        }
                        Checked = true;
                    }

                    // Once the file is known to be encrypted, every later 16-byte record is
                    // decrypted before its checksum is checked. probeDecrypted skips only the probe
                    // record, which was already decrypted above, so it is not decrypted twice.
                    if (AesFlag)
                    {
                        if (probeDecrypted)
                        {
                            probeDecrypted = false;
                        }
                        else
                        {
                            if (TempStruct.Data.Length == 16)
                            {
                                TempStruct.Data = AES.Decrypt(TempStruct.Data);
                                Array.Copy(TempStruct.Data, 0, TempStrB, 4, TempStruct.Data.Length);
                            }
                        }
                    }

                    // Compares the record's 16-bit address field only; a match at or past the end
                    // returns -3 and WriteFlash re-enables the controls.
                    if (TempStruct.Address >= (app_addr + sectsize))
                    {
                        Result_Out(Device.OperationResult.Fail);
                        return -3;
                    }

                    // Type 2 (extended segment address) raises the upper address part used for the
                    // following pages. The flag makes the next pass step i back, so this record
                    // does not take one of the page's StrCount data slots; in a page's last slot it
                    // only ends that page one record early.
                    if (TempStruct.RecType == 2)
                    {
                        UpperAddressFlag = true;
                        upperAddress++;
                    }
                    else if (TempStruct.RecType == 1)
                    {
                        hex_end = true;
                        break;
                    }
                    else if (TempStruct.RecType == 0)
                    {
                        // Checks the record checksum over TempStrB, which holds decrypted data
                        // when the file is encrypted, so the check proves the decryption too.
                        if (CheckSumIsOk(ref TempStrB, TempStruct.CheckSum) == true)
                        {
                            // The first data record of a page creates its buffer and the command
                            // prefix; a page with no data records keeps Data null and is not
                            // finalised.
                            if (WriteData[pageIndex].Data == null)
                            {
                                WriteData[pageIndex].Data = new byte[0];
                                WriteData[pageIndex].WriteCmd = Encoding.ASCII.GetBytes(cmd_writx);
                            }

                            // Records are appended back to back, so a page treats the addresses of
                            // its later records as running on from its first one.
                            int index_wd = WriteData[pageIndex].Data.Length;
                            Array.Resize(ref WriteData[pageIndex].Data, WriteData[pageIndex].Data.Length + TempStruct.Data.Length);
                            TempStruct.Data.CopyTo(WriteData[pageIndex].Data, index_wd);

                            // Sum of the records' byte counts, held in 16 bits.
                            WriteData[pageIndex].CountBytes += TempStruct.CountBytes;

                            // A page's address comes only from its first record, where i is 0.
                            // WriteData entries start at zero, so += acts as a plain assignment,
                            // with upperAddress moved into bits 16 and up.
                            if (i == 0)
                            {
                                WriteData[pageIndex].Address += (uint)(TempStruct.Address | (upperAddress << 16));
                            }
                        }
                        else
                        {
                            Result_Out(Device.OperationResult.Fail);
                            AppendText(richTextBoxOutput, "\rFile checksum error", color_PC);
                            SwitchMode(1);
                            timerCheckComPort.Start();
                            return -1;
                        }
                    }
                    else
                    {
                        // Any other record type also gives its slot back through the flag, but
                        // does not change upperAddress.
                        UpperAddressFlag = true;
                    }

                    // Moves to the start of the next line; StrLen includes the "\r\n".
                    RecordStart = RecordStart + StrLen;
                }

                // Finishes a page: its data goes through AES.XOR_bytes with key_bytes, then the
                // CRC is taken over the resulting frame.
                if (WriteData[pageIndex].Data != null)
                {
                    AES.XOR_bytes(ref WriteData[pageIndex].Data, ref key_bytes);

                    // Builds the frame with CheckSum still zero; Calculate_CRC16 skips the last
                    // two bytes, so the CRC covers command, address, count and data.
                    byte[] BytesForCRC = GetBytesFromStruct(ref WriteData[pageIndex]);

                    ushort CRC = Calculate_CRC16(ref BytesForCRC, BytesForCRC.Length);
                    BytesForCRC[^2] = BitConverter.GetBytes(CRC)[1];
                    BytesForCRC[^1] = BitConverter.GetBytes(CRC)[0];
                    // Only the stored CheckSum is used later; DoWork rebuilds the frame from the
                    // struct with it.
                    WriteData[pageIndex].CheckSum = CRC;
                    pageIndex++;
                }

                // The end record stops the parse; pages_count becomes the number of filled pages,
                // e.g. 40 filled pages give 40 while WriteData may hold 41 entries.
                if (hex_end)
                {
                    pages_count = pageIndex;
                    break;
                }
            }

            pages_counts_str = " из " + pages_count.ToString();
            Result_Out(Device.OperationResult.Done);
            return 0;
        }

        /// <summary>
        /// Intel HEX checksum: adds all bytes except the last modulo 256 and takes the two's
        /// complement. For a sum of 0x1F4 the low byte 0xF4 gives 256 - 0xF4 = 0x0C.
        /// </summary>
        private bool CheckSumIsOk(ref byte[] arr, byte CheckSum)
        {
            byte SUM = 0;
            for (int i = 0; i < arr.Length - 1; i++)
            {
                SUM += arr[i];
            }
            SUM = (byte)(256 - SUM);

            if (SUM == CheckSum)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns pairs of hex digits into bytes, e.g. "1A2B" gives { 0x1A, 0x2B }. The result has
        /// destIndex leading zero bytes, sourceIndex counts bytes rather than characters, and odd
        /// lengths give null; non-hex characters make Convert.ToByte throw.
        /// </summary>
        public static byte[] ConvertHexStringToByteArray(int destIndex, string source, int sourceIndex)
        {
            if (source.Length % 2 != 0)
            {
                return null;
            }

            if (sourceIndex % 2 != 0)
            {
                return null;
            }

            if (source == null)
            {
                return null;
            }

            byte[] data = new byte[(source.Length / 2) + destIndex];

            for (int index = destIndex; index < data.Length; index++)
            {
                string byteValue = source.Substring(sourceIndex * 2, 2);
                data[index] = Convert.ToByte(byteValue, 16);
                sourceIndex++;
            }

            return data;
        }

        /// <summary>
        /// CRC-16 with start value 0xFFFF and the reflected polynomial 0xA001, as used by Modbus.
        /// It covers the first size - 2 bytes, leaving out the two trailing checksum bytes of a
        /// frame.
        /// </summary>
        private ushort Calculate_CRC16(ref byte[] arr, int size)
        {
            ushort crc = 0xFFFF;

            for (int byteIndex = 0; byteIndex < size - 2; byteIndex++)
            {
                crc ^= (ushort)arr[byteIndex];

                for (int bitIndex = 0; bitIndex < 8; bitIndex++)
                {
                    if ((crc & 1) == 1)
                    {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }

            return crc;
        }

        /// <summary>
        /// Serialises a page as command (7 bytes), address (4), count (2), data and CRC (2), all
        /// numbers in machine byte order; 8 in the size is 4 + 2 + 2. Data and WriteCmd must not be
        /// null.
        /// </summary>
        private byte[] GetBytesFromStruct(ref DataStruct str)
        {
            byte[] arr = new byte[str.Data.Length + 8 + cmd_write.Length];
            int i = 0;

            str.WriteCmd.CopyTo(arr, i);
            i += str.WriteCmd.Length;
            BitConverter.GetBytes(str.Address).CopyTo(arr, i);
            i += 4;
            BitConverter.GetBytes(str.CountBytes).CopyTo(arr, i);
            i += 2;
            str.Data.CopyTo(arr, i);
            i += str.Data.Length;
            BitConverter.GetBytes(str.CheckSum).CopyTo(arr, i);

            return arr;
        }

        /// <summary>
        /// Swaps the two bytes. A record address stored as 01 00 is read little-endian as 0x0001
        /// and swapped to 0x0100, its big-endian value.
        /// </summary>
        private ushort Swap_16(ushort val_in)
        {
            byte[] temp_buf = BitConverter.GetBytes(val_in);
            temp_buf[0] = (BitConverter.GetBytes(val_in))[1];
            temp_buf[1] = (BitConverter.GetBytes(val_in))[0];

            return BitConverter.ToUInt16(temp_buf, 0);
        }

        /// <summary>
        /// Lets the custom title bar drag the window.
        /// </summary>
        private void StackPanel_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        /// <summary>
        /// The port is closed, its polling stopped and the worker asked to cancel before the window
        /// closes.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Device.port.ClosePort();
            timerCheckComPort.Stop();
            timerWritingFlash.Stop();
            BgWorker_communication.CancelAsync();
            GC.Collect();
            Close();
        }

        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Saves the current path so that Continue can tell whether the firmware file changed
        /// before resuming. WriteFlash saves it too, when it reads the file.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            BgWorker_communication.CancelAsync();
            pathFirmware = tBoxFile.Text;
            SwitchMode(1);
        }

        /// <summary>
        /// Sends pages from PagesWrittenCounter on, waiting up to WaitRX(1000) for each reply. OK
        /// moves on; FAIL, CRC ERROR, other text or a read exception retries the same page until
        /// more than 3 errors in a row, and a missing reply until more than 2. The error count is
        /// shared by all kinds and reset by each OK.
        /// </summary>
        private void BgWorker_communication_DoWork(object? sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            int errCount = 0;

            for (int i = PagesWrittenCounter; i < pages_count; i++)
            {
                // Once cancel is asked, the remaining passes send nothing, so the loop drains fast
                // and the check after it reports Cancelled.
                if (BgWorker_communication.CancellationPending)
                {
                    e.Cancel = true;
                    continue;
                }

                byte[] arr = GetBytesFromStruct(ref WriteData[i]);
                int DataSize = WriteData[i].Data.Length + 8 + cmd_write.Length;

                Device.port.Transmit(arr, DataSize);

                // Example: FAIL, then two missing replies on the same page give errCount 3, which
                // ends the run as NoResponse.
                if (Device.port.WaitRX(1000))
                {
                    try
                    {
                        Device.port.ReadPort();
                        string str = Device.port.Buffer_str;

                        if (str.Contains(response_ok))
                        {
                            errCount = 0;
                            // This counter is also the resume point. It is left unchanged on
                            // failure and reset when a new write starts.
                            PagesWrittenCounter++;
                        }
                        else if (str.Contains(FAIL_str))
                        {
                            errCount++;

                            if (errCount > 3)
                            {
                                result = WritingResult.Failed;
                                return;
                            }
                            // Steps back so the loop's i++ repeats the same page.
                            i--;
                        }
                        else if (str.Contains(response_crc_err))
                        {
                            errCount++;

                            if (errCount > 3)
                            {
                                result = WritingResult.Failed;
                                return;
                            }
                            i--;
                        }
                        else
                        {
                            errCount++;

                            if (errCount > 3)
                            {
                                result = WritingResult.NoResponse;
                                return;
                            }
                            i--;
                        }
                    }
                    catch
                    {
                        errCount++;

                        if (errCount > 3)
                        {
                            result = WritingResult.NoResponse;
                            return;
                        }
                        i--;
                    }
                }
                else
                {
                    errCount++;
                    if (errCount > 2)
                    {
                        result = WritingResult.NoResponse;
                        return;
                    }
                    i--;
                }

                // Reports the number of pages handled through this one; after a retry i has been
                // stepped back, so the count does not rise.
                worker.ReportProgress(i + 1);
            }

            if (BgWorker_communication.CancellationPending)
            {
                result = WritingResult.Cancelled;
                return;
            }
            else
            {
                result = WritingResult.OK;
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns and acts on the result that DoWork stored in
        /// the shared field. A DoWork that threw, e.g. on a port that is gone, stored none, and
        /// counts as no response.
        /// </summary>
        private void BgWorker_communication_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            timerWritingFlash.Stop();
            SwitchMode(1);
            if (e.Error != null)
            {
                result = WritingResult.NoResponse;
            }

            // Failed and NoResponse leave PagesWrittenCounter as it is and enable Continue; only
            // OK resets it.
            switch (result)
            {
                case WritingResult.OK:
                    Result_Out(Device.OperationResult.Done);
                    // SecondsCounter 125 prints "2:05".
                    AppendText(richTextBoxOutput, "\rFirmware loaded in " + (SecondsCounter / 60).ToString() + ":" + (SecondsCounter % 60).ToString("00") + " minutes", color_PC);
                    AppendText(richTextBoxOutput, "\rMaking Flash CRC ...", color_PC);

                    // Only when the flash CRC command does not fail is the application started and
                    // the counter reset.
                    if (Device.SendCmd(cmd_make_flash_crc, 3000) == Device.OperationResult.Fail)
                    {
                        return;
                    }

                    Device.SendCmd(cmd_start_app);

                    // Auto-disconnect closes the port after the start command; errors while
                    // closing are ignored.
                    if (checkBoxAutodisconnect.IsChecked.Value)
                    {
                        try { Device.port.ClosePort(); SwitchMode(0); } catch { }
                    }

                    PagesWrittenCounter = 0;
                    btnContinue.IsEnabled = false;
                    break;
                case WritingResult.Failed:
                    Result_Out(Device.OperationResult.Fail);
                    AppendText(richTextBoxOutput, "\rError occured while writing flash", color_PC);
                    btnContinue.IsEnabled = true;
                    break;
                case WritingResult.NoResponse:
                    Result_Out(Device.OperationResult.Fail);
                    AppendText(richTextBoxOutput, "\rNo response from device", color_PC);
                    btnContinue.IsEnabled = true;
                    break;
                // A cancelled write resets the device and keeps Continue available from the last
                // acknowledged page.
                case WritingResult.Cancelled:
                    progressBarWriting.Value = 0;
                    Result_Out(Device.OperationResult.Cancelled);
                    Device.SendCmd(cmd_reset_mc);
                    btnContinue.IsEnabled = true;
                    break;
                default:
                    break;
            }

            SecondsCounter = 0;
            timerCheckComPort.Start();
        }

        /// <summary>
        /// Shows "n из N" and the percentage n * 100 / pages_count with integer division, e.g. 37
        /// of 150 gives 24.
        /// </summary>
        private void BgWorker_communication_ProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            labelPagesCount.Content = e.ProgressPercentage.ToString() + pages_counts_str;
            progressBarWriting.Value = (e.ProgressPercentage * 100) / pages_count;
        }

        /// <summary>
        /// Toggles the connection: opens the selected port and queries bootloader mode when closed,
        /// closes it when open. Polling starts only after a successful open.
        /// </summary>
        private async Task Connect()
        {
            timerCheckComPort.Stop();

            if (Device.port.Port.IsOpen == false)
            {
                if (cBoxPorts.SelectedItem == null)
                {
                    await MessageBoxManager
                    .GetMessageBoxStandard("", "Выберите порт", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterOwner)
                    .ShowWindowDialogAsync(this);
                    return;
                }

                portName = cBoxPorts.SelectedItem.ToString();

                try
                {
                    Device.port.OpenPort(portName, baudRate, parity, dataBits, stopBits, this);

                    if (Device.port.Port.IsOpen)
                    {
                        // SerialPort.ReadTimeout is in milliseconds, so reads give up after 3 ms.
                        Device.port.Port.ReadTimeout = 3;
                        SwitchMode(1);
                    }
                }
                catch (Exception ex)
                {
                    await MessageBoxManager
                    .GetMessageBoxStandard("", $"{ex.Message}", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterOwner)
                    .ShowWindowDialogAsync(this);
                    return;
                }

                // Only prints whether the device is in bootloader mode; the result does not change
                // the connection.
                BootloaderMode();
                timerCheckComPort.Start();
            }
            else
            {
                try
                {
                    Device.port.ClosePort();
                    SwitchMode(0);
                }
                catch { }
            }
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            Continue();
        }

        /// <summary>
        /// Resuming reuses WriteData and PagesWrittenCounter from the previous run, so it is
        /// allowed only when the file path still matches the one saved when that run started or
        /// Stop was pressed. No erase or re-parse is done.
        /// </summary>
        private async Task Continue()
        {
            if (pathFirmware == tBoxFile.Text)
            {
                timerCheckComPort.Stop();

                if (!BootloaderMode())
                {
                    timerCheckComPort.Start();
                    return;
                }

                AppendText(richTextBoxOutput, "\rWriting flash ... ", color_PC);
                SwitchMode(2);
                timerWritingFlash.Start();
                BgWorker_communication.RunWorkerAsync();
            }
            else
            {
                await MessageBoxManager
                .GetMessageBoxStandard("Внимание", "Путь к прошивке изменился продолжить запись не получится", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Warning, WindowStartupLocation.CenterOwner)
                .ShowWindowDialogAsync(this);
                SwitchMode(1);
            }
        }

        /// <summary>
        /// Sends #BLMODE? and returns true only when a reply within WaitRX(500) contains
        /// "Bootloader start", echoing that reply; otherwise prints that the mode is off.
        /// </summary>
        private bool BootloaderMode()
        {
            Device.SendCmd(cmd_mode);

            if (Device.port.WaitRX(500))
            {
                Device.port.ReadPort();
                string str = Device.port.Buffer_str;

                if (str.Contains("Bootloader start"))
                {
                    AppendText(richTextBoxOutput, Device.port.Buffer_str, color_MC);
                    return true;
                }
                else
                {
                    AppendText(richTextBoxOutput, BLOFF_str, color_PC);
                    return false;
                }
            }
            else
            {
                AppendText(richTextBoxOutput, BLOFF_str, color_PC);
                return false;
            }
        }

        /// <summary>
        /// Sends the reset only when the device confirms bootloader mode; polling is restarted in
        /// both cases.
        /// </summary>
        private void btnResetMC_Click(object sender, RoutedEventArgs e)
        {
            timerCheckComPort.Stop();

            if (!BootloaderMode())
            {
                timerCheckComPort.Start();
                return;
            }

            Device.SendCmd(cmd_reset_mc);

            timerCheckComPort.Start();
        }

        private void btnStartBootMode_Click(object sender, RoutedEventArgs e)
        {
            StartBootMode();
        }

        /// <summary>
        /// Asks the device to enter bootloader mode, unless it already reports being in it. Needs
        /// an open port and an address; a non-numeric address makes int.Parse throw and shows its
        /// message.
        /// </summary>
        private async Task StartBootMode()
        {
            if (Device.port.Port == null)
            {
                await MessageBoxManager
                .GetMessageBoxStandard("", "Порт закрыт", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterOwner)
                .ShowWindowDialogAsync(this);
                return;
            }
            if (Device.port.Port.IsOpen == false)
            {
                await MessageBoxManager
                .GetMessageBoxStandard("", "Порт закрыт", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterOwner)
                .ShowWindowDialogAsync(this);
                return;
            }

            timerCheckComPort.Stop();

            if (BootloaderMode())
            {
                timerCheckComPort.Start();
                return;
            }

            try
            {
                if (tBoxAddress.Text == "")
                {
                    await MessageBoxManager
                    .GetMessageBoxStandard("", "Введите адрес устройства", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterOwner)
                    .ShowWindowDialogAsync(this);
                    timerCheckComPort.Start();
                    return;
                }

                int dev_adr = int.Parse(tBoxAddress.Text);

                string tx_str;

                // 0 and 255 send the plain command; any other address is prefixed as typed, e.g.
                // "5" sends "#5#BOOTLMODE\r" and "05" sends "#05#BOOTLMODE\r".
                if (dev_adr == 0 || dev_adr == 255)
                {
                    tx_str = cmd_bootlmode;
                }
                else
                {
                    tx_str = "#" + tBoxAddress.Text + cmd_bootlmode;
                }

                Device.SendCmd(tx_str);
            }
            catch (Exception ex)
            {
                await MessageBoxManager
                    .GetMessageBoxStandard("", $"{ex.Message}", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterOwner)
                    .ShowWindowDialogAsync(this);
                timerCheckComPort.Start();
                return;
            }

            timerCheckComPort.Start();
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            richTextBoxOutput.Items.Clear();
            AppendText(richTextBoxOutput, "Очищено\rOutput:\r", color_PC);
            progressBarWriting.Value = 0;
            labelPagesCount.Content = "0";
        }

        private void btnReview_Click(object sender, RoutedEventArgs e)
        {
            OpenPO();
        }

        /// <summary>
        /// Lets the user pick one *.hex file and puts its local path in the file box.
        /// </summary>
        private async Task OpenPO()
        {
            var topLevel = TopLevel.GetTopLevel(this);

            // Start async operation to open the dialog.
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = @"C:\Projects\TestProjs\Test35_Project\bin\" + @"\prog2.bin",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Прошивка ПГ TELVIVAN-414") { Patterns = new[] { "*.hex" }, MimeTypes = new[] { "application/hex" } } }
            });

            if (files.Any())
            {
                tBoxFile.Text = files[0].Path.LocalPath;
            }
        }

        /// <summary>
        /// Rebuilds the port list from the system's port names each time the box is pressed, so
        /// clearing the items also drops the current selection.
        /// </summary>
        private void ComboBox_PointerPressed_1(object? sender, PointerPressedEventArgs e)
        {
            cBoxPorts.Items.Clear();

            foreach (string s in SerialPort.GetPortNames())
            {
                cBoxPorts.Items.Add(s);
            }
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            Connect();
        }

        /// <summary>
        /// Clears the hint text on first click so the user can type a path.
        /// </summary>
        private void TextBox_PointerPressed_2(object? sender, PointerPressedEventArgs e)
        {
            if (tBoxFile.Text == "Выберите файл и нажмите 'Запись'")
            {
                tBoxFile.Text = "";
            }
        }

        private void btnWriteFlash_Click(object sender, RoutedEventArgs e)
        {
            WriteFlash();
        }

        /// <summary>
        /// Runs the full write sequence: GetInfo, read and parse the file, save the path, reset the
        /// page counter, optionally erase flash with a limit of 2000, then start the worker. Each
        /// refusal returns to connected mode.
        /// </summary>
        private async Task WriteFlash()
        {
            if (Device.port.Port == null)
            {
                AppendText(richTextBoxOutput, "Port is closed", color_PC);
                return;
            }
            if (Device.port.Port.IsOpen == false)
            {
                AppendText(richTextBoxOutput, "Port is closed", color_PC);
                return;
            }

            // Polling stops here and is restarted by RunWorkerCompleted, and where the file is
            // refused.
            timerCheckComPort.Stop();

            SwitchMode(3);

            // GetInfo must run first, since CheckHexFile needs packsize, sectsize and app_addr
            // from it.
            if (!GetInfo())
            {
                SwitchMode(1);
                return;
            }

            AppendText(richTextBoxOutput, "\rChecking file... ", color_PC);

            string path = tBoxFile.Text;

            try
            {
                flash_data_str = File.ReadAllText(path);

                // Text that is not Intel HEX makes the parse throw, and it is refused here with the
                // message, as a file that cannot be read is.
                if (CheckHexFile() != 0)
                {
                    SwitchMode(1);
                    timerCheckComPort.Start();
                    return;
                }
            }
            catch (Exception ex)
            {
                await MessageBoxManager
                .GetMessageBoxStandard("", $"{ex.Message}", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterOwner)
                .ShowWindowDialogAsync(this);
                SwitchMode(1);
                timerCheckComPort.Start();
                Result_Out(Device.OperationResult.Fail);
                return;
            }

            // Saved only after a successful parse, so Continue matches the path of the data now in
            // WriteData.
            pathFirmware = path;
            PagesWrittenCounter = 0;

            // A parse that leaves fewer than two entries is refused, e.g. a file whose end record
            // falls within the first page leaves one entry.
            if (WriteData.Length < 2)
            {
                Result_Out(Device.OperationResult.Fail);
                SwitchMode(1);
                timerCheckComPort.Start();
                return;
            }

            // Erase is optional; without it the pages are written over the current flash contents.
            if (checkBoxEraseFlash.IsChecked.Value)
            {
                AppendText(richTextBoxOutput, "\rErasing flash ... ", color_PC);

                if (Device.SendCmd(cmd_erase_flash, 2000) == Device.OperationResult.Fail)
                {
                    SwitchMode(1);
                    return;
                }
            }

            AppendText(richTextBoxOutput, "\rWriting flash ... ", color_PC);
            SwitchMode(2);
            timerWritingFlash.Start();
            BgWorker_communication.RunWorkerAsync();
        }
    }
}
