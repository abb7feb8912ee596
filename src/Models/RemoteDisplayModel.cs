using System.Collections.Generic;
using DalraVio.Client.Wpf.Infrastructure;

namespace DalraVio.Client.Wpf.Models
{
    /// <summary>
    /// One monitor of the remote computer: geometry, original size and its resolution list.
    /// </summary>
    public sealed class RemoteDisplayModel : ObservableObject
    {
        private bool _isCurrent;
        private bool _online;
        private int _width;
        private int _height;

        public RemoteDisplayModel()
        {
            Resolutions = new List<RemoteResolutionModel>();
        }

        public int DisplayIndex { get; set; }
        public string Name { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int OriginalWidth { get; set; }
        public int OriginalHeight { get; set; }
        public List<RemoteResolutionModel> Resolutions { get; private set; }

        public bool IsCurrent { get { return _isCurrent; } set { SetProperty(ref _isCurrent, value); } }
        public bool Online { get { return _online; } set { if (SetProperty(ref _online, value)) OnPropertyChanged("ToolTip"); } }
        public int Width { get { return _width; } set { if (SetProperty(ref _width, value)) OnPropertyChanged("ToolTip"); } }
        public int Height { get { return _height; } set { if (SetProperty(ref _height, value)) OnPropertyChanged("ToolTip"); } }

        /// <summary>
        /// "2: DISPLAY2 1920 x 1080", with " (не в сети)" for a monitor that is not online.
        /// </summary>
        public string ToolTip
        {
            get
            {
                string text = (DisplayIndex + 1) + ": " + (string.IsNullOrWhiteSpace(Name) ? "Monitor " + (DisplayIndex + 1) : Name.Trim());
                if (Width > 0 && Height > 0) text += " " + new RemoteResolutionModel { Width = Width, Height = Height }.Label;
                return Online ? text : text + " (не в сети)";
            }
        }
    }
}
