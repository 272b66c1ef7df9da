using System;
using System.Collections.Generic;
using System.ComponentModel;
using ALDATO.Data;
using ToolBox;

namespace ALDATO.EcoSystem
{
  public enum ProcessState
  {
    None,
    Saved,
    Error
  }

  /// <summary>
  /// A media item with its current tag and picture, the original ones read from the medium, and
  /// the proposals linked to it.
  /// </summary>
  public abstract class MediaItemBase : DataIntfBase, IMediaItem, INotifyPropertyChanged
  {
    #region Idents

    public const string Ident_ErrorExceptionWhileReadingTaginfo = "Error while reading the tags of {0}: {1}";
    public const string Ident_ErrorExceptionWhileSaving = "Error while saving {0}: {1}";
    /// <summary>
    /// Filled with artist, title and album.
    /// </summary>
    public const string Ident_ArtTitAlb = "{0} - {1} ({2})";
    public const string Ident_FileSizeFormat = "{0:fs}";
    public const string FilePath_IdentPreview = "<Preview>";
    /// <summary>
    /// The extensions the private-data code handles: ID3v2 (mp3) and the Apple tag (m4a).
    /// </summary>
    public const string SupportedFormats = ".mp3;.m4a";

    #endregion Idents

    #region Member vars

    protected TagProposal _TagCurrent;
    protected ITagProposal _TagOriginal;
    protected IPictureProposal _PictureOriginal;
    protected PictureProposal pictureCurrent;
    private ProcessState _State;
    private readonly List<Exception> _Errors = new List<Exception>();

    #endregion Member vars

    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler<ProcessStateChangedEventArgs> StateChanged;

    #region Properties

    public TagProposal CurrentTag { get { return _TagCurrent; } }
    public bool HasOriginalData { get; protected set; }
    public IEnumerable<Exception> Errors { get { return _Errors; } }

    /// <summary>
    /// Every change raises StateChanged.
    /// </summary>
    public ProcessState State
    {
      get { return _State; }
      set
      {
        _State = value;
        StateChanged?.Invoke(this, new ProcessStateChangedEventArgs() { NewProcessState = value });
      }
    }

    #endregion Properties

    #region Abstract members

    public abstract string DebugDisplayName { get; }
    public abstract MediaLocationType LocationType { get; }
    public abstract string UniqueIdentifier { get; }
    public abstract bool CanStorePrivateData { get; }
    public abstract void ReadMediaInfos();
    public abstract void SaveProposals(IEnumerable<IDataIntfBase> proposals);
    public abstract bool SavePrivateDatas(IEnumerable<KeyValuePair<string, byte[]>> frameDatas, object tagLibFile = null);
    public abstract IDictionary<string, byte[]> LoadPrivateDatas(IEnumerable<string> idents, object tagLibFile = null);
    public abstract void DeletePicture();

    #endregion Abstract members

    #region Helpers

    protected void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Keeps the error with the item and reports it to the user.
    /// </summary>
    public void AddExceptionError(Exception ex)
    {
      _Errors.Add(ex);
      MessageToGuiProxy.DoMessage(true, Ident_ErrorExceptionWhileSaving, DebugDisplayName, ex.Message);
    }

    protected byte[] LoadPrivateData(string ident, object tagLibFile)
    {
      return LoadPrivateDatas(new[] { ident }, tagLibFile)[ident];
    }

    /// <summary>
    /// Keeps the tags as they are in the file in the private frame Backup, once: a later save keeps
    /// the first backup. The caller saves the file.
    /// </summary>
    protected void StoreOriginalData(TagLib.File file)
    {
      if (LoadPrivateData(PrivateFrameIdents.Backup, file) != null)
        return;
      TagLib.Tag tag = file.Tag;
      var backup = new { tag.Album, tag.FirstPerformer, tag.Comment, tag.FirstGenre, tag.Title, tag.TrackCount, tag.Track, tag.Year };
      SavePrivateDatas(new[] { new KeyValuePair<string, byte[]>(PrivateFrameIdents.Backup, Serialization.ToJson(backup)) }, file);
    }

    /// <summary>
    /// Makes the chosen tag and picture proposals current, with their values and Use flags.
    /// </summary>
    protected void UseProposals(IEnumerable<IDataIntfBase> proposals)
    {
      foreach (IDataIntfBase proposal in proposals ?? new IDataIntfBase[0])
      {
        if (proposal is TagProposal)
          _TagCurrent = (TagProposal)proposal;
        else if (proposal is PictureProposal)
          pictureCurrent = (PictureProposal)proposal;
      }
    }

    #endregion Helpers
  }
}
