// Replaces the maker's ToolBox library (not available): downloads a picture into a WPF BitmapImage.
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows.Media.Imaging;

namespace ToolBox
{
    public static class Toolbox
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Downloads the url's bytes, honouring the token, and decodes them into a frozen BitmapImage.
        /// </summary>
        public static BitmapImage DownloadBitmapImage(string url, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = client.GetAsync(url, cancellationToken).Result;
            byte[] data = response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync().Result;
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = new MemoryStream(data);
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            return bitmapImage;
        }
    }
}
