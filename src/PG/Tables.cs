namespace ConfiguratorPG411.PG
{
    /// <summary>
    /// One row of the temperature-correction table: a temperature point and its coefficient.
    /// </summary>
    public class Temperature
    {
        public Temperature(short temp, ushort coef)
        {
            Temp = temp;
            Coef = coef;
        }

        public short Temp { get; set; }
        public ushort Coef { get; set; }
    }

    /// <summary>
    /// One row of the linearisation table: a concentration point and its coefficient.
    /// </summary>
    public class Linear
    {
        public Linear(ushort conc, ushort coefConc)
        {
            Conc = conc;
            CoefConc = coefConc;
        }

        public ushort Conc { get; set; }
        public ushort CoefConc { get; set; }
    }
}
