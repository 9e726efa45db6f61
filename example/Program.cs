/*
 * Builds one PrinterSettings for a 60 by 40 mm label on a serial port and passes it to a
 * TTP_Printer through PrinterSetting. It then prints two labels, each with a barcode and three
 * values that line up with the three ItemList entries. The exit code is 0 only when both calls
 * return true.
 */
#region; using
using System;
using System.Diagnostics;
using System.IO;
using Torbebex.Prinevik.AMS.Common.IPrinter;
#endregion

namespace Example
{
    /// <summary>
    /// Program : Example.exe PORT [WORKPATH]
    /// sets up the TTP printer on the serial port PORT and prints two labels; a WORKPATH
    /// holding logo.bmp uploads that logo first.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());

            PrinterSettings settings = new PrinterSettings();
            settings.connect.netWorkType = NetworkType.Serial;
            // With no argument the port name is empty, and the tests show PrinterSetting returning
            // false for an empty source.
            settings.connect.source = args.Length > 0 ? args[0] : string.Empty;
            settings.LabelWidth = 60;
            settings.LabelHeight = 40;
            settings.LabelGap = 2;
            settings.IsLines = true;
            settings.ViewCount = 3;
            settings.ItemList = new ItemSettings[]
            {
                new ItemSettings { used = true, name = "품명" },
                new ItemSettings { used = true, name = "규격" },
                new ItemSettings { used = true, name = "수량" },
            };
            settings.barcode.CodeType = "Code 128";
            settings.barcode.BarHeight = 5;
            settings.barcode.BarXpoint = 4;
            settings.barcode.IsBarTextView = true;
            settings.barcode.BarWidthLevel = "1";
            if (args.Length > 1)
            {
                settings.workPath = args[1];
                settings.cmdFile = "logo.cmd";
                settings.logoImage.logoFile = "logo.bmp";
                // IsChangeFile is true only when logo.bmp is present in the work path, so an
                // upload is requested just for a file that exists.
                settings.logoImage.IsChangeFile = File.Exists(Path.Combine(args[1], "logo.bmp"));
            }

            IPrinter printer = new TTP_Printer();
            bool setting = printer.PrinterSetting(settings);
            bool print = printer.Print(new PrintItem[]
            {
                new PrintItem { barcode = "A-0001", items = new string[] { "볼트", "M8x20", "100" } },
                new PrintItem { barcode = "A-0002", items = new string[] { "너트", "M8", "200" } },
            });
            Console.WriteLine("PrinterSetting: {0}", setting);
            Console.WriteLine("Print: {0}", print);
            // Print runs even after a failed PrinterSetting; the tests show it then returns false,
            // so the exit code becomes 1.
            return setting && print ? 0 : 1;
        }
    }
}
