/*
 * Looks up cover images for a query by fetching a Google image search results page and reading
 * each image's source and size out of its HTML. Both worker entry points pass
 * GetGoogleCoverImageLinks to the base class routine ProcessSpecial, for single media items and
 * for albums. The link method first checks the binary cache under CacheType_ImageQuery. Only on a
 * miss does it take the shared throttle, send the request, parse the page and store the parsed
 * list back in the cache.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker.ModelProvider.Base;
using Symtevia.REST.Http;
using ToolBox;
using Logging;

namespace ALDATO.Worker
{
	/// <summary>
	/// WrkGoogleSearchImage.
	/// </summary>
	[Worker(sGuid)]
    [CacheAzure(CacheType_ImageQuery, 20)]
    [CacheLocal(CacheType_ImageQuery, 20)]
    public class WrkGoogleSearchImage : WrkXxxxSearchBase, IBaseWorker, IWorkerCoverArt
	{
        /// <summary>
        /// Passed to the Worker attribute and parsed by ID, so both refer to the same identifier.
        /// </summary>
        public const string sGuid = "{F8581921-FA30-4DF8-910D-AA581FDAD6CC}";

        /// <summary>
        /// The cache attributes and the Get and Add calls all use this key, so an entry written for
        /// a query is found by the next lookup of that query.
        /// </summary>
        public const string CacheType_ImageQuery = "WrkGoogleSearchImage_ImageQuery";

        public WrkGoogleSearchImage(IProcessWorker processWorker)
			: base(processWorker)
		{ }

        public static Guid ID
        {
            get { return new Guid(sGuid); }
        }

        protected override void Init()
		{ }
        protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
        {
            ProcessSpecial<WrkGoogleSearchImage>(job, mediaItem, 3, 2, false, InfoSource.Google, GetGoogleCoverImageLinks);

            return ProceedingResult.Processed;
        }

        protected override ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem)
        {
            ProcessSpecial<WrkGoogleSearchImage>(job, albumItem, 2, 2, false, InfoSource.Google, GetGoogleCoverImageLinks);
            return ProceedingResult.Processed;
        }




        /// <summary>
        /// Always true, so the base class is told to use its non-strict query form for this worker.
        /// </summary>
        protected override bool UseNonStrictQuery
        {
            get { return true; }

        }
    #region ImageQuery

            /// <summary>
            /// Static, so one throttle is shared by every instance of this worker, and each request
            /// sits between WaitOne and Release.
            /// </summary>
            private static Throttle throttle = new Throttle(maxCountPerSecond: 1.5, logContext: nameof(WrkGoogleSearchImage));

        public static IEnumerable<WebImageInfo> GetGoogleCoverImageLinks(string query, IBinaryCache cache, IJob job)
        {
            byte[] buffer;
            // A cache hit returns the stored JSON list with no network call and no throttle wait.
            if (cache != null && cache.Get(CacheType_ImageQuery, query, out buffer))
            {
                Logging.Log<WrkGoogleSearchImage>.LogInfo("{0} found in cacche.", query);
                return Serialization.FromJson<IEnumerable<WebImageInfo>>(buffer);
            }

            throttle.WaitOne();
            string html;
            try
            {
                using (var restClient = new RestClient(new Uri("https://www.google.com/search"), "Google.com"))
                {
                    restClient.Parameters.Add("q", query);
                    restClient.Parameters.Add("source", "lnms");
                    restClient.Parameters.Add("tbm", "isch");

                    html = restClient.SendReceiveResponseString(out var _, job.CancellationToken);
                }
            }
            finally
            {
                // Runs in finally, so a failed or cancelled request still frees the throttle. The
                // exception itself still propagates, and nothing is cached.
                throttle.Release();
            }


            var document = new HtmlDocument();
            var result = new List<WebImageInfo>();
            document.LoadHtml(html);

            // SelectNodes gives null when nothing matches, which the null-conditional call below
            // turns into an empty result.
            var images = document.DocumentNode.SelectNodes("//div[@class='content-padder']");

            images?.ForEach((p, i) =>
            {

                var url = p.SelectSingleNode(".//td/img")?.Attributes["src"].Value;
                var label = p.SelectSingleNode(".//div[@class='rg_ilmn']")?.InnerText;
                if (url != null && label != null)
                {
                    // A label without '-' is skipped. Width is the text before '×' in the first
                    // segment. Height is the first word after '×' in the same segment. A
                    // non-numeric value makes int.Parse throw and ends the lookup.
                    var segments = label.Split('-');
                    if (segments.Length > 1)
                    {
                        // For a label "300 × 200 - site", segments[0] is "300 × 200 ". Width
                        // becomes "300", and trimming " 200 " and taking its first word gives
                        // height "200". A first segment without '×' throws at index [1].
                        var width = segments[0].Split('×')[0].Trim();
                        var height = segments[0].Split('×')[1].Trim().Split(' ')[0];
                        result.Add(new WebImageInfo(url, int.Parse(width), int.Parse(height)));
                    }
                }
            });
            if (cache != null)
            {
                // The list is stored even when it is empty, so a query with no hits is answered
                // from the cache while the entry lasts.
                cache.Add(CacheType_ImageQuery, query, Serialization.ToJson(result));
                Logging.Log<WrkGoogleSearchImage>.LogInfo("{0} added to cacche.", query);
            }
            return result;
        }
        #endregion ImageQuery
    }
}
