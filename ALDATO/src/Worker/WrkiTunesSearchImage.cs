/*
 * Looks up album cover art for a query through the iTunes search API and turns the first matches
 * into image links of fixed sizes. Both worker entry points pass GetCoverImageLinks to the base
 * class routine ProcessSpecial. The link method checks the binary cache, then calls
 * GetSearchResult, which holds the shared static throttle around one JSON request, and finally
 * builds and caches the list. Request failures are logged and swallowed rather than thrown to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker.iTunes;
using ALDATO.Worker.ModelProvider.Base;
using Symtevia.REST.Http;
using ToolBox;
using Logging;

namespace ALDATO.Worker
{
	/// <summary>
	/// WrkiTunesSearchImage.
	/// </summary>
	[Worker(sGuid)]
    [CacheAzure(CacheType_ImageQuery, 60)]

	[CacheLocal(CacheType_ImageQuery, 60)]
    public class WrkiTunesSearchImage : WrkXxxxSearchBase,  IBaseWorker, IWorkerCoverArt
	{
        public const string sGuid = "{4970E321-C10D-4697-9356-E78AD1447894}";
        public const string CacheType_ImageQuery = "WrkiTunesSearchImage_ImageQuery";

        public WrkiTunesSearchImage(IProcessWorker processWorker)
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
            ProcessSpecial<WrkiTunesSearchImage>(job, mediaItem, 2, 2, false, InfoSource.iTunes, GetCoverImageLinks);
            return ProceedingResult.Processed;
        }

        protected override ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem)
        {
            ProcessSpecial<WrkiTunesSearchImage>(job, albumItem, 2, 2, false, InfoSource.iTunes, GetCoverImageLinks);
            return ProceedingResult.Processed;
        }

        #region ImageQuery

        /// <summary>
        /// Shared by all instances of this worker and created with maxCountPerSecond 3, twice the
        /// rate given to the Google worker.
        /// </summary>
        private static Throttle throttle = new Throttle(maxCountPerSecond: 3, logContext: nameof(WrkiTunesSearchImage));

        public static IEnumerable<WebImageInfo> GetCoverImageLinks(string query, IBinaryCache cache, IJob job)
        {
            byte[] buffer;
            // A hit returns the deserialized list with no request and no throttle wait.
            if (cache != null && cache.Get(CacheType_ImageQuery, query, out buffer))
            {
                Logging.Log<WrkiTunesSearchImage>.LogInfo("{0} found in cacche.", query);
                return Serialization.FromJson<IEnumerable<WebImageInfo>>(buffer);
            }

            // Any failure of the request is logged here and leaves searchResponse null. The method
            // then returns an empty list instead of throwing.
            SearchResponse searchResponse = null;
            try
            {
                var response = GetSearchResult(query, job);
                // Logs the raw response body at verbose level before the deserialized Data is
                // taken from it.
                Logging.Log<WrkiTunesSearchImage>.DataVerbose("Content: {data}", response.Content);
                searchResponse = response.Data;
            }
            catch (Exception ex)
            {
                Logging.Log<WrkiTunesSearchImage>.LogError("Content: {ex}", ex);
            }

            var result = new List<WebImageInfo>();
            // An exception while building the list is ignored, and any entries added before it
            // stay in the returned list.
            try
            {
                // Only the first two results are used, and each adds three entries in the order
                // 100, 60 and 600 pixels, so at most six links come back. The sizes are the fixed
                // values written here, not read from the response.
                searchResponse?.Results?.Take(2).ForEach((e, i) =>
                {
                    result.Add(new WebImageInfo(e.ArtworkUrl100, 100, 100));
                    result.Add(new WebImageInfo(e.ArtworkUrl60, 60, 60));
                    result.Add(new WebImageInfo(e.ArtworkUrl600, 600, 600));
                });
            }
            catch (Exception) { }

            // The list is cached even when empty, but not after a failed request, so a later call
            // with the same query asks again.
            if (cache != null && searchResponse != null)
            {
                cache.Add(CacheType_ImageQuery, query, Serialization.ToJson(result));
                Logging.Log<WrkiTunesSearchImage>.LogInfo("{0} added to cacche.", query);
            }
            return result;
        }

        /// <summary>
        /// Does the same request, logging and failure handling as the start of GetCoverImageLinks.
        /// It returns the deserialized response, or null after logging the exception.
        /// </summary>
        private static SearchResponse getSearchResult(string query, IJob job)
        {
            try
            {
                var res = GetSearchResult(query, job);
                Logging.Log<WrkiTunesSearchImage>.DataVerbose("Content: {data}", res.Content);
                return res.Data;
            }
            catch (Exception ex)
            {
                Logging.Log<WrkiTunesSearchImage>.LogError("Content: {ex}", ex);

                return null;
            }
        }

        private static RestResponse<SearchResponse> GetSearchResult(string query, IJob job)
        {
            // WaitOne comes before the client is created and Release runs in finally, so the
            // throttle is freed whether Execute returns or throws.
            throttle.WaitOne();
            try
            {
                using (var restClient = new RestClient(new Uri("http://itunes.apple.com/search"), "Google.com"))
                {
                    restClient.HeaderAcceptJson = true;
                    restClient.DeserializerTypeForced = typeof(Symtevia.REST.Deserialize.JsonDeserializer);
                    // These parameters limit the search to music albums with country DE, and the
                    // caller's query is the search term.
                    restClient.Parameters.Add("country" , "DE");
                    restClient.Parameters.Add("media" , "music");
                    restClient.Parameters.Add("entity" , "album");
                    restClient.Parameters.Add("term" , query);
                    // Uses the job's cancellation token and the forced JSON deserializer to fill
                    // the typed response, whose Data the callers read.
                    return restClient.Execute<SearchResponse>(job.CancellationToken);
                }


            }
            finally
            {
                throttle.Release();
            }
        }

        #endregion ImageQuery
    }
}
