/*
 * Keeps the board rules that need no window: key-to-cell mapping, which files are sounds, filling
 * empty pads, colors, volume and fade arithmetic, MCI command text, and the tab-separated board
 * file. Save writes a header, four setting lines and one line per non-empty pad. Load reads that
 * back into a Doc, or returns null when the header differs. Sound paths under the board's folder
 * are stored relative and resolved against the folder handed to Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NekoSoundPad {

  internal enum PlayMode { Normal, Loop, Hold }

  /// <summary>ボタンひとつの設定</summary>
  internal class Pad {
    public string File, Name;
    public int Volume = 100;
    public PlayMode Mode = PlayMode.Normal;
    public bool Bgm;
    public int? Color;   // RGB（アルファなし）。無ければ場所の色
    public string Label { get { return string.IsNullOrEmpty(Name) ? Path.GetFileNameWithoutExtension(File ?? "") : Name; } }
    public bool IsEmpty { get { return string.IsNullOrEmpty(File); } }
  }

  /// <summary>ボードの決まりごとと、ボードのファイル</summary>
  internal static class Logic {
    /// <summary>
    /// Pad lists hold 144 entries, one for each cell of every page.
    /// </summary>
    public const int CELLS = 16, COLS = 4, ROWS = 4, MAX_PAGES = 9;
    // Virtual-key codes of digits and capital letters are their ASCII codes.
    public const string KEYS = "1234QWERASDFZXCV";
    const string HEAD = "NekoSoundPad board 1";
    static readonly string[] SOUNDS = { ".mp3", ".wav", ".wma", ".mid", ".midi" };
    static readonly int[] PALETTE = { 0xFFE4B5, 0xFFD1DC, 0xD4F0C8, 0xCDE4FF, 0xE8D8FF, 0xFFF3B0, 0xC8F0EC, 0xFFD8C2 };

    /// <summary>
    /// Keys run row by row, four to a row: '1' is cell 0, 'Q' cell 4 and 'F' cell 11, and any other
    /// character gives -1.
    /// </summary>
    public static int KeyToIndex(char c) { return KEYS.IndexOf(c); }
    public static List<Pad> Blank(int n) { return Enumerable.Range(0, n).Select(i => new Pad()).ToList(); }
    public static bool IsSound(string path) { return SOUNDS.Contains(Path.GetExtension(path).ToLowerInvariant()); }

    /// <summary>音のファイルを start から空いているボタンに入れる。入った場所（空きが無ければ -1）を返す</summary>
    public static List<int> Fill(List<Pad> pads, int start, IEnumerable<string> files) {
      var added = new List<int>();
      int i = start;
      foreach (var f in files.Where(IsSound)) {
        while (i < pads.Count && !pads[i].IsEmpty) i++;
        if (i < pads.Count) pads[i] = new Pad { File = f };
        added.Add(i < pads.Count ? i++ : -1);
      }
      return added;
    }

    /// <summary>
    /// A pad's own color wins; otherwise the palette repeats every eight indexes, so index 9 takes
    /// the color of index 1.
    /// </summary>
    public static int ColorOf(Pad p, int idx) { return p.Color ?? PALETTE[idx % PALETTE.Length]; }
    /// <summary>
    /// The pad percent times the master percent, divided by ten: 60 and 40 give 240, and 100 and
    /// 100 give 1000.
    /// </summary>
    public static int MciVolume(int padVolume, int master) { return padVolume * master / 10; }
    /// <summary>
    /// This is a straight line from from to to over len, and at or past len it returns to exactly.
    /// Fade(1000, 0, 750, 1500) gives 500.
    /// </summary>
    public static int Fade(int from, int to, double t, int len) { return t >= len ? to : from + (int)((to - from) * t / len); }
    /// <summary>
    /// Rounds up to whole seconds after clamping negatives to zero: 300 ms shows 0:01 and 65000 ms
    /// shows 1:05.
    /// </summary>
    public static string Time(int ms) { int s = (Math.Max(0, ms) + 999) / 1000; return s / 60 + ":" + (s % 60).ToString("00"); }

    public static string OpenCmd(string file, string alias) {
      if (!IsSound(file)) return null;
      // Both .mid and .midi start with .mid and go to the sequencer device, while every other
      // sound uses mpegvideo. The path is quoted so that spaces survive.
      string dev = Path.GetExtension(file).ToLowerInvariant().StartsWith(".mid") ? "sequencer" : "mpegvideo";
      return "open \"" + file + "\" type " + dev + " alias " + alias;
    }
    public static string PlayCmd(string alias, bool loop) { return "play " + alias + (loop ? " repeat" : ""); }

    // ---------------------------------------------- ボードのファイル（タブ区切り、1 行 1 項目）
    public class Doc {
      public List<Pad> Pads = Blank(CELLS * MAX_PAGES);
      public int Pages = 1, Master = 100, FadeMs = 1500;
      public string[] PageNames = Enumerable.Range(1, MAX_PAGES).Select(i => i.ToString()).ToArray();
    }

    public static string Save(List<Pad> pads, int pages, int master, int fadeMs, string[] pageNames, string baseDir) {
      var sb = new StringBuilder(HEAD + "\n");
      sb.Append("pages\t" + pages + "\nnames\t" + string.Join("|", pageNames) + "\nmaster\t" + master + "\nfade\t" + fadeMs + "\n");
      // With no baseDir every path stays absolute. The added separator stops a sibling folder
      // whose name merely starts the same from matching.
      string b = baseDir == null ? null : baseDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      for (int i = 0; i < pads.Count; i++) {
        var p = pads[i];
        if (p.IsEmpty) continue;
        // このファイルと同じフォルダの音は相対パスで書く（フォルダごと動かせるように）
        string f = b != null && p.File.StartsWith(b, StringComparison.OrdinalIgnoreCase) ? p.File.Substring(b.Length) : p.File;
        // Eight fields in a fixed order that Load reads back by position; a null name or color
        // becomes an empty field, and the mode is written by its enum name.
        sb.Append(string.Join("\t", "pad", i, f, p.Name, p.Volume, p.Mode, p.Bgm ? 1 : 0, p.Color?.ToString() ?? "") + "\n");
      }
      return sb.ToString();
    }

    /// <summary>ボードのファイルでなければ null</summary>
    public static Doc Load(string text, string dir) {
      var lines = text.Replace("\r", "").Split('\n');
      if (lines[0] != HEAD) return null;
      var d = new Doc();
      foreach (var f in lines.Skip(1).Select(l => l.Split('\t'))) {
        switch (f[0]) {
          case "pages": d.Pages = Math.Max(1, Math.Min(MAX_PAGES, int.Parse(f[1]))); break;
          case "names": var n = f[1].Split('|'); for (int i = 0; i < Math.Min(n.Length, MAX_PAGES); i++) d.PageNames[i] = n[i]; break;
          case "master": d.Master = int.Parse(f[1]); break;
          case "fade": d.FadeMs = int.Parse(f[1]); break;
          case "pad":
            // Path.Combine keeps an absolute stored path as it is and joins a relative one onto
            // dir, and GetFullPath then normalizes the result.
            d.Pads[int.Parse(f[1])] = new Pad {
              File = Path.GetFullPath(Path.Combine(dir, f[2])), Name = f[3], Volume = int.Parse(f[4]),
              Mode = (PlayMode)Enum.Parse(typeof(PlayMode), f[5]), Bgm = f[6] == "1", Color = f[7].Length > 0 ? int.Parse(f[7]) : (int?)null
            };
            break;
        }
      }
      return d;
    }
  }

}
