/*
 * Graphics adapter details that LoupeLogger serializes to XML; Memory holds adapter RAM in
 * megabytes.
 */
namespace SolvoZo.SMS.Error
{
    public class GraphicsCardInfo
    {
        public string Manufacturer { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public int Memory { get; set; }
    }
}
