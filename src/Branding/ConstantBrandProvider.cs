namespace Dorlavex.Branding
{
    /// <summary>
    /// Gives the one brand this installer ships: Sync, whose executable is Sync.exe.
    /// </summary>
    public sealed class ConstantBrandProvider
    {
        public Brand GetBrand()
        {
            return new Brand { Sync = new SyncBrand { SyncExecutable = "Sync.exe" } };
        }
    }

    public class Brand
    {
        public SyncBrand Sync { get; set; }
    }

    public class SyncBrand
    {
        /// <summary>
        /// File name of the Sync executable: it names the bundled zip and the .sync open command.
        /// </summary>
        public string SyncExecutable { get; set; }
    }
}
