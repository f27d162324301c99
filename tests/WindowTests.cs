/*
 * Drives the server window through its event handlers and checks the game state, map data and HTTP
 * replies that result. The areas covered are map loading, nations, territory by click and by drag,
 * the editors, companies, players, scheduled changes, messages and map reloads. Most tests build a
 * Harness, which reads private fields by name through Get and runs handlers through Call or Click.
 * Dialogs.Run wraps a call that opens modal windows, gives each window to one handler in turn, and
 * returns the message texts shown. The two midnight tests instead launch the real program under
 * faketime, steer it with xdotool and poll the HTTP API until the server answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using CivilizationServer.Shared;
using Xunit;

namespace CivilizationServer.Tests
{
    /// <summary>
    /// The harness maps used here have land only in rows 40 to 179, with sea around it. With
    /// borders, a vertical line at column 108 across those rows splits the land in two. The region
    /// and polygon tests at the end work these figures out.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Coordinates are given in map pixels and multiplied by 4 here. The assertions after each
        /// call read Mouse(50, 100) as map pixel (50, 100).
        /// </summary>
        static MouseEventArgs Mouse(int x, int y) => new MouseEventArgs(MouseButtons.Left, 1, x * 4, y * 4, 0);

        [Fact]
        public void Job01_FirstStartInAnEmptyFolderGeneratesMapWithItsSea()
        {
            // withMap: false leaves the folder without map.png, so start-up has to generate a map,
            // write it to disk and analyse it.
            using (var h = new Harness(withMap: false))
            {
                // The generated map is kept in memory as originalMap and is also written to
                // map.png in the working folder.
                var map = h.Get<Bitmap>("originalMap");
                Assert.True(File.Exists("map.png"));
                // 2699 is the generated map's width, while the harness folder maps are 216 wide,
                // so the width tells which map is loaded.
                Assert.Equal(2699, map.Width);
                var regionMap = h.Get<int[,]>("regionMap");
                // The generator's sea colour counts as sea, its land as land.
                int sea = 0;
                // Samples every 50th pixel both ways. Each sea-coloured sample must lie outside
                // every region (-1) and each other sample must be in region 0, so the generated
                // land forms a single region.
                for (int x = 0; x < map.Width; x += 50)
                    for (int y = 0; y < map.Height; y += 50)
                        if (map.GetPixel(x, y).ToArgb() == Harness.Sea.ToArgb()) { Assert.Equal(-1, regionMap[x, y]); sea++; }
                        else Assert.Equal(0, regionMap[x, y]);
                // Makes sure the sea branch above was reached at least once, rather than the map
                // being all land.
                Assert.True(sea > 0);
            }
        }

        [Fact]
        public void Job01_StartLoadsTheFoldersMap()
        {
            // The default harness loads a 216-wide map without border lines, so no closed
            // boundaries are found.
            using (var h = new Harness())
            {
                Assert.Equal(216, h.Get<Bitmap>("originalMap").Width);
                Assert.False(h.Get<bool>("hasClosedBoundaries"));

                // A map.png that cannot be read is kept; the generated map stays in memory.
                File.WriteAllText("map.png", "not a png");
                // Reloads in place. Afterwards the file's text is compared to show that the failed
                // read neither replaced nor removed it.
                h.Call("LoadMapAndNations");
                // Falling back means the 2699-wide generated map replaced the 216-wide one loaded
                // before.
                Assert.Equal(2699, h.Get<Bitmap>("originalMap").Width);
                Assert.Equal("not a png", File.ReadAllText("map.png"));
            }
        }

        [Fact]
        public void Job02_NewSelectAndDeleteNations()
        {
            using (var h = new Harness())
            {
                // NewNation creates the nation and returns it. The two dialog runs below use the
                // real button instead.
                h.NewNation("甲国");
                // OK with an empty name and Cancel must both leave the list unchanged, as the
                // final two-name assertion shows.
                Dialogs.Run(() => h.Click("BtnNewNation_Click"), Dialogs.Press("OK", ""));
                Dialogs.Run(() => h.Click("BtnNewNation_Click"), Dialogs.Press("Cancel"));
                h.NewNation("乙国");
                Assert.Equal(new[] { "甲国", "乙国" }, h.InitNations.Select(n => n.Name));
                // A fresh nation's row shows zero territory, idle, and zero copper, aluminium and
                // silver in both the national and civil columns.
                Assert.Equal("甲国 领土:0 空闲 国家币:铜0铝0银0 民间:铜0铝0银0", h.NationList[0]);

                // Selecting the second entry makes 乙国 the target of the delete button.
                h.Get<ComboBox>("cmbNations").SelectedIndex = 1;
                // Answering No to the confirmation keeps both nations.
                Dialogs.Run(() => h.Click("BtnDeleteNation_Click"), Dialogs.Press("No"));
                Assert.Equal(2, h.InitNations.Count);
                // Run returns the message texts in the order shown. Exactly one confirmation is
                // expected, and it names the selected nation.
                var asked = Dialogs.Run(() => h.Click("BtnDeleteNation_Click"), Dialogs.Press("Yes"));
                Assert.Equal("确定要删除国家 乙国 吗？", asked.Single());
                Assert.Equal(new[] { "甲国" }, h.InitNations.Select(n => n.Name));
                Assert.Single(h.NationList);
            }
        }

        [Fact]
        public void Job03_ClickGivesTheRegionAndRefusesTheSea()
        {
            // The bordered map has two closed regions, which hasClosedBoundaries reports next.
            using (var h = new Harness(borders: true))
            {
                Assert.True(h.Get<bool>("hasClosedBoundaries"));
                var first = h.NewNation("甲国");
                var second = h.NewNation("乙国");
                // A click hands the first nation the whole region under map pixel (50, 100).
                h.Call("MapPictureBox_MouseClick", null, Mouse(50, 100));
                // Looks the region up through regionMap, so the count check compares against
                // exactly the region clicked.
                var left = h.Get<List<Point>[]>("regionPixels")[h.Get<int[,]>("regionMap")[50, 100]];
                Assert.Equal(left.Count, first.Territory.Count);
                Assert.Contains(new Point(10, 170), first.Territory);
                // The left region lies at x ≤ 108 and y ≥ 40, that is left of the border line and
                // below the sea. (10, 170) sits well inside it.
                Assert.DoesNotContain(first.Territory, p => p.X > 108 || p.Y < 40);

                // Row 10 is sea, so the click only raises the message and the territory stays as
                // it was.
                Assert.Equal(new[] { "点击了海洋，不能分配" }, Dialogs.Run(() => h.Call("MapPictureBox_MouseClick", null, Mouse(50, 10))));
                Assert.Equal(left.Count, first.Territory.Count);

                // Another nation clicking the same region takes it over.
                h.Get<ComboBox>("cmbNations").SelectedIndex = 1;
                // (60, 120) lies in the same left region as (50, 100). The whole region moves: the
                // first nation ends with none and the second with all of it.
                h.Call("MapPictureBox_MouseClick", null, Mouse(60, 120));
                Assert.Empty(first.Territory);
                Assert.Equal(left.Count, second.Territory.Count);
            }
        }

        [Fact]
        public void Job04_DragGivesTheLandInsideThePath()
        {
            using (var h = new Harness())
            {
                var nation = h.NewNation("甲国");
                // A square from (20, 20) to (60, 60) in map pixels. Its upper half lies in the sea
                // above row 40.
                var path = new[] { Mouse(20, 20), Mouse(60, 20), Mouse(60, 60), Mouse(20, 60) };
                var box = h.Get<PictureBox>("mapPictureBox");
                var strokes = new List<Image>();
                h.Call("MapPictureBox_MouseDown", null, path[0]);
                // Keeps each preview image the picture box shows after a move, so its release can
                // be checked afterwards.
                foreach (var p in path.Skip(1)) { h.Call("MapPictureBox_MouseMove", null, p); strokes.Add(box.Image); }
                // Mouse-up at the last corner closes the path and fills it.
                h.Call("MapPictureBox_MouseUp", null, path[3]);
                // Each stroke picture is released once the next one replaces it.
                Assert.Throws<ArgumentException>(() => strokes[0].Width);
                // (40, 50) is inside the square and on land, while (70, 50) lies to its right. No
                // pixel above row 40 is taken, because the sea part of the square is not given
                // out.
                Assert.Contains(new Point(40, 50), nation.Territory);
                Assert.DoesNotContain(new Point(70, 50), nation.Territory);
                Assert.DoesNotContain(nation.Territory, p => p.Y < 40);
                // Remembered so the short drag below can be shown to add nothing.
                int taken = nation.Territory.Count;

                // Fewer than three points change nothing.
                h.Call("MapPictureBox_MouseDown", null, Mouse(100, 100));
                h.Call("MapPictureBox_MouseMove", null, Mouse(150, 150));
                h.Call("MapPictureBox_MouseUp", null, Mouse(150, 150));
                Assert.Equal(taken, nation.Territory.Count);
            }
        }

        [Fact]
        public void Job05_EditModeShowsAndHidesTheColours()
        {
            using (var h = new Harness(borders: true))
            {
                var nation = h.NewNation("甲国");
                // Gives the nation the left region, so pixel (50, 100) has a colour to toggle.
                h.Call("MapPictureBox_MouseClick", null, Mouse(50, 100));
                var box = h.Get<PictureBox>("mapPictureBox");
                var check = h.Get<CheckBox>("chkEditMode");
                // With edit mode on, the shown image paints territory in the nation's colour.
                Assert.Equal(nation.Color.ToArgb(), ((Bitmap)box.Image).GetPixel(50, 100).ToArgb());
                // Changing Checked alone redraws the map. Nothing else is called before the pixel
                // is read again, and it must show the plain land colour.
                check.Checked = false;
                Assert.Equal(Harness.Land.ToArgb(), ((Bitmap)box.Image).GetPixel(50, 100).ToArgb());
                check.Checked = true;
                Assert.Equal(nation.Color.ToArgb(), ((Bitmap)box.Image).GetPixel(50, 100).ToArgb());
            }
        }

        [Fact]
        public void Job06_ManualStartNeedsANationThenServes()
        {
            using (var h = new Harness())
            {
                // With no nation the manual start only shows a message and leaves serverStarted
                // false.
                Assert.Equal(new[] { "请先创建至少一个国家" }, Dialogs.Run(() => h.Click("BtnManualStart_Click")));
                Assert.False(h.Get<bool>("serverStarted"));
                // Start creates the named nations and starts the server. After that the game timer
                // exists and the HTTP API answers.
                h.Start("甲国");
                Assert.NotNull(h.Get<System.Threading.Timer>("gameTimer"));
                // The nations endpoint returns JSON that holds each nation's name.
                Assert.Contains("\"name\":\"甲国\"", Harness.Http("GET", "nations"));
            }
        }

        [Fact]
        public void Job07_ServerStartsByItselfAtMidnight()
        {
            // The program itself, on a clock that reaches 00:00 UTC thirty seconds in, driven as a game master would.
            using (var program = Launch("23:59:30"))
            {
                try
                {
                    // Waits up to 30 s, in 0.5 s steps, for the window with this exact title.
                    string window = null;
                    for (int i = 0; i < 60 && window == null; i++) { Thread.Sleep(500); window = Window("国家争霸赛 服务器端"); }
                    // Gives the start-up message box time to appear before Return dismisses it.
                    Thread.Sleep(2000);
                    Xdotool("key Return");                        // 请先创建至少一个国家, from the start-up attempt
                    Thread.Sleep(1000);
                    Xdotool($"mousemove --window {window} 934 25 click 1");   // 新建国家
                    // The pause lets the name input box open before Return accepts its default.
                    Thread.Sleep(2000);
                    Xdotool("key Return");                        // InputBox: the default name 国家1
                    // Before 00:00 the server is not running yet, so the request fails.
                    Assert.Throws<WebException>(() => Harness.Http("GET", "nations"));
                    string nations = null;
                    // Polls once a second for up to 60 s. The clock crosses midnight about 30 s
                    // after launch, and the server must then start with the nation just created.
                    for (int i = 0; i < 60 && nations == null; i++)
                    {
                        Thread.Sleep(1000);
                        try { nations = Harness.Http("GET", "nations"); } catch (WebException) { }
                    }
                    Assert.Contains("\"name\":\"国家1\"", nations);
                }
                finally { Stop(program); }
            }
        }

        [Fact]
        public void Job07_StartedInTheMidnightMinuteKeepsRunning()
        {
            // The 60-second check's first tick falls in 00:00 and must wait for the window.
            using (var program = Launch("00:00:05"))
            {
                try
                {
                    string window = null;
                    // Stops waiting early if the program exits, which is the failure this test
                    // looks for.
                    for (int i = 0; i < 60 && window == null && !program.HasExited; i++) { Thread.Sleep(500); window = Window("国家争霸赛 服务器端"); }
                    // Three more seconds in which an exit during the midnight minute would show up
                    // in HasExited.
                    Thread.Sleep(3000);
                    Assert.NotNull(window);
                    Assert.False(program.HasExited);
                }
                finally { Stop(program); }
            }
        }

        /// <summary>Starts the program in a folder with a map, on a clock that begins today at the given UTC time.</summary>
        static Process Launch(string time)
        {
            // A unique temporary folder for each launch, so the map.png and saved files of one run
            // cannot reach another.
            string dir = Path.Combine(Path.GetTempPath(), "civ-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Writes the harness map without borders as the program's map.png.
            using (var map = Harness.Map(false)) map.Save(Path.Combine(dir, "map.png"));
            // faketime's '@' form starts the fake clock at today's date and the given time, then
            // lets it run on. mono runs the assembly that holds ServerForm.
            var start = new ProcessStartInfo("faketime", $"-f \"@{DateTime.UtcNow:yyyy-MM-dd} {time}\" mono \"{typeof(ServerForm).Assembly.Location}\"")
            { WorkingDirectory = dir, UseShellExecute = false };
            // With TZ set to UTC, local time equals the faked UTC time, so the midnight the
            // program sees is 00:00 UTC.
            start.EnvironmentVariables["TZ"] = "UTC";
            // Keeps the monotonic clock real, so only wall-clock time is faked.
            start.EnvironmentVariables["FAKETIME_DONT_FAKE_MONOTONIC"] = "1";
            return Process.Start(start);
        }

        static void Stop(Process program)
        {
            if (!program.HasExited) program.Kill();   // faketime itself; the program runs in a child of it
            // Kills the mono child by matching its command line, which contains the assembly path,
            // and waits for pkill to finish.
            Process.Start("pkill", $"-f \"{typeof(ServerForm).Assembly.Location}\"").WaitForExit();
        }

        [Fact]
        public void Job08_SaveThenLoadInANewProgram()
        {
            using (var h = new Harness())
            {
                h.Start("甲国", "乙国");
                // Register attaches a new player to 甲国 and returns the player id, which has to
                // survive the save.
                string player = h.Register("甲国");
                var s = h.Nations["甲国"].State;
                // Two arbitrary points are added directly, so their order can be checked after
                // loading.
                h.Nations["甲国"].Territory.AddRange(new[] { new Point(1, 2), new Point(3, 4) });
                // Each value differs from a new nation's defaults: coins, troops, a flag and the
                // season, followed by a building, a tool count, a shutdown flag and a resource
                // amount.
                s.CoinCopperAmount = 12; s.EliteTroops = 3; s.HasCoinMold = true; s.CurrentSeason = Season.Winter;
                s.Buildings.Add(BuildingType.Sawmill); s.Tools[ToolType.StoneAxe] = 2; s.BuildingShutdown[BuildingType.Sawmill] = true;
                Harness.Give(s, (ResourceType.Iron, 7));
                var mods = h.Get<List<ScheduledModification>>("scheduledModifications");
                // One modification has resource changes, including a negative one, and the other
                // has only a coin change. This sends both a filled and a null ResourceChanges
                // through the save.
                mods.Add(new ScheduledModification { NationName = "甲国", Description = "补给", TargetTimePoints = 50, ResourceChanges = new Dictionary<ResourceType, int> { { ResourceType.Wood, 5 }, { ResourceType.Iron, -2 } } });
                mods.Add(new ScheduledModification { NationName = "乙国", Description = "赏钱", TargetTimePoints = 60, CoinSilverChange = 3 });
                Assert.Equal(new[] { "游戏已保存" }, Dialogs.Run(() => h.Click("BtnSave_Click")));

                // A second harness starts the window afresh, with nothing of the first one's state
                // in memory.
                using (var next = new Harness())
                {
                    // Copies the first program's save.txt to the relative path that the second one
                    // loads from.
                    File.Copy(Path.Combine(h.Dir, "save.txt"), "save.txt");
                    Assert.Equal(new[] { "游戏已加载" }, Dialogs.Run(() => next.Click("BtnLoad_Click")));
                    var loaded = next.Nations["甲国"];
                    // Territory comes back in the saved order.
                    Assert.Equal(new[] { new Point(1, 2), new Point(3, 4) }, loaded.Territory);
                    Assert.Equal(player, loaded.PlayerId);
                    // Loading also restores playerToNation, keyed by the same player id.
                    Assert.Equal("甲国", next.Get<Dictionary<string, string>>("playerToNation")[player]);
                    Assert.Equal(new object[] { 12, 3, true, Season.Winter, 7, 2, true }, new object[] { loaded.State.CoinCopperAmount, loaded.State.EliteTroops,
                        loaded.State.HasCoinMold, loaded.State.CurrentSeason, loaded.State.Resources[ResourceType.Iron], loaded.State.Tools[ToolType.StoneAxe], loaded.State.BuildingShutdown[BuildingType.Sawmill] });
                    Assert.Equal(BuildingType.Sawmill, loaded.State.Buildings.Single());
                    var loadedMods = next.Get<List<ScheduledModification>>("scheduledModifications");
                    Assert.Equal(new[] { "补给", "赏钱" }, loadedMods.Select(m => m.Description));
                    // xUnit compares dictionaries by their entries, so both the positive and the
                    // negative change must survive.
                    Assert.Equal(mods[0].ResourceChanges, loadedMods[0].ResourceChanges);
                    Assert.Equal(50, loadedMods[0].TargetTimePoints);
                    // A modification saved without resource changes loads with ResourceChanges
                    // still null, not as an empty dictionary.
                    Assert.Null(loadedMods[1].ResourceChanges);
                    Assert.Equal(3, loadedMods[1].CoinSilverChange);
                    // The window's nation list is filled from the loaded nations.
                    Assert.Equal(2, next.NationList.Count);
                }
            }
        }

        [Fact]
        public void Job09_NationEditorAndResourceEditor()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                var state = h.Nations["甲国"].State;
                state.CoinCopperAmount = 2000000;   // past a million after dividends
                state.CivilCopper = -5;             // below zero after a loss-making dividend
                Form editor = null;
                // Selecting the row first gives the double-click handler a nation to open.
                h.Get<ListBox>("lbNations").SelectedIndex = 0;
                // The handlers after the action each receive the next modal form to open. The
                // nation editor comes first, then the resource editor opened from it.
                Dialogs.Run(() => h.Click("LbNations_DoubleClick"),
                    f => Dialogs.Later(editor = f, () =>
                    {
                        // The resource editor is modal, so this click returns only after the
                        // second handler has filled in and saved it. Morale and silver are set
                        // after that.
                        Dialogs.Button(f, "编辑资源").PerformClick();
                        Harness.Get<NumericUpDown>(f, "nudMorale").Value = 55;
                        Harness.Get<NumericUpDown>(f, "nudCoinSilver").Value = 9;
                        // Saving the nation editor writes morale and silver back to the state.
                        Dialogs.Button(f, "保存").PerformClick();
                    }),
                    f =>
                    {
                        // Grid rows follow the ResourceType order, so the enum value is the row
                        // index. Column 1 holds the amount.
                        Harness.Get<DataGridView>(f, "dgvResources").Rows[(int)ResourceType.Iron].Cells[1].Value = 7;
                        Dialogs.Later(f, Dialogs.Button(f, "保存").PerformClick);
                    });
                Assert.Equal(new object[] { 55, 9, 7 }, new object[] { state.Morale, state.CoinSilverAmount, state.Resources[ResourceType.Iron] });
                // Saving the nation editor must keep the copper amounts it was not asked to
                // change, however large or negative.
                Assert.Equal(new[] { 2000000, -5 }, new[] { state.CoinCopperAmount, state.CivilCopper });
                // After the resource editor closes, the nation editor's resource list shows just
                // the iron set above.
                Assert.Equal(new[] { "铁: 7" }, Harness.Get<ListBox>(editor, "lbResources").Items.Cast<string>());
                Assert.Contains("银9", h.NationList[0]);

                // Closed any other way, the resource editor changes nothing.
                var resources = new ResourceEditForm(h.Nations["甲国"]);
                Harness.Get<DataGridView>(resources, "dgvResources").Rows[(int)ResourceType.Iron].Cells[1].Value = 1;
                Dialogs.Button(resources, "取消").PerformClick();
                Assert.Equal(7, state.Resources[ResourceType.Iron]);
            }
        }

        [Fact]
        public void Job10_CompaniesAndTheirDividend()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                var state = h.Nations["甲国"].State;
                // Corporate tax is 10%, and the personal tax of 20% is charged on income.
                state.CorporateTaxSettings.LinearRate = 0.1;
                state.PersonalTaxSettings.TaxOnIncome = true;
                state.PersonalTaxSettings.LinearRate = 0.2;
                h.Get<ListBox>("lbNations").SelectedIndex = 0;
                var shown = Dialogs.Run(() => h.Click("BtnCompanyManage_Click"),
                    f => Dialogs.Later(f, () =>
                    {
                        var name = Harness.Get<TextBox>(f, "txtCompanyName");
                        var profit = Harness.Get<NumericUpDown>(f, "nudProfit");
                        var list = Harness.Get<ListBox>(f, "lbCompanies");
                        // The second company is added with the profit still at 500, so only its
                        // name tells it apart.
                        name.Text = "钢铁公司"; profit.Value = 500;
                        Dialogs.Button(f, "添加").PerformClick();
                        name.Text = "临时公司";
                        Dialogs.Button(f, "添加").PerformClick();
                        // With the first company selected, 修改 raises its profit to 1000 before the
                        // dividend is paid from it.
                        list.SelectedIndex = 0;
                        profit.Value = 1000;
                        Dialogs.Button(f, "修改").PerformClick();
                        list.SelectedIndex = 0;
                        Dialogs.Button(f, "分红").PerformClick();
                        list.SelectedIndex = 1;
                        // Index 1 is the temporary company, so deleting it leaves 钢铁公司 alone.
                        Dialogs.Button(f, "删除").PerformClick();
                        f.Close();
                    }),
                    Dialogs.Press("OK"));
                // The dividend is 90% of the profit after the corporate tax: 810.
                Assert.Equal("分红完成\n公司税: 100.00\n个人税: 162.00\n民间获得: 648.00", shown[1]);
                var company = state.Companies.Single();
                // The amount kept back, 900 − 810 = 90, stays with the company as undistributed
                // profit.
                Assert.Equal(new object[] { "钢铁公司", 1000.0, 90.0, "甲国" }, new object[] { company.Name, company.MonthlyProfit, company.UndistributedProfit, company.OwnerNation });
                // Both taxes go to the nation's copper coins: 100 + 162 = 262.
                Assert.Equal(262, state.CoinCopperAmount);
                Assert.Equal(648, state.CivilCopper);
            }
        }

        [Fact]
        public void Job11_PlayerListAndKick()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                string player = h.Register("甲国");
                List<string> listed = null;
                int left = -1;
                Dialogs.Run(() => h.Click("BtnPlayerManage_Click"), f => Dialogs.Later(f, () =>
                {
                    var players = Harness.Get<ListBox>(f, "lbPlayers");
                    // Copies the list text while the form is open, before the kick empties it.
                    listed = players.Items.Cast<string>().ToList();
                    players.SelectedIndex = 0;
                    Dialogs.Button(f, "踢出玩家").PerformClick();
                    // The count read right after the kick shows that the form refreshed its list.
                    left = players.Items.Count;
                    f.Close();
                }));
                Assert.Equal(new[] { $"玩家 {player} -> 国家 甲国" }, listed);
                Assert.Equal(0, left);
                // Kicking frees the nation: no player id remains and the API reports it as not
                // occupied.
                Assert.Null(h.Nations["甲国"].PlayerId);
                Assert.Contains("\"occupied\":false", Harness.Http("GET", "nations"));
            }
        }

        [Fact]
        public void Job12_ScheduledModificationsEditedThenAppliedWhenDue()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                Dialogs.Run(() => h.Click("BtnScheduled_Click"), f => Dialogs.Later(f, () =>
                {
                    var list = Harness.Get<ListBox>(f, "lbScheduled");
                    var desc = Harness.Get<TextBox>(f, "txtDesc");
                    // Due at time point 1000, the value the clock runs below are checked against.
                    Harness.Get<NumericUpDown>(f, "nudTime").Value = 1000;
                    desc.Text = "补给";
                    var grid = Harness.Get<DataGridView>(f, "dgvResources");
                    // Rows are given as display name and amount. 铁 is iron and 木材 is wood, as the
                    // resource assertions at the end read them.
                    grid.Rows.Add("铁", 5);
                    grid.Rows.Add("木材", 4);
                    Harness.Get<NumericUpDown>(f, "nudCoinCu").Value = 10;
                    // The first add carries the whole form: description, two resource rows and 10
                    // copper coins.
                    Dialogs.Button(f, "添加").PerformClick();
                    desc.Text = "作废";
                    // The second add reuses the same fields under a new description, and it is
                    // deleted again below.
                    Dialogs.Button(f, "添加").PerformClick();
                    list.SelectedIndex = 0;
                    desc.Text = "补给(改)";
                    // The edit changes only the text of entry 0. Its resources and coins stay, as
                    // the amounts applied later show.
                    Dialogs.Button(f, "修改").PerformClick();
                    list.SelectedIndex = 1;
                    Dialogs.Button(f, "删除").PerformClick();
                    f.Close();
                }));
                var mods = h.Get<List<ScheduledModification>>("scheduledModifications");
                Assert.Equal("补给(改)", mods.Single().Description);

                var state = h.Nations["甲国"].State;
                // At 999 the modification is not yet due and stays in the list.
                lock (h.Get<object>("lockObj")) h.RunClockTo(999);
                Assert.Single(mods);
                // Reaching exactly 1000 applies it and removes it from the list.
                lock (h.Get<object>("lockObj")) h.RunClockTo(1000);
                Assert.Empty(mods);
                Assert.Equal(new[] { 5, 4, 10 }, new[] { state.Resources[ResourceType.Iron], state.Resources[ResourceType.Wood], state.CoinCopperAmount });
            }
        }

        [Fact]
        public void Job13_PublishedMessageIsServed()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                // OK with the text 明日开战 publishes it.
                Dialogs.Run(() => h.Click("BtnPublishMessage_Click"), Dialogs.Press("OK", "明日开战"));
                // The message endpoint returns a JSON array of strings, read here with the newest
                // entry last.
                var messages = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<List<string>>(Harness.Http("GET", "message"));
                // The entry has a bracketed prefix before the published text.
                Assert.EndsWith("] 明日开战", messages.Last());
            }
        }

        [Fact]
        public void Job14_ReplacedMapIsReloadedAndPushed()
        {
            using (var h = new Harness())
            {
                h.Start("甲国");
                // Reading Handle makes the form create its window handle, which is needed before
                // work can be posted to the window's thread.
                var handle = h.Form.Handle;
                // The map that the window shows stays whole until the window itself has swapped it.
                var shown = h.Get<PictureBox>("mapPictureBox").Image;
                using (var map = Harness.Map(true)) map.Save("map.png", System.Drawing.Imaging.ImageFormat.Png);
                // No messages are pumped during this second, so the window has had no chance to
                // swap its image.
                Thread.Sleep(1000);
                Assert.Equal(216, shown.Width);
                // Pumps messages for about 1.5 s so the reload can finish on the window's thread.
                for (int i = 0; i < 30; i++) { Application.DoEvents(); Thread.Sleep(50); }
                Assert.True(h.Get<bool>("hasClosedBoundaries"));
                // A subscriber to pushed maps. Its first map is the current one, still 216 wide.
                using (var stream = Harness.OpenMapStream())
                {
                    Assert.Equal(216, Harness.NextMap(stream).Width);
                    var pushed = new System.Collections.Concurrent.ConcurrentQueue<int>();
                    // Reads every later pushed map in the background and records its width, so the
                    // last push can be identified.
                    System.Threading.Tasks.Task.Run(() => { while (true) using (var map = Harness.NextMap(stream)) pushed.Enqueue(map.Width); });
                    // Maps written in a row, 0.3 s apart, each while the push of the one before may
                    // still be encoding; the last one has borders.
                    foreach (var width in new[] { 2000, 100, 2000, 100, 2000, 100 })
                    {
                        // width == 100 selects the bordered maps, so every 100-wide map has
                        // borders.
                        using (var map = Harness.Map(width == 100, width)) map.Save("map.png", System.Drawing.Imaging.ImageFormat.Png);
                        for (int i = 0; i < 6; i++) { Application.DoEvents(); Thread.Sleep(50); }
                    }
                    // Waits until the pushes have stopped coming.
                    for (int seen = -1, i = 0; i < 40 && (seen != pushed.Count || seen == 0); i++)
                    {
                        seen = pushed.Count;
                        for (int j = 0; j < 10; j++) { Application.DoEvents(); Thread.Sleep(50); }
                    }
                    // Both the last push and the loaded map must be the final map written, not an
                    // older one that finished late.
                    Assert.Equal(100, pushed.Last());
                    Assert.Equal(100, h.Get<Bitmap>("originalMap").Width);
                    Assert.True(h.Get<bool>("hasClosedBoundaries"));
                    Assert.Contains("甲国", Harness.Http("GET", "nations"));
                    // A push encodes the map under mapLock, so it waits while a reload holds the lock.
                    int count = pushed.Count;
                    // Holding mapLock here makes the queued broadcast wait for it.
                    lock (h.Get<object>("mapLock"))
                    {
                        ThreadPool.QueueUserWorkItem(_ => h.Call("BroadcastMapToAll"));
                        Thread.Sleep(500);
                        // After half a second with the lock held, no new map has arrived.
                        Assert.Equal(count, pushed.Count);
                    }
                    // Once the lock is released, the broadcast must arrive within about 5 s and
                    // add exactly one push.
                    for (int i = 0; i < 100 && pushed.Count == count; i++) Thread.Sleep(50);
                    Assert.Equal(count + 1, pushed.Count);
                }
            }
        }

        [Fact]
        public void RegionAnalysisSharesTheBorderLine()
        {
            using (var h = new Harness(borders: true))
            {
                var regionMap = h.Get<int[,]>("regionMap");
                // Two regions: the land left and right of the border line at column 108.
                Assert.Equal(2, h.Get<int>("regionCount"));
                Assert.Equal(-1, regionMap[0, 0]);
                // Every line pixel, rows 40 to 179, is given to a region rather than left out.
                Assert.All(Enumerable.Range(40, 140), y => Assert.True(regionMap[108, y] >= 0));
                // 140 line pixels shared out in turn: 70 to each side.
                Assert.Equal(new[] { 108 * 140 + 70, 107 * 140 + 70 }, h.Get<List<Point>[]>("regionPixels").Select(r => r.Count));
            }
        }

        [Fact]
        public void PolygonFillTakesOnlyLandRows()
        {
            using (var h = new Harness())
            {
                var square = new List<Point> { new Point(10, 30), new Point(30, 30), new Point(30, 60), new Point(10, 60) };
                // Called directly on the four corners, with no mouse handling involved.
                var inside = (HashSet<Point>)h.Call("GetPixelsInsidePolygon", square);
                // Columns 10 to 30; rows 40 (the coast) to 59 (the bottom edge is left out).
                Assert.Equal(21 * 20, inside.Count);
                Assert.Equal(40, inside.Min(p => p.Y));
            }
        }

        static string Xdotool(string args)
        {
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // stall the wait.
            var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        static string Window(string name)
        {
            // Lists every visible window whose name matches '.', one id per line. It asks each
            // window for its name and returns the first exact match, or null when none matches.
            return Xdotool("search --onlyvisible --name .").Split('\n').Where(w => w != "")
                .FirstOrDefault(w => Xdotool("getwindowname " + w).Trim() == name);
        }
    }
}
