// Stand-in for the two web services that the cover-art workers call and that can't be reached
// here: the iTunes Search API (GET /search) and Google's image results page (GET /search?tbm=isch).
// It answers from catalogue.json beside it, computing each answer from the query.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CoverArtStandIn
{
    public class CatalogueImage
    {
        public string Url { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Site { get; set; }
    }

    public class CatalogueAlbum
    {
        public string Artist { get; set; }
        public string Album { get; set; }
        /// <summary>
        /// Artwork address without its size: the size part, such as 100x100bb.jpg, is added.
        /// </summary>
        public string Artwork { get; set; }
        public List<CatalogueImage> Images { get; set; }
    }

    public class StandInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<CatalogueAlbum> catalogue;
        private int requests;

        /// <param name="prefix">Address to listen on, for example http://127.0.0.1:5380/</param>
        public StandInServer(string prefix, string cataloguePath)
        {
            catalogue = JsonConvert.DeserializeObject<List<CatalogueAlbum>>(File.ReadAllText(cataloguePath));
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() => Serve());
        }

        /// <summary>
        /// Number of requests answered so far.
        /// </summary>
        public int Requests { get { return requests; } }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5380/";
            using (new StandInServer(prefix, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.json")))
            {
                Console.WriteLine("Stand-in for the iTunes Search API and Google image search on " + prefix + " (Ctrl+C stops it)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                Interlocked.Increment(ref requests);
                using (HttpListenerResponse response = context.Response)
                {
                    var query = context.Request.QueryString;
                    string body;
                    if (context.Request.Url.AbsolutePath != "/search")
                    {
                        response.StatusCode = 404;
                        body = "not found";
                    }
                    else if (query["tbm"] == "isch")
                    {
                        response.ContentType = "text/html; charset=utf-8";
                        body = ImageResultsPage(Find(query["q"]));
                    }
                    else
                    {
                        response.ContentType = "application/json; charset=utf-8";
                        // Without entity=album this stub returns no results, unlike the iTunes
                        // Search API, which then searches its default kinds. Parameters such as
                        // limit and country are ignored, and each result has only the fields
                        // below.
                        body = SearchApiAnswer(query["entity"] == "album" ? Find(query["term"]) : new List<CatalogueAlbum>());
                    }
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// The albums whose artist and title hold every word of the query, quotes ignored.
        /// </summary>
        private List<CatalogueAlbum> Find(string text)
        {
            string[] words = (text ?? "").Replace("\"", " ").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return catalogue.Where(a =>
            {
                string[] albumWords = (a.Artist + " " + a.Album).ToLowerInvariant().Split(' ');
                // A match needs every query word as a whole word of artist plus album, quotes
                // dropped; the real services match more loosely and over more fields.
                return words.Length > 0 && words.All(albumWords.Contains);
            }).ToList();
        }

        private static string SearchApiAnswer(List<CatalogueAlbum> albums)
        {
            return JsonConvert.SerializeObject(new
            {
                resultCount = albums.Count,
                results = albums.Select(a => new
                {
                    wrapperType = "collection",
                    collectionType = "Album",
                    artistName = a.Artist,
                    collectionName = a.Album,
                    artworkUrl60 = a.Artwork + "/60x60bb.jpg",
                    artworkUrl100 = a.Artwork + "/100x100bb.jpg"
                })
            });
        }

        private static string ImageResultsPage(List<CatalogueAlbum> albums)
        {
            // A fixed minimal page, one block per image, in place of Google's far larger results
            // page.
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Images</title></head><body><div id=\"res\">\n");
            foreach (CatalogueImage image in albums.SelectMany(a => a.Images))
                html.AppendFormat("<div class=\"content-padder\"><table><tr><td><img src=\"{0}\"></td></tr></table><div class=\"rg_ilmn\">{1} × {2} - {3}</div></div>\n",
                    WebUtility.HtmlEncode(image.Url), image.Width, image.Height, WebUtility.HtmlEncode(image.Site));
            return html.Append("</div></body></html>").ToString();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
