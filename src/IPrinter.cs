namespace Torbebex.Prinevik.AMS.Common.IPrinter
{
    /// <summary>
    /// IPrinter
    /// </summary>
    public interface IPrinter
    {
        /// <summary>
        /// Print
        /// </summary>
        /// <param name="items">one label per item</param>
        /// <returns></returns>
        bool Print(PrintItem[] items);

        /// <summary>
        /// PrinterSetting
        /// </summary>
        /// <param name="settings">settings</param>
        /// <returns></returns>
        bool PrinterSetting(PrinterSettings settings);
    }
}
