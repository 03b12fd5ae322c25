/*
 * Holds the captured printers and printer drivers as two XML-serialized lists whose entries share
 * BasicItem's id, name, state and inclusion flag. A printer refers to its driver only through the
 * DriverName text.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.Printers
{
    /// <summary>
    /// Captured printers and printer drivers.
    /// </summary>
    [XmlRoot("printers")]
    public class PrintersAndPrinterDrivers
    {
        /// <summary>
        /// Creating both lists here means a document without printer or printer_driver elements
        /// still yields empty lists, not null.
        /// </summary>
        public PrintersAndPrinterDrivers()
        {
            Printers = new List<Printer>();
            PrinterDrivers = new List<PrinterDriver>();
        }

        /// <summary>
        /// There is no wrapper element: each printer is a direct child of the printers root.
        /// </summary>
        [XmlElement("printer")]
        public List<Printer> Printers { get; set; }

        [XmlElement("printer_driver")]
        public List<PrinterDriver> PrinterDrivers { get; set; }
    }

    public class Printer : BasicItem
    {
        [XmlAttribute("isDefault")]
        public bool IsDefault { get; set; }

        [XmlAttribute("driverName")]
        public string DriverName { get; set; }

        [XmlAttribute("portName")]
        public string PortName { get; set; }

        [XmlAttribute("printProcessor")]
        public string PrintProcessor { get; set; }
    }

    public class PrinterDriver : BasicItem
    {
        [XmlAttribute("driverPath")]
        public string DriverPath { get; set; }

        [XmlAttribute("configFile")]
        public string ConfigFile { get; set; }

        [XmlAttribute("dataFile")]
        public string DataFile { get; set; }
    }
}
