/*
 * Wraps a DisplayInfo for a list. A null Info gives empty names, and ToString returns DisplayName
 * so an untemplated list shows it.
 */
using ralneVel.Client.Core;

namespace ralneVel.Client.ViewModels
{
    public class vmDisplayItem
    {
        public vmDisplayItem(DisplayInfo info) { Info = info; }
        public DisplayInfo Info { get; private set; }
        public string DisplayName { get { return Info == null ? "" : Info.DisplayName; } }
        public string DeviceName { get { return Info == null ? "" : Info.DeviceName; } }
        public override string ToString() { return DisplayName; }
    }
}
