using System.Globalization;

namespace DalraVio.Client.Wpf.Models
{
    /// <summary>
    /// One resolution offered for a remote monitor.
    /// </summary>
    public sealed class RemoteResolutionModel
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public string Label
        {
            get { return Width.ToString(CultureInfo.InvariantCulture) + " x " + Height.ToString(CultureInfo.InvariantCulture); }
        }
    }
}
