/*
 * Builds the lists of serial modules, each paired with its display label, that can be chosen for a
 * selectable COM port. GetCOMPortModules returns a fixed set for each of the two Optimus and two
 * Invictus ports. GetOptimusCOMPortModules narrows the Optimus choices by hardware flags and
 * firmware version. Any other port value gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolvoZo.Betta.GFData
{
	public static class EnumHelper {
		/// <summary>
		/// Ignores hardware and firmware and returns every module known for the port, so it offers
		/// more than the Optimus-filtered variant can.
		/// </summary>
		public static IList<ComPortValue> GetCOMPortModules(SelectableCOMPort port)
		{
			var list = new List<ComPortValue>();

			switch (port) {
			case SelectableCOMPort.OptimusCOM0:
                list.Add(new ComPortValue(SerialModule.Terminal,              "Terminal (115.2 kbps)"));
                list.Add(new ComPortValue(SerialModule.SlowTerminal,          "Terminal (9.6 kbps)"));
				list.Add(new ComPortValue(SerialModule.Modem_UC864,           "Modem (UC864)"));
				list.Add(new ComPortValue(SerialModule.Modem_HE910,           "Modem (HE910/LE910)"));
				break;
			case SelectableCOMPort.OptimusCOM1:
                list.Add(new ComPortValue(SerialModule.Terminal,              "Terminal (115.2 kbps)"));
                list.Add(new ComPortValue(SerialModule.SlowTerminal,          "Terminal (9.6 kbps)"));
				list.Add(new ComPortValue(SerialModule.Printer_FTP628WSL,     "Printer (FTP-628WSL)"));
				list.Add(new ComPortValue(SerialModule.Printer_DPU414,        "Printer (DPU-414)"));
                list.Add(new ComPortValue(SerialModule.Printer_32ChASCII,     "Printer (Generic 32ch)"));
                list.Add(new ComPortValue(SerialModule.Printer_RDV32_AP1300BT,"Printer (AP1300)"));
				list.Add(new ComPortValue(SerialModule.GPS,                   "GPS (Outdoor Kit)"));
				list.Add(new ComPortValue(SerialModule.GPS_M8,                "GPS (Module)"));
				list.Add(new ComPortValue(SerialModule.Bluetooth,             "Bluetooth"));
				break;
            case SelectableCOMPort.InvictusCOMA:
                list.Add(new ComPortValue(SerialModule.Terminal,              "Terminal (115.2 kbps)"));
                list.Add(new ComPortValue(SerialModule.SlowTerminal,          "Terminal (9.6 kbps)"));
                list.Add(new ComPortValue(SerialModule.Weather,               "Weather"));
                list.Add(new ComPortValue(SerialModule.WiFi_Dongle,           "WiFi"));
                break;
            case SelectableCOMPort.InvictusCOMB:
                list.Add(new ComPortValue(SerialModule.Weather,               "Weather"));
                list.Add(new ComPortValue(SerialModule.Video,                 "Video"));
                break;
			}

			return list;
		}

		/// <summary>
		/// Only OptimusCOM0 and OptimusCOM1 are handled, and both always start with the two
		/// terminal speeds. Any other port, including the Invictus ones, returns an empty list.
		/// </summary>
		public static IList<ComPortValue> GetOptimusCOMPortModules(SelectableCOMPort port, Version firmwareVersion, Boolean hasModem, Boolean hasPrint, Boolean hasGps, Boolean hasBluetooth)
		{
			var list = new List<ComPortValue>();

			switch (port) {
			case SelectableCOMPort.OptimusCOM0:
                list.Add(new ComPortValue(SerialModule.Terminal,              "Terminal (115.2 kbps)"));
                list.Add(new ComPortValue(SerialModule.SlowTerminal,          "Terminal (9.6 kbps)"));

				if (hasModem) {
					list.Add(new ComPortValue(SerialModule.Modem_UC864,           "Modem (UC864)"));
					list.Add(new ComPortValue(SerialModule.Modem_HE910,           "Modem (HE910/LE910)"));
				}
				// Version compares Major and then Minor as numbers, so firmware 5.9 is below 5.10
				// and gets no printer on COM0, while 5.10 or 5.12 gets both.
				if (hasPrint && firmwareVersion >= new Version( 5, 10 )) {
                    list.Add(new ComPortValue(SerialModule.Printer_32ChASCII,     "Printer (Generic 32ch)"));
                	list.Add(new ComPortValue(SerialModule.Printer_RDV32_AP1300BT,"Printer (AP1300)"));
                }
                break;
			case SelectableCOMPort.OptimusCOM1:
                list.Add(new ComPortValue(SerialModule.Terminal,              "Terminal (115.2 kbps)"));
                list.Add(new ComPortValue(SerialModule.SlowTerminal,          "Terminal (9.6 kbps)"));

				if (hasPrint) {
					list.Add(new ComPortValue(SerialModule.Printer_FTP628WSL,     "Printer (FTP-628WSL)"));
					list.Add(new ComPortValue(SerialModule.Printer_DPU414,        "Printer (DPU-414)"));

                    // Covers firmware 3.3 up to but not including 5.0. For example 4.2 adds AP1300
                    // here, and 5.0 to 5.3 add neither AP1300 nor the 32ch printer.
                    if ((firmwareVersion >= new Version(3, 3)) && (firmwareVersion < new Version(5, 0))) {
                        list.Add(new ComPortValue(SerialModule.Printer_RDV32_AP1300BT, "Printer (AP1300)"));
                    }
                    // From 5.4 on, AP1300 comes from this block instead of the one above. The two
                    // ranges don't overlap, so AP1300 is never listed twice.
                    if (firmwareVersion >= new Version( 5, 4 )) {
                        list.Add(new ComPortValue(SerialModule.Printer_32ChASCII,      "Printer (Generic 32ch)"));
                	    list.Add(new ComPortValue(SerialModule.Printer_RDV32_AP1300BT, "Printer (AP1300)"));
                    }
				}
                if (hasGps) {
                    list.Add(new ComPortValue(SerialModule.GPS,                   "GPS (Outdoor Kit)"));
					// The GPS module option also needs hasGps. Firmware 5.5 or later adds it;
					// earlier firmware offers only the outdoor kit.
					if (firmwareVersion >= new Version( 5, 5 )) {
	                    list.Add(new ComPortValue(SerialModule.GPS_M8,                "GPS (Module)"));
					}
                }

				if (hasBluetooth) {
					list.Add(new ComPortValue(SerialModule.Bluetooth,             "Bluetooth"));
				}
                break;
			}

			return list;
		}

		/// <summary>
		/// Pairs a SerialModule with the text shown for it. Both are set once in the constructor
		/// and have private setters.
		/// </summary>
		public class ComPortValue {
			public SerialModule Value { get; private set; }
			public String Display { get; private set; }

			public ComPortValue( SerialModule value, String display )
			{
				Value   = value;
				Display = display;
			}
		}
	}
}
