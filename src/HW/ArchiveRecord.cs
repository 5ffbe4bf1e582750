namespace ConfiguratorPG411.HW
{
    /// <summary>
    /// One decoded archive record, as the archive grid shows it.
    /// </summary>
    public class ArchiveRecord
    {
        public uint ID { get; set; }
        public string Date { get; set; }
        public ushort Status { get; set; }
        public sbyte Temperature { get; set; }
        public byte Errors { get; set; }
        public string Type { get; set; }
        public double Conc { get; set; }
    }
}
