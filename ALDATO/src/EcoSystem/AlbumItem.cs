/*
 * Groups media items into albums by the artist and album of their current tags; each album takes
 * its tag, holding just those two fields, from its first item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALDATO.Data;

namespace ALDATO.EcoSystem
{
  /// <summary>
  /// An album made of the media items that share artist and album.
  /// </summary>
  public class AlbumItem : DataIntfBase, IAlbumItem
  {
    public AlbumItem(IEnumerable<IMediaItem> items)
    {
      Items = items.ToList();
      TagProposal first = Items.First().CurrentTag;
      CurrentTag = new TagProposal() { Artist = first.Artist, Album = first.Album };
    }

    public IEnumerable<IMediaItem> Items { get; private set; }
    public TagProposal CurrentTag { get; private set; }

    public static IEnumerable<AlbumItem> FromItems(IEnumerable<IMediaItem> items)
    {
      // GroupBy yields no empty group, so the constructor's First always finds an item.
      return items.GroupBy(i => new { i.CurrentTag.Artist, i.CurrentTag.Album }).Select(g => new AlbumItem(g)).ToList();
    }
  }
}
