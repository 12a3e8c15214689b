/*
 * Runs each user task end to end through App: starting on a board file, dropping files, playing
 * and stopping, pages, the pad menu, swapping, clearing, settings, global hotkeys, and export and
 * import. Several tests read Saved right after an action, relying on App writing the board file as
 * soon as something changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NekoSoundPad.Tests {

  /// <summary>One test a job, through App as the user reaches it.</summary>
  public class Jobs : Board {
    [Fact]
    public void StartOpensTheBoardFileGiven() {
      var pads = Logic.Blank(Logic.CELLS * Logic.MAX_PAGES);
      pads[0] = new Pad { File = Wav(Path.Combine("snd", "a.wav")) };
      // The board is written with Dir as its base, so the sound is stored as snd/a.wav and must
      // come back absolute.
      File.WriteAllText(BoardFile, Logic.Save(pads, 1, 80, 1500, new string[Logic.MAX_PAGES], Dir));
      Start();
      Assert.Equal(new[] { "ボード", "設定", "相手に聞かせるには？", "使い方" }, app.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
      Assert.All(Field<PadView[]>("views"), v => Assert.True(v.Visible && v.Width > 0));
      Assert.Equal(Path.Combine(Dir, "snd", "a.wav"), app.PadAt(0).File);
      Assert.Equal(80, Field<TrackBar>("vol").Value);
      Assert.Equal("キーで鳴らす・Esc で全部止める・Space でフェード・右クリックで設定", Status);
      app.Close();
      // Text that is not a board must survive a start and a close untouched.
      File.WriteAllText(BoardFile, "メモ");
      Start().Close();
      Assert.Equal("メモ", Saved);
    }

    [Fact]
    public void DroppedFolderFillsEmptyPadsAndPages() {
      Start();
      // Twenty sounds fill page 1 and four pads of page 2, which is why pages becomes 2 and s19
      // lands at index 19.
      for (int i = 0; i < 20; i++) Wav(Path.Combine("kit", "s" + i.ToString("00") + ".wav"));
      File.WriteAllText(Path.Combine(Dir, "memo.txt"), "");
      Drop(Path.Combine(Dir, "kit"), Path.Combine(Dir, "memo.txt"));
      Assert.Equal(2, Field<int>("pages"));
      Assert.EndsWith("s19.wav", Field<List<Pad>>("pads")[19].File);
      Assert.Equal("20 個の音を入れました（音でないファイル 1 個は飛ばしました）", Status);
    }

    [Fact]
    public void SoundDroppedOnAPadKeepsItsSettings() {
      Start();
      DropOn(0, new[] { Wav("a.wav") });
      app.PadAt(0).Volume = 60; app.PadAt(0).Mode = PlayMode.Loop;
      // Dropping onto a filled pad replaces only its file, so the volume and mode set above stay.
      DropOn(0, new[] { Wav("b.wav") });
      Assert.Equal(Path.Combine(Dir, "b.wav"), app.PadAt(0).File);
      Assert.Equal(60, app.PadAt(0).Volume);
      Assert.Equal(PlayMode.Loop, app.PadAt(0).Mode);
      Assert.Equal("入れました: b", Status);
      // Two files dropped on cell 5 fill cell 5 and then the next empty pad, cell 6.
      DropOn(5, new[] { Wav("c.wav"), Wav("d.wav") });
      Assert.Equal(Path.Combine(Dir, "d.wav"), app.PadAt(6).File);
    }

    [Fact]
    public void PressPlaysShowsTimeLeftAndSecondPressStops() {
      Start();
      Drop(Wav("a.wav", 2500));
      Click(0);
      Assert.True(app.IsPlaying(0));
      Assert.InRange(app.Progress(0, out string left), 0, 0.5);
      // 2500 ms rounds up to three seconds.
      Assert.Equal("残り 0:03", left);
      Call(app, "OnKeyDown", new KeyEventArgs(Keys.D1));
      Assert.False(app.IsPlaying(0));
      Drop(Wav("b.wav", 200));
      Click(1);
      // A 200 ms sound ends by itself within 600 ms of pumped time.
      Pump(600);
      Assert.False(app.IsPlaying(1));
    }

    [Fact]
    public void EscStopsAllAndSpaceFadesOut() {
      Start();
      Drop(Wav("a.wav", 5000), Wav("b.wav", 5000));
      Click(0); Click(1);
      Key(Keys.Escape);
      Assert.False(app.IsPlaying(0) || app.IsPlaying(1));
      Assert.Equal("全部止めました", Status);
      Menu("設定", "フェードの長さ").DropDownItems[1].PerformClick();   // 0.5 秒
      Click(0);
      Key(Keys.Space);
      // The sound keeps playing until the fade has run.
      Assert.True(app.IsPlaying(0));
      Pump(800);
      Assert.False(app.IsPlaying(0));
    }

    [Fact]
    public void MasterVolumeIsKeptInTheBoard() {
      Start();
      Drop(Wav("a.wav", 5000));
      Click(0);
      Field<TrackBar>("vol").Value = 40;
      Assert.Contains("master\t40\n", Saved);
      Assert.True(app.IsPlaying(0));
    }

    [Fact]
    public void PagesAddSwitchRenameAndShowWhatPlays() {
      Start();
      Drop(Wav("a.wav", 5000));
      Click(0);
      var tabs = Field<FlowLayoutPanel>("tabs");
      var plus = tabs.Controls.OfType<Button>().Single(b => b.Text == "＋");
      plus.PerformClick();
      // The plus button does not survive its click, and the view moves to page 2, whose first cell
      // is index 16.
      Assert.True(plus.IsDisposed);
      Assert.Equal(Logic.CELLS, app.IdxOf(0));
      // The tab of a page with a playing pad carries a note mark.
      Assert.Equal("1 ♪", tabs.Controls[0].Text);
      Key(Keys.PageUp);
      Assert.Equal(0, app.IdxOf(0));
      // With only two pages, Ctrl+9 names a page that does not exist, so nothing changes.
      Key(Keys.Control | Keys.D9);
      Assert.Equal(0, app.IdxOf(0));
      Key(Keys.Control | Keys.D2);
      Assert.Equal(Logic.CELLS, app.IdxOf(0));
      // The answer is armed before the right-click because the rename dialog is modal and blocks
      // the call.
      Answer("OK", "効果音");
      Call(tabs.Controls[1], "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
      // Page 3 keeps its default name.
      Assert.Contains("names\t1|効果音|3", Saved);
    }

    [Fact]
    public void PadMenuChangesThePad() {
      Start();
      Drop(Wav("a.wav"));
      Answer("OK", "ねこ");
      Item(PadMenu(0), "名前を変える…").PerformClick();
      // The volume item's text shows the current volume, and its dropdown offers 60%.
      Item((ToolStripDropDownMenu)Item(PadMenu(0), "音量 100%").DropDown, "60%").PerformClick();
      Item(PadMenu(0), "くり返す（ループ）").PerformClick();
      Item(PadMenu(0), "BGM（ほかの BGM はフェードして止まる）").PerformClick();
      Item(PadMenu(0), "ファイルの場所を開く").PerformClick();
      var p = app.PadAt(0);
      Assert.Equal(new object[] { "ねこ", 60, PlayMode.Loop, true }, new object[] { p.Label, p.Volume, p.Mode, p.Bgm });
      Assert.Contains("\tねこ\t60\tLoop\t1\t", Saved);
      Item(PadMenu(0), "空にする").PerformClick();
      Assert.True(app.PadAt(0).IsEmpty);
    }

    [Fact]
    public void DraggingAPadOntoAnotherSwapsThem() {
      Start();
      Drop(Wav("a.wav"), Wav("b.wav"));
      // Board index 0 is dropped on cell 1 as a pad drag, so the two pads trade places.
      DropOn(1, 0);
      Assert.Equal(new[] { "b", "a" }, new[] { app.PadAt(0).Label, app.PadAt(1).Label });
    }

    [Fact]
    public void ClearPageEmptiesOnlyThePageShown() {
      Start();
      // Seventeen sounds fill page 1 and spill one onto index 16 on page 2.
      Drop(Enumerable.Range(0, 17).Select(i => Wav(i + ".wav")).ToArray());
      Answer("Cancel");
      Call(app, "ClearPage");
      Assert.False(app.PadAt(0).IsEmpty);
      Answer("OK");
      Call(app, "ClearPage");
      Assert.True(Enumerable.Range(0, Logic.CELLS).All(c => app.PadAt(c).IsEmpty));
      Assert.False(Field<List<Pad>>("pads")[16].IsEmpty);
    }

    [Fact]
    public void SettingsGlobalHotkeysRestartAndTopMost() {
      Start();
      Drop(Wav("a.wav", 5000));
      var global = Menu("設定", "ほかのアプリを使っている時も鳴らす（Ctrl+Alt+キー）");
      global.PerformClick();
      Assert.True(global.Checked);
      Assert.Equal("Ctrl+Alt+キーで、ほかのアプリからも鳴らせます（Ctrl+Alt+Esc で全部止める）", Status);
      // The hotkey message carries an id: 100 starts cell 0 here, and 116 below stops it.
      Call(app, "WndProc", Message.Create(app.Handle, 0x0312, new IntPtr(100), IntPtr.Zero));
      Assert.True(app.IsPlaying(0));
      Call(app, "WndProc", Message.Create(app.Handle, 0x0312, new IntPtr(116), IntPtr.Zero));
      Assert.False(app.IsPlaying(0));
      Menu("設定", "鳴っているボタンを押したら最初から（オフなら止める）").PerformClick();
      // With this option on, a second press starts the sound over instead of stopping it.
      Click(0); Click(0);
      Assert.True(app.IsPlaying(0));
      Menu("設定", "いつも手前に表示").PerformClick();
      // The three options turned on in this test are each saved as 1.
      Assert.Contains("opt\t1\t1\t1\t", Saved);
    }

    [Fact]
    public void BoardIsSavedReadAtStartExportedAndImported() {
      Start();
      DropOn(0, new[] { Wav(Path.Combine("kit", "snd", "a.wav")) });
      // A second Start closes the first App and rereads the saved board.
      Start();
      Assert.Equal(Path.Combine(Dir, "kit", "snd", "a.wav"), app.PadAt(0).File);
      Answer("Save", Path.Combine(Dir, "kit", "b.nekopad.txt"));
      Call(app, "Export");
      // Moving the folder after the export checks that the exported path is relative to the
      // export's own folder.
      Directory.Move(Path.Combine(Dir, "kit"), Path.Combine(Dir, "moved"));
      Answer("Open", Path.Combine(Dir, "moved", "b.nekopad.txt"));
      Call(app, "Import");
      Assert.Equal(Path.Combine(Dir, "moved", "snd", "a.wav"), app.PadAt(0).File);
      Assert.Equal("開きました", Status);
      Answer("Open", BoardFile + ".none");
      // The file is written after the answer is armed, because the dialog only opens inside
      // Import.
      File.WriteAllText(BoardFile + ".none", "not a board");
      Call(app, "Import");
      Assert.Equal("ネコ効果音ボードのファイルではありません", Status);
    }
  }

}
