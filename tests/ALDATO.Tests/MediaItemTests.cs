using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ALDATO.Data;
using ALDATO.EcoSystem;
using Xunit;

namespace ALDATO.Tests
{
    public class MediaItemTests
    {
        /// <summary>
        /// A copy of a test file in a folder of its own, read as the program reads it.
        /// </summary>
        public static MediaItemFile ReadCopy(string name)
        {
            // A copy in a new folder, so a test can change the file without touching the test
            // data.
            string path = Path.Combine(LoggingTests.NewDir(), name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name), path);
            var item = new MediaItemFile(path);
            item.ReadMediaInfos();
            return item;
        }

        private static TagProposal OriginalTag(MediaItemFile item)
        {
            // The original is the one tag proposal whose ScoreRelease is marked IsOriginal. Single
            // throws on none or on two.
            return item.DataIntfs.OfType<TagProposal>().Single(t => t.DataIntfs.OfType<ScoreRelease>().Any(s => s.IsOriginal));
        }

        [Theory]
        [InlineData("track.mp3", "Nightjar Lane - Paper Lanterns (Low Tide Letters)")]
        [InlineData("track.m4a", "Marisol Quay - Harbour Song (Salt and Cedar)")]
        public void ReadsTheTags(string name, string artTitAlb)
        {
            MediaItemFile item = ReadCopy(name);
            Assert.True(item.TagExists);
            Assert.Equal(artTitAlb, item.ArtTitAlb);
            // A fresh copy has no backup yet, so HasOriginalData stays false until the first save.
            Assert.False(item.HasOriginalData);
        }

        [Theory]
        [InlineData("track.mp3")]
        [InlineData("track.m4a")]
        public void SavingAProposalWritesItsChosenFieldsAndKeepsTheFirstBackup(string name)
        {
            MediaItemFile item = ReadCopy(name);
            string album = item.CurrentTag.Album;
            var states = new List<ProcessState>();
            item.StateChanged += (s, e) => states.Add(e.NewProcessState);

            // Only fields with their Use flag set are written, so the album keeps its old value.
            item.SaveProposals(new[] { new TagProposal { Title = "New Title", Artist = "New Artist", Album = "Not Used", UseTitle = true, UseArtist = true } });
            // The second save changes the title only. The backup must still hold the tag from
            // before the first save.
            item.SaveProposals(new[] { new TagProposal { Title = "Second Title", UseTitle = true } });

            // Each save raises one Saved state change.
            Assert.Equal("Saved Saved", string.Join(" ", states));
            var reread = new MediaItemFile(item.FilePath);
            reread.ReadMediaInfos();
            Assert.True(reread.HasOriginalData);
            Assert.Equal("New Artist - Second Title (" + album + ")", reread.ArtTitAlb);
            Assert.Equal("Second Title", OriginalTag(reread).Title);
            // After a new read, the file's tag is also the original, so only one tag proposal
            // remains.
            Assert.Single(reread.DataIntfs.OfType<TagProposal>());
            // The backup holds the tag from before any save: the old album, and not "New Artist".
            string backup = Encoding.UTF8.GetString(reread.LoadPrivateDatas(new[] { PrivateFrameIdents.Backup })[PrivateFrameIdents.Backup]);
            Assert.DoesNotContain("New Artist", backup);
            Assert.Contains(album, backup);
        }

        [Fact]
        public void ASecondReadRefillsTheSameOriginalTag()
        {
            MediaItemFile item = ReadCopy("track.mp3");
            TagProposal original = OriginalTag(item);
            // Reading again after saving private data must reuse the same original tag object and
            // add no second picture.
            item.SavePrivateDatas(new[] { new KeyValuePair<string, byte[]>("x", new byte[] { 1 }) });
            item.ReadMediaInfos();
            Assert.Same(original, OriginalTag(item));
            Assert.Single(item.DataIntfs.OfType<PictureProposal>());
        }

        [Fact]
        public void RestoreOriginalDropsChangesThatWereNotSaved()
        {
            MediaItemFile item = ReadCopy("track.mp3");
            item.CurrentTag.Title = "Changed";
            item.RestoreOriginal();
            Assert.Equal("Paper Lanterns", item.CurrentTag.Title);
        }

        [Theory]
        [InlineData("track.mp3")]
        [InlineData("track.m4a")]
        public void PrivateDataIsSavedLoadedAndDeleted(string name)
        {
            MediaItemFile item = ReadCopy(name);
            // The two saves return different values: false for this one, true for the one that
            // sets a key to null.
            Assert.False(item.SavePrivateDatas(new Dictionary<string, byte[]> { { "one", new byte[] { 1, 2, 3 } }, { "two", new byte[] { 4 } } }));
            Assert.True(item.SavePrivateDatas(new Dictionary<string, byte[]> { { "one", null } }));

            IDictionary<string, byte[]> loaded = item.LoadPrivateDatas(new[] { "one", "two" });
            // A null value deletes only that key; "two" keeps its data.
            Assert.Null(loaded["one"]);
            Assert.Equal(new byte[] { 4 }, loaded["two"]);
        }

        [Fact]
        public void DeletePictureLeavesAFileWithoutPicture()
        {
            MediaItemFile item = ReadCopy("track.m4a");
            item.DeletePicture();
            // Read back through TagLib to check the file itself, not the item's state.
            using (var file = TagLib.File.Create(item.FilePath))
                Assert.Empty(file.Tag.Pictures);
            Assert.Equal("Harbour Song", item.CurrentTag.Title);
        }

        [Fact]
        public void AFileWithoutAudioReadsWithoutTagsAndLogsTheError()
        {
            string path = Path.Combine(LoggingTests.NewDir(), "noaudio.mp3");
            File.WriteAllText(path, "no audio in here");
            var item = new MediaItemFile(path);
            // A file with no audio does not throw here. The error goes to the configured log under
            // the source MediaItemFile.
            item.ReadMediaInfos();
            LoggingTests.Packet logged = LoggingTests.ConfiguredLogPackets().Single(p => p.Title.Contains(path));
            Assert.Equal("MediaItemFile", logged.Source);
            Assert.StartsWith("Error while reading the tags of " + path, logged.Title);
            Assert.False(item.TagExists);
        }

        [Fact]
        public void FileFacts()
        {
            MediaItemFile item = ReadCopy("track.mp3");
            Assert.Equal("track.mp3", item.FileName);
            Assert.Equal(".mp3", item.FileExtension);
            Assert.Equal("track", item.DebugDisplayName);
            Assert.Equal(item.FilePath, item.UniqueIdentifier);
            Assert.Equal(new FileInfo(item.FilePath).Length + " B", item.FileSize);
            Assert.True(MediaItemFileBase.CanHandleFileFormat("a.mp3"));
            Assert.True(MediaItemFileBase.CanHandleFileFormat("b.M4A"));
            // Only the extension counts, in any case; a bare "mp3" has no extension and is
            // refused.
            Assert.False(MediaItemFileBase.CanHandleFileFormat("mp3"));
            Assert.False(MediaItemFileBase.CanHandleFileFormat("c.txt"));
        }

        [Fact]
        public void AFailedSaveSetsErrorAndReachesTheMessageSubscribers()
        {
            MediaItemFile item = ReadCopy("track.mp3");
            var messages = new List<MessageToGuiEventArgs>();
            Action<MessageToGuiEventArgs> subscriber = m => messages.Add(m);
            MessageToGuiProxy.Message += subscriber;
            try
            {
                // Another handle open on the file, sharing only reading, makes the write fail.
                using (new FileStream(item.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    item.SaveProposals(new[] { new TagProposal { Title = "Not Saved", UseTitle = true } });
            }
            finally
            {
                MessageToGuiProxy.Message -= subscriber;
            }
            // A failed save sets Error, sends exactly one error message, and leaves the unsaved
            // title out of CurrentTag.
            Assert.Equal(ProcessState.Error, item.State);
            Assert.True(messages.Single().IsError);
            Assert.Equal("Paper Lanterns", item.CurrentTag.Title);
        }
    }
}
