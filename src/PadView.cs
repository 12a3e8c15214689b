/*
 * Draws one pad cell and turns mouse and drag input on it into calls on App. The view holds only
 * its cell number, and each paint asks App which board index that cell shows and reads that pad's
 * state and progress. Left press and left release go to App.Press separately, and a right release
 * opens the pad menu. Dragging a filled pad onto another cell swaps the two, and dropping files
 * hands them to App.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace NekoSoundPad {

  /// <summary>ボードのボタンひとつ。見せるものは描くたびに App から読む</summary>
  internal class PadView : Control {
    const string DRAG = "NekoSoundPad.Pad";
    readonly App app;
    /// <summary>
    /// cell is the grid position from 0 to 15, not a board index, and it stays the same across page
    /// changes.
    /// </summary>
    readonly int cell;
    /// <summary>
    /// Records where the left button went down, so that a drag starts only after moving the system
    /// drag size away from it.
    /// </summary>
    Point down;

    public PadView(App app, int cell) {
      this.app = app; this.cell = cell;
      DoubleBuffered = true; AllowDrop = true; Cursor = Cursors.Hand;
      SetStyle(ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e) {
      var g = e.Graphics;
      int idx = app.IdxOf(cell);
      var p = app.PadAt(cell);
      var r = new Rectangle(0, 0, Width - 1, Height - 1);
      var mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
      if (p.IsEmpty) {
        using (var pen = new Pen(App.GRAY) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pen, r);
        using (var b = new SolidBrush(App.GRAY)) g.DrawString("＋ 音を入れる", Font, b, r, mid);
      } else {
        // This is checked on every paint, so a file that was moved or deleted shows greyed at the
        // next repaint.
        bool gone = !File.Exists(p.File);
        // Stored colors are RGB without alpha. OR-ing 0xFF000000 makes them opaque, and unchecked
        // lets that literal, which is above int.MaxValue, pass as an int.
        using (var b = new SolidBrush(gone ? Color.Gainsboro : Color.FromArgb(Logic.ColorOf(p, idx) | unchecked((int)0xFF000000)))) g.FillRectangle(b, r);
        using (var b = new SolidBrush(gone ? App.GRAY : App.INK)) {
          g.DrawString(gone ? p.Label + "\n（見つかりません）" : p.Label, app.Bold, b, r, mid);
          // A looping BGM pad at 60% shows くり返し BGM 60%, while a volume of 100 adds no mark. A
          // negative fraction from Progress below draws no bar.
          string marks = (p.Mode == PlayMode.Loop ? "くり返し " : p.Mode == PlayMode.Hold ? "押す間 " : "") + (p.Bgm ? "BGM " : "") + (p.Volume < 100 ? p.Volume + "%" : "");
          g.DrawString(marks, Font, b, 4, Height - Font.Height - 8);
        }
        if (app.IsPlaying(idx)) {
          using (var pen = new Pen(App.AMBER, 4)) g.DrawRectangle(pen, 2, 2, Width - 5, Height - 5);
          double at = app.Progress(idx, out string left);
          if (at >= 0) using (var b = new SolidBrush(App.AMBER)) g.FillRectangle(b, 0, Height - 6, (float)(Width * at), 6);
          using (var b = new SolidBrush(App.INK)) g.DrawString("▶ " + left, Font, b, new Rectangle(0, 6, Width - 8, Height), new StringFormat { Alignment = StringAlignment.Far });
        }
      }
      // The key letter comes from the cell, so every page uses the same 16 keys.
      using (var b = new SolidBrush(App.INK)) g.DrawString(Logic.KEYS[cell].ToString(), app.Bold, b, 7, 6);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e);
      // Press and release are reported separately, which lets a Hold pad stop when the button is
      // released.
      if (e.Button == MouseButtons.Left) { down = e.Location; app.Press(app.IdxOf(cell), true); }
    }
    protected override void OnMouseUp(MouseEventArgs e) {
      base.OnMouseUp(e);
      if (e.Button == MouseButtons.Left) app.Press(app.IdxOf(cell), false);
      else if (e.Button == MouseButtons.Right) app.PadMenu(cell, e.Location, this);
    }
    // ドラッグして別のボタンに落とすと入れかわる
    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      var s = SystemInformation.DragSize;
      if (e.Button != MouseButtons.Left || app.PadAt(cell).IsEmpty || (Math.Abs(e.X - down.X) < s.Width && Math.Abs(e.Y - down.Y) < s.Height)) return;
      // The payload is this pad's board index, and the target passes it to Swap together with its
      // own cell.
      DoDragDrop(new DataObject(DRAG, app.IdxOf(cell)), DragDropEffects.Move);
    }
    protected override void OnDragEnter(DragEventArgs e) {
      base.OnDragEnter(e);
      // Pad drags get Move and file drops get Copy; anything else gets None and is refused.
      e.Effect = e.Data.GetDataPresent(DRAG) ? DragDropEffects.Move : e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }
    protected override void OnDragDrop(DragEventArgs e) {
      base.OnDragDrop(e);
      if (e.Data.GetDataPresent(DRAG)) app.Swap((int)e.Data.GetData(DRAG), cell);
      else app.DropOnPad(cell, e.Data.GetData(DataFormats.FileDrop) as string[]);
    }
  }

}
