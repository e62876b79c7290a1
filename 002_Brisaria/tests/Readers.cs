using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brisaria.SmartCards;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brisaria.Tests;

/// <summary>
/// A reader folder of the card library's stand-in in a temporary folder, with the reader manager
/// initialized over it: each subfolder is a reader, its file card a card and its file finger a
/// finger on the card's sensor.
/// </summary>
sealed class Readers : IDisposable
{
  public readonly string Dir = Path.Combine(Path.GetTempPath(), "readers-" + Guid.NewGuid().ToString("N"));

  public Readers(params string[] names)
  {
    Directory.CreateDirectory(Dir);
    foreach (string name in names)
      Directory.CreateDirectory(Path.Combine(Dir, name));
  }

  /// <summary>
  /// Initializes the reader manager over the folder; what is in it by then is there at once.
  /// </summary>
  public Readers Start()
  {
    Environment.SetEnvironmentVariable("ZCARDCLIENT_DIR", Dir);
    ZCardReaderManager.Initialize();
    return this;
  }

  /// <summary>
  /// Writes the file whole at once, so that the stand-in's scan never reads it half written.
  /// </summary>
  public void Write(string reader, string file, string text)
  {
    string path = Path.Combine(Dir, reader, file), temporary = path + ".new";
    File.WriteAllText(temporary, text);
    if (File.Exists(path))
      File.Replace(temporary, path, null);
    else
      File.Move(temporary, path);
  }

  public void Delete(string reader, string file) => File.Delete(Path.Combine(Dir, reader, file));

  public ZCardReader Reader(string name) => ZCardReaderManager.GetReaders().Single(r => r.Name == name);

  /// <summary>
  /// Reader "r", enabled, with a card described by the card file's lines in it from the start.
  /// </summary>
  public static Readers WithCard(params string[] lines)
  {
    var readers = new Readers("r");
    readers.Write("r", "card", string.Join("\n", lines));
    readers.Start().Reader("r").Enable();
    return readers;
  }

  public T Card<T>() where T : ZCard => (T)Reader("r").GetCard();

  public static void WaitFor(Func<bool> condition)
  {
    for (int i = 0; i < 100 && !condition(); i++)
      Thread.Sleep(50);
    Assert.True(condition());
  }

  public void Dispose()
  {
    ZCardReaderManager.Terminate();
    Directory.Delete(Dir, true);
  }
}
