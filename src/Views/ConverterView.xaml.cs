/*
 * Code-behind for a media preview that keeps a seek slider, the view model's time texts and the
 * player position in step. The player element is handed to the ConverterViewModel whenever the
 * DataContext changes. Once media opens, a 200 ms timer copies the position into the slider and
 * view model; the timer stops when playback ends or the view unloads. While the user drags the
 * slider the timer leaves it alone, and releasing it seeks the player.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using JaldeVik.ViewModels;

namespace JaldeVik.Views
{
    public partial class ConverterView : UserControl
    {
        private DispatcherTimer? _seekTimer;
        /// <summary>
        /// True between DragStarted and DragCompleted, so timer ticks do not move the thumb while
        /// the user holds it.
        /// </summary>
        private bool _isDragging = false;

        public ConverterView()
        {
            InitializeComponent();
            _seekTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _seekTimer.Tick += SeekTimer_Tick;

            // Hand the player to the view model whenever the DataContext changes
            this.DataContextChanged += OnDataContextChanged;
            // The sidebar makes a new view each time, so the old one's timer stops for good here.
            this.Unloaded += (s, e) => _seekTimer?.Stop();
        }

        private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext is ConverterViewModel vm)
            {
                vm.SetMediaElement(VideoPreview);
            }
        }

        private void VideoPreview_MediaOpened(object sender, System.Windows.RoutedEventArgs e)
        {
            if (VideoPreview.NaturalDuration.HasTimeSpan)
            {
                var duration = VideoPreview.NaturalDuration.TimeSpan;
                // Slider units are seconds, the same units the timer and both seek handlers use.
                VideoSeekSlider.Maximum = duration.TotalSeconds;

                if (this.DataContext is ConverterViewModel vm)
                {
                    vm.TotalTimeText = FormatTime(duration);
                    vm.CurrentTimeText = "00:00";
                }

                // Start the seek timer once the media is open
                _seekTimer?.Start();
            }
        }

        private void VideoPreview_MediaEnded(object sender, System.Windows.RoutedEventArgs e)
        {
            VideoPreview.Stop();
            _seekTimer?.Stop();
            if (this.DataContext is ConverterViewModel vm)
            {
                vm.IsVideoPlaying = false;
                vm.SeekPosition = 0;
                vm.CurrentTimeText = "00:00";
            }
        }

        /// <summary>
        /// Until media with a known duration is open, the tick does nothing.
        /// </summary>
        private void SeekTimer_Tick(object? sender, EventArgs e)
        {
            if (!_isDragging && VideoPreview.NaturalDuration.HasTimeSpan)
            {
                // Update slider and time text
                VideoSeekSlider.Value = VideoPreview.Position.TotalSeconds;
                if (this.DataContext is ConverterViewModel vm)
                {
                    vm.SeekPosition = VideoPreview.Position.TotalSeconds;
                    vm.CurrentTimeText = FormatTime(VideoPreview.Position);
                }
            }
        }

        private void VideoSeekSlider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isDragging = true;
        }

        private void VideoSeekSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _isDragging = false;
            // Seeking happens only on release, not on every value change during the drag.
            VideoPreview.Position = TimeSpan.FromSeconds(VideoSeekSlider.Value);
            if (this.DataContext is ConverterViewModel vm)
            {
                vm.CurrentTimeText = FormatTime(VideoPreview.Position);
            }
        }

        /// <summary>
        /// Applies the slider value to the player on mouse release, the same steps as DragCompleted
        /// but without touching _isDragging.
        /// </summary>
        private void VideoSeekSlider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            VideoPreview.Position = TimeSpan.FromSeconds(VideoSeekSlider.Value);
            if (this.DataContext is ConverterViewModel vm)
            {
                vm.CurrentTimeText = FormatTime(VideoPreview.Position);
            }
        }

        /// <summary>
        /// Hours appear only from one hour up: 75 s gives 01:15 and 3725 s gives 01:02:05; hh shows
        /// the hours part of the day, so 25 hours shows as 01:00:00.
        /// </summary>
        private static string FormatTime(TimeSpan ts)
        {
            if (ts.TotalHours >= 1)
                return ts.ToString(@"hh\:mm\:ss");
            return ts.ToString(@"mm\:ss");
        }
    }
}
