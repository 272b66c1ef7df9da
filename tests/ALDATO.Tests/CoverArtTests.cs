using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker;
using ALDATO.Worker.ModelProvider.Base;
using CoverArtStandIn;
using Symtevia.REST.Http;
using Xunit;

namespace ALDATO.Tests
{
    /// <summary>
    /// Starts the stand-in server for the web services and points the REST client at it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// A port other than the server's default 5380, so this server does not clash with one
        /// started by hand.
        /// </summary>
        public const string Url = "http://127.0.0.1:5391/";

        public StandIn()
        {
            Server = new StandInServer(Url, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.json"));
            // Sends the REST client's requests to this server; Dispose clears the setting again.
            Environment.SetEnvironmentVariable(RestClient.StandInSetting, Url);
        }

        public StandInServer Server { get; private set; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(RestClient.StandInSetting, null);
            Server.Dispose();
        }
    }

    public class CoverArtTests : IClassFixture<StandIn>
    {
        private readonly StandIn standIn;
        private readonly IJob job = new Job(CancellationToken.None);

        public CoverArtTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        private static LocalBinaryCache NewCache()
        {
            var cache = new LocalBinaryCache(LoggingTests.NewDir());
            // Only the iTunes query type is registered, so every other cache type is never kept.
            cache.Register(new CacheLocalAttribute(WrkiTunesSearchImage.CacheType_ImageQuery, 60));
            return cache;
        }

        private static List<PictureProposal> Proposals(IDataIntfBase item, InfoSource source)
        {
            return item.DataIntfs.OfType<PictureProposal>().Where(p => p.Source == source).ToList();
        }

        /// <summary>
        /// Runs the program's process worker on a media item read from a file and on its album.
        /// </summary>
        private static MediaItemFile RunWorkersOnItemAndAlbum(out AlbumItem album)
        {
            MediaItemFile item = MediaItemTests.ReadCopy("track.mp3");
            album = AlbumItem.FromItems(new[] { item }).Single();
            // A new cache folder on each run, so no answer from another test is reused.
            var processWorker = new ProcessWorker(new LocalBinaryCache(LoggingTests.NewDir()));
            var job = new Job(CancellationToken.None);
            processWorker.Process(job, item);
            processWorker.ProcessAlbum(job, album);
            return item;
        }

        [Fact]
        public void ITunesSearchGivesTheFirstTwoAlbumsAndCachesTheAnswer()
        {
            LocalBinaryCache cache = NewCache();
            string query = "\"Nightjar Lane\" \"Low Tide Letters\"";
            List<WebImageInfo> links = WrkiTunesSearchImage.GetCoverImageLinks(query, cache, job).ToList();

            // Two albums match both quoted phrases, three links each, sized in the order 100, 60,
            // 600.
            Assert.Equal(new[] { 100, 60, 600, 100, 60, 600 }, links.Select(l => l.Width));
            Assert.Equal("https://artwork.example/nightjar-lane/low-tide-letters/600x600bb.jpg", links[2].Url);
            Assert.Equal("https://artwork.example/nightjar-lane/low-tide-letters-live/60x60bb.jpg", links[4].Url);

            int requests = standIn.Server.Requests;
            List<WebImageInfo> cached = WrkiTunesSearchImage.GetCoverImageLinks(query, cache, job).ToList();
            // The second query is answered from the cache: the server's request count does not
            // move.
            Assert.Equal(requests, standIn.Server.Requests);
            Assert.Equal(links.Select(l => l.Url), cached.Select(l => l.Url));
            // A query that matches nothing gives an empty result, not an error.
            Assert.Empty(WrkiTunesSearchImage.GetCoverImageLinks("\"Nobody\"", cache, job));
        }

        [Fact]
        public void GoogleSearchGivesOneLinkForEachHit()
        {
            List<WebImageInfo> links = WrkGoogleSearchImage.GetGoogleCoverImageLinks("Nightjar Lane Low Tide Letters", null, job).ToList();

            Assert.Equal(new[] { "https://pictures.example/low-tide-letters-front.jpg", "https://covers.example/nightjar/low-tide.jpg", "https://pictures.example/low-tide-letters-live.jpg" },
                links.Select(l => l.Url));
            // Width and height come from the "w × h" text of each hit, in page order.
            Assert.Equal(new[] { 1200, 500, 800 }, links.Select(l => l.Width));
            Assert.Equal(new[] { 1200, 496, 600 }, links.Select(l => l.Height));
            Assert.Empty(WrkGoogleSearchImage.GetGoogleCoverImageLinks("Nobody", null, job));
        }

        [Fact]
        public void TheWorkersProposePicturesForAnItemAndItsAlbum()
        {
            AlbumItem album;
            MediaItemFile item = RunWorkersOnItemAndAlbum(out album);

            foreach (IDataIntfBase target in new IDataIntfBase[] { item, album })
            {
                // The same six iTunes and three Google proposals for the item and for its album.
                Assert.Equal(6, Proposals(target, InfoSource.iTunes).Count);
                List<PictureProposal> google = Proposals(target, InfoSource.Google);
                Assert.Equal(3, google.Count);
                Assert.Equal("https://pictures.example/low-tide-letters-front.jpg", google[0].DataIntfs.OfType<WebLink>().Single().Url);
                Assert.Equal(1200, google[0].Height);
            }
        }

        [Fact]
        public void AWorkerThatFailsIsReportedAndTheOthersGoOn()
        {
            var messages = new List<MessageToGuiEventArgs>();
            Action<MessageToGuiEventArgs> subscriber = m => messages.Add(m);
            MessageToGuiProxy.Message += subscriber;
            // Nothing is expected to answer at this address, so every web request of the workers
            // fails.
            Environment.SetEnvironmentVariable(RestClient.StandInSetting, "http://127.0.0.1:9/");
            try
            {
                AlbumItem album;
                MediaItemFile item = RunWorkersOnItemAndAlbum(out album);
                Assert.DoesNotContain(item.DataIntfs.OfType<PictureProposal>(), p => p.Source != InfoSource.FromSource);
            }
            finally
            {
                // Restored to the fixture's address, not cleared, since the other tests of this
                // class still use the server.
                Environment.SetEnvironmentVariable(RestClient.StandInSetting, StandIn.Url);
                MessageToGuiProxy.Message -= subscriber;
            }
            // Only the Google worker reports, once for the item and once for the album. The iTunes
            // worker's failure raises no message here.
            Assert.Equal(2, messages.Count);
            Assert.All(messages, m => Assert.True(m.IsError && (string)m.Args[0] == "WrkGoogleSearchImage"));
        }

        [Fact]
        public void TheStartPrintsTheTagsAndTheProposalsAndRefusesOtherFiles()
        {
            string path = MediaItemTests.ReadCopy("track.mp3").FilePath;
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // The program's cache goes to a new application data folder, so no earlier answer is found.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", LoggingTests.NewDir());
            int exitCode;
            try
            {
                // One audio file and one refused file: the refusal is printed, and the exit code
                // stays 0.
                exitCode = Program.Main(new[] { path, "notes.txt" });
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            }
            Assert.Equal(0, exitCode);
            string printed = output.ToString();
            // FileSize prints as the byte count followed by " B".
            Assert.Contains("track.mp3  " + new FileInfo(path).Length + " B  Nightjar Lane - Paper Lanterns (Low Tide Letters)", printed);
            Assert.Contains("Error: notes.txt is no audio file that can be handled", printed);
            Assert.Contains("track: Google 500x496 https://covers.example/nightjar/low-tide.jpg", printed);
            Assert.Contains("Album Low Tide Letters: iTunes 600x600 https://artwork.example/nightjar-lane/low-tide-letters/600x600bb.jpg", printed);
            Assert.Equal(1, Program.Main(new string[0]));
        }
    }
}
