/*
 * Holds one map row for the download lists. Name, id and size are plain properties set once when a
 * row is built. Icon, speed, progress text, percent, pause icon, pause availability and selection
 * raise change notifications through SetProperty, so bound views update as new values are pushed
 * in. The same type serves both queued downloads and installed rows with checkboxes.
 */
using System.Windows.Media;
using Prism.Mvvm;
using Wpf.Ui.Controls;

namespace ValraLor.Client.ViewModels
{
    //地图列表，显示实时更新信息
    public class DownloadM : BindableBase
    {
        private ImageSource resourceIcon;

        public ImageSource ResourceIcon
        {
            get => resourceIcon;
            set => SetProperty(ref resourceIcon, value);
        }

        public string name { get; set; } = null!;
        public int mapId { get; set; }
        public string total { get; set; } = null!;

        private string speed = "0kb/s";
        public string Speed
        {
            get => speed;
            set => SetProperty(ref speed, value);
        }
	/// <summary>
	/// Starts as a zero-of-zero progress line until the first update replaces it.
	/// </summary>
	private string progressText = "正在下载 0 MB/0 MB";
	public string ProgressText
	{
		get => progressText;
		set => SetProperty(ref progressText, value);
	}

        /// <summary>
        /// A new row starts with the pause symbol; TogglePauseCommand swaps it to show the action
        /// the next click will take.
        /// </summary>
        private SymbolRegular playPauseIcon = SymbolRegular.Pause16;
        public SymbolRegular PlayPauseIcon
        {
            get => playPauseIcon;
            set => SetProperty(ref playPauseIcon, value);
        }
        private bool canPause = true;
        public bool CanPause
        {
            get => canPause;
            set => SetProperty(ref canPause, value);
        }
        private int progress;
        public int Progress
        {
            get => progress;
            set => SetProperty(ref progress, value);
        }

        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set => SetProperty(ref isSelected, value);
        }
    }
}
