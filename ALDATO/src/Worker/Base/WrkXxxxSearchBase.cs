using System;
using System.Collections.Generic;
using System.Linq;
using ALDATO.Data;
using Logging;

namespace ALDATO.Worker.ModelProvider.Base
{
    /// <summary>
    /// Base of the workers that search the web for cover pictures.
    /// </summary>
    public abstract class WrkXxxxSearchBase : IBaseWorker
    {
        private bool initDone = false;

        protected WrkXxxxSearchBase(IProcessWorker processWorker)
        {
            ProcessWorker = processWorker;
        }

        protected IProcessWorker ProcessWorker { get; private set; }

        /// <summary>
        /// Non-strict queries are the plain words; strict ones quote each tag.
        /// </summary>
        protected virtual bool UseNonStrictQuery { get { return false; } }

        protected abstract void Init();
        protected abstract ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem);
        protected abstract ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem);

        public ProceedingResult Process(IJob job, IMediaItem mediaItem)
        {
            EnsureInit();
            return ProcessIntern(job, mediaItem);
        }

        public ProceedingResult ProcessAlbum(IJob job, IAlbumItem albumItem)
        {
            EnsureInit();
            return ProcessInternAlbum(job, albumItem);
        }

        private void EnsureInit()
        {
            lock (this)
            {
                if (!initDone)
                    Init();
                initDone = true;
            }
        }

        /// <summary>
        /// Searches with the first maxTerms of the item's artist, album and title, then with one
        /// term fewer, down to minTerms; unless continueAfterHit is set it stops at the first query
        /// that finds images. Each image found becomes a picture proposal of the item.
        /// </summary>
        protected void ProcessSpecial<T>(IJob job, IDataIntfBase item, int maxTerms, int minTerms, bool continueAfterHit,
            InfoSource source, Func<string, IBinaryCache, IJob, IEnumerable<WebImageInfo>> search)
        {
            TagProposal tag = (item as IMediaItem)?.CurrentTag ?? (item as IAlbumItem)?.CurrentTag;
            if (tag == null)
                return;
            string[] terms = new[] { tag.Artist, tag.Album, tag.Title }.Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();

            for (int count = Math.Min(maxTerms, terms.Length); count >= minTerms; count--)
            {
                string query = string.Join(" ", terms.Take(count).Select(t => UseNonStrictQuery ? t : "\"" + t + "\""));
                List<WebImageInfo> images = search(query, ProcessWorker.Cache, job).ToList();
                Log<T>.LogInfo("{0} images found for {1}", images.Count, query);
                foreach (WebImageInfo image in images)
                {
                    var proposal = new PictureProposal() { Source = source, Type = PictureType.FrontCover, Width = image.Width, Height = image.Height };
                    proposal.AddDataIntf(new WebLink(source, image.Url, true, false));
                    item.AddDataIntf(proposal);
                }
                if (images.Count > 0 && !continueAfterHit)
                    break;
            }
        }
    }
}
