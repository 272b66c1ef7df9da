/*
 * Reads and writes the metadata tags of a local media file through TagLib and mirrors them into
 * the in-memory tag and picture objects inherited from the base class. ReadMediaInfos opens the
 * file, copies its tag into a writable current tag and an original-tag proposal, picks a cover
 * picture and raises property-change notifications. SaveProposals calls StoreOriginalData and
 * UseProposals, writes back only the fields whose Use flag is set, saves, and then re-reads the
 * file. Private binary data lives in ID3v2 private frames or, when that tag type is unavailable,
 * in Apple dash boxes as Base64. The methods that open the file lock on the instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using Logging;
using ALDATO.Data;
using ToolBox;
using TagLib;
using TagLib.Id3v2;
using TagLib.Mpeg4;
using ImageWorker;

namespace ALDATO.EcoSystem
{
  public class MediaItemFile : MediaItemFileBase
  {
    #region Member vars

    /// <summary>
    /// Set to true only at the end of a completed setCurrentTags pass; nothing in this class resets
    /// it to false.
    /// </summary>
    private bool mTagExists = false;

    #endregion Member vars

    #region C'tor's

    /// <summary>
    /// Passes the inherited FilePath_IdentPreview value as the file path.
    /// </summary>
    public MediaItemFile() : base(FilePath_IdentPreview)
    {
    }
    /// <summary>
    /// Runs once, before the type is first used; the flag is a global TagLib setting, so it affects
    /// every TagLib read in the process, not only this class.
    /// </summary>
    static MediaItemFile()
    {
      // Prevent wrong request for original authors error
      TagLib.ByteVector.UseBrokenLatin1Behavior = true;
    }
    public MediaItemFile(string filePath) : base (filePath)
    {
    }

    #endregion C'tor's

    #region Public overridden methods

    public override void ReadMediaInfos()
    {
      // Save, private-data and delete methods take the same lock; C# locks are re-entrant, so
      // RestoreOriginal calling this from inside SaveProposals does not deadlock.
      lock(this)
      {
        try
        {
          // Disposing at the end of the using block releases the file handle before another method
          // reopens the file.
          using (TagLib.File file = TagLib.File.Create(FilePath))
          {
            // after Restore read orignal data again
            setCurrentTags(file.Tag);
            // HasOriginalData is true when a Backup private entry can be loaded from the already
            // opened file.
            HasOriginalData = LoadPrivateData(PrivateFrameIdents.Backup, file) != null;
          }
        }
        catch (Exception ex)
        {
          // Error occured. Tag exists but is obviously corrupted
          if (_TagCurrent == null)
            _TagCurrent = new TagWriteable();
          // Failures are logged, not rethrown; the null check above ensures _TagCurrent exists
          // afterwards, which ArtTitAlb dereferences.
          Log<MediaItemFile>.LogError(Ident_ErrorExceptionWhileReadingTaginfo, FilePath, ex.Message);
        }
      }
    }

    #endregion Public overridden methods

    #region Internal methods

    #region Internal read support

    /// <summary>
    /// Existing tag and picture objects are reused and only refilled, so references held elsewhere
    /// stay valid across re-reads; the current and original tags are both filled from the same
    /// TagLib tag.
    /// </summary>
    private void setCurrentTags(TagLib.Tag tag)
    {
      // use current tag structure or create a new one
      TagWriteable currentTag = _TagCurrent as TagWriteable;
      if(currentTag == null)
        currentTag = new TagWriteable();
      setCurrentTags(tag, currentTag);
      _TagCurrent = currentTag;

      // set the original if needed
      TagProposal originalTag = _TagOriginal as TagProposal;
      // Only on the first read is the original proposal created, registered with this item and
      // marked with an original ScoreRelease.
      if(originalTag == null)
      {
        originalTag = new TagProposal();
        _TagOriginal = originalTag;
        AddDataIntf(originalTag);
        originalTag.AddDataIntf(new ScoreRelease() { IsOriginal = true });
      }
      setCurrentTags(tag, originalTag);

      // Extract Image Data
      if (originalTag != null)
      { // no use in reading image if no tag was read
        TagLib.IPicture picture = getPrimarySourcePicture(tag);
        // Direct cast: _PictureOriginal must be null or a PictureProposal, otherwise this throws.
        PictureProposal originalPicture = (PictureProposal)_PictureOriginal;
        if (originalPicture == null)
        {
          // Created once and linked to the original tag and to a WebLink pointing at this file's
          // path.
          originalPicture = new PictureWriteable() { Source = InfoSource.FromSource };
          _PictureOriginal = originalPicture;
          originalPicture.AddDataIntf(originalTag);
          originalPicture.AddDataIntf(new WebLink(InfoSource.FromSource, FilePath, true, true));
          AddDataIntf(originalPicture);
        }

        if (picture != null)
        {
          setCurrentPictures(picture, originalPicture, JobOptions.C_MaxPictureSize);
        }
        else
        {
          // Clears any cover left over from an earlier read when the file now has no picture.
          originalPicture.PictureData = null;
        }
      }

      // Resetting this means a later SaveProposals writes no picture unless a new current picture
      // is chosen.
      pictureCurrent = null;
      OnPropertyChanged(StringRessources.Val_TagInfoPropName);
      OnPropertyChanged(StringRessources.C_QualityValue);
      OnPropertyChanged(StringRessources.C_PictInfoValue);
      OnPropertyChanged(StringRessources.Val_PictInfoPropName);
      // Ident_ArtTitAlb serves both as this property name and as the format string in ArtTitAlb.
      OnPropertyChanged(Ident_ArtTitAlb);
      
      mTagExists = true;
    }


    /// <summary>
    /// A null tag yields null strings and zero numbers; for example, an untagged file gives Title
    /// null and TrackNum 0. Source is always set to FromSource.
    /// </summary>
    private void setCurrentTags(TagLib.Tag tag, TagProposal currentTag)
    {
      // fill metadata current
      currentTag.Album = tag != null ? tag.Album : null;
      currentTag.Artist = tag != null ? tag.FirstPerformer : null;
      currentTag.Comments = tag != null ? tag.Comment : null;
      currentTag.Genre = tag != null ? tag.FirstGenre : null;
      currentTag.Title = tag != null ? tag.Title : null;
      currentTag.TrackCount = tag != null ? tag.TrackCount : 0;
      currentTag.TrackNum = tag != null ? tag.Track : 0;
      currentTag.Year = tag != null ? tag.Year : 0;
      currentTag.Source = InfoSource.FromSource;
    }

    private void setCurrentPictures(TagLib.IPicture picture, PictureProposal PictCurr, int? pictureMaxWidth)
    {
      // The TagLib picture type is cast through its byte value, so the two enums must share
      // numbering.
      PictCurr.Type = (ALDATO.Data.PictureType)((byte)picture.Type);
      byte[] resizedData = picture.Data.Data;
      // Without a maximum width the raw embedded bytes are kept; otherwise the data is passed
      // through Resize with that width.
      if (pictureMaxWidth.HasValue)
        resizedData = picture.Data.Data.Resize(pictureMaxWidth.Value);
      // When data already exists, the new array is assigned while holding a lock on the previous
      // array.
      if (PictCurr.PictureData != null)
        lock (PictCurr.PictureData)
          PictCurr.PictureData = resizedData;
      else
        PictCurr.PictureData = resizedData;
      PictCurr.Source = InfoSource.FromSource;
    }


    /// <summary>
    /// Prefers the first FrontCover picture, then the first picture of any type, else null; for
    /// example, [Other, FrontCover] gives FrontCover, and [Other, Back] gives Other.
    /// </summary>
    private TagLib.IPicture getPrimarySourcePicture(TagLib.Tag tag)
    {
      TagLib.IPicture retPicture = null;
      if (tag != null && tag.Pictures != null)
      {
        retPicture = tag.Pictures.FirstOrDefault(
                        t => t.Type == TagLib.PictureType.FrontCover);
        if (retPicture==null)
          retPicture = tag.Pictures.FirstOrDefault();
      }
      return retPicture;
    }

    #endregion Internal read support

    #endregion Internal methods

    #region External Properties

    public bool TagExists { get { return mTagExists; } }

    #endregion

    #region External methods

    /// <summary>
    /// Re-reading overwrites the in-memory current tag from the file on disk, dropping unsaved
    /// edits.
    /// </summary>
    public void RestoreOriginal()
    {
      ReadMediaInfos();
    }

    #endregion External methods

    #region External additional properties

    public TagMatchQuality Quality { get { return TagMatchQuality.OriginalTags; } }
    public string ArtTitAlb
    {
      get
      {
        // Artist, title and album are passed as format arguments 0, 1 and 2.
        return string.Format(Ident_ArtTitAlb, _TagCurrent.Artist, _TagCurrent.Title, _TagCurrent.Album);
      }
    }

    public IScoreRelease _ScoreRelease { get { return null; } }

    #endregion

    #region External write support

    /// <summary>
    /// StoreOriginalData receives the open file before any tag field is altered, and UseProposals
    /// runs before _TagCurrent is read.
    /// </summary>
    public override void SaveProposals(IEnumerable<IDataIntfBase> proposals)
    {
      lock (this)
      {
        using (TagLib.File tagLibFile = TagLib.File.Create(FilePath))
        {
          // save original informations
          TagLib.Tag currentTag = tagLibFile.Tag;
          StoreOriginalData(tagLibFile);
          UseProposals(proposals);

          if (_TagCurrent != null)
          {
            // Each field is written only when it has a value and its Use flag is set; other fields
            // keep the file's values. Artist and Genre replace the whole performer and genre lists
            // with one entry.
            if (_TagCurrent.Title != null && _TagCurrent.UseTitle)
            {
              currentTag.Title = _TagCurrent.Title;
            }
            if (_TagCurrent.Artist != null && _TagCurrent.UseArtist)
            {
              currentTag.Performers = new string[] { _TagCurrent.Artist };
            }
            if (_TagCurrent.Album != null && _TagCurrent.UseAlbum)
            {
              currentTag.Album = _TagCurrent.Album;
            }
            if (_TagCurrent.Year.HasValue && _TagCurrent.UseYear)
            {
              currentTag.Year = _TagCurrent.Year.Value;
            }
            if (_TagCurrent.TrackNum.HasValue && _TagCurrent.UseTrackNum)
            {
              currentTag.Track = _TagCurrent.TrackNum.Value;
            }
            if (_TagCurrent.TrackCount.HasValue && _TagCurrent.UseTrackCount)
            {
              currentTag.TrackCount = _TagCurrent.TrackCount.Value;
            }
            if (_TagCurrent.Genre != null && _TagCurrent.UseGenre)
            {
              currentTag.Genres = new string[] { _TagCurrent.Genre };
            }
            if (_TagCurrent.Comments != null && _TagCurrent.UseComments)
            {
              currentTag.Comment = _TagCurrent.Comments;
            }

          }
          // Replaces every embedded picture with a single frame typed FrontCover and labelled
          // image/jpeg.
          if (pictureCurrent != null && pictureCurrent.PictureData != null && pictureCurrent.UsePicture)
          {
            TagLib.IPicture[] nPics = new TagLib.IPicture[1];
            ByteVector bv = new ByteVector(pictureCurrent.PictureData, pictureCurrent.PictureData.Length);
            TagLib.Picture pict = new TagLib.Picture(bv);
            AttachedPictureFrame nPic= new AttachedPictureFrame(pict);
            nPic.MimeType = "image/jpeg";
            nPic.Type = TagLib.PictureType.FrontCover;
            nPics[0] = nPic;
            currentTag.Pictures = nPics;
          }

          try
          {
            // After a successful save, the tag is re-read so the in-memory state matches the disk;
            // on failure the error is recorded, State becomes Error and the file is read again.
            tagLibFile.Save();
            setCurrentTags(tagLibFile.Tag);
            State = ProcessState.Saved;
          }
          catch (Exception ex)
          {
            this.AddExceptionError(ex);
            State = ProcessState.Error;
            RestoreOriginal();
          }
        }
      }
    }

    #endregion External write support

    #region Private-Data writing

    /// <summary>
    /// A non-null value creates or overwrites the entry, and a null value deletes it; returns true
    /// if any given ident already existed. Example: {A: bytes, B: null} with A present returns
    /// true, overwrites A and removes B if it is there. A file passed in by the caller is neither
    /// saved nor disposed here.
    /// </summary>
    public override bool SavePrivateDatas(IEnumerable<KeyValuePair<string, byte[]>> frameDatas, object tagLibFile = null)
    {
      lock (this)
      {
        bool existed = false;
        // check type of file
        var file = tagLibFile as TagLib.File;
        bool newFile = file == null;
        if (file==null)
          file = TagLib.File.Create(FilePath);
        try
        {
          // Asks for an ID3v2 tag with create set to true; the Apple branch runs only when the
          // format yields no ID3v2 tag.
          var tagOrigin = file.GetTag(TagLib.TagTypes.Id3v2, true) as TagLib.Id3v2.Tag;
          if (tagOrigin != null)
          {
            // mp3
            foreach(var item in frameDatas)
            {
              PrivateFrame frame = PrivateFrame.Get(tagOrigin, item.Key, false);
              existed |= frame!=null;
              if (item.Value != null)
              {
                // write
                if (frame == null)
                  frame = PrivateFrame.Get(tagOrigin, item.Key, true);
                frame.PrivateData = item.Value;
              }
              else if(frame!=null)
              {
                // delete
                tagOrigin.RemoveFrame(frame);
              }
            }
          }
          else
          {
            var appleTag = file.GetTag(TagLib.TagTypes.Apple, true) as AppleTag;
            if (appleTag != null)
            {
              // mp4 and others
              foreach(var item in frameDatas)
              {
                // A non-empty dash box counts as existing; values are stored as Base64 because
                // dash boxes hold strings.
                existed |= !string.IsNullOrEmpty(appleTag.GetDashBox(PrivateFrameIdents.MeanAppletag, item.Key));
                string value = item.Value!=null ? Convert.ToBase64String(item.Value) : null;
                appleTag.SetDashBox(PrivateFrameIdents.MeanAppletag, item.Key, value);
              }
            }
          }
          // save only if file was loaded by this method
          if (newFile)
            file.Save();
        }
        finally
        {
          if (newFile)
            file.Dispose();
        }
        return existed;
      }
    }
    #endregion Private-Data writing

    #region Private-Data reading

    /// <summary>
    /// The result has an entry for every ident, null when no data is found; duplicate idents make
    /// Dictionary.Add throw. Tags are requested with create set to false, so reading adds none, and
    /// a caller-supplied file is not disposed.
    /// </summary>
    public override IDictionary<string, byte[]> LoadPrivateDatas(IEnumerable<string> idents, object tagLibFile = null)
    {
      lock (this)
      {
        // check type of file
        var file = tagLibFile as TagLib.File;
        bool newFile = file == null;
        if (file == null)
          file = TagLib.File.Create(FilePath);
        try
        {
          Dictionary<string, byte[]> retValue = new Dictionary<string, byte[]>();
          foreach(string item in idents)
            retValue.Add(item, null);
          var tagOrigin = file.GetTag(TagLib.TagTypes.Id3v2, false) as TagLib.Id3v2.Tag;
          if (tagOrigin != null)
          {
            // MP3
            foreach (string item in idents)
            {
              PrivateFrame frame = PrivateFrame.Get(tagOrigin, item, false);
              if (frame != null)
                retValue[item] = frame.PrivateData.Data;
            }
          }
          else
          {
            // Apple dash boxes are read only when the file has no ID3v2 tag.
            var appleTag = file.GetTag(TagLib.TagTypes.Apple, false) as AppleTag;
            if (appleTag != null)
            {
              foreach (string item in idents)
              {
                string value = appleTag.GetDashBox(PrivateFrameIdents.MeanAppletag, item);
                if (!string.IsNullOrEmpty(value))
                  retValue[item] = Convert.FromBase64String(value);
              }
            }
          }
          return retValue;
        }
        finally
        {
          if (newFile)
            file.Dispose();
        }
      }
    }

    #endregion Private-Data reading

    #region Delete Picture

    /// <summary>
    /// Saves an empty picture list, then re-reads so the original picture data becomes null.
    /// </summary>
    public override void DeletePicture()
    {
      lock (this)
      {
        using (TagLib.File file = TagLib.File.Create(FilePath))
        {
          file.Tag.Pictures = new TagLib.IPicture[0];
          file.Save();
          setCurrentTags(file.Tag);
        }
      }
    }

    #endregion Delete Picture

    #region IMediaItem derived

    public override MediaLocationType LocationType { get { return MediaLocationType.Local; } }

    /// <summary>
    /// The file path doubles as the item's identity.
    /// </summary>
    public override string UniqueIdentifier { get { return FilePath; } }

    public override bool CanStorePrivateData { get { return true; } }

    #endregion IMediaItem derived
  }
}
