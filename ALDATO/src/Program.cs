/*
 * Reads each argument that names an existing file of a handled format and prints it. Then runs the
 * workers on every file, and afterwards on every album grouped from the files' current tags,
 * printing the web picture proposals each one gains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker;

namespace ALDATO
{
  /// <summary>
  /// Reads the audio files it is given and runs the cover-art workers on each file and album.
  /// </summary>
  public static class Program
  {
    public const string Ident_FileNotHandled = "{0} is no audio file that can be handled";

    public static int Main(string[] args)
    {
      if (args.Length == 0)
      {
        Console.Error.WriteLine("Usage: mono ALDATO.exe <audio file (.mp3, .m4a)> ...");
        return 1;
      }
      // Every message, errors included, goes to the console, formatted from its ident and
      // arguments.
      MessageToGuiProxy.Message += m => Console.WriteLine((m.IsError ? "Error: " : "") + string.Format(m.MsgIdent, m.Args));

      var items = new List<IMediaItem>();
      foreach (string path in args)
      {
        // A path that fails either check is reported and skipped; the run goes on and still
        // returns 0.
        if (!MediaItemFileBase.CanHandleFileFormat(path) || !File.Exists(path))
        {
          MessageToGuiProxy.DoMessage(true, Ident_FileNotHandled, path);
          continue;
        }
        var item = new MediaItemFile(path);
        item.ReadMediaInfos();
        Console.WriteLine("{0}  {1}  {2}", item.FileName, item.FileSize, item.ArtTitAlb);
        items.Add(item);
      }

      var processWorker = new ProcessWorker();
      var job = new Job(CancellationToken.None);
      foreach (IMediaItem item in items)
      {
        processWorker.Process(job, item);
        PrintPictureProposals(item.DebugDisplayName, item);
      }
      foreach (AlbumItem album in AlbumItem.FromItems(items))
      {
        processWorker.ProcessAlbum(job, album);
        PrintPictureProposals("Album " + album.CurrentTag.Album, album);
      }
      // Writes out buffered trace output before exit.
      Trace.Flush();
      return 0;
    }

    private static void PrintPictureProposals(string name, IDataIntfBase item)
    {
      // Skips proposals taken from the file itself; shows the first linked address, or nothing
      // when none is linked.
      foreach (PictureProposal proposal in item.DataIntfs.OfType<PictureProposal>().Where(p => p.Source != InfoSource.FromSource))
        Console.WriteLine("{0}: {1} {2}x{3} {4}", name, proposal.Source, proposal.Width, proposal.Height,
          proposal.DataIntfs.OfType<WebLink>().Select(l => l.Url).FirstOrDefault());
    }
  }
}
