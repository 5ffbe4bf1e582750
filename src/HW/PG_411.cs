using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Xml.Serialization;

namespace ConfiguratorPG411.HW
{
    /// <summary>
    /// Класс для чтения, записи, конвертирования и хранения параметров газоанализатора ПГ-411
    /// </summary>
    [XmlRoot("PG_411")]
    public class PG_411
    {
        #region Параметры

        // Регистры Modbus для чтения/записи данных
        const ushort RegAddr_DevID = 0x0000; // Идентификатор прибора
        const ushort RegAddr_SN_HI = 0x0001; // Серийный номер прибора
        const ushort RegAddr_SN_LO = 0x0002; // Серийный номер прибора
        const ushort RegAddr_Version = 0x0003; // Версия прошивки
        const ushort RegAddr_HW = 0x0003; // Версия HW
        const ushort RegAddr_BL = 0x0004; // Версия загрузчика
        const ushort RegAddr_FW = 0x0005; // Версия ПО
        const ushort RegAddr_MB = 0x0006; // Адрес в MODBUS сети
        const ushort RegAddr_Status = 0x0007; // Регистр состояния прибора
        const ushort RegAddr_Er = 0x0008; // Регистр ошибок
        const ushort RegAddr_Conc = 0x0009; // Измеренная концентрация
        const ushort RegAddr_Conc_Mg = 0x000A; // Массовая концентрация
        const ushort RegAddr_Conc_Calib = 0x000B; // Концентрация для корректировки
        const ushort RegAddr_Formula = 0x000C; // Формула
        const ushort RegAddr_EdIzm_Discret = 0x000F; // Битовая конфигурация единиц измерения и дискретности
        const ushort RegAddr_Molar = 0x0010; // Молярная масса
        const ushort RegAddr_Diap_Izm = 0x0011; // Диапазон измерений
        const ushort RegAddr_Dead_Zone = 0x0012; // Порог чувствительности
        const ushort RegAddr_porog1 = 0x0013; // Уставка порога 1
        const ushort RegAddr_porog2 = 0x0014; // Уставка порога 2
        const ushort RegAddr_porog3 = 0x0015; // Уставка порога 3
        const ushort RegAddr_ACP_0 = 0x0016; // ACP нуля
        const ushort RegAddr_ACP_D = 0x0017; // ACP диапазона
        const ushort RegAddr_ACP_T = 0x0018; // ACP текущий
        const ushort RegAddr_Temp = 0x0019; // Температура окружающей среды
        const ushort RegAddr_Coef_Corr_Temp = 0x001A; // Коэффициент корректировки темп.
        const ushort RegAddr_Moto_Hour = 0x001B; // Время наработки
        const ushort RegAddr_Date_HI = 0x001C; // Время
        const ushort RegAddr_Date_LO = 0x001D; // Время
        ushort RegAddr_Period_Archive = 0x0028; // Период записи в архив
        const ushort RegAddr_High = 0x0021; // Максимальная концентрация
        const ushort RegAddr_Stel = 0x0022; // Стел
        const ushort RegAddr_Twa = 0x0023; // TWA
        const ushort RegAddr_Day_Pover = 0x0024; // Время до переключения звука
        const ushort RegAddr_Count_Archive_HI = 0x0026; // Количество записей в архиве
        const ushort RegAddr_Count_Archive_LO = 0x0027; // Количество записей в архиве
        const ushort RegAddr_Voltage = 0x0029; // Напряжение
        const ushort RegAddr_EmkostAKB = 0x002A; // Емкость батареи
        const ushort RegAddr_Er_Calib = 0x002E; // Ошибка корректировки
        const ushort RegAddr_Hysteresis = 0x002F; // Гистерезис
        const ushort RegAddr_Unread_Archive_HI = 0x0030; // Количество непрочитанной истории
        const ushort RegAddr_Unread_Archive_LO = 0x0031; // Количество непрочитанной истории
        const ushort RegAddr_Temp1 = 0x0032; // Температура окружающей среды в точка
        const ushort RegAddr_Temp2 = 0x0033; // Температура окружающей среды в точка
        const ushort RegAddr_Temp3 = 0x0034; // Температура окружающей среды в точка
        const ushort RegAddr_Temp4 = 0x0035; // Температура окружающей среды в точка
        const ushort RegAddr_Temp5 = 0x0036; // Температура окружающей среды в точка
        const ushort RegAddr_Temp6 = 0x0037; // Температура окружающей среды в точка
        const ushort RegAddr_Temp7 = 0x0038; // Температура окружающей среды в точка
        const ushort RegAddr_Temp8 = 0x0039; // Температура окружающей среды в точка
        const ushort RegAddr_Vibro = 0x003A; // Вибро
        const ushort RegAddr_Reserv1 = 0x003B; // Резервный регистр
        const ushort RegAddr_Coef1 = 0x003C; // Коэффициент корректировки темп. в точке 
        const ushort RegAddr_Coef2 = 0x003D; // Коэффициент корректировки темп. в точке 
        const ushort RegAddr_Coef3 = 0x003E; // Коэффициент корректировки темп. в точке 
        const ushort RegAddr_Coef4 = 0x003F; // Коэффициент корректировки темп. в точке 
        const ushort RegAddr_Coef5 = 0x0040; // Коэффициент корректировки темп. в точке 
        const ushort RegAddr_Coef6 = 0x0041; // Коэффициент корректировки темп. в точке 
        const ushort RegAddr_Coef7 = 0x0042; // Коэффициент корректировки темп. в точке 
        const ushort RegAddr_Coef8 = 0x0043; // Коэффициент корректировки темп. в точке 
        const ushort RegAddr_Reserv2 = 0x0044; // Резервный регистр
        const ushort RegAddr_Reserv3 = 0x0045; // Резервный регистр
        const ushort RegAddr_Password = 0x0049; // Пароль
        const ushort RegAddr_Conc1 = 0x0057; // Ацп измерения
        const ushort RegAddr_Conc2 = 0x0058; // Ацп измерения
        const ushort RegAddr_Conc3 = 0x0059; // Ацп измерения
        const ushort RegAddr_Conc4 = 0x005A; // Ацп измерения
        const ushort RegAddr_Conc5 = 0x005B; // Ацп измерения
        const ushort RegAddr_Conc6 = 0x005C; // Ацп измерения
        const ushort RegAddr_Conc7 = 0x005D; // Ацп измерения
        const ushort RegAddr_Conc8 = 0x005E; // Ацп измерения
        const ushort RegAddr_ConcCoef1 = 0x005F; // ацп коэффициента темп в точке
        const ushort RegAddr_ConcCoef2 = 0x0060; // ацп коэффициента темп в точке
        const ushort RegAddr_ConcCoef3 = 0x0061; // ацп коэффициента темп в точке
        const ushort RegAddr_ConcCoef4 = 0x0062; // ацп коэффициента темп в точке
        const ushort RegAddr_ConcCoef5 = 0x0063; // ацп коэффициента темп в точке
        const ushort RegAddr_ConcCoef6 = 0x0064; // ацп коэффициента темп в точке
        const ushort RegAddr_ConcCoef7 = 0x0065; // ацп коэффициента темп в точке
        const ushort RegAddr_ConcCoef8 = 0x0066; // ацп коэффициента темп в точке
        ushort RegAddr_ProcentAKB = 40;    // Процент заряда батареи
        ushort RegAddr_Resource_ACP = 42;  // Непонятный регистр
        ushort RegAddr_Resource_Time = 43; // Время плохого сенсора
        const ushort RegAddr_WarmTime = 105;     // Время прогрева

        // Признак устройства
        [XmlIgnore]
        short ID = 1041;
        /// <summary>
        /// A shared buffer for all requests. ReadAll and ReadInput replace it with larger arrays,
        /// and WriteDeviceNumber and WriteDate copy their two words into it, so it never holds
        /// fewer than the 25 registers the writes use.
        /// </summary>
        [XmlIgnore]
        short[] response = new short[25];
        // Значение температуры
        [XmlArray("tempetatures"), XmlArrayItem("short")]
        public short[] tempetatures = new short[8];
        public ushort warmTime, moto_hours;
        // Значения коэффициентов
        [XmlArray("coef"), XmlArrayItem("unsignedShort")]
        public ushort[] coef = new ushort[8];
        [XmlArray("linear"), XmlArrayItem("unsignedShort")]
        public ushort[] linear = new ushort[8];
        [XmlArray("coefLinear"), XmlArrayItem("unsignedShort")]
        public ushort[] coefLinear = new ushort[8];
        public bool vibro;
        public string fullEmkostAKB, procentAKB;
        [XmlIgnore]
        public byte newSoft;
        public string voltage, molar;
        // Пароль на записи
        public ushort password;
        [XmlArray("version"), XmlArrayItem("string")]
        public string[] version = new string[3];
        // ошибка корректировки
        public string calibError;
        // Дата и время
        public System.DateTime dateTime;

        public string hysteresis;

        public string buffer;

        // Сообщения
        public string message;

        // Статусы и ошибки
        [XmlIgnore]
        private string[] status = new string[]
        {
            "Превышение порога",
            "Превышение порога 1",
            "Превышение порога 2",
            "Превышение порога 3",
            "Превышение диапазона",
            "Превышение концетрации STEL",
            "Превышение концетрации TWA",
            "Ошибка прибора",
            "Сервисный режим",
            "Нестабильные показания АЦП",
            "Дата/время не установлены",
            "Норма",
            "Норма",
            "Необходима поверка",
            "Звук выключен",
            "Прогрев сенсора"};
        [XmlIgnore]
        private string[] errors = new string[]
        {
            "Ошибка схемы измерения",
            "Некорректные корректировочные коэффициенты, выполните корректировку",
            "Ошибка корректировки",
            "Ошибка сенсора",
            "Ошибка микросхемы с архивом (Flash-память)",
            "Ошибка работы дисплея",
            "Ошибка АЦП",
            "Превышение диапазона измерений",
            "Прибор не настроен",
            "Резерв",
            "Резерв",
            "Резерв",
            "Резерв",
            "Резерв",
            "Резерв",
            "Резерв"};
        [XmlIgnore]
        private string[] calibErrors = new string[]
        {
            "корректировка не выполнена",                                                                                        //0
            "Ошибок не возникло",                                                         //1
            "Показания сенсора не стабилизировались",                                     //2
            "Подаваемая концентрация слишком мала",                                       //3
            "Ошибка при расчете коэффициентов",                                           //4
            "Сенсор неисправен либо отсутствует",                                         //5
            "Неисправна схема измерения",                                                 //6
            "Неисправен АЦП",                                                              //7
            "Слишком высокая концентрация при корректировке нуля"                         //8
                                               
        };
        // Порт
        [XmlIgnore]
        SerialPort serialPort = new SerialPort();
        public string portName;
        public Parity parity;
        // Параметры Modbus
        public byte modbus_address = 255;
        public int baudrate = 115200;
        public int databits = 8;
        public StopBits stopBits = StopBits.One;

        // Массив значений концентраций с поверкой
        [XmlArray("porogs"), XmlArrayItem("string")]
        public string[] porogs = new string[3];
        // Дискретность
        public byte discretnost;
        public string conc_calib, dead_zone, conc, concMg, formula, diap_izm, unit;
        public byte discret;
        public short temperature;
        public ushort day_pover, day_test, period_archive;
        public ushort coef_temp;
        public uint count_archive, count_unread_archive;
        [XmlArray("writeFormula"), XmlArrayItem("unsignedShort")]
        public ushort[] writeFormula = new ushort[3];
        [XmlArray("acp"), XmlArrayItem("short")]
        public short[] acp = new short[3];
        public uint device_number;
        #endregion

        #region Методы
        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public PG_411()
        {

        }
        /// <summary>
        /// Accepts both bool text ("True"/"False" → 1/0) and a number, so XML written with either
        /// form loads. Anything else becomes 0.
        /// </summary>
        [XmlElement("newSoft")]
        public string NewSoftXml
        {
            get
            {
                return newSoft.ToString();
            }
            set
            {
                // bool.TryParse ignores case and surrounding whitespace.
                if (bool.TryParse(value, out bool parsedBool))
                {
                    newSoft = (byte)(parsedBool ? 1 : 0); // true → 1, false → 0
                }
                else if (byte.TryParse(value, out byte parsedByte))
                {
                    newSoft = parsedByte; // Используем как есть
                }
                else
                {
                    newSoft = 0; // Дефолт, если не удалось преобразовать
                }
            }
        }

        /// <summary>
        /// Открыть порт
        /// </summary>
        /// <returns></returns>
        public bool OpenPort()
        {
            // The port settings here are fixed; the portName field is the only one used, and the
            // baudrate, parity and stop bits fields are ignored.
            return Modbus.Open(portName, 115200, 8, Parity.None, StopBits.One, false);
        }

        /// <summary>
        /// Takes over the connected device's identity from the instance this one replaces: the
        /// register map Identification chose for its firmware, the tier, the port and the Modbus
        /// address, which a configuration file must not change.
        /// </summary>
        public void KeepIdentity(PG_411 device)
        {
            RegAddr_Period_Archive = device.RegAddr_Period_Archive;
            RegAddr_Resource_ACP = device.RegAddr_Resource_ACP;
            RegAddr_Resource_Time = device.RegAddr_Resource_Time;
            newSoft = device.newSoft;
            portName = device.portName;
            modbus_address = device.modbus_address;
        }

        /// <summary>
        /// Закрыть порт
        /// </summary>
        public void ClosePort()
        {
            Modbus.Close();
        }


        /// <summary>
        /// Конвертировать вещественное число согласно модели датчика и дискретности
        /// </summary>
        /// <param name="data">Вещественное число</param>
        /// <param name="disc">Дискретность токущего прибора</param>
        /// <returns>Сконвертированное число</returns>
        private string ConvertReadWithDiscret(short data, byte disc)
        {
            // Unknown discreteness values give an empty string. The raw value is treated as
            // unsigned here, so 0xFFFF with disc 10 shows "6553.5".
            string tempStr = "";
            switch (disc)
            {
                case 1:
                    tempStr = Convert.ToString((ushort)data);
                    break;
                case 10:
                    tempStr = ((Convert.ToDouble((ushort)data)) / 10).ToString("F1", CultureInfo.InvariantCulture);
                    break;
                case 100:
                    tempStr = ((Convert.ToDouble((ushort)data)) / 100).ToString("F2", CultureInfo.InvariantCulture);
                    break;
            }

            return tempStr;
        }

        /// <summary>
        /// Конвертировать вещественное число согласно модели датчика и дискретности
        /// </summary>
        /// <param name="data">Вещественное число</param>
        /// <returns>Сконвертированное число</returns>
        private string ConvertReadWithDiscretPorogs(short data)
        {
            // Unlike ConvertReadWithDiscret, this uses the field discret and keeps the sign, so
            // thresholds can be negative. Example: -5 with discret 10 gives "-0.5".
            string tempStr = "";
            switch (discret)
            {
                case 1:
                    tempStr = Convert.ToString(data);
                    break;
                case 10:
                    tempStr = ((Convert.ToDouble(data)) / 10).ToString("F1", CultureInfo.InvariantCulture);
                    break;
                case 100:
                    tempStr = ((Convert.ToDouble(data)) / 100).ToString("F2", CultureInfo.InvariantCulture);
                    break;
            }

            return tempStr;
        }


        /// <summary>
        /// Перевести uint из 2х short
        /// </summary>
        /// <param name="resp1"></param>
        /// <param name="resp2"></param>
        /// <returns></returns>
        private uint ConvertUINT32(short resp1, short resp2)    //Перевести uint из 2х short
        {
            // Joins two 16-bit registers, high word first, into a uint. Casting through ushort
            // keeps negative shorts from sign-extending. Example: resp1 = 0x0001 and resp2 = -1
            // (0xFFFF) give 0x0001FFFF = 131071.
            uint[] tempUINT = new uint[2];
            tempUINT[0] = Convert.ToUInt32((ushort)resp1);
            tempUINT[1] = Convert.ToUInt32((ushort)resp2);
            tempUINT[0] = tempUINT[0] << 16;
            return tempUINT[0] + tempUINT[1];
        }

        /// <summary>
        /// Конвертировать из Int в строку версию
        /// </summary>
        /// <param name="resp1"></param>
        /// <param name="resp2"></param>
        /// <param name="resp3"></param>
        private void ConvertReadVersion(ushort resp1, ushort resp2, ushort resp3)
        {
            // A 0xFFFF in resp1 leaves tempStr[0] null, which VersionToString shows as absent, as
            // it shows "ffff". resp2 and resp3 are formatted without that check.
            string[] tempStr = new string[3];
            if (resp1 != 0xFFFF)
            {
                tempStr[0] = Convert.ToString(resp1, 16);
            }
            tempStr[1] = Convert.ToString(resp2, 16);
            tempStr[2] = Convert.ToString(resp3, 16);
            version[0] = VersionToString(tempStr[0]);
            version[1] = VersionToString(tempStr[1]);
            version[2] = VersionToString(tempStr[2]);
        }


        /// <summary>
        /// Turns a hex string of one 16-bit word into "v.HH.LL", where each byte is shown in
        /// decimal with at least two digits. Example: "413" is padded to "0413", giving bytes 0x04
        /// and 0x13 and the result "v.04.19". "ffff" or null gives "Отсутствует".
        /// </summary>
        private string VersionToString(string version)
        {
            if (version != null && version != "ffff")
            {
                string[] tempStr = new string[2];
                // Zeros are added up to four hex digits, so a value below 0x100 such as "9"
                // becomes "0009".
                while (version.Length < 4)
                {
                    version = "0" + version;
                }
                tempStr[0] = version.Remove(2, 2);
                tempStr[1] = version.Remove(0, 2);
                int HW = Int32.Parse(tempStr[0], System.Globalization.NumberStyles.HexNumber);
                tempStr[0] = HW.ToString();
                HW = Int32.Parse(tempStr[1], System.Globalization.NumberStyles.HexNumber);
                tempStr[1] = HW.ToString();
                if (tempStr[0].Length < 2)
                {
                    tempStr[0] = "0" + tempStr[0];
                }
                if (tempStr[1].Length < 2)
                {
                    tempStr[1] = "0" + tempStr[1];
                }
                version = "v." + tempStr[0] + "." + tempStr[1];
            }
            else
            {
                version = "Отсутствует";
            }
            return version;
        }
        /// <summary>
        /// Выбрать дискретность и ед.измерения согласно конфигурационному байту
        /// </summary>
        /// <param name="resp"></param>
        private void ConvertReadEdIzmAndDiscret(ushort resp, ref byte discr, ref string ed)
        {
            // Bits 0–1 of the configuration word give the discreteness and bits 4–5 give the unit.
            // Both bit patterns 10 and 11 map to 100, and 00 and 11 for the unit both map to
            // "мг/м³". ConvertWriteEdIzmAndDiscret writes 11 for "мг/м³", so a write followed by a
            // read gives the same unit back.
            BitArray chetArray = new BitArray(BitConverter.GetBytes(resp));
            if ((chetArray[0] == false) && (chetArray[1] == false))
            {
                discr = 1;
            }
            else if ((chetArray[0] == true) && (chetArray[1] == false))
            {
                discr = 10;
            }
            else
            {
                discr = 100;
            }

            if ((chetArray[5] == false) && (chetArray[4] == true))
                ed = "%об.д.";
            else if ((chetArray[5] == true) && (chetArray[4] == false))
                ed = "ppm";
            else
                ed = "мг/м³";
        }

        /// <summary>
        /// Перевести формулу для отображения
        /// </summary>
        /// <param name="resp1"></param>
        /// <param name="resp2"></param>
        /// <param name="resp3"></param>
        /// <param name="formul"></param>
        private void ConvertReadFormula(ushort resp1, ushort resp2, ushort resp3, ref string formul)
        {
            // Each register is split into its bytes in machine order (little-endian on the usual
            // platforms), so the low byte is the first character. The six bytes are joined and cut
            // at the first NUL. Example: 0x324F gives "O2" followed by NULs, and the result is
            // "O2".
            byte[] firstFormul = BitConverter.GetBytes(resp1);
            byte[] secondFormul = BitConverter.GetBytes(resp2);
            byte[] thirdFormul = BitConverter.GetBytes(resp3);
            formul = Encoding.ASCII.GetString(firstFormul) + Encoding.ASCII.GetString(secondFormul) + Encoding.ASCII.GetString(thirdFormul);
            string[] tempStr1 = formul.Split('\0');
            formul = tempStr1[0];
        }

        /// <summary>
        /// Identifies the device at modbus_address with up to three read attempts, pausing
        /// MainWindow.sleep between failures. Reads registers 0..5 from RegAddr_DevID, so
        /// response[3..5] hold the HW, BL and FW words. On success it also sets newSoft and
        /// switches the register map, so it must run before any read or write whose layout depends
        /// on newSoft.
        /// </summary>
        public bool Identification()
        {
            for (int i = 3; i > 0; i--)
            {
                if (Modbus.SendFc3(modbus_address, 3, RegAddr_DevID, 0x06, ref response))
                {
                    // A wrong device ID returns false at once without retrying, because the link
                    // itself is working and only the device type is wrong.
                    if (response[0] != ID)
                    {
                        message = "Вы подключили не ПГ-411";
                        return false;
                    }
                    ConvertReadVersion((ushort)response[3], (ushort)response[4], (ushort)response[5]);
                    // version[2] has the form "v.AA.BB", so Split('.')[1] is the major part and
                    // [2] the minor part. Example: FW word 0x0413 gives "v.04.19", which yields
                    // major 4, minor 19 and newSoft 5; a later major, such as 5.02, is above every
                    // 4.xx. If the firmware register reads 0xFFFF, version[2] is "Отсутствует",
                    // which has no parts, and the device is taken as the oldest firmware.
                    if (!version[2].Contains('.'))
                    {
                        newSoft = 0;
                    }
                    else if(((Convert.ToInt32(version[2].Split('.')[1]) > 4) | (Convert.ToInt32(version[2].Split('.')[1]) == 4) & (Convert.ToInt32(version[2].Split('.')[2]) >= 19)))
                    {
                        newSoft = 5;
                    }
                    else if (((Convert.ToInt32(version[2].Split('.')[1]) >= 4) & (Convert.ToInt32(version[2].Split('.')[2]) >= 18)))
                    {
                        newSoft = 4;
                    }
                    else if (((Convert.ToInt32(version[2].Split('.')[1]) >= 4) & (Convert.ToInt32(version[2].Split('.')[2]) >= 16)))
                    {
                        newSoft = 3;
                    }
                    else if (((Convert.ToInt32(version[2].Split('.')[1]) >= 4) ))
                    {
                        newSoft = 2;
                    }
                    else if ((Convert.ToInt32(version[2].Split('.')[1]) > 3) | (Convert.ToInt32(version[2].Split('.')[2]) > 7))
                    {
                        RegAddr_Period_Archive = 0x0025;
                        newSoft = 1;
                    }
                    else
                    {
                        newSoft = 0;
                    }
                    // Every firmware from tier 2 upward also uses 0x0025 for the archive period
                    // and 0x002B/0x002C for the resource registers. Since these fields are never
                    // reset, a later identification of an older device in the same instance keeps
                    // the moved addresses.
                    if (newSoft >= 2)
                    {
                        RegAddr_Period_Archive = 0x0025;
                        RegAddr_Resource_ACP = 0x002B;
                        RegAddr_Resource_Time = 0x002C;
                    }
                    return true;
                }
                System.Threading.Thread.Sleep(MainWindow.sleep);
            }
            message = "Не удалось подключить устройство.\n" +
                Modbus.message;
            return false;
        }

        public bool ReadWarmTime()
        {
            short[] temp=new short[1];
            if (Modbus.SendFc3(modbus_address, 3, RegAddr_WarmTime, 0x1,ref temp))
            {
                warmTime = (ushort)temp[0];
                return true;
            }
            return false;
        }
        public bool ReadVibro()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Vibro, 0x1, ref response))
            {
                // Vibration is taken as on when bit 2 of the Vibro register is set.
                vibro = (response[0] & 0x0004) != 0;
                return true;
            }
            return false;
        }
        public bool ReadFullEmkost()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_EmkostAKB, 0x1, ref response))
            {
                fullEmkostAKB = response[0].ToString();
                return true;
            }
            return false;
        }
        public bool ReadProcent()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_ProcentAKB, 0x1, ref response))
            {
                procentAKB = response[0].ToString();
                return true;
            }
            return false;
        }
        public bool ReadTempAndCoef()
        {
            // The 20 registers from RegAddr_Temp1 cover temperatures 0x32–0x39, then Vibro and
            // Reserv1, and then coefficients 0x3C–0x43. That is why the coefficients start at
            // index 10.
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Temp1, 20, ref response))
            {
                for (int i = 0; i < 8; i++)
                {
                    tempetatures[i] = response[i];
                    coef[i] = (ushort)response[i + 10];
                }
                return true;
            }

            return false;
        }
        public bool ReadLinear()
        {
            // 16 registers from 0x57: linear points at 0x57–0x5E, and coefficients at 0x5F–0x66
            // with index offset 8.
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Conc1, 0x10, ref response))
            {
                for (int i = 0; i < 8; i++)
                {
                    linear[i] = (ushort)response[i];
                    coefLinear[i] = (ushort)response[i + 8];
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать серийный номер устройства
        /// </summary>
        /// <returns></returns>
        public bool ReadDeviceNumber()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_SN_HI, 0x0002, ref response))
            {
                device_number = ConvertUINT32(response[0], response[1]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать версию устройства
        /// </summary>
        /// <returns></returns>
        public bool ReadVersion()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Version, 0x0003, ref response))
            {
                ConvertReadVersion((ushort)response[0], (ushort)response[1], (ushort)response[2]);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Интерпретировать integr статуса пришедший от ГАДа
        /// </summary>
        /// <param name="resp">Интовое значение статуса по Modbus</param>
        /// <param name="statusList"></param>
        public void ConvertReadStatus(ushort resp, ref string[] statusList)
        {
            // Each set bit i is mapped to status[i]. Entries for clear bits are not touched, so
            // statusList must hold at least 16 elements and must be cleared by the caller between
            // reads.
            if (resp != 0x00)
            {
                BitArray bitStatusFlag = new BitArray(BitConverter.GetBytes(resp));
                for (int i = 0; i < bitStatusFlag.Length; i++)
                {
                    if (bitStatusFlag[i])
                    {
                        statusList[i] = status[i];
                    }
                }
            }
        }

        /// <summary>
        /// Интерпретировать integr ошибки пришедший от ГАДа
        /// </summary>
        /// <param name="resp">Интовое значение ошибки по Modbus</param>
        /// <param name="errorList"></param>
        public void ConvertReadError(ushort resp, ref string[] errorList)
        {
            // Same bit-to-text mapping as status. When no error bits are set, only index 0 is
            // filled, with "Отсутствует".
            if (resp != 0x00)
            {
                BitArray bitErrorFlag = new BitArray(BitConverter.GetBytes(resp));
                for (int i = 0; i < bitErrorFlag.Length; i++)
                {
                    if (bitErrorFlag[i])
                    {
                        errorList[i] = errors[i];
                    }
                }

            }
            else
            {
                errorList[0] = "Отсутствуют";
            }
        }

        /// <summary>
        /// Считать состояние
        /// </summary>
        /// <returns></returns>
        public bool ReadStatus(ref string[] statusList)
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Status, 0x0001, ref response))
            {
                //Интерпретируем состояние
                ConvertReadStatus((ushort)response[0], ref statusList);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать ошибки
        /// </summary>
        /// <returns></returns>
        public bool ReadError(ref string[] errorList)
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Er, 0x0001, ref response))
            {
                //Интерпретируем ошибки
                ConvertReadError((ushort)response[0], ref errorList);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать концентрацию
        /// </summary>
        /// <returns></returns>
        public bool ReadConc()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Conc, 0x0002, ref response))
            {
                conc = ConvertReadWithDiscret(response[0], discret);
                concMg = ConvertReadWithDiscret(response[1], discret);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать массовую концентрацию
        /// </summary>
        /// <returns></returns>
        public bool ReadConcMg()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Conc_Mg, 0x0001, ref response))
            {
                concMg = ConvertReadWithDiscret(response[0], discret);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать концентрацию из регистра корректировки
        /// </summary>
        /// <returns></returns>
        public bool ReadCalibConc()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Conc_Calib, 0x0001, ref response))
            {
                conc_calib = ConvertReadWithDiscret(response[0], discret);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать заводские настройки уставок
        /// </summary>
        /// <returns></returns>
        public bool ReadPorog()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_porog1, 3, ref response))
            {
                porogs[0] = ConvertReadWithDiscretPorogs(response[0]);
                porogs[1] = ConvertReadWithDiscretPorogs(response[1]);
                porogs[2] = ConvertReadWithDiscretPorogs(response[2]);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Счиать время до переключения звука
        /// </summary>
        /// <returns></returns>
        public bool ReadDayPover()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Day_Pover, 0x1, ref response))
            {
                day_pover = (ushort)response[0];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать АЦПТы
        /// </summary>
        /// <returns></returns>
        public bool ReadACP()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_ACP_0, 3, ref response))
            {
                acp[0] = response[0];
                acp[1] = response[1];
                acp[2] = response[2];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать диапазон измерений
        /// </summary>
        /// <returns></returns>
        public bool ReadDiap()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Diap_Izm, 0x0001, ref response))
            {
                diap_izm = ConvertReadWithDiscret(response[0], discret);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать температуру
        /// </summary>
        /// <returns></returns>
        public bool ReadTemperature()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Temp, 0x0001, ref response))
            {
                temperature = response[0];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать конфигурационный байт единиц и дискретности
        /// </summary>
        /// <returns></returns>
        public bool ReadEdIzmAndDiscret()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_EdIzm_Discret, 0x0001, ref response))
            {
                ConvertReadEdIzmAndDiscret((ushort)response[0], ref discret, ref unit);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать период записи архива
        /// </summary>
        /// <returns></returns>
        public bool ReadPeriodArchive()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Period_Archive, 0x0001, ref response))
            {
                period_archive = (ushort)response[0];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать время наработки
        /// </summary>
        /// <returns></returns>
        public bool ReadMotoHours()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Moto_Hour, 0x0001, ref response))
            {
                moto_hours = (ushort)response[0];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать время
        /// </summary>
        /// <returns></returns>
        public bool ReadDate()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Date_HI, 0x002, ref response))
            {
                // The device time is a 32-bit count of seconds from 1970-01-01. The high word
                // comes first, and the time zone is not adjusted.
                ulong seconds = ConvertUINT32(response[0], response[1]);
                dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(seconds);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать коэффициент температурной компенсации
        /// </summary>
        /// <returns></returns>
        public bool ReadCoefTemp()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Coef_Corr_Temp, 0x0001, ref response))
            {
                coef_temp = (ushort)response[0];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать количество записей в архиве
        /// </summary>
        /// <returns></returns>
        public bool ReadCountArchive()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Count_Archive_HI, 0x0002, ref response))
            {
                count_archive = ConvertUINT32(response[0], response[1]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать количество непрочитанных записей в архиве
        /// </summary>
        /// <returns></returns>
        public bool ReadCountUnreadArchive()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Unread_Archive_HI, 0x0002, ref response))
            {
                count_unread_archive = ConvertUINT32(response[0], response[1]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать порог чувствительности
        /// </summary>
        /// <returns></returns>
        public bool ReadDeadZone()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Dead_Zone, 0x0001, ref response))
            {
                dead_zone = ConvertReadWithDiscret(response[0], discret);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать формулу
        /// </summary>
        /// <returns></returns>
        public bool ReadFormula()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Formula, 0x0003, ref response))
            {
                ConvertReadFormula((ushort)response[0], (ushort)response[1], (ushort)response[2], ref formula);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать напряжение
        /// </summary>
        /// <returns></returns>
        public bool ReadVoltage()
        {
            
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Voltage, 0x1, ref response))
            {
                // Voltage units depend on the firmware: tenths when newSoft > 0, otherwise
                // thousandths.
                if (newSoft > 0)
                {
                    voltage = (Convert.ToDouble(response[0]) / 10).ToString();
                }
                else
                {
                    voltage = (Convert.ToDouble(response[0]) / 1000).ToString();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать ресурс
        /// </summary>
        /// <returns></returns>
        public bool ReadResurs()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Resource_ACP, 0x2, ref response))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать конфигурацию прибора
        /// </summary>
        /// <returns></returns>
        public bool ReadConfiguration()
        {
            // The 13 registers from 0x0B are, in order: calibration concentration, three formula
            // registers, the configuration word, molar mass, range, dead zone, three thresholds,
            // ADC zero and ADC span. WriteConfiguration writes the same order. The configuration
            // word at index 4 is decoded first, so the scaled values use this discreteness.
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Conc_Calib, 0x000D, ref response))
            {
                ConvertReadEdIzmAndDiscret((ushort)response[4], ref discret, ref unit);
                conc_calib = ConvertReadWithDiscret(response[0], discret);
                ConvertReadFormula((ushort)response[1], (ushort)response[2], (ushort)response[3], ref formula);
                molar = ConvertReadWithDiscret(response[5], 100);
                diap_izm = ConvertReadWithDiscret(response[6], discret);
                dead_zone = ConvertReadWithDiscret(response[7], discret);
                porogs[0] = ConvertReadWithDiscretPorogs(response[8]);
                porogs[1] = ConvertReadWithDiscretPorogs(response[9]);
                porogs[2] = ConvertReadWithDiscretPorogs(response[10]);
                acp[0] = response[11];
                acp[1] = response[12];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать информацию о приборе
        /// </summary>
        /// <returns></returns>
        public bool ReadInformation()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_SN_HI, 0x0005, ref response))
            {
                device_number = ConvertUINT32(response[0], response[1]);
                ConvertReadVersion((ushort)response[2], (ushort)response[3], (ushort)response[4]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать все данные разом. Рекомендуется для первоначальной отрисовки интерфейса
        /// </summary>
        /// <returns></returns>
        public bool ReadAll(ref string[] statusList, ref string[] errorList)
        {
            //Массив ответа формируем на 49 регистров
            response = new short[50];
            //Если пришел положительный ответ
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_SN_HI, 0x0031, ref response))
            {
                //Парсим данные в нужные форматы и записываем в поля структуры
                device_number = ConvertUINT32(response[0], response[1]);
                ConvertReadVersion((ushort)response[2], (ushort)response[3], (ushort)response[4]);
                ConvertReadStatus((ushort)response[6], ref statusList);
                ConvertReadError((ushort)response[7], ref errorList);
                // The configuration word is decoded before the scaled values below, so they use
                // this device's discreteness rather than the previous one.
                ConvertReadEdIzmAndDiscret((ushort)response[14], ref discret, ref unit);
                conc = ConvertReadWithDiscret(response[8], discret);
                concMg = ConvertReadWithDiscret(response[9], discret);
                conc_calib = ConvertReadWithDiscret(response[10], discret);
                ConvertReadFormula((ushort)response[11], (ushort)response[12], (ushort)response[13], ref formula);
                molar = ConvertReadWithDiscret(response[15], 100);
                diap_izm = ConvertReadWithDiscret(response[16], discret);
                dead_zone = ConvertReadWithDiscret(response[17], discret);
                porogs[0] = ConvertReadWithDiscretPorogs(response[18]);
                porogs[1] = ConvertReadWithDiscretPorogs(response[19]);
                porogs[2] = ConvertReadWithDiscretPorogs(response[20]);
                acp[0] = response[21];
                acp[1] = response[22];
                acp[2] = response[23];
                temperature = response[24];
                coef_temp = (ushort)response[25];
                moto_hours = (ushort)response[26];
                ulong seconds = ConvertUINT32(response[27], response[28]);
                dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(seconds);
                day_pover = (ushort)response[35];
                // The layout of 0x25–0x28 depends on the firmware. Newer firmware has the period
                // at 0x25 and the battery percentage at 0x28. Older firmware has the period at
                // 0x28. Voltage is in tenths when newSoft > 0 and in thousandths otherwise.
                if(newSoft > 0)
                {
                    period_archive = (ushort)response[36];
                    count_archive = ConvertUINT32(response[37], response[38]);
                    procentAKB = response[39].ToString();
                    voltage = (Convert.ToDouble(response[40]) / 10).ToString();
                }
                else
                {
                    count_archive = ConvertUINT32(response[37], response[38]);
                    period_archive = (ushort)response[39];
                    voltage = (Convert.ToDouble(response[40]) / 1000).ToString();
                }
                fullEmkostAKB = response[41].ToString();
                // response[46] and [47..48] are the hysteresis (0x2F) and the 32-bit unread
                // counter (0x30–0x31).
                hysteresis = ConvertReadWithDiscret(response[46], discret);
                count_unread_archive = ConvertUINT32(response[47], response[48]);

                System.Threading.Thread.Sleep(MainWindow.sleep);
                // 24 registers from 0x32 reach 0x49, so response[23] is the password next to the
                // temperature and coefficient blocks.
                if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Temp1, 24, ref response))
                {
                    for (int i = 0; i < 8; i++)
                    {
                        tempetatures[i] = response[i];
                        coef[i] = (ushort)response[i + 10];
                    }
                    password = (ushort)response[23];
                }
                else
                {
                    return false;
                }
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (newSoft > 0)
                {
                    if (!ReadLinear())
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать входные регистры
        /// </summary>
        /// <returns></returns>
        public bool ReadInput(ref string[] statusList, ref string[] errorList)
        {
            //Массив ответа формируем на 35 регистров
            response = new short[0x23];
            //Если пришел положительный ответ
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Status, 0x23, ref response))
            {
                // The 35 registers from 0x07 cover 0x07..0x29. The index is address − 7; for
                // example, 0x18 (current ADC) is index 17 and 0x29 (voltage) is 34.
                ConvertReadStatus((ushort)response[0], ref statusList);
                ConvertReadError((ushort)response[1], ref errorList);
                conc = ConvertReadWithDiscret(response[2], discret);
                concMg = ConvertReadWithDiscret(response[3], discret);
                acp[2] = response[17];
                temperature = response[18];
                ulong seconds = ConvertUINT32(response[21], response[22]);
                dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(seconds);
                if (newSoft > 0)
                {
                    procentAKB = response[33].ToString();
                    voltage = (Convert.ToDouble(response[34]) / 10).ToString();
                }
                else
                {
                    voltage = (Convert.ToDouble(response[34]) / 1000).ToString();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Считать пароль
        /// </summary>
        /// <returns></returns>
        public bool ReadPassword()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Password, 1, ref response))
            {
                //Парсим данные в нужные форматы и записываем в поля структуры
                password = (ushort)response[0];
                return true;
            }
            return false;

        }
        /// <summary>
        /// Считать Гистерезис
        /// </summary>
        /// <returns></returns>
        public bool ReadHysteresis()
        {
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Hysteresis, 0x1, ref response))
            {
                hysteresis = ConvertReadWithDiscret(response[0], discret);
                return true;
            }
            return false;

        }
        /// <summary>
        /// Конвертировать строку в три uint регистра
        /// </summary>
        /// <param name="str">Строка для контвертации</param>
        private void ConvertWriteFormula(string str)
        {
            // This is the reverse of ConvertReadFormula: a pair of characters goes into one
            // register with the first character in the low byte. Example: "O2" gives DB16 =
            // {"4F","32","0",...} and writeFormula[0] = 0x324F. The three registers hold six
            // ASCII bytes, so a longer string is cut to its first six.
            byte[] tempStr = Encoding.ASCII.GetBytes(str);
            string[] DB16 = { "0", "0", "0", "0", "0", "0" };
            for (int i = 0; i < tempStr.Length && i < DB16.Length; i++)
                DB16[i] = tempStr[i].ToString("X");
            // For a byte below 0x10, "X" gives a single hex digit, so this concatenation shifts
            // the pair. For example, 0x05 and 0x4F give "4F5" = 0x4F5 rather than 0x4F05. Bytes in
            // the printable ASCII range are two digits long.
            writeFormula[0] = Convert.ToUInt16(Convert.ToInt32(DB16[1] + DB16[0], 16));
            writeFormula[1] = Convert.ToUInt16(Convert.ToInt32(DB16[3] + DB16[2], 16));
            writeFormula[2] = Convert.ToUInt16(Convert.ToInt32(DB16[5] + DB16[4], 16));

        }

        /// <summary>
        /// Конвертировать double в интовое представление для записи в регистры
        /// </summary>
        /// <param name="data">Входническое значение</param>
        /// <param name="disc">Дискретность прибора</param>
        /// <returns></returns>
        private short ConvertWriteWithDiscret(string data, byte disc)
        {
            // Scales by the field discret; the disc parameter is not used here. A comma is
            // accepted as the decimal separator. The product is rounded, as in WriteMolar, and the
            // cast to short wraps a value above 32767 into the register's 16 bits. Example: "2,30"
            // with discret 100 gives 230.
            return (short)Convert.ToInt32(Convert.ToDouble(data.Replace(',', '.'), CultureInfo.InvariantCulture) * discret);
        }

        /// <summary>
        /// Конвертировать серийный номер в два short для записи
        /// </summary>
        /// <returns></returns>
        private short[] ConvertWriteDeviceNumber()
        {
            // Splits device_number into words in the order ConvertUINT32 expects: tempInt[0] holds
            // the high word and tempInt[1] the low word. On a little-endian platform, offset 2 of
            // the bytes is the high half.
            short[] tempInt = new short[2];
            byte[] tempRx = BitConverter.GetBytes(device_number);
            tempInt[1] = BitConverter.ToInt16(tempRx, 0);
            tempInt[0] = BitConverter.ToInt16(tempRx, 2);
            return tempInt;
        }

        /// <summary>
        /// Конвертировать дискретность и ед.измерения в конфиг. байт
        /// </summary>
        /// <returns></returns>
        private short ConvertWriteEdIzmAndDiscret(ref byte discr, ref string ed)
        {
            // The result is exactly the register the reader decodes: bits 0–1 for discreteness and
            // 4–5 for the unit, with all other bits zero. A discreteness or unit outside the cases
            // leaves its bits at zero. On read-back, unit bits 00 come back as "мг/м³".
            short temp = 0;
            BitArray chetArray = new BitArray(16);
            chetArray[2] = false;
            chetArray[3] = false;
            chetArray[6] = false;
            chetArray[7] = false;
            switch (discr)
            {
                case 1:
                    chetArray[1] = false;
                    chetArray[0] = false;
                    break;
                case 10:
                    chetArray[1] = false;
                    chetArray[0] = true;
                    break;
                case 100:
                    chetArray[1] = true;
                    chetArray[0] = false;
                    break;
            }
            switch (ed)
            {
                case "%об.д.":
                    chetArray[5] = false;
                    chetArray[4] = true;
                    break;
                case "ppm":
                    chetArray[5] = true;
                    chetArray[4] = false;
                    break;
                case "мг/м³":
                    chetArray[5] = true;
                    chetArray[4] = true;
                    break;
            }
            for (int i = 0; i < 16; i++)
                if (chetArray[i] == true)
                    temp |= (short)(1 << i);
            return temp;
        }
        /// <summary>
        /// Конвертировать время в два short регистра для записи
        /// </summary>
        /// <returns></returns>
        private short[] ConvertWriteDate()
        {
            short[] tempRx = new short[2];
            // Gives seconds since 1970-01-01 with dateTime taken as-is and no time zone
            // conversion. ReadDate reverses this. The result is split with the high word first.
            byte[] tempArray = BitConverter.GetBytes((uint)dateTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);

            tempRx[1] = BitConverter.ToInt16(tempArray, 0);
            tempRx[0] = BitConverter.ToInt16(tempArray, 2);
            return tempRx;
        }
        /// <summary>
        /// The device reports the calibration result as a code. Both 32 and 48 mean success
        /// ("Ошибок не возникло"), and WriteCalib treats only those two as success. Note that 34
        /// maps to entry 8, and any unlisted code gives a generic message.
        /// </summary>
        private string ConvertCalibErr(short num)
        {
            switch (num)
            {
                case 0:
                    return calibErrors[0];
                case 32:
                    return calibErrors[1];
                case 33:
                    return calibErrors[2];
                case 34:
                    return calibErrors[8];
                case 36:
                    return calibErrors[5];
                case 37:
                    return calibErrors[6];
                case 38:
                    return calibErrors[7];
                case 48:
                    return calibErrors[1];
                case 49:
                    return calibErrors[2];
                case 50:
                    return calibErrors[3];
                case 51:
                    return calibErrors[4];
                case 52:
                    return calibErrors[5];
                case 53:
                    return calibErrors[6];
                case 54:
                    return calibErrors[7];
                default:
                    return "Непредвиденная ошибка";
            }
        }
        public bool WriteWarmTime()
        {
            // The warm-up time, archive period and date are written only after entering service
            // mode. The pause gives the device time to switch before the write.
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (Modbus.SendFc6(modbus_address, RegAddr_WarmTime, (short)warmTime))
                    return true;
            }
            return false;
        }
        public bool WriteEmkost()
        {
            // Convert.ToInt16 throws if the text is not an integer or is outside the short range.
            response[0] = Convert.ToInt16(fullEmkostAKB);
            if (Modbus.SendFc6(modbus_address, RegAddr_EmkostAKB, response[0]))
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Записать Гистерезис
        /// </summary>
        /// <returns></returns>
        public bool WriteHysteresis()
        {
            response[0] = ConvertWriteWithDiscret(hysteresis, discret);
            if (Modbus.SendFc6(modbus_address, RegAddr_Hysteresis, response[0]))
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Записать пароль
        /// </summary>
        /// <returns></returns>
        public bool WritePassword()
        {
            response[0] = (short)password;
            if (Modbus.SendFc6(modbus_address, RegAddr_Password, response[0]))
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Записать период до включения звука
        /// </summary>
        /// <returns></returns>
        public bool WriteDayPover()
        {
            response[0] = (short)day_pover;
            if (Modbus.SendFc6(modbus_address, RegAddr_Day_Pover, response[0]))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Запись коэффициента температурной компенсации
        /// </summary>
        /// <returns></returns>
        public bool WriteCoefTemp()
        {
            for(int i=0;i<8;i++)
                response[i] = tempetatures[i];

            // The eight values go to RegAddr_Temp1..Temp8.
            if (Modbus.SendFc16(modbus_address, RegAddr_Temp1, 0x8, response))
            {
                for (int i = 0; i < 8; i++)
                    response[i] = (short)coef[i];
                // Temperatures and coefficients lie in two separate blocks of eight (0x32 and
                // 0x3C), so they are written in two requests, and the second is sent only if the
                // first succeeds.
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (Modbus.SendFc16(modbus_address, RegAddr_Coef1, 0x8, response))
                    return true;
            }
            return false;
        }
        public bool WriteLinear()
        {
            for (int i = 0; i < 8; i++)
            {
                response[i] = (short)linear[i];
                response[i+8] = (short)coefLinear[i];
            }
            if (Modbus.SendFc16(modbus_address, RegAddr_Conc1, 0x10, response))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Запись серийного номера
        /// </summary>
        /// <returns></returns>
        public bool WriteDeviceNumber()
        {
            ConvertWriteDeviceNumber().CopyTo(response, 0);
            if (Modbus.SendFc16(modbus_address, RegAddr_SN_HI, 0x0002, response))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Провести корректировку
        /// </summary>
        /// <param name="value">Концентрация для корректировки</param>
        /// <param name="serviceMode">Сервисный режим</param>
        public bool WriteCalib(string value, bool serviceMode)
        {
            // Writing the concentration to RegAddr_Conc starts the calibration on the device. The
            // result of the send is ignored, because success is read back from RegAddr_Er_Calib
            // after the pause.
            Modbus.SendFc6(modbus_address, RegAddr_Conc, ConvertWriteWithDiscret(value, discret));

            //Проверяем корректировку
            System.Threading.Thread.Sleep(MainWindow.sleep);
            if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Er_Calib, 0x1, ref response))
            {
                if (response[0] == 32 || response[0] == 48)
                    return true;
                if (!serviceMode)
                {
                    calibError = ConvertCalibErr(response[0]);
                    return false;
                }
                else
                {
                    //Если ошибка 
                    if (formula != "O2" && value != "0")
                    {
                        System.Threading.Thread.Sleep(MainWindow.sleep);
                        conc_calib = value;
                        if (!WriteConcCalib())
                        {
                            calibError = "Не удалось изменить АЦП";
                            return false;
                        }
                    }
                    // Recomputes the span ADC from the zero ADC acp[0] and the current ADC acp[2],
                    // both from a previous read. KKt = (acp[2] − acp[0]) · diap_izm / conc_calib.
                    // Example: 1200 − 200 = 1000, range 100 and gas 50 give acp[1] = 2000. A zero
                    // conc_calib makes the division infinite, and the cast to short then goes out
                    // of range.
                    double KKt = acp[2] - acp[0];
                    if (formula != "O2" && value != "0")
                    {
                        KKt = (KKt * double.Parse(diap_izm.Replace(',', '.'), CultureInfo.InvariantCulture) / double.Parse(conc_calib.Replace(',', '.'), CultureInfo.InvariantCulture));
                        acp[1] = (short)KKt;
                    }
                    else
                    {
                        // A zero point, or any point for O2, takes the current ADC as the new
                        // zero.
                        acp[0] = acp[2];
                    }
                    System.Threading.Thread.Sleep(MainWindow.sleep);
                    if (formula != "O2" && value != "0" ? WriteACPDiap() : WriteACP0())
                    {
                        System.Threading.Thread.Sleep(MainWindow.sleep);
                        // The calibration is repeated with the corrected ADC and then checked
                        // against the same success codes 32 and 48.
                        Modbus.SendFc6(modbus_address, RegAddr_Conc, ConvertWriteWithDiscret(value, discret));
                        System.Threading.Thread.Sleep(MainWindow.sleep);
                        if (Modbus.SendFc3(modbus_address, 0x03, RegAddr_Er_Calib, 0x1, ref response))
                        {
                            if (response[0] == 32 || response[0] == 48)
                            {
                                return true;
                            }
                            else
                                calibError = ConvertCalibErr(response[0]);
                        }
                    }
                    else
                        calibError = "Не удалось записать измененные АЦП";
                    return false;
                }
            }
            else
            {
                return false;
            }
            
        }

        /// <summary>
        /// Записать концентрацию корректировки
        /// </summary>
        /// <returns></returns>
        public bool WriteConcCalib()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Conc_Calib, ConvertWriteWithDiscret(conc_calib, discret)))
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Записать молярную массу
        /// </summary>
        /// <returns></returns>
        public bool WriteMolar()
        {

            // Molar mass is kept in hundredths. Convert.ToInt16 rounds, unlike the truncating cast
            // in ConvertWriteWithDiscret. A value above 327.67 throws OverflowException.
            if (Modbus.SendFc6(modbus_address, RegAddr_Molar, Convert.ToInt16(double.Parse(molar.Replace(',', '.'), CultureInfo.InvariantCulture) * 100)))
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Записать заводские настройки уставок
        /// </summary>
        /// <returns></returns>
        public bool WritePorog()
        {
            response[0] = ConvertWriteWithDiscret(porogs[0], discret);
            response[1] = ConvertWriteWithDiscret(porogs[1], discret);
            response[2] = ConvertWriteWithDiscret(porogs[2], discret);
            if (Modbus.SendFc16(modbus_address, RegAddr_porog1, 0x0003, response))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Записать уставку 1
        /// </summary>
        /// <returns></returns>
        public bool WritePorog1()
        {
            response[0] = ConvertWriteWithDiscret(porogs[0], discret);
            if (Modbus.SendFc16(modbus_address, RegAddr_porog1, 0x0001, response))
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Записать уставку 2
        /// </summary>
        /// <returns></returns>
        public bool WritePorog2()
        {
            response[0] = ConvertWriteWithDiscret(porogs[1], discret);
            if (Modbus.SendFc16(modbus_address, RegAddr_porog2, 0x0001, response))
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Записать уставку 3
        /// </summary>
        /// <returns></returns>
        public bool WritePorog3()
        {
            response[0] = ConvertWriteWithDiscret(porogs[2], discret);
            if (Modbus.SendFc16(modbus_address, RegAddr_porog3, 0x0001, response))
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Записать диапазон измерений
        /// </summary>
        /// <returns></returns>
        public bool WriteDiap()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Diap_Izm, ConvertWriteWithDiscret(diap_izm, discret)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Записать единицы измерения и дисртетность
        /// </summary>
        /// <returns></returns>
        public bool WriteEdIzmAndDiscret()
        {
            response[0] = ConvertWriteEdIzmAndDiscret(ref discret, ref unit);
            response[1] = Convert.ToInt16(double.Parse(molar.Replace(',', '.'), CultureInfo.InvariantCulture) * 100);
            response[2] = ConvertWriteWithDiscret(diap_izm, discret);
            response[3] = ConvertWriteWithDiscret(dead_zone, discret);
            response[4] = ConvertWriteWithDiscret(porogs[0], discret);
            response[5] = ConvertWriteWithDiscret(porogs[1], discret);
            response[6] = ConvertWriteWithDiscret(porogs[2], discret);
            // Seven registers from 0x0F: configuration word, molar mass, range, dead zone and
            // three thresholds. The configuration word does not change discret, so the values are
            // scaled with the current discret.
            if (Modbus.SendFc16(modbus_address, RegAddr_EdIzm_Discret, 0x0007, response))
            {
                return true;
            }
            return false;
        }

       

        /// <summary>
        /// Записать период записи архива
        /// </summary>
        /// <returns></returns>
        public bool WritePeriodArchive()
        {
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (Modbus.SendFc6(modbus_address, RegAddr_Period_Archive, (short)period_archive))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Записать дату
        /// </summary>
        /// <returns></returns>
        public bool WriteDate()
        {
            // The date is written in service mode, then SaveDT stores it, and after that the
            // device leaves service mode. If any step fails, the device is left in service mode.
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                ConvertWriteDate().CopyTo(response, 0);
                if (Modbus.SendFc16(modbus_address, RegAddr_Date_HI, 0x0002, response))
                {
                    System.Threading.Thread.Sleep(MainWindow.sleep);
                    if (SaveDT())
                    {
                        System.Threading.Thread.Sleep(MainWindow.sleep);
                        ExitService();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Записать адрес в MODBUS сети
        /// </summary>
        /// <returns></returns>
        public bool WriteModbus()
        {
            // Writes modbus_address to register 0x06 through address 255, which the device answers
            // whatever its own address, so modbus_address is the new address to use.
            if (Modbus.SendFc6(255, RegAddr_MB, modbus_address))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Записать конфигурационный байт температурной коррекции
        /// </summary>
        /// <returns></returns>
        public bool WriteCoef()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Coef_Corr_Temp, (short)coef_temp))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Записать порог чувствительности
        /// </summary>
        /// <returns></returns>
        public bool WriteDeadZone()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Dead_Zone, ConvertWriteWithDiscret(dead_zone, discret)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Записать формулу
        /// </summary>
        /// <returns></returns>
        public bool WriteFormula()
        {
            ConvertWriteFormula(formula);
            response[0] = Convert.ToInt16(writeFormula[0]);
            response[1] = Convert.ToInt16(writeFormula[1]);
            response[2] = Convert.ToInt16(writeFormula[2]);
            if (Modbus.SendFc16(modbus_address, RegAddr_Formula, 0x0003, response))
                return true;
            return false;
        }

        /// <summary>
        /// Записать АЦП 0 и диапазона
        /// </summary>
        /// <returns></returns>
        public bool WriteACP()
        {
            //Передаем в строичном формате, ибо АЦПТы сразу по Modbus передаются и считываются в десятичном формате
            response[0] = acp[0];
            response[1] = acp[1];
            if (Modbus.SendFc16(modbus_address, RegAddr_ACP_0, 0x0002, response))
                return true;
            return false;

        }
        /// <summary>
        /// Записать АЦП 0
        /// </summary>
        /// <returns></returns>
        public bool WriteACP0()
        {
            //Передаем в строичном формате, ибо АЦПТы сразу по Modbus передаются и считываются в десятичном формате
            response[0] = acp[0];
            if (Modbus.SendFc16(modbus_address, RegAddr_ACP_0, 0x0001, response))
                return true;
            return false;

        }
        /// <summary>
        /// Записать АЦП диапазона
        /// </summary>
        /// <returns></returns>
        public bool WriteACPDiap()
        {
            //Передаем в строичном формате, ибо АЦПТы сразу по Modbus передаются и считываются в десятичном формате
            response[0] = acp[1];
            if (Modbus.SendFc16(modbus_address, RegAddr_ACP_D, 0x0001, response))
                return true;
            return false;

        }

        /// <summary>
        /// Записать конфигурацию целиком. Рекомендуется к использованию вместо записи каждого регистра по отдельности
        /// </summary>
        /// <returns></returns>
        public bool WriteConfiguration()
        {
            // The register order matches ReadConfiguration. Molar mass always uses a factor of
            // 100, whatever the discreteness.
            response = new short[25];
            response[0] = ConvertWriteWithDiscret(conc_calib, discret);
            ConvertWriteFormula(formula);
            response[1] = Convert.ToInt16(writeFormula[0]);
            response[2] = Convert.ToInt16(writeFormula[1]);
            response[3] = Convert.ToInt16(writeFormula[2]);
            response[4] = ConvertWriteEdIzmAndDiscret(ref discret, ref unit);
            response[5] = Convert.ToInt16(double.Parse(molar.Replace(',', '.'), CultureInfo.InvariantCulture) * 100);
            response[6] = ConvertWriteWithDiscret(diap_izm, discret);
            response[7] = ConvertWriteWithDiscret(dead_zone, discret);
            response[8] = ConvertWriteWithDiscret(porogs[0], discret);
            response[9] = ConvertWriteWithDiscret(porogs[1], discret);
            response[10] = ConvertWriteWithDiscret(porogs[2], discret);
            response[11] = acp[0];
            response[12] = acp[1];
            if (Modbus.SendFc16(modbus_address, RegAddr_Conc_Calib, 0x000D, response))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Выключить режим заводских настроек
        /// </summary>
        /// <returns></returns>
        public bool FactoryOff()
        {
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (Modbus.SendFc6(modbus_address, RegAddr_Status, 0x5111))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Вкл/выкл вибро
        /// </summary>
        /// <returns></returns>
        public bool OnOffvibro(bool isOn)
        {
            // Register 0x07 takes a separate command code for each vibration state: isOn selects
            // 20480, otherwise 20735.
            if (Service())
            {
                if (!isOn)
                {
                    System.Threading.Thread.Sleep(MainWindow.sleep);
                    if (Modbus.SendFc6(modbus_address, RegAddr_Status, 20735))
                    {
                        return true;
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(MainWindow.sleep);
                    if (Modbus.SendFc6(modbus_address, RegAddr_Status, 20480))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Поменять АКБ и выключить
        /// </summary>
        /// <returns></returns>
        public bool NewBattery()
        {
            // Service mode and the command code go to the status register 0x07. If entering
            // service mode fails, the command is skipped and the method returns false.
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (!Modbus.SendFc6(modbus_address, RegAddr_Status, -17796))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            System.Threading.Thread.Sleep(MainWindow.sleep);
            ExitService();
            return true;
        }
        /// <summary>
        /// Сохранить время
        /// </summary>
        /// <returns></returns>
        private bool SaveDT()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Status, -9602))
            {
                return true;
            }
            return false;
        }
    
        /// <summary>
        /// Сбросить архив
        /// </summary>
        /// <returns></returns>
        public bool ResetArchive()
        {
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (!Modbus.SendFc6(modbus_address, RegAddr_Status, -22185))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            System.Threading.Thread.Sleep(MainWindow.sleep);
            ExitService();
            return true;
        }
        /// <summary>
        /// Чтение архива
        /// </summary>
        /// <returns></returns>
        public bool Archive()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Status, 8995))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Сбросить прибор
        /// </summary>
        /// <returns></returns>
        public bool Reset()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Status, 21076))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Войти в сервисное меню
        /// </summary>
        /// <returns></returns>
        public bool Service()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Status, 21325))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Выйти из сервисного меню
        /// </summary>
        /// <returns></returns>
        public bool ExitService()
        {
            // Writing 0 to register 0x07 leaves service mode.
            return Modbus.SendFc6(modbus_address, RegAddr_Status, 0x0000);
        }

        /// <summary>
        /// Перевести прибор в режим UART
        /// </summary>
        /// <returns></returns>
        public bool Boot()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Status, -20473))
            {
                return true;
            }
            return false;
        }

        public bool MotoCL()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Status, 23117))
            {
                return true;
            }
            return false;

        }

        public bool IrOff()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Status, 4351))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Выключить звук
        /// </summary>
        /// <returns></returns>
        public bool Mute()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Status, 16510))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Включить звук
        /// </summary>
        /// <returns></returns>
        public bool Sound()
        {
            if (Modbus.SendFc6(modbus_address, RegAddr_Status, 20557))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Вкл режим "Заводских настроек"
        /// </summary>
        /// <returns></returns>
        public bool Default()
        {
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (Modbus.SendFc6(modbus_address, RegAddr_Status, -8454))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Сохранение заводских настроек
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (Modbus.SendFc6(modbus_address, RegAddr_Status, 23294))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Вкл биас напряжения
        /// </summary>
        /// <returns></returns>
        public bool Bias_ON()
        {
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (Modbus.SendFc6(modbus_address, RegAddr_Status, -20059))

                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Выкл биас напряжения
        /// </summary>
        /// <returns></returns>
        public bool Bias_OFF()
        {
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (Modbus.SendFc6(modbus_address, RegAddr_Status, -20209))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// вкл автокалибровку
        /// </summary>
        /// <returns></returns>
        public bool Autocaliz_On()
        {
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (Modbus.SendFc6(modbus_address, RegAddr_Status, -24464))
                {
                    return true;
                }
            }
           
            return false;
        }
        /// <summary>
        /// Выкл автокалибровку
        /// </summary>
        /// <returns></returns>
        public bool AutoCaliz_Off()
        {
            if (Service())
            {
                System.Threading.Thread.Sleep(MainWindow.sleep);
                if (Modbus.SendFc6(modbus_address, RegAddr_Status, -21489))
                    return true;
            }
            return false;
        }
        #endregion
    }
}
