using System;

namespace ConfiguratorPG411.HW
{
    /// <summary>
    /// A made-up CO detector for demo mode: its settings, and 512 samples of concentration
    /// (tenths of ppm), sensor ADC and temperature (hundredths of °C) that the demo loop plays in a
    /// circle.
    /// </summary>
    public class Demo
    {
        public const int Samples = 512;

        public int[] conc = new int[Samples];
        public short[] acpTek = new short[Samples];
        public int[] temperature = new int[Samples];

        public ushort[] linear = { 20, 50, 100, 150, 200, 65535, 65535, 65535 };
        public ushort[] coefLinear = { 1000, 998, 1003, 1005, 1010, 65535, 65535, 65535 };
        public short[] tempetatures = { -20, 0, 20, 40, -1, -1, -1, -1 };
        public ushort[] coef = { 1040, 1010, 1000, 985, 65535, 65535, 65535, 65535 };

        public uint device_number = 4110001;
        public string[] version = { "v.01.02", "v.01.05", "v.04.19" };
        public DateTime dateTime = DateTime.Now;
        public string formula = "CO";
        public string ed_izm = "ppm";
        public byte discret = 1;
        public short[] acp = { 1000, 4000, 1100 };
        public string[] porogs = { "20", "50", "100" };
        public string conc_calib = "100";
        public string dead_zone = "3";
        public string molar = "28,01";
        public string voltage = "3,6";
        public ushort day_pover = 180;
        public ushort password = 1234;
        public ushort period_archive = 60;
        public string hysteresis = "2";

        public Demo()
        {
            // Clean air with a little noise, and once per cycle a gas puff that rises past the
            // first threshold and decays; the temperature drifts slowly around 23 °C.
            for (int i = 0; i < Samples; i++)
            {
                double puff = i >= 128 && i < 384 ? Math.Sin(Math.PI * (i - 128) / 256) : 0;
                conc[i] = (int)Math.Round(50 + 300 * puff + 10 * Math.Sin(i * 0.7));
                temperature[i] = (int)Math.Round(2300 + 150 * Math.Sin(2 * Math.PI * i / Samples));
            }
        }
    }
}
