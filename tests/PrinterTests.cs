/*
 * Checks TTP_Printer and TSC_SerialBarCode by comparing the bytes that reach a virtual serial
 * port, as appended to a record file, with the expected command text. Each test reads the record
 * length with Mark before acting. Received then polls the file until a completion predicate holds
 * over the bytes written since that offset. NewSettings gives a two-row label whose middle item is
 * unused, Labels builds PrintItems with fixed values, and PrintOne returns the text of one printed
 * label without its setup block.
 */
#region; using
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Torbebex.Prinevik.AMS.Common.IPrinter;
using Xunit;
#endregion

namespace Tests
{
    /// <summary>
    /// PrinterTests : run through stubs/printer.sh, which gives the virtual port (TTP_PORT) and
    /// the file that records what reaches the printer (TTP_RECORD). All tests share that port,
    /// so they stay in this one class, which xunit runs one test at a time.
    /// </summary>
    public class PrinterTests
    {
        #region; field
        /// <summary>
        /// Both values are null when the tests run outside the script, and then new FileInfo in
        /// Mark throws.
        /// </summary>
        private static readonly string Port = Environment.GetEnvironmentVariable("TTP_PORT");
        private static readonly string Record = Environment.GetEnvironmentVariable("TTP_RECORD");
        /// <summary>
        /// Korean names take more than one byte in code page 949, so byte counts and decoding both
        /// go through this one encoding.
        /// </summary>
        private static readonly Encoding Cp949 = Encoding.GetEncoding(949);

        /// <summary>
        /// SIZE and GAP follow LabelWidth 60, LabelHeight 40 and LabelGap 2 from NewSettings; the
        /// other lines are the same in every test here.
        /// </summary>
        private const string SetupBlock = "SIZE 60 mm, 40 mm\r\nGAP 2 mm, 0 mm\r\nSPEED 3\r\nDENSITY 10\r\n" +
            "DIRECTION 1\r\nOFFSET 0\r\nREFERENCE 0,0\r\nSHIFT 0\r\n";
        #endregion

        #region; job
        [Fact]
        public void PrinterSetting_sends_the_label_setup()
        {
            long from = Mark();
            Assert.True(new TTP_Printer().PrinterSetting(NewSettings()));
            // Waits only until the setup length has arrived, so any extra bytes already present
            // make the exact comparison fail.
            Assert.Equal(SetupBlock, Text(Received(from, b => b.Length >= SetupBlock.Length)));
        }

        [Fact]
        public void Print_sends_one_label_per_item_with_rows_for_used_entries_only()
        {
            IPrinter printer = new TTP_Printer();
            long from = Mark();
            Assert.True(printer.PrinterSetting(NewSettings()));
            Assert.True(printer.Print(Labels("A-0001", "A-0002")));

            // Only the used entries 품명 and 수량 get rows, each 112 dots tall (16 to 128, 128 to
            // 240), with texts 8 dots right of the box edge and 44 below its top. The value for 수량
            // is 100, the third item, so values follow ItemList positions and M8 is never sent.
            // The barcode box runs from 240 to 312, and its height of 40 equals BarHeight 5 times
            // 8.
            string label = "CLS\r\n" +
                "BOX 8,16,120,128,2\r\nBOX 120,16,464,128,2\r\n" +
                "TEXT 16, 60, \"K\",0,1,1,\"품명\"\r\nTEXT 128, 60, \"K\",0,1,1,\"볼트\"\r\n" +
                "BOX 8,128,120,240,2\r\nBOX 120,128,464,240,2\r\n" +
                "TEXT 16, 172, \"K\",0,1,1,\"수량\"\r\nTEXT 128, 172, \"K\",0,1,1,\"100\"\r\n" +
                "BOX 8,240,464,312,2\r\n" +
                "BARCODE 40,244,\"128\",40,2,0,2,2,\"A-0001\"\r\nPRINT 1,1\r\n";
            // The setup block is sent once, then one full label per PrintItem, ending in PRINT
            // 1,1.
            string expected = SetupBlock + label + label.Replace("A-0001", "A-0002");
            Assert.Equal(expected, Text(Received(from, b => b.Length >= Cp949.GetByteCount(expected))));
        }

        [Fact]
        public void Serial_session_opens_writes_and_closes()
        {
            long from = Mark();
            // The five-argument constructor opens the port at once, as the IS_OPENED check shows.
            TSC_SerialBarCode session = new TSC_SerialBarCode(Port, 9600, 0, 8, 1);
            Assert.True(session.IS_OPENED);
            session.Write(Cp949.GetBytes("CLS\r\n"));
            session.Close();
            Assert.False(session.IS_OPENED);
            Assert.Equal("CLS\r\n", Text(Received(from, b => b.Length >= 5)));
        }

        [Fact]
        public void PrinterSetting_uploads_a_changed_logo_unless_a_name_is_unsafe()
        {
            string workPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(workPath);
            // The logo holds every byte value 0 to 255, so the upload must pass binary data
            // through unchanged; its length, 256, appears in the DOWNLOAD header.
            byte[] logo = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();
            File.WriteAllBytes(Path.Combine(workPath, "logo.bmp"), logo);
            PrinterSettings settings = NewSettings();
            settings.workPath = workPath;
            settings.logoImage.logoFile = "logo.bmp";
            settings.logoImage.IsChangeFile = true;
            IPrinter printer = new TTP_Printer();
            long from = Mark();

            // A command file name containing & still returns true but sends only the setup block.
            // The second call adds the DOWNLOAD header and the raw logo, so the record holds two
            // setup blocks and one upload.
            settings.cmdFile = "logo&.cmd";
            Assert.True(printer.PrinterSetting(settings));
            settings.cmdFile = "logo.cmd";
            Assert.True(printer.PrinterSetting(settings));

            byte[] expected = Cp949.GetBytes(SetupBlock + SetupBlock + "DOWNLOAD F,\"logo.bmp\",256,")
                .Concat(logo).ToArray();
            Assert.Equal(expected, Received(from, b => b.Length >= expected.Length));
            Directory.Delete(workPath, true);
        }
        #endregion

        #region; rules and error paths
        [Fact]
        public void Without_a_port_that_opens_or_settings_nothing_is_printed()
        {
            IPrinter printer = new TTP_Printer();
            // A printer that never received PrinterSetting refuses to print.
            Assert.False(printer.Print(Labels("A-0001")));

            PrinterSettings settings = NewSettings();
            settings.connect.source = string.Empty;
            Assert.False(printer.PrinterSetting(settings));
            Assert.False(printer.Print(Labels("A-0001")));

            // A port name that cannot be opened fails the same way as an empty one, and Print
            // stays false afterwards.
            settings.connect.source = Port + ".missing";
            Assert.False(printer.PrinterSetting(settings));
            Assert.False(printer.Print(Labels("A-0001")));
        }

        [Fact]
        public void Logo_column_puts_the_logo_and_shifts_the_rows()
        {
            PrinterSettings settings = NewSettings();
            settings.logoImage.IsImgView = true;
            settings.logoImage.logoFile = "logo.bmp";
            settings.logoImage.ImgWidth = 100;
            settings.logoImage.ImgHeight = 100;

            string label = PrintOne(settings);
            // The logo column spans 8 to 108 (ImgWidth 100) over the whole row area of 16 to 240,
            // pushing the label and value columns right by 100. The PUTBMP y of 78 is 16 + (224 −
            // 100) / 2, centring the 100-dot image in the 224-dot area.
            Assert.Contains("CLS\r\nPUTBMP 8,78,\"logo.bmp\"\r\nBOX 8,16,108,240,2\r\n" +
                "BOX 108,16,220,128,2\r\nBOX 220,16,464,128,2\r\n" +
                "TEXT 116, 60, \"K\",0,1,1,\"품명\"\r\nTEXT 228, 60, \"K\",0,1,1,\"볼트\"\r\n", label);
        }

        [Fact]
        public void Barcode_without_readable_text_takes_the_text_height()
        {
            PrinterSettings settings = NewSettings();
            settings.barcode.IsBarTextView = false;
            // Without readable text, the human-readable flag drops from 2 to 0 and the bar height
            // grows from 40 to 72, which fills the 240 to 312 box.
            Assert.Contains("\r\nBARCODE 40,244,\"128\",72,0,0,2,2,\"A-0001\"\r\n", PrintOne(settings));
        }

        [Fact]
        public void Barcode_type_and_width_ratio_follow_the_code_type_and_level()
        {
            PrinterSettings settings = NewSettings();
            // Each row gives CodeType, BarWidthLevel and the expected symbology with its last two
            // numbers. Those two numbers change with the level, for example MSI at level 3 gives
            // 3,9 and Code 39 Extended gives 2,6.
            string[,] cases =
            {
                { "EAN-13", "2", "\"EAN13\",40,2,0,3,3" },
                { "Code 128-B", "1", "\"128M\",40,2,0,1,1" },
                { "Code 39 Extended", "3", "\"39C\",40,2,0,2,6" },
                { "Standard 2 of 5", "2", "\"25C\",40,2,0,3,6" },
                { "MSI", "3", "\"MSI\",40,2,0,3,9" },
                { "Codabar", "2", "\"CODA\",40,2,0,1,1" },
            };
            // One settings object is reused across the cases, but PrintOne sends it to a fresh
            // printer each time.
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                settings.barcode.CodeType = cases[i, 0];
                settings.barcode.BarWidthLevel = cases[i, 1];
                Assert.Contains("\r\nBARCODE 40,244," + cases[i, 2] + ",\"A-0001\"\r\n", PrintOne(settings));
            }
        }

        [Fact]
        public void SettingPort_to_a_missing_port_reports_through_Msg()
        {
            TSC_SerialBarCode session = new TSC_SerialBarCode();
            string message = null;
            session.Msg += m => message = m;
            // A missing port is reported through the Msg event, not by an exception, and leaves
            // the session closed.
            session.SettingPort(Port + ".missing", 9600, 0, 8, 1);
            Assert.NotNull(message);
            Assert.False(session.IS_OPENED);
        }
        #endregion

        #region; helper
        private static PrinterSettings NewSettings()
        {
            PrinterSettings settings = new PrinterSettings();
            settings.connect.netWorkType = NetworkType.Serial;
            settings.connect.source = Port;
            settings.LabelWidth = 60;
            settings.LabelHeight = 40;
            settings.LabelGap = 2;
            settings.IsLines = true;
            // ViewCount 2 matches the two used entries below.
            settings.ViewCount = 2;
            settings.ItemList = new ItemSettings[]
            {
                new ItemSettings { used = true, name = "품명" },
                new ItemSettings { used = false, name = "규격" },
                new ItemSettings { used = true, name = "수량" },
            };
            settings.barcode.CodeType = "Code 128";
            settings.barcode.BarHeight = 5;
            settings.barcode.BarXpoint = 4;
            settings.barcode.IsBarTextView = true;
            settings.barcode.BarWidthLevel = "1";
            return settings;
        }

        private static PrintItem[] Labels(params string[] barcodes)
        {
            return barcodes.Select(b => new PrintItem { barcode = b, items = new string[] { "볼트", "M8", "100" } })
                .ToArray();
        }

        /// <summary>
        /// PrinterSetting, then Print of one label; returns the label as the printer got it
        /// </summary>
        private static string PrintOne(PrinterSettings settings)
        {
            IPrinter printer = new TTP_Printer();
            Assert.True(printer.PrinterSetting(settings));
            // The mark is taken after PrinterSetting, so the returned text starts at CLS without
            // the setup block.
            long from = Mark();
            Assert.True(printer.Print(Labels("A-0001")));
            return Text(Received(from, b => Text(b).EndsWith("PRINT 1,1\r\n")));
        }

        private static long Mark()
        {
            return new FileInfo(Record).Length;
        }

        /// <summary>
        /// The bytes recorded since from, once done holds for them or five seconds passed
        /// </summary>
        private static byte[] Received(long from, Func<byte[], bool> done)
        {
            byte[] bytes = new byte[0];
            // 250 waits of 20 ms give the five-second limit. done is tested on the empty array
            // first, and on timeout the partial bytes are returned so the assertion shows what
            // arrived.
            for (int wait = 0; wait < 250 && !done(bytes); wait++)
            {
                Thread.Sleep(20);
                // The whole file is read again on every poll, and the offset is cast to int for
                // Skip.
                bytes = File.ReadAllBytes(Record).Skip((int)from).ToArray();
            }
            return bytes;
        }

        private static string Text(byte[] bytes)
        {
            return Cp949.GetString(bytes);
        }
        #endregion
    }
}
