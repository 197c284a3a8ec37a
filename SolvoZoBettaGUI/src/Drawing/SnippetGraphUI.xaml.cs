using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GUI;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Helper;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.GUI.Drawing
{
    /// <summary>
    /// Interaction logic for SnippetGraphUI.xaml.
    /// </summary>
    public partial class SnippetGraphUI : UserControl, IDisposable
    {
        private SnippetGraph graph;
        private bool mousePan = false;
        private DateTime playMarker;
        private bool loaded = false;
        private Point lastMousePosition = new Point();
        private bool playing;
        private AudioManager manager;
        private DateTime prevStart;
        private DateTime prevEnd;
        private bool alreadyUpdated;
        private int selectedSnippet = -1;

        public SnippetGraphUI()
        {
            InitializeComponent();

            graph = new SnippetGraph();
            graph.Initialise(ThemeHelper.IsDarkTheme());

            playMarker = new DateTime();

            menuExport.Header = Goldfish.Languages.Language.ExportAudio;
            menuSnippetList.Header = Goldfish.Languages.Language.SnippetList;
            menuDownload.Header = Squid.Languages.Language.Download;
            volGrid.ToolTip = Goldfish.Languages.Language.Volume;
            btnPrev.ToolTip = Goldfish.Languages.Language.PreviousSnippet;
            btnNext.ToolTip = Goldfish.Languages.Language.NextSnippet;
            btnPlay.ToolTip = Goldfish.Languages.Language.Play;
            btnPause.ToolTip = Goldfish.Languages.Language.Pause;
            btnStop.ToolTip = Goldfish.Languages.Language.Stop;

            txtVol.Text = Math.Round(sldVolume.Value).ToString("+0 dB;-0 dB");

            try
            {
                Image downloadImage = new Image
                {
                    Width = 24,
                    Height = 24,
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("download"))),
                };
                btnDownload.Content = downloadImage;
            }
            catch (System.IO.DirectoryNotFoundException) { }

            ShowNavigationButtons = true;
            ShowSnippetButtons();

            cmbSpeed.ItemsSource = new List<float>() { 4, 2, 1.5f, 1, 0.5f }.Select(x => x + "x");
            cmbSpeed.SelectedIndex = 3;
        }

        /// <summary>
        /// Skip ahead during playback.
        /// </summary>
        /// <value>True if playback skips ahead.</value>
        public bool SkipAhead { get; set; }

        /// <summary>
        /// Loop the audio.
        /// </summary>
        /// <value>Loop the audio.</value>
        public bool Loop { get; set; }

        /// <summary>
        /// If mouse is panning the audio.
        /// </summary>
        /// <value>True if he mouse is panning the audio.</value>
        public bool MousePan
        {
            get { return mousePan; }
            set { mousePan = value; }
        }

        /// <summary>
        /// If playing audio.
        /// </summary>
        /// <value>True if audio is playing.</value>
        public bool Playing
        {
            get { return playing; }
            set { playing = value; UpdateButtonState(); }
        }

        /// <summary>
        /// Sets the data times to be visualised.
        /// </summary>
        /// <param name="s">Datetime of start of audio.</param>
        /// <param name="e">Datetime of end of audio.</param>
        public void DataTimeSet(DateTime s, DateTime e)
        {
            graph.DataTimeSet(s, e);

            if (DataEndTime.Subtract(DataStartTime).TotalDays >= 1)
            {
                txtTime.Text = "0.00:00:00 / " + (DataEndTime - DataStartTime).ToString("d'.'hh':'mm':'ss");
            }
            else if (DataEndTime.Subtract(DataStartTime).TotalHours >= 1)
            {
                txtTime.Text = "00:00:00 / " + (DataEndTime - DataStartTime).ToString("hh':'mm':'ss");
            }
            else
            {
                txtTime.Text = "00:00 / " + (DataEndTime - DataStartTime).ToString("mm':'ss");
            }
        }

        /// <summary>
        /// List of audio snippets.
        /// </summary>
        /// <value>List of audio snippets.</value>
        public List<AudioSnippet> Snippets
        {
            get { return graph.Snippets; }
        }

        /// <summary>
        /// Sets the audio snippets and the audio manager.
        /// </summary>
        /// <param name="value">The audio snippets.</param>
        /// <param name="manager">The audio manager.</param>
        /// <returns>True if the snippets changed.</returns>
        public bool SetSnippets(IList<AudioSnippet> value, AudioManager manager)
        {
            this.manager = manager;
            return graph.SetSnippets(value, manager);
        }

        /// <summary>
        /// List of markers or other events.
        /// </summary>
        /// <value>List of markers or other events.</value>
        public List<Marker> Markers
        {
            get { return graph.Markers; }
            set { graph.Markers = value; }
        }

        /// <summary>
        ///  Start time of the loaded snippets.
        /// </summary>
        /// <value>Start time of the loaded ssnippets.</value>
        public DateTime DataStartTime
        {
            get { return graph.DataStartTime; }
        }

        /// <summary>
        /// End time of the loaded snippets.
        /// </summary>
        /// <value>End time of the loaded ssnippets.</value>
        public DateTime DataEndTime
        {
            get { return graph.DataEndTime; }
        }

        /// <summary>
        /// Amount of pixels graph is panned.
        /// </summary>
        /// <value>Amount of pixels the graph is panned.</value>
        public double Pan
        {
            get { return graph.Pan; }
            set { graph.Pan = value; this.Draw(); }
        }

        /// <summary>
        /// Amount of samples per pixel
        /// </summary>
        /// <value>Amount of samples per pixel.</value>
        public double Zoom
        {
            get { return graph.Zoom; }
            set { graph.Zoom = value; this.Draw(); }
        }

        /// <summary>
        /// Amount of samples per pixel at maximum graph zoom.
        /// </summary>
        /// <value>Amount of samples per pixel at maximum graph zoom.</value>
        public double MaxZoom
        {
            get { return graph.MaxZoom; }
        }

        /// <summary>
        /// Start time of graph view.
        /// </summary>
        /// <value>Start time of graph view.</value>
        public DateTime ViewStartTime
        {
            get { return graph.ViewStartTime; }
        }

        /// <summary>
        /// End time of graph view.
        /// </summary>
        /// <value>End time of graph view.</value>
        public DateTime ViewEndTime
        {
            get { return graph.ViewEndTime; }
        }

        /// <summary>
        /// Current date and time of snippet playing.
        /// </summary>
        /// <value>Current date and time of snippet playing.</value>
        public DateTime PlayMarker
        {
            get { return playMarker; }

            set
            {
                playMarker = value;
                if (loaded && ViewStartTime != DateTime.MinValue && ViewEndTime != DateTime.MinValue)
                {
                    if (!mousePan && CheckPlayMarkerOutsideView(playMarker, graph))
                    {
                        graph.Centre(playMarker);
                        Dispatcher.Invoke(Draw);
                    }

                    RefreshPlayMarker(playMarker, play, graph);
                    Dispatcher.Invoke(() =>
                        {
                            if (DataEndTime.Subtract(DataStartTime).TotalDays >= 1)
                            {
                                txtTime.Text = playMarker.Subtract(DataStartTime).ToString("d'.'hh':'mm':'ss")
                                    + " / " + (DataEndTime - DataStartTime).ToString("d'.'hh':'mm':'ss");
                            }
                            else if (DataEndTime.Subtract(DataStartTime).TotalHours >= 1)
                            {
                                txtTime.Text = playMarker.Subtract(DataStartTime).ToString("hh':'mm':'ss")
                                    + " / " + (DataEndTime - DataStartTime).ToString("hh':'mm':'ss");
                            }
                            else
                            {
                                txtTime.Text = playMarker.Subtract(DataStartTime).ToString("mm':'ss")
                                    + " / " + (DataEndTime - DataStartTime).ToString("mm':'ss");
                            }
                        });
                }
            }
        }

        /// <summary>
        /// The selected snippet on the snippet graph.
        /// </summary>
        /// <value>The selected snippet.</value>
        public AudioSnippet SelectedSnippet
        {
            get
            {
                if (selectedSnippet < 0 || selectedSnippet >= graph.Snippets.Count)
                {
                    return null;
                }
                else
                {
                    return graph.Snippets[selectedSnippet];
                }
            }
        }

        /// <summary>
        /// If the graph will be use icons for displaying the audio data.
        /// </summary>
        /// <value>If the graph will be use icons for displaying the audio data.</value>
        public bool UseThumbnails
        {
            get { return graph.UseThumbnails; }
            set { graph.UseThumbnails = value; }
        }

        /// <summary>
        /// Whether to draw buttons to previous and next snippets.
        /// </summary>
        /// <value>Whether to draw buttons to previous and next snippets.</value>
        public bool ShowNavigationButtons { get; set; }

        /// <summary>
        /// Gets or sets the index of the selected snippet.
        /// </summary>
        /// <value>The selected snippet index.</value>
        public int SelectedSnippetIndex
        {
            get { return selectedSnippet; }
            set { selectedSnippet = value; ShowSnippetButtons(); }
        }

        /// <summary>
        /// Clears the snippet graph.
        /// </summary>
        public void Clear()
        {
            graph.Clear();
            selectedSnippet = -1;
            lastMousePosition = new Point(0, 0);
            playMarker = new DateTime();
        }

        /// <summary>
        /// Sets the width of the left margin of the graph.
        /// </summary>
        /// <param name="width">Left margin width.</param>
        public void SetLeftMarginWidth(double width)
        {
            double graphWidth = width - graph.GraphAreaLeft;
            gridMain.ColumnDefinitions[0].Width = new GridLength(graphWidth);
        }

        /// <summary>
        /// Draws the graph.
        /// </summary>
        public void Draw()
        {
            selection.Visibility = Visibility.Hidden;
            skElement.InvalidateVisual();

            InvokeZoomPanChanged();

            prevStart = graph.ViewStartTime;
            prevEnd = graph.ViewEndTime;
        }

        private void skElement_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            if (e.Info.Width == 0 || e.Info.Height == 0)
            {
                return;
            }

            graph.Width = e.Info.Width;
            graph.Height = e.Info.Height;
            graph.Draw(e.Surface.Canvas);
            InvokeZoomPanChanged();
        }

        public void Dispose()
        {
            graph.Dispose();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            loaded = true;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Draw();
        }

        #region Context Menu

        private void menuExport_Click(object sender, RoutedEventArgs e)
        {
            if (selectedSnippet < 0 || selectedSnippet >= graph.Snippets.Count)
            {
                return;
            }

            AudioSnippet audio = graph.Snippets[selectedSnippet];
            if (audio != null && !audio.NotDownloaded)
            {
                RadSaveFileDialog dialog = FileDialogHelper.CreateSaveFileDialog(
                    this,
                    ExportHelper.LastExportDirectory,
                    "wav",
                    "Audio files (*.wav)|*.wav",
                    1,
                    Squid.Languages.Language.Export + audio.StartTime.ToString("yyyy-MM-dd HH-mm-ss")
                );
                dialog.ShowDialog();
                if (dialog.DialogResult == true)
                {
                    try
                    {
                        if (File.Exists(dialog.FileName))
                        {
                            File.Delete(dialog.FileName);
                        }

                        manager.Open(false);
                        manager.Export(audio, dialog.FileName);
                        ExportHelper.LastExportDirectory = System.IO.Path.GetDirectoryName(dialog.FileName);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }

                    try { manager.Close(); }
                    catch (Exception ex)
                    {
                        SMS.Error.Logger.Error(ex, "Error.SnippetGraph", "Problem closing audio manager");
                    }
                }
            }
        }

        private void menuDownload_Click(object sender, RoutedEventArgs e)
        {
            if (selectedSnippet < 0 || selectedSnippet >= graph.Snippets.Count)
            {
                return;
            }

            InvokeDownloadClicked(graph.Snippets[selectedSnippet]);
        }

        private void contextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Disable all context menu options until open.
            menuDownload.Visibility = Visibility.Hidden;

            if (selectedSnippet == -1)
            {
                Point mousePosition = Mouse.GetPosition(gridGraphArea);
                DpiScale dpi = VisualTreeHelper.GetDpi(this);

                Point point = new Point(mousePosition.X * dpi.DpiScaleX, mousePosition.Y * dpi.DpiScaleY);
                int ignore = -1;
                selectedSnippet = graph.FindNearestSnippet(point, selectedSnippet, ref ignore);
            }

            if (selectedSnippet != -1)
            {
                if (SelectedSnippet.NotDownloaded)
                {
                    // If selected snippet has not been downloaded yet then the options will be to download it.
                    menuDownload.Visibility = Visibility.Visible;
                    menuExport.IsEnabled = false;
                }
                else
                {
                    menuExport.IsEnabled = true;
                }
            }
            else
            {
                menuExport.IsEnabled = false;
            }

            // Snippet list.
            menuSnippetList.Items.Clear();
            bool sameDate = DataStartTime.Date == DataEndTime.Date;
            if (graph.Snippets.Count > 0)
            {
                menuSnippetList.IsEnabled = true;

                for (int i = 0; i < graph.Snippets.Count; i++)
                {
                    StringBuilder text = new StringBuilder();
                    text.Append(i + 1);
                    text.Append(" - ");
                    if (!sameDate)
                    {
                        text.Append(graph.Snippets[i].StartTime.ToLocalTime().ToShortDateString());
                        text.Append(' ');
                    }
                    text.Append(graph.Snippets[i].StartTime.ToLocalTime().ToLongTimeString());
                    text.Append(" - ");
                    if (!sameDate)
                    {
                        text.Append(graph.Snippets[i].EndTime.ToLocalTime().ToShortDateString());
                        text.Append(' ');
                    }
                    text.Append(graph.Snippets[i].EndTime.ToLocalTime().ToLongTimeString());

                    // Create strip menu item and add it to the dropdown list
                    RadMenuItem tmpStripItem = new RadMenuItem { Tag = i, Header = text.ToString() };
                    tmpStripItem.Click += tmpStripItem_Click;
                    menuSnippetList.Items.Add(tmpStripItem);
                }
            }
            else
            {
                menuSnippetList.IsEnabled = false;
            }
        }

        private void tmpStripItem_Click(object sender, RoutedEventArgs e)
        {
            selectedSnippet = (int)((RadMenuItem)sender).Tag;
            GotoSnippet();
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Delegate for event handling of panning a graph.
        /// </summary>
        /// <param name="panning">True if panning (hand icon displayed).</param>
        public delegate void PanEventHandler(bool panning);

        /// <summary>
        /// Delegate for handling ui event for when a snippet is clicked.
        ///</summary>
        public delegate void StepClickedEventHandler();

        /// <summary>
        /// Event handler for when the audio play button is clicked.
        ///</summary>
        public delegate void AudioClickedEventHandler();

        /// <summary>
        /// Event handler for volume change.
        /// </summary>
        /// <param name="i">Amount of db to increase or lower volume by.</param>
        public delegate void VolumeChangeddEventHandler(int i);

        /// <summary>
        /// Called when a request to pan the graph happens.
        ///</summary>
        public event PanEventHandler PanEvent;

        /// <summary>
        /// Invoked the pan a graph event.
        /// </summary>
        public void InvokePan()
        {
            PanEvent?.Invoke(mousePan);
        }

        /// <summary>
        /// Occurs when a snippet is clicked on.
        ///</summary>
        public event EventHandler<(AudioSnippet snippet, DateTime? time)> SnippetClicked;

        private void InvokeSnippetClicked(AudioSnippet snippet, DateTime? time)
        {
            SnippetClicked?.Invoke(this, (snippet, time));
        }
        #endregion

        #region Start/Stop Audio Events
        /// <summary>
        /// Updates which playback buttons should be drawn.
        /// </summary>
        private void ShowSnippetButtons()
        {
            selection.Visibility = Visibility.Hidden;
            gridDownload.Visibility = Visibility.Hidden;
            btnPrev.Visibility = Visibility.Hidden;
            btnNext.Visibility = Visibility.Hidden;

            if (selectedSnippet == -1)
            {
                return;
            }

            if (SelectedSnippet.NotDownloaded)
            {
                gridDownload.Visibility = Visibility.Visible;
            }

            if (ShowNavigationButtons)
            {
                if (selectedSnippet > 0)
                {
                    btnPrev.Visibility = Visibility.Visible;
                }

                if (selectedSnippet < Snippets.Count - 1)
                {
                    btnNext.Visibility = Visibility.Visible;
                }
            }

            UpdateButtonState();
        }

        private void UpdateButtonState()
        {
            if (playing)
            {
                btnPlay.IsEnabled = true;
                btnPause.IsEnabled = true;
                btnStop.IsEnabled = true;
            }
            else
            {
                btnPlay.IsEnabled = true;
                btnPause.IsEnabled = false;
                btnStop.IsEnabled = false;
            }
        }

        /// <summary>
        /// Occurs when playback should be toggled.
        /// </summary>
        public event AudioClickedEventHandler PlayAudioClicked;

        /// <summary>
        /// Occurs when audio should be stopped.
        /// </summary>
        public event AudioClickedEventHandler StopAudioClicked;

        /// <summary>
        /// Occurs when audio should be paused.
        /// </summary>
        public event AudioClickedEventHandler PauseAudioClicked;

        /// <summary>
        /// Occurs when audio volume changes.
        /// </summary>
        public event VolumeChangeddEventHandler VolChanged;

        /// <summary>
        /// Occurs when the playback speed changes.
        /// </summary>
        public event EventHandler<float> SpeedChanged;

        /// <summary>
        /// Occurs when skip ahead is changed.
        /// </summary>
        public event EventHandler<bool> SkipAheadChanged;

        /// <summary>
        /// Occurs when loop button is changed.
        /// </summary>
        public event EventHandler<bool> LoopChanged;

        private void InvokePlayAudioClicked()
        {
            PlayAudioClicked?.Invoke();
        }

        private void InvokeVolChanged(int vol)
        {
            VolChanged?.Invoke(vol);
        }

        private void InvokeSpeedChanged(float speed)
        {
            SpeedChanged?.Invoke(this, speed);
        }

        private void InvokeSkipAheadChanged(bool skipAhead)
        {
            SkipAheadChanged?.Invoke(this, skipAhead);
        }

        private void InvokeLoopChanged(bool loop)
        {
            LoopChanged?.Invoke(this, loop);
        }

        private void InvokeStopAudioClicked()
        {
            StopAudioClicked?.Invoke();
        }

        private void InvokePauseAudioClicked()
        {
            PauseAudioClicked?.Invoke();
        }
        #endregion

        #region Download Audio Event
        /// <summary>
        /// Occurs when the user wants to download audio from server.
        /// </summary>
        public event EventHandler<AudioSnippet> DownloadClicked;

        private void InvokeDownloadClicked(AudioSnippet snippet)
        {
            DownloadClicked?.Invoke(this, snippet);
        }
        #endregion

        /// <summary>
        /// Scrolls to a location on the graph.
        ///</summary>
        ///<param name="time">Location to scroll to.</param>
        public void Centre(DateTime time)
        {
            if (!playing)
            {
                SelectedSnippetIndex = -1;
            }

            graph.Centre(time);
            Draw();

            RefreshPlayMarker(playMarker, play, graph);
            ShowSnippetButtons();
        }

        /// <summary>
        /// Zooms and scrolls to a location on the graph.
        ///</summary>
        ///<param name="zoom">Samples per pixel of zoom level.</param>
        ///<param name="time">Location to scroll to and zoom in.</param>
        public void ZoomAndCentre(double zoom, DateTime time)
        {
            if (!playing)
            {
                SelectedSnippetIndex = -1;
            }

            graph.ZoomAndCentre(zoom, time);
            Draw();

            RefreshPlayMarker(playMarker, play, graph);
            ShowSnippetButtons();
        }

        /// <summary>
        /// Zoom to specified level with focus on a point.
        /// </summary>
        /// <param name="zoom">Samples per pixel of zoom level.</param>
        /// <param name="time">Point to focus on.</param>
        public void ZoomPoint(double zoom, DateTime time)
        {
            if (!playing)
            {
                SelectedSnippetIndex = -1;
            }

            graph.ZoomPoint(zoom, time);
            Draw();

            RefreshPlayMarker(playMarker, play, graph);
            ShowSnippetButtons();
        }

        /// <summary>
        /// Zooms to and scrolls to a time window.
        /// </summary>
        /// <param name="start">Start time to show.</param>
        /// <param name="end">End time to show.</param>
        /// <param name="space">If spaced the edges of the shift.</param>
        public void Shift(DateTime start, DateTime end, bool space)
        {
            if (!playing)
            {
                SelectedSnippetIndex = -1;
            }

            graph.Shift(start, end, space);
            Draw();

            RefreshPlayMarker(playMarker, play, graph);
            ShowSnippetButtons();
        }

        private void UserControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            selection.Visibility = Visibility.Hidden;

            if (e.Delta == 0)
            {
                return;
            }

            double newZoomLevel = Graph.GetNewZoomLevel(Zoom, MaxZoom, graph.DataLength, e.Delta);
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            int xPosition = (int)(e.GetPosition(gridGraphArea).X * dpi.DpiScaleX) - graph.GraphAreaLeft;
            DateTime time = graph.PositionToTime(graph.ViewStartTime, xPosition);
            ZoomPoint(newZoomLevel, time);
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            Point mousePosition = e.GetPosition(gridGraphArea);
            DpiScale dpi = VisualTreeHelper.GetDpi(this);

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (selection.Visibility == Visibility.Visible)
                {
                    // Selection.
                    double width = mousePosition.X - selection.Margin.Left;
                    if (width < 0)
                    {
                        selection.Width = Math.Abs(width);
                        selection.Margin = new Thickness(selection.Margin.Left - selection.Width, selection.Margin.Top, 0, 0);
                    }
                    else
                    {
                        selection.Width = width;
                    }

                    return;
                }
            }
            else if (e.MiddleButton == MouseButtonState.Pressed && mousePan)
            {
                // pan.
                double oldX = lastMousePosition.X * dpi.DpiScaleX - graph.GraphAreaLeft;
                double newX = mousePosition.X * dpi.DpiScaleX - graph.GraphAreaLeft;
                double oldSample = oldX * graph.SamplesPerPixel;
                double newSample = newX * graph.SamplesPerPixel;
                double change = oldSample - newSample;

                Pan += change;
            }

            lastMousePosition = mousePosition;
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                selection.Visibility = Visibility.Hidden;

                // Start selection
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                selection.Margin = new Thickness(e.GetPosition(gridGraphArea).X, (graph.GraphAreaTop + 1) / dpi.DpiScaleY, 0, 0);
                selection.Width = 0;
                selection.Height = (graph.GraphAreaHeight - 1) / dpi.DpiScaleY;
                selection.Visibility = Visibility.Visible;
            }
            else if (e.ChangedButton == MouseButton.Middle)
            {
                selection.Visibility = Visibility.Hidden;
                mousePan = true;
                InvokePan();
                Cursor = Cursors.ScrollWE;
            }
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            lastMousePosition = e.GetPosition(gridGraphArea);

            if (e.ChangedButton == MouseButton.Left)
            {
                Point pos = e.GetPosition(gridGraphArea);
                DpiScale dpi = VisualTreeHelper.GetDpi(this);

                double width = pos.X - selection.Margin.Left;
                if (width == 0)
                {
                    selection.Visibility = Visibility.Hidden;
                }

                if (selection.Visibility == Visibility.Visible)
                {
                    // Selection.
                    if (width < 0)
                    {
                        selection.Width = Math.Abs(width);
                        selection.Margin = new Thickness(selection.Margin.Left - selection.Width, selection.Margin.Top, 0, 0);
                    }
                    else
                    {
                        selection.Width = width;
                    }
                }
                else
                {
                    int ignore = -1;
                    Point point = new Point(pos.X * dpi.DpiScaleX, pos.Y * dpi.DpiScaleY);
                    selectedSnippet = graph.FindNearestSnippet(point, selectedSnippet, ref ignore);
                    ShowSnippetButtons();
                    if (!playing)
                    {
                        UpdateSelectedView();
                    }

                    DateTime? time = graph.GetJumpTime(point);

                    InvokeSnippetClicked(SelectedSnippet, time);
                }
            }
            else if (e.ChangedButton == MouseButton.Middle)
            {
                selection.Visibility = Visibility.Hidden;
                mousePan = false;
                InvokePan();
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Refreshes the view if a snippet is selected.
        /// </summary>
        public void UpdateSelectedView()
        {
            if (selectedSnippet != -1)
            {
                int holdSelected = selectedSnippet;  // Store selected snippet, and set itto that upon completion
                Shift(SelectedSnippet.StartTime, SelectedSnippet.EndTime, false);
                SelectedSnippetIndex = holdSelected;
            }
            else
            {
                Draw();
            }
        }

        /// <summary>
        /// Occurs when the graphs zoom or pan has changed.
        /// </summary>
        public event EventHandler ZoomPanChanged;

        private void InvokeZoomPanChanged()
        {
            if (alreadyUpdated)
            {
                return;
            }

            if (prevStart != graph.ViewStartTime || prevEnd != graph.ViewEndTime)
            {
                if (ZoomPanChanged != null)
                {
                    alreadyUpdated = true;
                    ZoomPanChanged.Invoke(this, EventArgs.Empty);
                    alreadyUpdated = false;
                }
            }
        }

        private void menuZoom_Click(object sender, RoutedEventArgs e)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            int start = (int)(selection.Margin.Left * dpi.DpiScaleX) - graph.GraphAreaLeft;
            int end = start + (int)(selection.Width * dpi.DpiScaleX);
            double offsetStart = start * graph.SamplesPerPixel;
            double offsetEnd = end * graph.SamplesPerPixel;
            DateTime timeStart = ViewStartTime.AddSeconds(offsetStart);
            DateTime timeEnd = ViewStartTime.AddSeconds(offsetEnd);

            Shift(timeStart, timeEnd, false);
            Draw();
        }

        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            selectedSnippet--;
            GotoSnippet();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            selectedSnippet++;
            GotoSnippet();
        }

        /// <summary>
        /// Zoom to the selected snippet.
        /// </summary>
        private void GotoSnippet()
        {
            try
            {
                // if playing audio, play selected snipper starting from beginning.
                if (playing)
                {
                    InvokeSnippetClicked(SelectedSnippet, SelectedSnippet.StartTime);
                }
                else
                {
                    // not playing audio, zoom to selected snippet.
                    int holdSelected = selectedSnippet;  // Store selected snippet, and set it to that upon completion
                    Shift(SelectedSnippet.StartTime, SelectedSnippet.EndTime, false);

                    Draw();
                    SelectedSnippetIndex = holdSelected;

                    InvokeSnippetClicked(SelectedSnippet, default(DateTime?));
                }
            }
            catch (NullReferenceException) { }
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            InvokeDownloadClicked(Snippets[selectedSnippet]);
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            InvokePlayAudioClicked();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            InvokeStopAudioClicked();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            InvokePauseAudioClicked();
        }

        #region Draw Play Marker

        /// <summary>
        /// Refreshes the play marker on the canvas.
        /// </summary>
        /// <param name="playMarker">Current time playing.</param>
        /// <param name="play">The play marker control.</param>
        /// <param name="graph">The graph to draw marker.</param>
        public static void RefreshPlayMarker(DateTime playMarker, Rectangle play, Graph graph)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(play);
            RefreshPlayMarker(playMarker, play, graph.ViewStartTime, graph.ViewEndTime, graph.DataStartTime,
                graph.GraphAreaWidth, graph.ViewWidth, graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaHeight, dpi);
        }

        /// <summary>
        /// Refreshes the play marker on the canvas.
        /// </summary>
        /// <param name="playMarker">Current time playing.</param>
        /// <param name="play">The play marker control.</param>
        /// <param name="graph">The graph to draw marker.</param>
        public static void RefreshPlayMarker(DateTime playMarker, Rectangle play, SnippetGraph graph)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(play);
            RefreshPlayMarker(playMarker, play, graph.ViewStartTime, graph.ViewEndTime, graph.DataStartTime,
                graph.GraphAreaWidth, graph.ViewWidth, graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaHeight, dpi);
        }

        /// <summary>
        /// Refreshes the play marker on the canvas.
        /// </summary>
        /// <param name="playMarker">Current time playing.</param>
        /// <param name="play">The play marker control.</param>
        /// <param name="viewStartTime">Start time of the graph view.</param>
        /// <param name="viewEndTime">End time of the graph view.</param>
        /// <param name="dataStartTime">Start time of the graph audio data.</param>
        /// <param name="graphAreaWidth">Width of the graph area.</param>
        /// <param name="viewWidth">The view width in seconds.</param>
        /// <param name="graphAreaLeft">Left edge position of graph area on the canvas.</param>
        /// <param name="graphAreaTop">Top edge of the graph area on the canvas.</param>
        /// <param name="graphAreaHeight">Height of the grap area on the canvas.</param>
        /// <param name="dpi">The current display dpi scaling.</param>
        public static void RefreshPlayMarker(DateTime playMarker, Rectangle play, DateTime viewStartTime, DateTime viewEndTime,
            DateTime dataStartTime, int graphAreaWidth, double viewWidth, int graphAreaLeft, int graphAreaTop, int graphAreaHeight, DpiScale dpi)
        {
            if (playMarker != DateTime.MinValue && playMarker >= viewStartTime && playMarker <= viewEndTime)
            {
                play.Dispatcher.Invoke(() =>
                {
                    float pixelsPerSecond = graphAreaWidth / (float)viewWidth;
                    double viewStart = viewStartTime.Subtract(dataStartTime).TotalSeconds;
                    double viewPlay = playMarker.Subtract(dataStartTime).TotalSeconds;
                    play.Margin = new Thickness((graphAreaLeft + (viewPlay - viewStart) * pixelsPerSecond) / dpi.DpiScaleX, graphAreaTop / dpi.DpiScaleY, 0, 0);
                    play.Height = graphAreaHeight / dpi.DpiScaleY;
                    play.Visibility = Visibility.Visible;
                });
            }
            else
            {
                // This method is started on a different thread, so this is to catch an error in the event that
                // the object has been disposed since the thread was dispatched.
                try
                {
                    play.Dispatcher.Invoke(() =>
                    {
                        play.Visibility = Visibility.Hidden;
                    });
                }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Checks if the play marker needs to be pulled back into view.
        /// </summary>
        /// <param name="playMarker">Current play marker time.</param>
        /// <param name="graph">The graph to check for play marker constraints.</param>
        /// <returns>True if when the graph has been panned away from playing audio.</returns>
        public static bool CheckPlayMarkerOutsideView(DateTime playMarker, Graph graph)
        {
            return CheckPlayMarkerOutsideView(playMarker, graph.ViewStartTime, graph.ViewEndTime);
        }

        /// <summary>
        /// Checks if the play marker needs to be pulled back into view.
        /// </summary>
        /// <param name="playMarker">Current play marker time.</param>
        /// <param name="graph">The graph to check for play marker constraints.</param>
        /// <returns>True if when the graph has been panned away from playing audio.</returns>
        public static bool CheckPlayMarkerOutsideView(DateTime playMarker, SnippetGraph graph)
        {
            return CheckPlayMarkerOutsideView(playMarker, graph.ViewStartTime, graph.ViewEndTime);
        }

        private static bool CheckPlayMarkerOutsideView(DateTime playMarker, DateTime viewStartTime, DateTime viewEndTime)
        {
            if (playMarker == DateTime.MinValue)
            {
                return false;
            }

            if (playMarker < viewStartTime || playMarker > viewEndTime)
            {
                return true;
            }

            return false;
        }
        #endregion

        private void sldVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int vol = GetVol();
            InvokeVolChanged(vol);
            txtVol.Text = vol.ToString("+0 dB;-0 dB");
        }

        /// <summary>
        /// Sets the audio player volume.
        ///</summary>
        ///<param name="vol">Volume in decibels.</param>
        public void SetVol(int vol)
        {
            if (sldVolume.Value != vol)
            {
                sldVolume.Value = vol;
            }
        }

        /// <summary>
        /// Gets the current audio volume.
        /// </summary>
        /// <returns>Volume in decibels.</returns>
        public int GetVol()
        {
            return (int)sldVolume.Value;
        }

        /// <summary>
        /// Hides the audio volume control.
        /// </summary>
        public void HideVol()
        {
            volGrid.Visibility = Visibility.Hidden;
            txtVol.Text = Goldfish.Languages.Language.Calibrated;
        }

        /// <summary>
        /// Sets the maximum audio volume the control can be set to.
        /// </summary>
        /// <param name="maxVol">Maximum volume level.</param>
        public void SetMaxVolume(int maxVol)
        {
            Dispatcher.Invoke(() =>
            {
                sldVolume.Maximum = maxVol;
            });
        }

        /// <summary>
        /// Sets the audio playback speed in the UI.
        /// </summary>
        /// <param name="speed">Speed to play back at.</param>
        public void SetSpeed(float speed)
        {
            string speedString = speed.ToString() + "x";
            if (cmbSpeed.SelectedItem as string != speedString)
            {
                cmbSpeed.SelectedItem = speedString;
            }
        }

        /// <summary>
        /// Gets the current playback speed.
        /// </summary>
        /// <returns>The playback speed.</returns>
        public float GetSpeed()
        {
            return float.Parse(((string)cmbSpeed.SelectedItem).Replace("x", ""));
        }

        private void cmbSpeed_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            InvokeSpeedChanged(GetSpeed());
        }

        private void chkSkipAhead_Checked(object sender, RoutedEventArgs e)
        {
            SkipAhead = chkSkipAhead.IsChecked.GetValueOrDefault();
            InvokeSkipAheadChanged(SkipAhead);
        }

        private void btnLoop_Click(object sender, RoutedEventArgs e)
        {
            Loop = btnLoop.IsChecked.GetValueOrDefault();
            InvokeLoopChanged(Loop);
        }

        /// <summary>
        /// Adjusts the graph area margin depending on whether any snippet audio is downloaded.
        /// </summary>
        public void ShowIfAudioDownloaded()
        {
            foreach (AudioSnippet snippet in Snippets)
            {
                if (snippet.IsDownloaded)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        gridGraphArea.Margin = new Thickness(0, 0, 0, 34);
                    });
                    return;
                }
            }

            this.Dispatcher.Invoke(() =>
            {
                gridGraphArea.Margin = new Thickness(0, 0, 0, 0);
            });
        }
    }
}
