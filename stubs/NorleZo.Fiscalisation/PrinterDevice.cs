// Stand-in for the printer that is connected to a fiscal module, with its cash drawer and customer
// display: a device that can't be had here. It keeps its state in memory only.
using NorleZo.Fiscalisation.Model;

namespace NorleZo.Fiscalisation.Implementation
{
    public class PrinterDevice
    {
        public PaperState PaperState { get; } = PaperState.Ok;

        public bool DrawerOpen { get; private set; }

        public string[] DisplayLines { get; private set; } = new[] { "", "" };

        public void Display(string? line1, string? line2) => DisplayLines = new[] { line1 ?? "", line2 ?? "" };

        /// <summary>
        /// Opens the drawer; true when it was closed before.
        /// </summary>
        public bool OpenDrawer()
        {
            var wasClosed = !DrawerOpen;
            DrawerOpen = true;
            return wasClosed;
        }
    }
}
