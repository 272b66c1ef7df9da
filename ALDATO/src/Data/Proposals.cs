using System;

namespace ALDATO.Data
{
  /// <summary>
  /// The Use flags choose the fields that a save writes.
  /// </summary>
  public interface ITagProposal
  {
    bool UseTitle { get; set; }
    bool UseArtist { get; set; }
    bool UseAlbum { get; set; }
    bool UseYear { get; set; }
    bool UseTrackNum { get; set; }
    bool UseTrackCount { get; set; }
    bool UseGenre { get; set; }
    bool UseComments { get; set; }
  }

  public class TagProposal : DataIntfBase, ITagProposal
  {
    public string Album { get; set; }
    public string Artist { get; set; }
    public string Comments { get; set; }
    public string Genre { get; set; }
    public string Title { get; set; }
    public uint? TrackCount { get; set; }
    public uint? TrackNum { get; set; }
    public uint? Year { get; set; }
    public InfoSource Source { get; set; }

    public bool UseTitle { get; set; }
    public bool UseArtist { get; set; }
    public bool UseAlbum { get; set; }
    public bool UseYear { get; set; }
    public bool UseTrackNum { get; set; }
    public bool UseTrackCount { get; set; }
    public bool UseGenre { get; set; }
    public bool UseComments { get; set; }
  }

  /// <summary>
  /// The tag of a media item as it is now, which a save writes.
  /// </summary>
  public class TagWriteable : TagProposal
  {
  }

  public interface IScoreRelease
  {
    bool IsOriginal { get; }
  }

  public class ScoreRelease : DataIntfBase, IScoreRelease
  {
    public bool IsOriginal { get; set; }
  }

  public interface IPictureProposal
  {
    bool UsePicture { get; set; }
  }

  public class PictureProposal : DataIntfBase, IPictureProposal
  {
    public PictureType Type { get; set; }
    public byte[] PictureData { get; set; }
    public InfoSource Source { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool UsePicture { get; set; }
  }

  /// <summary>
  /// The picture of a media item as it is now.
  /// </summary>
  public class PictureWriteable : PictureProposal
  {
  }

  /// <summary>
  /// Where a proposal comes from: a local file or a web address.
  /// </summary>
  public class WebLink : DataIntfBase
  {
    public WebLink(InfoSource source, string url, bool isPicture, bool isLocal)
    {
      Source = source; Url = url; IsPicture = isPicture; IsLocal = isLocal;
    }

    public InfoSource Source { get; private set; }
    public string Url { get; private set; }
    public bool IsPicture { get; private set; }
    public bool IsLocal { get; private set; }
  }
}
