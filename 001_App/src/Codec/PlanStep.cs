namespace Codec
{
    /// <summary>
    /// One command of a web station 2 configuration plan: name, service id, sequence and data.
    /// </summary>
    public class PlanStep
    {
        public string Name;
        public ushort Service;
        public ushort Sequence;
        public byte[] Data;
    }
}
