/*
 * Holds one image entry's source URL, text, domain, local file path and thumbnail, each stored
 * through ViewModelBase's SetProperty like the other view models.
 */
using System.Windows.Media.Imaging;

namespace JaldeVik.ViewModels
{
    public class ImageInfo : ViewModelBase
    {
        private string _url = string.Empty;
        private string _text = string.Empty;
        private string _domain = string.Empty;
        private string _localFilePath = string.Empty;
        /// <summary>
        /// Unlike the string fields, which start empty, the thumbnail reads null until a bitmap is
        /// assigned.
        /// </summary>
        private BitmapImage _thumbnail;

        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        public string Domain
        {
            get => _domain;
            set => SetProperty(ref _domain, value);
        }

        public string LocalFilePath
        {
            get => _localFilePath;
            set => SetProperty(ref _localFilePath, value);
        }

        public BitmapImage Thumbnail
        {
            get => _thumbnail;
            set => SetProperty(ref _thumbnail, value);
        }
    }
}
