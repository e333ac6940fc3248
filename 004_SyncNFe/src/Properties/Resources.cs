using System.Resources;

namespace SyncNFe.Properties
{
    /// <summary>
    /// The program's resources (Properties/Resources.resx, embedded as SyncNFe.Properties.Resources):
    /// the icon the tray and the windows show.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager
            => _resourceManager ??= new ResourceManager("SyncNFe.Properties.Resources", typeof(Resources).Assembly);

        internal static Icon favicon => (Icon)ResourceManager.GetObject("favicon");
    }
}
