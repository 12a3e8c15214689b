/*
 * Base for the UI tests. Each test gets a fresh temp folder holding board.txt and its generated
 * sounds. Start opens App on that file through the static App.BoardArg, first closing any open App
 * so the new one rereads what was saved. Helpers reach private App members by reflection, simulate
 * mouse, keys and drops, pump the message loop, and answer modal dialogs from a timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace NekoSoundPad.Tests {

  /// <summary>One test's board: a fresh folder with its board file and sounds, and the App on it.</summary>
  public abstract class Board : IDisposable {
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "neko-" + Guid.NewGuid().ToString("N"));
    protected string BoardFile { get { return Path.Combine(Dir, "board.txt"); } }
    internal App app;
    Timer answer;

    protected Board() { Directory.CreateDirectory(Dir); }
    public void Dispose() { answer?.Dispose(); app?.Close(); Directory.Delete(Dir, true); }

    internal App Start() {
      app?.Close();
      App.BoardArg = BoardFile;
      app = new App();
      app.Show();
      return app;
    }

    /// <summary>A WAV of silence, 8 kHz mono.</summary>
    protected string Wav(string name, int ms = 300) {
      string path = Path.Combine(Dir, name);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // At 16 bytes per millisecond (8000 samples a second, 2 bytes each), 300 ms gives 4800 bytes
      // of zeros.
      int n = ms * 16;
      using (var w = new BinaryWriter(File.Create(path))) {
        // The header is the standard RIFF/WAVE layout: a size of 36 plus the data, then a 16-byte
        // PCM fmt chunk giving one channel, 8000 Hz, 16000 bytes a second, 2-byte blocks and 16
        // bits.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n); w.Write(new byte[n]);
      }
      return path;
    }

    /// <summary>
    /// Finds the instance method by name on the runtime type, public or not, so protected overrides
    /// such as OnMouseDown can be driven directly.
    /// </summary>
    protected static object Call(object o, string name, params object[] args) {
      return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
    }
    protected T Field<T>(string name) {
      return (T)typeof(App).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app);
    }
    internal PadView View(int cell) { return Field<PadView[]>("views")[cell]; }
    /// <summary>
    /// The status line is the form's only Label, and Single throws if that stops being true.
    /// </summary>
    protected string Status { get { return app.Controls.OfType<Label>().Single().Text; } }
    protected string Saved { get { return File.ReadAllText(BoardFile); } }

    protected void Pump(int ms) {
      var end = DateTime.Now.AddMilliseconds(ms);
      // DoEvents every 10 ms lets queued messages and timer ticks run while the test waits in real
      // time.
      while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    protected void Drop(params string[] files) { Call(app, "DropFiles", new object[] { files, 0 }); }
    protected void DropOn(int cell, object data) {
      // A string array is sent as a file drop; anything else, such as a board index, goes in the
      // pad drag format that PadView checks.
      Call(View(cell), "OnDragDrop", new DragEventArgs(new DataObject(data is string[] ? DataFormats.FileDrop : "NekoSoundPad.Pad", data), 0, 0, 0, DragDropEffects.All, DragDropEffects.None));
    }
    protected void Mouse(int cell, bool down, MouseButtons b = MouseButtons.Left) {
      Call(View(cell), down ? "OnMouseDown" : "OnMouseUp", new MouseEventArgs(b, 1, 5, 5, 0));
    }
    protected void Click(int cell) { Mouse(cell, true); Mouse(cell, false); }
    protected void Key(Keys k) { Call(app, "ProcessCmdKey", new Message(), k); }

    protected ToolStripMenuItem Item(ToolStrip strip, string text) {
      return strip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
    }
    protected ToolStripMenuItem Menu(string menu, string item) {
      return Item(Item(app.MainMenuStrip, menu).DropDown, item);
    }
    /// <summary>Right-clicks a pad and gives the pad menu it opened (Mono keeps every ToolStrip in ToolStripManager.toolstrips).</summary>
    protected ContextMenuStrip PadMenu(int cell) {
      Mouse(cell, false, MouseButtons.Right);
      var all = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
      // The last visible context menu in that list is taken as the one just opened.
      return all.Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);
    }

    /// <summary>Answers the next modal dialog as the user would: fills it, then presses the button named.
    /// A dialog after it is closed, so that a test whose job broke fails instead of waiting.</summary>
    protected void Answer(string button, string text = null) {
      // Only one answer is armed at a time, so a new call drops the previous timer.
      answer?.Dispose();
      bool answered = false;
      answer = new Timer { Interval = 50 };
      answer.Tick += (s, e) => {
        // Ticks that come before the dialog appears find no modal form and do nothing.
        var d = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
        if (d == null) return;
        if (answered) { d.Close(); return; }
        answered = true;
        var all = d.Controls.Cast<Control>().ToList();
        // The field to fill is the first TextBox or editable ComboBox, because a DropDownList
        // combo cannot take typed text.
        var box = all.FirstOrDefault(c => c is TextBox || c.GetType() == typeof(ComboBox) && ((ComboBox)c).DropDownStyle != ComboBoxStyle.DropDownList);
        if (text != null) box.Text = text;
        // BeginInvoke makes the click happen after this tick returns, inside the dialog's own
        // message loop.
        d.BeginInvoke(new Action(all.OfType<Button>().Single(b => b.Text == button).PerformClick));
      };
      answer.Start();
    }
  }

}
