namespace Torbebex.Prinevik.AMS.Common.IPrinter
{
    /// <summary>
    /// NetworkType
    /// </summary>
    public enum NetworkType
    {
        Serial
    }

    /// <summary>
    /// PrinterSettings
    /// </summary>
    public class PrinterSettings
    {
        #region; field
        public ConnectSettings connect = new ConnectSettings();
        public LogoImageSettings logoImage = new LogoImageSettings();
        public BarcodeSettings barcode = new BarcodeSettings();
        public ItemSettings[] ItemList;

        /// <summary>
        /// folder of the logo file and the command file
        /// </summary>
        public string workPath;
        public string cmdFile;

        // millimetres
        public int LabelWidth;
        public int LabelHeight;
        public int LabelGap;

        /// <summary>
        /// number of item rows on a label
        /// </summary>
        public int ViewCount;
        public bool IsLines;
        #endregion
    }

    /// <summary>
    /// ConnectSettings
    /// </summary>
    public class ConnectSettings
    {
        #region; field
        public NetworkType netWorkType;
        /// <summary>
        /// port name
        /// </summary>
        public string source;
        #endregion
    }

    /// <summary>
    /// LogoImageSettings
    /// </summary>
    public class LogoImageSettings
    {
        #region; field
        public bool IsChangeFile;
        public string logoFile;
        public bool IsImgView;
        // dots
        public int ImgWidth;
        public int ImgHeight;
        #endregion
    }

    /// <summary>
    /// ItemSettings : one row of a label
    /// </summary>
    public class ItemSettings
    {
        #region; field
        public bool used;
        public string name;
        #endregion
    }

    /// <summary>
    /// BarcodeSettings
    /// </summary>
    public class BarcodeSettings
    {
        #region; field
        // millimetres
        public int BarHeight;
        public int BarXpoint;
        /// <summary>
        /// "Code 128", "EAN-13", ...
        /// </summary>
        public string CodeType;
        public bool IsBarTextView;
        /// <summary>
        /// "1", "2" or "3"
        /// </summary>
        public string BarWidthLevel;
        #endregion
    }
}
