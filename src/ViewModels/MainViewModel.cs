/*
 * Drives the main window: it builds a fixed list of tools, tracks which one is selected, and
 * exposes the view model for that tool in CurrentViewModel. Selecting a tool, through
 * SelectToolCommand or the SelectedTool setter, calls CreateViewModelForTool, which builds at most
 * one view model per tool Id and reuses it afterwards. Trial state comes from LicenseService: the
 * constructor subscribes to its TrialCountChanged event and reads the remaining uses. The status
 * text, brush and visibility are worked out from that count and the activation check each time
 * they are read.
 */
using JaldeVik.Models;
using JaldeVik.Services;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace JaldeVik.ViewModels;

public class MainViewModel : ViewModelBase
{
    private Tool _selectedTool;
    private ObservableCollection<Tool> _tools;
    private object _currentViewModel;
    private bool _isSidebarVisible = true;
    private RelayCommand _selectToolCommand;
    private RelayCommand _toggleSidebarCommand;
    private int _trialCount;
    /// <summary>
    /// Keyed by Tool.Id and holds every view model created so far, so returning to a tool shows the
    /// same instance with the state it had when the user left it.
    /// </summary>
    private readonly Dictionary<string, object> _viewModelCache = new();

    /// <summary>
    /// Asks LicenseService on every read rather than storing the result; bindings only re-read the
    /// properties that depend on it when RefreshTrialProperties raises their change notices.
    /// </summary>
    public bool IsActivated => LicenseService.IsActivated();
    /// <summary>
    /// Shown only while not activated and the remaining count is zero or more; a negative count
    /// hides it.
    /// </summary>
    public bool IsTrialVisible => !IsActivated && TrialCount >= 0;
    public int TrialCount
    {
        get => _trialCount;
        // IsTrialVisible, TrialStatusText and TrialStatusBrush are computed properties, so their
        // notices are raised here, but only when SetProperty returns true for a new count.
        set { if (SetProperty(ref _trialCount, value)) RefreshTrialProperties(); }
    }
    public string TrialStatusText
    {
        get
        {
            if (!IsActivated)
            {
                // Shows the remaining uses over a fixed total of 10, e.g. "TRIAL MODE - 3 / 10
                // USES".
                return $"TRIAL MODE - {TrialCount} / {10} USES";
            }

            return "Activated";
        }
    }
    public Brush TrialStatusBrush
    {
        get
        {
            // Colour by remaining uses: 7 or more is green, 4 to 6 is gold, and 3 or fewer,
            // including zero or negative, is orange-red. E.g. TrialCount 5 fails the first test
            // and passes the second, giving Gold.
            if (IsActivated) return Brushes.LimeGreen;
            if (TrialCount >= 7) return Brushes.LimeGreen;
            if (TrialCount >= 4) return Brushes.Gold;
            return Brushes.OrangeRed;
        }
    }

    public bool IsSidebarVisible
    {
        get => _isSidebarVisible;
        set => SetProperty(ref _isSidebarVisible, value);
    }

    public RelayCommand ToggleSidebarCommand
    {
        get
        {
            // Created on first read and then reused, so every binding gets the same command
            // instance.
            if (_toggleSidebarCommand == null)
            {
                _toggleSidebarCommand = new RelayCommand(_ =>
                {
                    IsSidebarVisible = !IsSidebarVisible;
                });
            }
            return _toggleSidebarCommand;
        }
    }

    public Tool SelectedTool
    {
        get => _selectedTool;
        set
        {
            // CurrentViewModel is only replaced when the selection actually changes; selecting
            // null gives a null view model.
            if (SetProperty(ref _selectedTool, value))
            {
                // Create the ViewModel for the selected tool
                CurrentViewModel = CreateViewModelForTool(value);
            }
        }
    }

    public object CurrentViewModel
    {
        get => _currentViewModel;
        set => SetProperty(ref _currentViewModel, value);
    }

    public ObservableCollection<Tool> Tools
    {
        get => _tools;
        set => SetProperty(ref _tools, value);
    }

    public RelayCommand SelectToolCommand
    {
        get
        {
            if (_selectToolCommand == null)
            {
                _selectToolCommand = new RelayCommand(SelectTool);
            }
            return _selectToolCommand;
        }
    }

    public MainViewModel()
    {
        // The handler ignores the event's arguments and re-reads the count from LicenseService.
        LicenseService.TrialCountChanged += (s, e) => UpdateTrialCount();
        // Tools must be filled before the selection below, because selecting the first tool
        // (YouTube Pro) creates its view model at once and so sets the startup page.
        InitializeTools();
        TrialCount = LicenseService.GetRemainingTrialUses();
        if (Tools != null && Tools.Count > 0)
        {
            SelectedTool = Tools[0];
        }
    }

    public void UpdateTrialCount()
    {
        TrialCount = LicenseService.GetRemainingTrialUses();
        // Raised again even though the TrialCount setter may already have done so. When the count
        // is unchanged the setter raises nothing, and this call still refreshes text, brush and
        // visibility, e.g. after IsActivated has changed.
        RefreshTrialProperties();
    }

    private void RefreshTrialProperties()
    {
        OnPropertyChanged(nameof(IsTrialVisible));
        OnPropertyChanged(nameof(TrialStatusText));
        OnPropertyChanged(nameof(TrialStatusBrush));
    }

    private void InitializeTools()
    {
        // Each Id must match a case in CreateViewModelForTool, or the tool falls back to
        // NotImplementedToolViewModel. The last argument is the display order, 1 to 12.
        Tools = new ObservableCollection<Tool>
        {
            new Tool("youtube", "YouTube Pro", "Download high-quality YouTube videos and audio", "M10,15L15,18L10,21V15M21,7V17C21,18.11 20.11,19 19,19H5C3.89,19 3,18.11 3,17V7C3,5.89 3.89,5 5,5H19C20.11,5 21,5.89 21,7M19,7H5V17H19V7Z", "YouTubeView", 1),
            new Tool("socialmedia", "Social Pro", "Downloader for TikTok, Instagram, and More", "M16,21H8A1,1 0 0,1 7,20V4A1,1 0 0,1 8,3H16A1,1 0 0,1 17,4V20A1,1 0 0,1 16,21M10,5V7H14V5H10M15,19V17H9V19H15Z", "SocialMediaView", 2),
            new Tool("saved", "My Library", "View and manage your downloaded content", "M20,6H12L10,4H4A2,2 0 0,0 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8A2,2 0 0,0 20,6M20,18H4V8H20V18M18,12V16H6V12H18M15,10V12H9V10H15Z", "SavedVideosView", 3),
            new Tool("converter", "Media Converter", "Convert videos between MP4, AVI, MKV formats", "M12,18A6,6 0 1,0 6,12C6,15.31 8.69,18 12,18M12,20C7.58,20 4,16.42 4,12C4,7.58 7.58,4 12,4C16.42,4 20,7.58 20,12H18A6,6 0 0,0 12,6V9L16,5L12,1V4C7.58,4 4,7.58 4,12C4,16.42 7.58,20 12,20V23L16,19L12,15V18Z", "ConverterView", 4),
            new Tool("subtitle", "Subtitle Tool", "Extract subtitles from videos and web links", "M20,2H4A2,2 0 0,0 2,4V16A2,2 0 0,0 4,18H16L22,22V4A2,2 0 0,0 20,2M20,16H4V4H20V16M18,10V12H6V10H18M14,6V8H6V6H14M10,14V14H6V14H10Z", "SubtitleView", 5),
            new Tool("linkchecker", "Link Checker", "Verify safety and validity of web links", "M12,1L3,5V11C3,16.55 6.84,21.74 12,23C17.16,21.74 21,16.55 21,11V5L12,1M12,21C8.11,20.06 5,15.7 5,11V6.3L12,3.19L19,6.3V11C19,15.7 15.89,20.06 12,21M10,17L6,13L7.41,11.59L10,14.17L16.59,7.58L18,9L10,17Z", "LinkCheckerView", 6),
            new Tool("analyzer", "Site Analyzer", "Deep analysis of HTML and web resources", "M5,19V5H19V19H5M5,3A2,2 0 0,0 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V5A2,2 0 0,0 19,3H5M7,11H9V17H7V11M11,7H13V17H11V7M15,13H17V17H15V13Z", "WebAnalyzerView", 7),
            new Tool("saver", "Offline Saver", "Save entire web pages for offline reading", "M17,3H5A2,2 0 0,0 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V7L17,3M19,19H5V5H16.17L19,7.83V19M12,8A4,4 0 1,0 16,12A4,4 0 0,0 12,8M12,15A3,3 0 1,1 15,12A3,3 0 0,1 12,15M7,7H15V9H7V7Z", "PageSaverView", 8),
            new Tool("extractor", "Link Scraper", "Extract all hyperlinks from any web page", "M15.5,14H14.71L14.43,13.73C15.41,12.59 16,11.11 16,9.5A6.5,6.5 0 1,0 9.5,16C11.11,16 12.59,15.41 13.73,14.43L14,14.71V15.5L19,20.5L20.5,19L15.5,14M9.5,14C7.01,14 5,11.99 5,9.5C5,7.01 7.01,5 9.5,5C11.99,5 14,7.01 14,9.5C14,11.99 11.99,14 9.5,14M7,9H12V10H7V9Z", "LinkExtractorView", 9),
            new Tool("images", "Image Bulk", "Batch download images with high resolution", "M19,19H5V5H19M19,3H5A2,2 0 0,0 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V5A2,2 0 0,0 19,3M13.96,12.29L11.21,15.83L9.25,13.47L6.5,17H17.5L13.96,12.29Z", "ImageDownloaderView", 10),
            new Tool("headers", "Header Analyzer", "Inspect the HTTP headers of any web address", "M3,3H21V5H3V3M3,7H15V9H3V7M3,11H21V13H3V11M3,15H15V17H3V15M3,19H21V21H3V19Z", "HttpHeaderAnalyzerView", 11),
            new Tool("downloader", "Multi Downloader", "Download many files at once into one folder", "M5,20H19V18H5M19,9H15V3H9V9H5L12,16L19,9Z", "MultiDownloaderView", 12)
        };
    }

    private object CreateViewModelForTool(Tool tool)
    {
        // A null tool gives null, which the SelectedTool setter stores in CurrentViewModel.
        if (tool == null) return null;
        
        // Check if we already have a cached instance
        if (_viewModelCache.TryGetValue(tool.Id, out var existingVM))
        {
            return existingVM;
        }

        // Create a new ViewModel for the selected tool
        object newVM = tool.Id switch
        {
            "youtube" => new YouTubeDownloaderViewModel(),
            "socialmedia" => new SocialMediaViewModel(),
            "converter" => new ConverterViewModel(),
            "subtitle" => new SubtitleViewModel(),
            "saved" => new SavedVideosViewModel(),
            "linkchecker" => new LinkCheckerViewModel(),
            "analyzer" => new WebAnalyzerViewModel(),
            "saver" => new PageSaverViewModel(),
            "extractor" => new LinkExtractorViewModel(),
            "images" => new ImageDownloaderViewModel(),
            "headers" => new HttpHeaderAnalyzerViewModel(),
            "downloader" => new MultiDownloaderViewModel(),
            _ => new NotImplementedToolViewModel(tool)
        };

        // Cached under the Id, including the fallback NotImplementedToolViewModel, so each Id is
        // built only once for the life of this object.
        _viewModelCache[tool.Id] = newVM;
        return newVM;
    }

    private void SelectTool(object parameter)
    {
        // Any parameter that is not a Tool, including null, is ignored and the selection stays as
        // it was.
        if (parameter is Tool tool)
        {
            SelectedTool = tool;
        }
    }
}
