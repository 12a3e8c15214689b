/*
 * Checks the Logic rules directly: the board text round trip, Fill, key mapping, fade and time,
 * and MCI commands. It also tests, through App, play modes, BGM hand-over, missing files and
 * hotkeys that are already held.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NekoSoundPad.Tests {

  /// <summary>The rules the jobs rest on.</summary>
  public class Rules : Board {
    [Fact]
    public void BoardTextRoundTripsWithPathsRelativeToItsFolder() {
      var pads = Logic.Blank(Logic.CELLS * Logic.MAX_PAGES);
      string inside = Path.Combine(Dir, "snd", "a.wav"), outside = Path.Combine(Path.GetTempPath(), "x.mp3");
      pads[3] = new Pad { File = inside, Name = "にゃー", Volume = 40, Mode = PlayMode.Hold, Bgm = true, Color = 0x123456 };
      pads[40] = new Pad { File = outside };
      var names = new[] { "1", "効果音", "3", "4", "5", "6", "7", "8", "9" };
      // Dir is the base, so the inside sound is written relative and Dir itself must not appear.
      string text = Logic.Save(pads, 3, 70, 500, names, Dir);
      Assert.DoesNotContain(Dir, text);
      // Loading against another folder moves the relative path there, while the outside path stays
      // absolute.
      var d = Logic.Load(text, Path.Combine(Path.GetTempPath(), "moved"));
      var p = d.Pads[3];
      Assert.Equal(new object[] { Path.Combine(Path.GetTempPath(), "moved", "snd", "a.wav"), "にゃー", 40, PlayMode.Hold, true, 0x123456 },
        new object[] { p.File, p.Name, p.Volume, p.Mode, p.Bgm, p.Color });
      Assert.Equal(outside, d.Pads[40].File);
      Assert.Equal(new object[] { 3, 70, 500 }, new object[] { d.Pages, d.Master, d.FadeMs });
      Assert.Equal(names, d.PageNames);
      Assert.Equal(2, d.Pads.Count(x => !x.IsEmpty));
      // Text without the header line is not a board.
      Assert.Null(Logic.Load("pages\t2\n", Dir));
    }

    [Fact]
    public void FillSkipsTakenPadsAndNonSoundsAndCountsOverflow() {
      var pads = Logic.Blank(4);
      pads[1].File = "taken.wav";
      // d.wma finds no empty pad after index 3, so it gets -1.
      Assert.Equal(new[] { 0, 2, 3, -1 }, Logic.Fill(pads, 0, new[] { "a.WAV", "memo.txt", "b.mp3", "c.mid", "d.wma" }));
      Assert.Equal("c.mid", pads[3].File);
    }

    [Fact]
    public void KeysMapToCellsRowByRow() {
      // '5' and 'P' are not pad keys.
      Assert.Equal(new[] { 0, 3, 4, 11, 15, -1, -1 }, "14QFV5P".Select(Logic.KeyToIndex));
      Assert.Equal(0x51u, (uint)Logic.KEYS[4]);   // VK_Q
    }

    [Fact]
    public void FadeRunsStraightAndEndsAtItsTarget() {
      // At 750 of 1500 ms the fade is halfway, and at or past the end it is exactly 0.
      Assert.Equal(new[] { 1000, 500, 0, 0 }, new[] { 0, 750, 1500, 2000 }.Select(t => Logic.Fade(1000, 0, t, 1500)));
      // -40 clamps to 0, and 300 ms rounds up to a full second.
      Assert.Equal(new[] { "0:00", "0:01", "1:05" }, new[] { -40, 300, 65000 }.Select(Logic.Time));
    }

    [Fact]
    public void MciCommandsNameTheDeviceForTheType() {
      Assert.Equal("open \"C:\\a b.MID\" type sequencer alias p1", Logic.OpenCmd("C:\\a b.MID", "p1"));
      Assert.Equal("open \"a.mp3\" type mpegvideo alias p2", Logic.OpenCmd("a.mp3", "p2"));
      Assert.Null(Logic.OpenCmd("a.ogg", "p3"));
      Assert.Equal("play p4 repeat", Logic.PlayCmd("p4", true));
    }

    [Fact]
    public void PlayModesBgmAndMissingFiles() {
      Start();
      Drop(Wav("hold.wav", 5000), Wav("loop.wav", 200), Wav("bgm1.wav", 5000), Wav("bgm2.wav", 5000), Wav("gone.wav"));
      app.PadAt(0).Mode = PlayMode.Hold; app.PadAt(1).Mode = PlayMode.Loop;
      app.PadAt(2).Bgm = app.PadAt(3).Bgm = true;
      Mouse(0, true);
      Assert.True(app.IsPlaying(0));
      Mouse(0, false);
      Assert.False(app.IsPlaying(0));
      Click(1);
      // The 200 ms looping sound still plays after 500 ms.
      Pump(500);
      Assert.True(app.IsPlaying(1));
      Click(2); Click(3);
      // Starting the second BGM pad fades out the first, which has stopped 1700 ms later while the
      // second still plays.
      Pump(1700);
      Assert.Equal(new[] { false, true }, new[] { app.IsPlaying(2), app.IsPlaying(3) });
      // Deleting the file after it was dropped makes the press fail with a hint in the status
      // line.
      File.Delete(app.PadAt(4).File);
      Click(4);
      Assert.False(app.IsPlaying(4));
      Assert.Equal("「gone」のファイルが見つかりません（動かした？）。右クリック →「別の音を選ぶ」", Status);
    }

    [Fact]
    public void HotkeysHeldByAnotherProgramAreCounted() {
      Start();
      Menu("設定", "ほかのアプリを使っている時も鳴らす（Ctrl+Alt+キー）").PerformClick();
      // app is cleared so that the next Start leaves the first window open with its hotkeys held.
      var first = app; app = null;
      Start();
      // Seventeen is the 16 pad keys plus Ctrl+Alt+Esc.
      Assert.Equal("17 個のキーはほかのアプリが使っているため効きません", Status);
      first.Close();
    }
  }

}
