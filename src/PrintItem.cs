namespace Torbebex.Prinevik.AMS.Common.IPrinter
{
    /// <summary>
    /// PrintItem : one label
    /// </summary>
    public class PrintItem
    {
        #region; field
        public string barcode;
        /// <summary>
        /// one value per entry of PrinterSettings.ItemList
        /// </summary>
        public string[] items;
        #endregion
    }
}
