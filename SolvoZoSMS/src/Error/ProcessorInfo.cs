/*
 * Processor details serialized to XML by LoupeLogger; ClockSpeed is the maximum speed in MHz.
 */
namespace SolvoZo.SMS.Error
{
    public class ProcessorInfo
    {
        public string Manufacturer { get; set; }

        public string Name { get; set; }

        public int ClockSpeed { get; set; }
    }
}
