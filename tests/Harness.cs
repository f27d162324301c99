using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The program works in its current folder and on port 8080, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CivilizationServer.Tests
{
    /// <summary>
    /// A real ServerForm in a temporary folder of its own, reached through reflection where the
    /// window would call it.
    /// </summary>
    sealed class Harness : IDisposable
    {
        public const string Api = "http://127.0.0.1:8080/gameapi/";
        public static readonly Color Land = Color.FromArgb(0, 128, 0), Sea = Color.FromArgb(5, 65, 180);
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        public readonly ServerForm Form;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "civ-" + Guid.NewGuid().ToString("N"));
        readonly string oldDir = Directory.GetCurrentDirectory();

        public Harness(bool borders = false, bool withMap = true)
        {
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            if (withMap) using (var map = Map(borders)) map.Save("map.png", ImageFormat.Png);
            Form = new ServerForm();
        }

        /// <summary>
        /// 216x180, the picture box's shape, so mouse point (4x, 4y) lands on pixel (x, y). Sea in
        /// the generator's colour above y = 40; with borders a black line down the middle splits the land.
        /// </summary>
        public static Bitmap Map(bool borders, int width = 216)
        {
            var bmp = new Bitmap(width, 180);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Land);
                using (var sea = new SolidBrush(Sea)) g.FillRectangle(sea, 0, 0, width, 40);
                if (borders) g.FillRectangle(Brushes.Black, width / 2, 40, 1, 140);
            }
            return bmp;
        }

        public static object Invoke(object target, string name, params object[] args)
        {
            try { return target.GetType().GetMethod(name, Any).Invoke(target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public static T Get<T>(object target, string name) => (T)target.GetType().GetField(name, Any).GetValue(target);
        public static void Set(object target, string name, object value) => target.GetType().GetField(name, Any).SetValue(target, value);

        public object Call(string name, params object[] args) => Invoke(Form, name, args);
        public T Get<T>(string name) => Get<T>(Form, name);
        public void Set(string name, object value) => Set(Form, name, value);
        public void Click(string handler) => Call(handler, null, EventArgs.Empty);
        public Dictionary<string, Nation> Nations => Get<Dictionary<string, Nation>>("nations");
        public List<Nation> InitNations => Get<List<Nation>>("initNations");
        public List<string> NationList => Get<ListBox>("lbNations").Items.Cast<string>().ToList();

        public Nation NewNation(string name)
        {
            Dialogs.Run(() => Click("BtnNewNation_Click"), Dialogs.Press("OK", name));
            return InitNations.Last();
        }

        /// <summary>Creates the nations, then presses 手动启动服务器.</summary>
        public void Start(params string[] names)
        {
            foreach (var n in names) NewNation(n);
            var refused = Dialogs.Run(() => Click("BtnManualStart_Click"));
            Assert.True(Get<bool>("serverStarted"), string.Join(" ", refused));
        }

        /// <summary>Stops the one-second game clock, so the time points stand still.</summary>
        public void StopClock() => Get<System.Threading.Timer>("gameTimer").Dispose();

        /// <summary>
        /// One tick of the game clock, as if the server had run until a hundredth of a point past the
        /// given time point: a tick already under way when the clock stopped moves the start by less.
        /// </summary>
        public void RunClockTo(double points)
        {
            Set("serverStartTime", DateTime.UtcNow - TimeSpan.FromTicks((long)Math.Ceiling((points + 0.01) / 32 * TimeSpan.TicksPerDay)));
            Call("UpdateGameTime", new object[] { null });
        }

        public static void Give(GameState state, params (ResourceType type, int amount)[] stock)
        {
            var res = state.Resources;
            foreach (var s in stock) res[s.type] = s.amount;
            state.Resources = res;
        }

        public string Register(string nation)
        {
            return (string)Json(Http("POST", "register", "{\"nation\":\"" + nation + "\"}"))["playerId"];
        }

        public static string Action(string playerId, string actionType, string param)
        {
            return Http("POST", "action", new JavaScriptSerializer().Serialize(new { playerId, actionType, param }));
        }

        public static string Http(string method, string route, string body = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(Api + route);
            req.Method = method;
            req.KeepAlive = false;
            req.Timeout = 20000;
            if (body != null)
                using (var s = req.GetRequestStream()) { var b = Encoding.UTF8.GetBytes(body); s.Write(b, 0, b.Length); }
            WebResponse resp;
            try { resp = req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { resp = e.Response; }
            using (resp)
            using (var r = new StreamReader(resp.GetResponseStream())) return r.ReadToEnd();
        }

        public static Stream OpenMapStream()
        {
            var req = (HttpWebRequest)WebRequest.Create(Api + "map-sse");
            req.Timeout = 20000;
            return req.GetResponse().GetResponseStream();
        }

        /// <summary>Reads the next "map" event of the stream and decodes its PNG.</summary>
        public static Bitmap NextMap(Stream stream)
        {
            var text = new StringBuilder();
            while (!text.ToString().EndsWith("\n\n")) text.Append((char)stream.ReadByte());
            var lines = text.ToString().Split('\n');
            Assert.Equal("event: map", lines[0]);
            return new Bitmap(new MemoryStream(Convert.FromBase64String(lines[1].Substring("data: ".Length))));
        }

        public static Dictionary<string, object> Json(string s) => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(s);

        public void Dispose()
        {
            Get<System.Threading.Timer>("gameTimer")?.Dispose();
            Get<System.Threading.Timer>("_autoStartTimer")?.Dispose();
            Get<System.Threading.Timer>("_preciseAutoStartTimer")?.Dispose();
            // Removing the prefix frees the port; the accept loop is left waiting, as Stop would make it throw.
            Get<HttpListener>("listener")?.Prefixes.Remove(Api);
            Get<FileSystemWatcher>("mapWatcher")?.Dispose();
            Form.Dispose();
            Directory.SetCurrentDirectory(oldDir);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>
    /// Answers the real MessageBox, InputBox and dialog forms that an action opens, from a timer on
    /// the action's own thread.
    /// </summary>
    static class Dialogs
    {
        /// <summary>
        /// Runs the action; each dialog that opens meanwhile goes to the next step in order (a dialog
        /// past the last step is closed). Returns the text that each dialog showed.
        /// </summary>
        public static List<string> Run(Action action, params Action<Form>[] steps)
        {
            var seen = new List<string>();
            var handled = new HashSet<Form>();
            int next = 0;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (top == null || !handled.Add(top)) return;
                var msg = top.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                seen.Add(msg != null ? (string)msg.GetValue(top) : top.Text);
                if (next < steps.Length) steps[next++](top); else top.Close();
            };
            timer.Start();
            try { action(); } finally { timer.Dispose(); }
            return seen;
        }

        /// <summary>Types the text into the dialog's first text box, then presses the named button.</summary>
        public static Action<Form> Press(string button, string text = null)
        {
            return f =>
            {
                if (text != null) Controls(f).OfType<TextBox>().First().Text = text;
                Later(f, Button(f, button).PerformClick);
            };
        }

        /// <summary>Runs from the dialog's message loop, so a dialog that it opens is answered too.</summary>
        public static void Later(Form f, Action work) => f.BeginInvoke(work);

        public static Button Button(Form f, string text) => Controls(f).OfType<Button>().First(x => x.Text == text);

        public static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));
    }
}
