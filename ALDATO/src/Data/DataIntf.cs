using System;
using System.Collections.Generic;

namespace ALDATO.Data
{
  /// <summary>
  /// Media items and their proposals hang together through AddDataIntf: each object keeps the
  /// objects linked to it.
  /// </summary>
  public interface IDataIntfBase
  {
    IEnumerable<IDataIntfBase> DataIntfs { get; }
    void AddDataIntf(IDataIntfBase dataIntf);
  }

  public class DataIntfBase : IDataIntfBase
  {
    private readonly List<IDataIntfBase> _DataIntfs = new List<IDataIntfBase>();

    public IEnumerable<IDataIntfBase> DataIntfs { get { lock (_DataIntfs) return _DataIntfs.ToArray(); } }

    public void AddDataIntf(IDataIntfBase dataIntf)
    {
      lock (_DataIntfs)
        _DataIntfs.Add(dataIntf);
    }
  }

  public interface IMediaItem : IDataIntfBase
  {
    string DebugDisplayName { get; }
    TagProposal CurrentTag { get; }
  }

  public interface IMediaFile
  {
    string FilePath { get; }
  }

  /// <summary>
  /// An album: the media items that share artist and album.
  /// </summary>
  public interface IAlbumItem : IDataIntfBase
  {
    IEnumerable<IMediaItem> Items { get; }
    TagProposal CurrentTag { get; }
  }
}
