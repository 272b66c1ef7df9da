using System;
using System.Collections.Generic;

namespace ALDATO.Worker.iTunes
{
    /// <summary>
    /// The answer of the iTunes Search API: resultCount and results.
    /// </summary>
    public class SearchResponse
    {
        public List<SearchResult> Results { get; set; }
    }

    public class SearchResult
    {
        public string ArtworkUrl60 { get; set; }
        public string ArtworkUrl100 { get; set; }

        /// <summary>
        /// The API names no 600 pixel artwork, but its artwork server serves the size a URL names.
        /// </summary>
        public string ArtworkUrl600 { get { return ArtworkUrl100?.Replace("100x100", "600x600"); } }
    }
}
