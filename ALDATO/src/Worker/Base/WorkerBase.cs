using System;
using System.Collections.Generic;
using System.Threading;
using ALDATO.Data;

namespace ALDATO.Worker.ModelProvider.Base
{
    /// <summary>
    /// Marks a class that the process worker creates and runs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class WorkerAttribute : Attribute
    {
        public WorkerAttribute(string guid)
        {
            Guid = new Guid(guid);
        }

        public Guid Guid { get; private set; }
    }

    /// <summary>
    /// A cache type that a worker uses and the number of days its entries are kept.
    /// </summary>
    public abstract class CacheAttribute : Attribute
    {
        protected CacheAttribute(string cacheType, int days)
        {
            CacheType = cacheType;
            Days = days;
        }

        public string CacheType { get; private set; }
        public int Days { get; private set; }
    }

    /// <summary>
    /// Entries kept on disk by the local cache.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CacheLocalAttribute : CacheAttribute
    {
        public CacheLocalAttribute(string cacheType, int days) : base(cacheType, days) { }
    }

    /// <summary>
    /// Entries kept in a cloud cache. That remote service is not part of this program: only the
    /// local cache caches.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CacheAzureAttribute : CacheAttribute
    {
        public CacheAzureAttribute(string cacheType, int days) : base(cacheType, days) { }
    }

    public interface IJob
    {
        CancellationToken CancellationToken { get; }
    }

    public enum ProceedingResult
    {
        Processed
    }

    public interface IBinaryCache
    {
        bool Get(string cacheType, string key, out byte[] data);
        void Add(string cacheType, string key, byte[] data);
    }

    /// <summary>
    /// What a worker is handed by the process worker that creates it.
    /// </summary>
    public interface IProcessWorker
    {
        IBinaryCache Cache { get; }
    }

    public interface IBaseWorker
    {
        ProceedingResult Process(IJob job, IMediaItem mediaItem);
        ProceedingResult ProcessAlbum(IJob job, IAlbumItem albumItem);
    }

    /// <summary>
    /// A worker that proposes cover pictures.
    /// </summary>
    public interface IWorkerCoverArt : IBaseWorker
    {
    }

    public class WebImageInfo
    {
        public WebImageInfo(string url, int width, int height)
        {
            Url = url;
            Width = width;
            Height = height;
        }

        public string Url { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
    }
}
