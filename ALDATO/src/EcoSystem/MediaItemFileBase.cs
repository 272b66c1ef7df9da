/*
 * Serves as the base for file-backed media items: it holds a path and derives the file name,
 * extension, formatted size, a shell icon bitmap and a debug name from it. Each property is
 * computed from the path on every access, so FileSize and FileIcon query the file system on each
 * call. CanHandleFileFormat checks a name's extension against SupportedFormats.
 */
using System;
using System.IO;
using System.Drawing;
using ALDATO.Data;
using ToolBox;

namespace ALDATO.EcoSystem
{
  public abstract class MediaItemFileBase : MediaItemBase, IDataIntfBase, IMediaFile, IMediaItem
  {
    private string _FilePath;

    public MediaItemFileBase(string filePath)
    {
      FilePath = filePath;
    }

    public string FilePath { get { return _FilePath; } set { _FilePath = value; } }
    public string FileName { get { return System.IO.Path.GetFileName(FilePath); } }
    public string FileExtension { get { return System.IO.Path.GetExtension(FilePath); } }
    /// <summary>
    /// FileInfo.Length throws when the file does not exist; the byte count is formatted with
    /// Ident_FileSizeFormat and FileSizeFormatProvider.
    /// </summary>
    public string FileSize { get { return string.Format(new FileSizeFormatProvider(), Ident_FileSizeFormat, new FileInfo(FilePath).Length); } }
    /// <summary>
    /// Builds a new bitmap on each call by drawing the associated icon onto a transparent canvas of
    /// the same size; any failure returns null.
    /// </summary>
    public Bitmap FileIcon
    {
      get
      {
        Bitmap retBitmap;
        try
        {
          using Icon icon = Icon.ExtractAssociatedIcon(FilePath);
          retBitmap = new Bitmap(icon.Width, icon.Height);
          using (Graphics graphics = Graphics.FromImage(retBitmap))
          {
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.DrawIcon(icon, new Rectangle(0, 0, retBitmap.Width, retBitmap.Height));
          }
        }
        catch
        {
          retBitmap = null;
        }
        return retBitmap;
      }
    }
    public override string DebugDisplayName { get { return System.IO.Path.GetFileNameWithoutExtension(FilePath); } }

    public static bool CanHandleFileFormat(string filename)
    {
      string extension = System.IO.Path.GetExtension(filename);
      // Returns true when the extension occurs anywhere in SupportedFormats, ignoring case; a name
      // without an extension returns false. Example: "song.MP3" gives ".MP3", which matches if
      // SupportedFormats contains ".mp3".
      return !String.IsNullOrWhiteSpace(extension) && SupportedFormats.IndexOf(extension, StringComparison.InvariantCultureIgnoreCase) >= 0;
    }
  }
}
