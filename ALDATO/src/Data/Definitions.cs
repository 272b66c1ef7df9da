using System;

namespace ALDATO.Data
{
  /// <summary>
  /// Picture types in TagLib's (ID3v2's) numbering, so a TagLib value cast through byte keeps its meaning.
  /// </summary>
  public enum PictureType : byte
  {
    Other = 0,
    FrontCover = 3
  }

  public enum InfoSource
  {
    FromSource,
    Google,
    iTunes
  }

  public enum TagMatchQuality
  {
    OriginalTags
  }

  public enum MediaLocationType
  {
    Local
  }

  public static class JobOptions
  {
    /// <summary>
    /// Largest width and height of a stored picture, in pixels.
    /// </summary>
    public const int C_MaxPictureSize = 600;
  }

  /// <summary>
  /// Property names announced through PropertyChanged.
  /// </summary>
  public static class StringRessources
  {
    public const string Val_TagInfoPropName = "TagInfo";
    public const string C_QualityValue = "Quality";
    public const string C_PictInfoValue = "PictInfo";
    public const string Val_PictInfoPropName = "PictureInfo";
  }

  /// <summary>
  /// Keys of the private data kept in the audio files.
  /// </summary>
  public static class PrivateFrameIdents
  {
    /// <summary>
    /// The tags as they were before the first save.
    /// </summary>
    public const string Backup = "TagBackup";
    /// <summary>
    /// The "mean" of the Apple dash boxes that hold private data in m4a files.
    /// </summary>
    public const string MeanAppletag = "private.data";
  }
}
