/*
 * Handles the server window's map drawing, nation setup, save and load, and server start-up, plus
 * the game calendar used for periodic taxes. Nations created here go into initNations and
 * cmbNations in matching order; starting the server copies them into the nations dictionary keyed
 * by name, bakes any drawn overlay into the map, opens an HttpListener and starts a one-second
 * game timer. Saving writes the nations dictionary, the player-to-nation map and any scheduled
 * modifications to save.txt as key=value lines, and loading reads them back by position, so both
 * methods must keep fields in the same order. Game time is counted in points, four per day, which
 * GetGameDateTimeFromPoints turns into a calendar date for CheckAutoTaxAndDividend.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Net;
using System.Web.Script.Serialization;
using System.Timers;

namespace CivilizationServer
{
    public partial class ServerForm : Form
    {
        /// <summary>
        /// Redraws the whole stroke from currentDrawPoints on each call rather than adding one
        /// segment, then lays it over a fresh copy of originalMap so the base map itself stays
        /// unmarked until the server starts.
        /// </summary>
        private void DrawCurrentPath()
        {
            // The overlay is created lazily at map size, so points are drawn in map pixel
            // coordinates; AutoStartServer disposes it and sets it to null, after which the next
            // call creates a new one.
            if (drawOverlay == null) drawOverlay = new Bitmap(mapWidth, mapHeight);
            using (Graphics g = Graphics.FromImage(drawOverlay))
            {
                // Clearing to transparent removes the previous stroke so that only the current
                // point list shows.
                g.Clear(Color.Transparent);
                // A single point forms no segment, so fewer than two points leave the overlay
                // empty and the map is shown unchanged.
                if (currentDrawPoints.Count >= 2)
                {
                    using (Pen pen = new Pen(Color.Black, 2))
                    {
                        for (int i = 0; i < currentDrawPoints.Count - 1; i++)
                            g.DrawLine(pen, currentDrawPoints[i], currentDrawPoints[i + 1]);
                    }
                }
            }
            // A new copy each time keeps originalMap free of stroke pixels; the copy becomes the
            // picture box image.
            Bitmap display = new Bitmap(originalMap);
            using (Graphics g = Graphics.FromImage(display))
            {
                g.DrawImage(drawOverlay, 0, 0);
            }
            // The stroke picture shown before is disposed once replaced; the maps that other
            // code still holds are not.
            var shown = mapPictureBox.Image;
            mapPictureBox.Image = display;
            if (shown != null && shown != originalMap && shown != displayMap) shown.Dispose();
        }

        /// <summary>
        /// Maps a mouse position in the picture box to image pixels, assuming the image is scaled
        /// uniformly to fit and centered. Example: a 1000x500 image in a 500x500 box gives ratios 2
        /// and 1, so ratio 2 and a 500x250 image placed at y=125; mouse (250,250) maps to
        /// (500,250).
        /// </summary>
        private Point TranslateMouseToImage(Point mousePos)
        {
            // (-1,-1) is the "no position" result, returned both when there is no image and when
            // the click falls in the empty border.
            if (mapPictureBox.Image == null) return new Point(-1, -1);
            Rectangle clientRect = mapPictureBox.ClientRectangle;
            float xRatio = (float)mapPictureBox.Image.Width / clientRect.Width;
            float yRatio = (float)mapPictureBox.Image.Height / clientRect.Height;
            // The larger ratio is the axis that limits the fit; the other axis gets the empty
            // margin, split evenly by the offsets below.
            float ratio = Math.Max(xRatio, yRatio);
            int imageWidth = (int)(mapPictureBox.Image.Width / ratio);
            int imageHeight = (int)(mapPictureBox.Image.Height / ratio);
            int x = (clientRect.Width - imageWidth) / 2;
            int y = (clientRect.Height - imageHeight) / 2;
            if (mousePos.X < x || mousePos.X > x + imageWidth || mousePos.Y < y || mousePos.Y > y + imageHeight)
                return new Point(-1, -1);
            // Subtracting the border offset then multiplying by the ratio undoes the fit scaling;
            // casting to int truncates toward zero.
            int imgX = (int)((mousePos.X - x) * ratio);
            int imgY = (int)((mousePos.Y - y) * ratio);
            return new Point(imgX, imgY);
        }

        // ========== 国家管理 ==========
        private void BtnNewNation_Click(object sender, EventArgs e)
        {
            // InputBox returns an empty string on cancel, which the next line treats as no action;
            // the suggested name uses the current count plus one, and duplicate names are not
            // checked.
            string name = Microsoft.VisualBasic.Interaction.InputBox("输入国家名称", "新建国家", $"国家{initNations.Count + 1}");
            if (string.IsNullOrEmpty(name)) return;
            Color color = GetRandomColor();
            var newNation = new Nation
            {
                Name = name,
                Color = color,
                PlayerId = null,
                Territory = new List<Point>(),
                State = new GameState()
            };
            // initNations and cmbNations are appended together so a combo index always names the
            // same list index, which CmbNations_SelectedIndexChanged and BtnDeleteNation rely on.
            initNations.Add(newNation);
            cmbNations.Items.Add(name);
            // Auto-selects the first nation only when nothing is selected yet, so adding more
            // nations keeps the current choice.
            if (cmbNations.SelectedIndex == -1) cmbNations.SelectedIndex = 0;
            UpdateNationList();
        }

        /// <summary>
        /// Each channel lies in 50..199 (Next's upper bound is exclusive), avoiding very dark and
        /// very light colors.
        /// </summary>
        private Color GetRandomColor()
        {
            Random rnd = new Random();
            return Color.FromArgb(rnd.Next(50, 200), rnd.Next(50, 200), rnd.Next(50, 200));
        }

        private void CmbNations_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The range check guards against -1 and against an index the list does not hold.
            if (cmbNations.SelectedIndex >= 0 && cmbNations.SelectedIndex < initNations.Count)
                currentInitNation = initNations[cmbNations.SelectedIndex];
        }



        private void BtnDeleteNation_Click(object sender, EventArgs e)
        {
            if (currentInitNation == null)
            {
                MessageBox.Show("请先选择一个国家");
                return;
            }
            var result = MessageBox.Show($"确定要删除国家 {currentInitNation.Name} 吗？", "确认删除", MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
            {
                // Player entries are keyed by player id with the nation name as value, so the id
                // is found by a reverse search on the name.
                if (!string.IsNullOrEmpty(currentInitNation.PlayerId) && playerToNation.ContainsValue(currentInitNation.Name))
                {
                    string playerIdToRemove = playerToNation.FirstOrDefault(x => x.Value == currentInitNation.Name).Key;
                    if (playerIdToRemove != null) playerToNation.Remove(playerIdToRemove);
                }
                initNations.Remove(currentInitNation);
                // Items.Remove drops the first item equal to the name, so with duplicate names the
                // list and combo box can stop lining up.
                cmbNations.Items.Remove(currentInitNation.Name);
                // Selection falls back to the first nation, or -1 when none remain.
                cmbNations.SelectedIndex = cmbNations.Items.Count > 0 ? 0 : -1;
                // Set directly because assigning SelectedIndex the value it already has does not
                // raise SelectedIndexChanged, which would leave currentInitNation pointing at the
                // deleted nation.
                currentInitNation = cmbNations.SelectedIndex >= 0 ? initNations[cmbNations.SelectedIndex] : null;
                UpdateMapDisplay();
                UpdateNationList();
            }
        }

        /// <summary>
        /// Writes three header lines (version, start ticks, global time), then one 38-line block
        /// per nation ending in EndNation, then the player map and optional scheduled
        /// modifications; BtnLoad reads the header and each block by position.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter("save.txt"))
                {
                    sw.WriteLine("Version=1");
                    sw.WriteLine($"ServerStartTime={serverStartTime.Ticks}");
                    sw.WriteLine($"GlobalTimePoints={globalTimePoints}"); // 保存全局时间

                    // Saves the running nations dictionary, not initNations, so nations added
                    // before the server starts are saved only once AutoStartServer or a load has
                    // filled the dictionary.
                    foreach (var nation in nations.Values)
                    {
                        sw.WriteLine("Nation=" + nation.Name);
                        sw.WriteLine("Color=" + ColorTranslator.ToHtml(nation.Color));
                        sw.WriteLine("PlayerId=" + (nation.PlayerId ?? ""));
                        // Territory points are "x,y" pairs joined by ';'; an empty list writes an
                        // empty value, which BtnLoad reads as no points.
                        sw.WriteLine("Territory=" + string.Join(";", nation.Territory.Select(p => $"{p.X},{p.Y}")));
                        var s = nation.State;
                        sw.WriteLine($"Population={s.Population}");
                        sw.WriteLine($"MaxPopulation={s.MaxPopulation}");
                        sw.WriteLine($"CurrentTimePoints={s.CurrentTimePoints}");
                        sw.WriteLine($"Morale={s.Morale}");
                        sw.WriteLine($"MilitaryMorale={s.MilitaryMorale}");
                        sw.WriteLine($"Prestige={s.Prestige}");
                        sw.WriteLine($"Power={s.Power}");
                        sw.WriteLine($"CoinCopper={s.CoinCopperAmount}");
                        sw.WriteLine($"CoinAluminum={s.CoinAluminumAmount}");
                        sw.WriteLine($"CoinSilver={s.CoinSilverAmount}");
                        sw.WriteLine($"CivilCopper={s.CivilCopper}");
                        sw.WriteLine($"CivilAluminum={s.CivilAluminum}");
                        sw.WriteLine($"CivilSilver={s.CivilSilver}");
                        sw.WriteLine($"HasCoinMold={s.HasCoinMold}");
                        sw.WriteLine($"CurrentEnemy={s.CurrentEnemy ?? ""}");
                        sw.WriteLine($"SurrenderProgress={s.SurrenderProgress}");
                        sw.WriteLine($"CurrentSeason={s.CurrentSeason}");
                        sw.WriteLine($"Pigs={s.Pigs}");
                        sw.WriteLine($"Cows={s.Cows}");
                        sw.WriteLine($"Dogs={s.Dogs}");
                        sw.WriteLine($"Cats={s.Cats}");
                        sw.WriteLine($"TroopsAvailable={s.TroopsAvailable}");
                        sw.WriteLine($"TroopsSent={s.TroopsSent}");
                        sw.WriteLine($"PayPerTroopPromised={s.PayPerTroopPromised}");
                        sw.WriteLine($"WarDeclarationTime={s.WarDeclarationTime}");
                        sw.WriteLine($"TimeSlotActionsUsed={s.TimeSlotActionsUsed}");
                        sw.WriteLine($"NormalTroops={s.NormalTroops}");
                        sw.WriteLine($"EliteTroops={s.EliteTroops}");
                        sw.WriteLine($"LastEliteBreadTime={s.LastEliteBreadTime}");
                        // Resources, tools and shutdown flags are written as "key:value" pairs
                        // joined by ';', buildings as bare enum names; the enum names are what
                        // Enum.Parse turns back into values.
                        sw.WriteLine("Resources=" + string.Join(";", s.ResourceList.Select(r => $"{r.Type}:{r.Amount}")));
                        sw.WriteLine("Buildings=" + string.Join(";", s.Buildings));
                        sw.WriteLine("Tools=" + string.Join(";", s.Tools.Select(kv => $"{kv.Key}:{kv.Value}")));
                        sw.WriteLine("BuildingShutdown=" + string.Join(";", s.BuildingShutdown.Select(kv => $"{kv.Key}:{kv.Value}")));
                        sw.WriteLine("EndNation");
                    }
                    sw.WriteLine("PlayerToNation=" + string.Join(";", playerToNation.Select(kv => kv.Key + ":" + kv.Value)));
                    // The JSON line is written only when there is something to save; on load its
                    // absence leaves scheduledModifications as it was.
                    if (scheduledModifications.Count > 0)
                    {
                        sw.WriteLine("ScheduledModifications=" + serializer.Serialize(scheduledModifications));
                    }

                }
                MessageBox.Show("游戏已保存");
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads save.txt in the layout BtnSave writes: three positional header lines, then any mix
        /// of nation blocks, a PlayerToNation line and a ScheduledModifications line. Any parse
        /// error lands in the catch and shows a message.
        /// </summary>
        private void BtnLoad_Click(object sender, EventArgs e)
        {
            if (!File.Exists("save.txt")) { MessageBox.Show("无存档"); return; }
            try
            {
                string[] lines = File.ReadAllLines("save.txt");
                int idx = 0;
                // The version value is read but not checked, so the file layout must match the
                // field order written by BtnSave.
                string versionLine = lines[idx++];
                string version = versionLine.Split('=')[1];
                string startTicksLine = lines[idx++];
                // serverStartTime, globalTimePoints and playerToNation change before the nation
                // blocks are parsed, so an exception later leaves them changed while nations and
                // the combo box keep their old contents.
                long startTicks = long.Parse(startTicksLine.Split('=')[1]);
                serverStartTime = new DateTime(startTicks);
                string timeLine = lines[idx++];
                globalTimePoints = double.Parse(timeLine.Split('=')[1]);

                var loadedNations = new Dictionary<string, Nation>();
                playerToNation.Clear();
                while (idx < lines.Length)
                {
                    if (lines[idx].StartsWith("PlayerToNation"))
                    {
                        string playerToNationLine = lines[idx].Substring("PlayerToNation=".Length);
                        if (!string.IsNullOrEmpty(playerToNationLine))
                        {
                            foreach (string item in playerToNationLine.Split(';'))
                            {
                                var parts = item.Split(':');
                                // Entries without exactly one ':' are skipped; a repeated player
                                // id keeps the last nation named.
                                if (parts.Length == 2) playerToNation[parts[0]] = parts[1];
                            }
                        }
                        idx++;
                    }
                    else if (lines[idx].StartsWith("ScheduledModifications"))
                    {
                        string modLine = lines[idx].Substring("ScheduledModifications=".Length);
                        scheduledModifications = serializer.Deserialize<List<ScheduledModification>>(modLine);
                        idx++;
                    }
                    else if (lines[idx] == "Nation=") { idx++; continue; }
                    else
                    {
                        // Any other line is taken as the first line of a nation block, and each
                        // field is read at a fixed offset regardless of its key, so a missing or
                        // extra line shifts every later field.
                        string name = lines[idx++].Split('=')[1];
                        Color color = ColorTranslator.FromHtml(lines[idx++].Split('=')[1]);
                        string playerId = lines[idx++].Split('=')[1];
                        if (playerId == "") playerId = null;
                        string terrLine = lines[idx++].Split('=')[1];
                        List<Point> territory = new List<Point>();
                        if (!string.IsNullOrEmpty(terrLine))
                            foreach (string p in terrLine.Split(';')) { string[] xy = p.Split(','); if (xy.Length == 2) territory.Add(new Point(int.Parse(xy[0]), int.Parse(xy[1]))); }
                        GameState state = new GameState();
                        state.Population = int.Parse(lines[idx++].Split('=')[1]);
                        state.MaxPopulation = int.Parse(lines[idx++].Split('=')[1]);
                        state.CurrentTimePoints = double.Parse(lines[idx++].Split('=')[1]);
                        state.Morale = int.Parse(lines[idx++].Split('=')[1]);
                        state.MilitaryMorale = int.Parse(lines[idx++].Split('=')[1]);
                        state.Prestige = int.Parse(lines[idx++].Split('=')[1]);
                        state.Power = int.Parse(lines[idx++].Split('=')[1]);
                        state.CoinCopperAmount = int.Parse(lines[idx++].Split('=')[1]);
                        state.CoinAluminumAmount = int.Parse(lines[idx++].Split('=')[1]);
                        state.CoinSilverAmount = int.Parse(lines[idx++].Split('=')[1]);
                        state.CivilCopper = int.Parse(lines[idx++].Split('=')[1]);
                        state.CivilAluminum = int.Parse(lines[idx++].Split('=')[1]);
                        state.CivilSilver = int.Parse(lines[idx++].Split('=')[1]);
                        state.HasCoinMold = bool.Parse(lines[idx++].Split('=')[1]);
                        string enemy = lines[idx++].Split('=')[1];
                        state.CurrentEnemy = string.IsNullOrEmpty(enemy) ? null : enemy;
                        state.SurrenderProgress = double.Parse(lines[idx++].Split('=')[1]);
                        state.CurrentSeason = (Season)Enum.Parse(typeof(Season), lines[idx++].Split('=')[1]);
                        state.Pigs = int.Parse(lines[idx++].Split('=')[1]);
                        state.Cows = int.Parse(lines[idx++].Split('=')[1]);
                        state.Dogs = int.Parse(lines[idx++].Split('=')[1]);
                        state.Cats = int.Parse(lines[idx++].Split('=')[1]);
                        state.TroopsAvailable = int.Parse(lines[idx++].Split('=')[1]);
                        state.TroopsSent = int.Parse(lines[idx++].Split('=')[1]);
                        state.PayPerTroopPromised = int.Parse(lines[idx++].Split('=')[1]);
                        state.WarDeclarationTime = double.Parse(lines[idx++].Split('=')[1]);
                        state.TimeSlotActionsUsed = int.Parse(lines[idx++].Split('=')[1]);
                        state.NormalTroops = int.Parse(lines[idx++].Split('=')[1]);
                        state.EliteTroops = int.Parse(lines[idx++].Split('=')[1]);
                        state.LastEliteBreadTime = double.Parse(lines[idx++].Split('=')[1]);
                        string resLine = lines[idx++].Split('=')[1];
                        // The collections of a new GameState are cleared before filling, so only
                        // saved entries remain whatever the constructor puts in them.
                        state.ResourceList.Clear();
                        if (!string.IsNullOrEmpty(resLine))
                            foreach (string r in resLine.Split(';')) { string[] kv = r.Split(':'); if (kv.Length == 2) state.ResourceList.Add(new ResourceEntry { Type = (ResourceType)Enum.Parse(typeof(ResourceType), kv[0]), Amount = int.Parse(kv[1]) }); }
                        string bldLine = lines[idx++].Split('=')[1];
                        state.Buildings.Clear();
                        if (!string.IsNullOrEmpty(bldLine))
                            foreach (string b in bldLine.Split(';')) if (!string.IsNullOrEmpty(b)) state.Buildings.Add((BuildingType)Enum.Parse(typeof(BuildingType), b));
                        string toolLine = lines[idx++].Split('=')[1];
                        state.Tools.Clear();
                        if (!string.IsNullOrEmpty(toolLine))
                            foreach (string t in toolLine.Split(';')) { string[] kv = t.Split(':'); if (kv.Length == 2) state.Tools[(ToolType)Enum.Parse(typeof(ToolType), kv[0])] = int.Parse(kv[1]); }
                        string shutdownLine = lines[idx++].Split('=')[1];
                        state.BuildingShutdown.Clear();
                        if (!string.IsNullOrEmpty(shutdownLine))
                        {
                            // RemoveEmptyEntries drops empty pieces, such as those from a trailing
                            // ';'.
                            string[] parts = shutdownLine.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string part in parts)
                            {
                                var kv = part.Split(':');
                                if (kv.Length == 2)
                                {
                                    BuildingType btype = (BuildingType)Enum.Parse(typeof(BuildingType), kv[0]);
                                    bool shutdown = bool.Parse(kv[1]);
                                    state.BuildingShutdown[btype] = shutdown;
                                }
                            }
                        }
                        // Steps over the EndNation line without checking its text.
                        idx++;
                        var nation = new Nation { Name = name, Color = color, PlayerId = playerId, Territory = territory, State = state };
                        // A repeated nation name replaces the earlier block.
                        loadedNations[name] = nation;
                    }
                }
                // Both collections are replaced only after every block parsed, so nations and
                // initNations hold the same Nation objects.
                nations = loadedNations;
                initNations = nations.Values.ToList();
                cmbNations.Items.Clear();
                // Refilled in initNations order to keep combo indexes matching list indexes.
                foreach (var n in initNations) cmbNations.Items.Add(n.Name);
                if (cmbNations.Items.Count > 0) cmbNations.SelectedIndex = 0;
                else currentInitNation = null;
                UpdateMapDisplay();
                UpdateNationList();
                lblInitStatus.Text = "存档已加载";
                MessageBox.Show("游戏已加载");
            }
            catch (Exception ex) { MessageBox.Show("加载失败: " + ex.Message); }
        }

        /// <summary>
        /// Opens the company dialog modally for the nation selected in lbNations.
        /// </summary>
        private void BtnCompanyManage_Click(object sender, EventArgs e)
        {
            if (lbNations.SelectedIndex < 0)
            {
                MessageBox.Show("请先选择一个国家");
                return;
            }
            // 获取选中的国家名（去掉后缀）
            string selectedText = lbNations.SelectedItem.ToString();
            // The key is the text before the first space of the list entry; if it is not found in
            // nations, nothing happens.
            string nationName = selectedText.Split(' ')[0];

            if (nations.ContainsKey(nationName))
            {
                Nation nation = nations[nationName];
                CompanyManagementForm form = new CompanyManagementForm(nation);
                form.ShowDialog(this);
            }
        }

        private void LbNations_DoubleClick(object sender, EventArgs e)
        {
            if (lbNations.SelectedIndex < 0) return;
            string selectedText = lbNations.SelectedItem.ToString();
            string nationName = selectedText.Split(' ')[0];
            if (nations.ContainsKey(nationName))
            {
                Nation nation = nations[nationName];
                // Shown modally, so the list refresh below runs only after the dialog closes and
                // picks up any edits.
                NationEditForm form = new NationEditForm(nation);
                form.ShowDialog(this);
                UpdateNationList(); // 刷新显示
            }
        }

        /// <summary>
        /// Starts the server once: builds the nations dictionary from initNations, saves the drawn
        /// map, opens the HTTP listener and starts the game timer and request loop.
        /// </summary>
        private void AutoStartServer()
        {
            // This first check only logs the repeat; the check inside the lock stops two callers
            // that both passed it.
            if (serverStarted)
            {
                AppendLog("服务器已经启动，无需重复启动");
                return;
            }
            if (initNations.Count == 0)
            {
                MessageBox.Show("请先创建至少一个国家");
                return;
            }
            lock (lockObj)
            {
                if (serverStarted) return;
                nations = new Dictionary<string, Nation>();
                // Keyed by name, so with duplicate names the later nation wins and the earlier one
                // is not served.
                foreach (var n in initNations) nations[n.Name] = n;
                // Player assignments restart empty each time the server starts.
                playerToNation.Clear();

                // Bakes the stroke into originalMap and writes it to map.png, then drops the
                // overlay so later drawing starts on a new layer.
                if (drawOverlay != null)
                {
                    using (Graphics g = Graphics.FromImage(originalMap))
                    {
                        g.DrawImage(drawOverlay, 0, 0);
                    }
                    originalMap.Save("map.png", System.Drawing.Imaging.ImageFormat.Png);
                    drawOverlay.Dispose();
                    drawOverlay = null;
                }

                lblInitStatus.Text = "服务器已启动，等待玩家连接...";
                AppendLog("服务器启动中...");
                string[] prefixes = new string[] { "http://127.0.0.1:8080/gameapi/" };
                listener = new HttpListener();
                foreach (string p in prefixes) listener.Prefixes.Add(p);
                // If Start throws, the method returns with serverStarted still false, so it can be
                // tried again; the dictionary rebuild and map save above have already happened.
                try
                {
                    listener.Start();
                    AppendLog("HttpListener 已启动，监听端口 8080");
                    serverStarted = true;
                    // Marks auto-start as done and disposes its wait timer so the start is not
                    // attempted again.
                    _autoStartExecuted = true;
                    // 停止精确等待定时器
                    if (_preciseAutoStartTimer != null)
                    {
                        _preciseAutoStartTimer.Dispose();
                        _preciseAutoStartTimer = null;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"启动HTTP监听失败: {ex.Message}");
                    AppendLog($"启动失败: {ex.Message}");
                    return;
                }
                // Start time is set only after the listener starts; UpdateGameTime then runs at
                // once and every 1000 ms.
                serverStartTime = DateTime.UtcNow;
                gameTimer = new System.Threading.Timer(UpdateGameTime, null, 0, 1000);
                // The loop blocks in GetContext on a pool thread and hands each request to
                // ProcessRequest on another, so a slow request does not hold up new ones.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    while (true)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(ProcessRequest, ctx);
                    }
                });
            }
        }

        private void BtnManualStart_Click(object sender, EventArgs e)
        {
            AutoStartServer();
        }

        /// <summary>
        /// Safe to call from pool threads: off the UI thread it calls itself through Invoke, which
        /// waits until the UI thread has appended the line.
        /// </summary>
        private void AppendLog(string message)
        {
            if (txtLog.InvokeRequired)
            {
                txtLog.Invoke(new Action<string>(AppendLog), message);
            }
            else
            {
                // The timestamp uses local clock time, not game time.
                txtLog.AppendText($"{DateTime.Now:HH:mm:ss} {message}\r\n");
            }
        }

        // 将累计时间点转换为游戏日期：每4时间点 = 1天，每时间点 = 6小时，按公历（含闰年）计算年月日
        internal static DateTime GetGameDateTimeFromPoints(double points)
        {
            // Fractions of a point are dropped. Example: 250 points give 62 days and hour
            // (250%4)*6=12; year 1 has 365 days, so 31 go to January and 28 to February, leaving
            // 3, and the date is 0001-03-04 12:00.
            int totalPoints = (int)points;
            int totalDays = totalPoints / 4;
            // The % binds before *, so the hour is 0, 6, 12 or 18.
            int hour = totalPoints % 4 * 6;
            int year = 1;
            int month = 1;
            int day = 1;
            int[] daysInMonth = new int[] { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
            int remainingDays = totalDays;
            // Whole years are removed first; once fewer days than a year remain, the month loop
            // always breaks within twelve months, so month stays in 1..12.
            while (remainingDays > 0)
            {
                // Negative points skip this loop; a remainder such as -1 gives hour -6, which the
                // DateTime constructor rejects, as it does any year past 9999.
                int daysInYear = IsLeapYear(year) ? 366 : 365;
                if (remainingDays >= daysInYear)
                {
                    remainingDays -= daysInYear;
                    year++;
                }
                else
                {
                    for (int m = 1; m <= 12; m++)
                    {
                        int monthDays = daysInMonth[m - 1];
                        if (m == 2 && IsLeapYear(year)) monthDays = 29;
                        if (remainingDays >= monthDays)
                        {
                            remainingDays -= monthDays;
                            month++;
                        }
                        else
                        {
                            day += remainingDays;
                            remainingDays = 0;
                            break;
                        }
                    }
                }
            }
            return new DateTime(year, month, day, hour, 0, 0);
        }

        private static bool IsLeapYear(int year)
        {
            // Gregorian rule: 1900 is not a leap year, 2000 is.
            return (year % 4 == 0 && year % 100 != 0) || year % 400 == 0;
        }

        /// <summary>
        /// Applies monthly personal tax and yearly corporate tax and dividends when a time step
        /// moves the calendar across a boundary.
        /// </summary>
        private void CheckAutoTaxAndDividend(GameState state, double oldTime, double newTime)
        {
            // 旧时间与新时间对应的日期（只算一次）
            DateTime oldDate = GetGameDateTimeFromPoints(oldTime);
            // Each date is converted once and reused by both checks below.
            DateTime newDate = GetGameDateTimeFromPoints(newTime);

            // 月初交个人所得税：当新日期进入新月时触发
            if (oldDate.Month != newDate.Month || oldDate.Year != newDate.Year)
            {
                // 如果新日期是月份的第1天，则月份已过
                if (newDate.Day == 1)
                {
                    // Runs only when the step lands exactly on day 1; a step that skips past the
                    // first of a month, or across several months, collects nothing or once.
                    CollectPersonalTax(state);
                }
            }

            // 年初交企业所得税和分红：当新日期进入新年（且是1月1日）时触发
            if (oldDate.Year != newDate.Year)
            {
                // On January 1 both checks pass, so personal tax is collected before corporate tax
                // and dividends.
                if (newDate.Month == 1 && newDate.Day == 1)
                {
                    PayCorporateTaxAndDividends(state);
                }
            }
        }
    }
}
