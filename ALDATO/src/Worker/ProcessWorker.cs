/*
 * A Job only carries the cancellation token the workers receive. The process worker finds its
 * workers once, in its constructor, by reflection over this assembly, and holds the cache they
 * share. Each Process or ProcessAlbum call then hands one item to each worker in list order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker.ModelProvider.Base;
using Logging;

namespace ALDATO.Worker
{
    public class Job : IJob
    {
        public Job(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken { get; private set; }
    }

    /// <summary>
    /// Creates every class of this program marked [Worker] that is a cover-art worker, and runs
    /// them on media and album items. A worker that throws is reported, and the others go on.
    /// </summary>
    public class ProcessWorker : IProcessWorker
    {
        public const string Ident_ErrorWorker = "{0} failed on {1}: {2}";

        private readonly List<IWorkerCoverArt> workers;

        /// <summary>
        /// The cache lies in the user's application data folder.
        /// </summary>
        public ProcessWorker()
            : this(new LocalBinaryCache(Path.Combine(PathEx.GetUserAppDataPath(false), "Cache")))
        {
        }

        public ProcessWorker(LocalBinaryCache cache)
        {
            Cache = cache;
            workers = new List<IWorkerCoverArt>();
            // Only the class's own [Worker] counts, since inherit is false. Each found type needs
            // a public constructor that accepts this process worker, or CreateInstance throws and
            // the constructor fails.
            foreach (Type type in typeof(ProcessWorker).Assembly.GetTypes()
                .Where(t => t.IsDefined(typeof(WorkerAttribute), false) && typeof(IWorkerCoverArt).IsAssignableFrom(t)))
            {
                // Local cache types are registered before any worker runs, so their Get and Add
                // calls take effect; types named only by CacheAzure stay unregistered.
                foreach (CacheLocalAttribute cacheLocal in type.GetCustomAttributes(typeof(CacheLocalAttribute), false))
                    cache.Register(cacheLocal);
                workers.Add((IWorkerCoverArt)Activator.CreateInstance(type, this));
            }
        }

        public IBinaryCache Cache { get; private set; }

        public void Process(IJob job, IMediaItem mediaItem)
        {
            Run(worker => worker.Process(job, mediaItem), mediaItem.DebugDisplayName);
        }

        public void ProcessAlbum(IJob job, IAlbumItem albumItem)
        {
            // The album's name stands for the item in error messages.
            Run(worker => worker.ProcessAlbum(job, albumItem), albumItem.CurrentTag.Album);
        }

        private void Run(Action<IWorkerCoverArt> process, string itemName)
        {
            foreach (IWorkerCoverArt worker in workers)
            {
                try
                {
                    process(worker);
                }
                catch (Exception ex)
                {
                    // For an AggregateException, only its first inner exception is logged and
                    // shown.
                    Exception inner = ex is AggregateException ? ex.InnerException : ex;
                    Log<ProcessWorker>.LogException(inner, worker.GetType().Name, TraceEventType.Error);
                    MessageToGuiProxy.DoMessage(true, Ident_ErrorWorker, worker.GetType().Name, itemName, inner.Message);
                }
            }
        }
    }
}
