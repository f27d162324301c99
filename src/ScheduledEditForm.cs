/*
 * Lets a user add, change and delete scheduled modifications in a list that the caller owns. The
 * form edits that list in place. Each list box row is rebuilt from the list in the same order, so
 * a selected index points at the matching entry. Selecting a row copies its entry into the editor
 * controls. Add and Edit build a fresh entry from those controls, and every change ends by
 * refreshing the list box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace CivilizationServer
{
    public class ScheduledEditForm : Form
    {
        /// <summary>
        /// This is the caller's own list instance, so every add, edit and delete shows up in it
        /// directly.
        /// </summary>
        private List<ScheduledModification> scheduled;
        private ListBox lbScheduled;
        private Button btnAdd, btnEdit, btnDelete, btnClose;
        private ComboBox cmbNation;
        private NumericUpDown nudTime;
        private TextBox txtDesc;
        private DataGridView dgvResources;
        private NumericUpDown nudCoinCu, nudCoinAl, nudCoinSi;
        private NumericUpDown nudCivilCu, nudCivilAl, nudCivilSi;
        private List<string> nationNames; // 国家名称列表

        public ScheduledEditForm(List<ScheduledModification> list, IEnumerable<string> nations)
        {
            scheduled = list;
            // This must be set before InitializeComponent, which fills the nation combo box from
            // it.
            nationNames = new List<string>(nations);
            InitializeComponent();
            RefreshList();
        }

        private void InitializeComponent()
        {
            this.Text = "预定修改管理";
            this.Size = new Size(800, 600);
            this.StartPosition = FormStartPosition.CenterParent;

            lbScheduled = new ListBox { Location = new Point(10, 10), Size = new Size(250, 500) };
            lbScheduled.SelectedIndexChanged += (s, e) => LoadSelected();

            var grpEdit = new GroupBox { Text = "编辑/添加", Location = new Point(270, 10), Size = new Size(500, 500) };

            var lblNation = new Label { Text = "国家:", Location = new Point(10, 30), AutoSize = true };
            cmbNation = new ComboBox { Location = new Point(80, 27), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbNation.Items.AddRange(nationNames.ToArray());
            if (cmbNation.Items.Count > 0) cmbNation.SelectedIndex = 0;

            var lblTime = new Label { Text = "触发时间点:", Location = new Point(10, 60), AutoSize = true };
            nudTime = new NumericUpDown { Location = new Point(100, 57), Width = 100, Minimum = 0, Maximum = 1000000, DecimalPlaces = 1 };

            var lblDesc = new Label { Text = "描述:", Location = new Point(10, 90), AutoSize = true };
            txtDesc = new TextBox { Location = new Point(80, 87), Width = 300 };

            var lblResources = new Label { Text = "资源变化(可正可负):", Location = new Point(10, 120), AutoSize = true };
            dgvResources = new DataGridView();
            dgvResources.Location = new Point(10, 140);
            dgvResources.Size = new Size(470, 150);
            dgvResources.AllowUserToAddRows = true;
            dgvResources.AllowUserToDeleteRows = true;
            dgvResources.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvResources.Columns.Add("Type", "资源类型");
            dgvResources.Columns.Add("Amount", "数量(正加负减)");
            dgvResources.Columns[0].ValueType = typeof(string);
            dgvResources.Columns[1].ValueType = typeof(int);

            var lblNationCoin = new Label { Text = "国家货币变化(可正可负):", Location = new Point(10, 300), AutoSize = true };
            var lblCoinCu = new Label { Text = "铜币:", Location = new Point(20, 325), AutoSize = true };
            nudCoinCu = new NumericUpDown { Location = new Point(80, 322), Width = 80, Minimum = -1000000, Maximum = 1000000 };
            var lblCoinAl = new Label { Text = "铝币:", Location = new Point(180, 325), AutoSize = true };
            nudCoinAl = new NumericUpDown { Location = new Point(220, 322), Width = 80, Minimum = -1000000, Maximum = 1000000 };
            var lblCoinSi = new Label { Text = "银币:", Location = new Point(320, 325), AutoSize = true };
            nudCoinSi = new NumericUpDown { Location = new Point(360, 322), Width = 80, Minimum = -1000000, Maximum = 1000000 };

            var lblCivilCoin = new Label { Text = "民间货币变化(可正可负):", Location = new Point(10, 360), AutoSize = true };
            var lblCivilCu = new Label { Text = "铜币:", Location = new Point(20, 385), AutoSize = true };
            nudCivilCu = new NumericUpDown { Location = new Point(80, 382), Width = 80, Minimum = -1000000, Maximum = 1000000 };
            var lblCivilAl = new Label { Text = "铝币:", Location = new Point(180, 385), AutoSize = true };
            nudCivilAl = new NumericUpDown { Location = new Point(220, 382), Width = 80, Minimum = -1000000, Maximum = 1000000 };
            var lblCivilSi = new Label { Text = "银币:", Location = new Point(320, 385), AutoSize = true };
            nudCivilSi = new NumericUpDown { Location = new Point(360, 382), Width = 80, Minimum = -1000000, Maximum = 1000000 };

            btnAdd = new Button { Text = "添加", Location = new Point(10, 430), Size = new Size(80, 30) };
            btnAdd.Click += BtnAdd_Click;
            btnEdit = new Button { Text = "修改", Location = new Point(100, 430), Size = new Size(80, 30) };
            btnEdit.Click += BtnEdit_Click;
            btnDelete = new Button { Text = "删除", Location = new Point(190, 430), Size = new Size(80, 30) };
            btnDelete.Click += BtnDelete_Click;
            btnClose = new Button { Text = "关闭", Location = new Point(280, 430), Size = new Size(80, 30) };
            btnClose.Click += (s, e) => this.Close();

            grpEdit.Controls.AddRange(new Control[] { lblNation, cmbNation, lblTime, nudTime, lblDesc, txtDesc, lblResources, dgvResources,
                lblNationCoin, lblCoinCu, nudCoinCu, lblCoinAl, nudCoinAl, lblCoinSi, nudCoinSi,
                lblCivilCoin, lblCivilCu, nudCivilCu, lblCivilAl, nudCivilAl, lblCivilSi, nudCivilSi,
                btnAdd, btnEdit, btnDelete, btnClose });
            this.Controls.Add(lbScheduled);
            this.Controls.Add(grpEdit);
        }

        /// <summary>
        /// Index i in the box is always element i of scheduled. For example, a time of 12.5 shows
        /// as "[12.5]".
        /// </summary>
        private void RefreshList()
        {
            lbScheduled.Items.Clear();
            foreach (var m in scheduled)
                lbScheduled.Items.Add($"[{m.TargetTimePoints:F1}] {m.NationName} - {m.Description}");
        }

        private void LoadSelected()
        {
            if (lbScheduled.SelectedIndex < 0) return;
            var m = scheduled[lbScheduled.SelectedIndex];
            cmbNation.SelectedItem = m.NationName;
            // The assignment throws if the stored time falls outside nudTime's 0 to 1000000 range.
            nudTime.Value = (decimal)m.TargetTimePoints;
            txtDesc.Text = m.Description;

            // Clearing the grid keeps rows from the previously selected entry out of this one.
            dgvResources.Rows.Clear();
            if (m.ResourceChanges != null)
            {
                foreach (var kv in m.ResourceChanges)
                {
                    // A resource type missing from the map is shown under its enum name.
                    string name = ResourceChineseNames.Map.ContainsKey(kv.Key) ? ResourceChineseNames.Map[kv.Key] : kv.Key.ToString();
                    int idx = dgvResources.Rows.Add(name, kv.Value);
                    dgvResources.Rows[idx].Cells[0].Tag = kv.Key;
                }
            }

            // A null change is shown as zero.
            nudCoinCu.Value = m.CoinCopperChange ?? 0;
            nudCoinAl.Value = m.CoinAluminumChange ?? 0;
            nudCoinSi.Value = m.CoinSilverChange ?? 0;
            nudCivilCu.Value = m.CivilCopperChange ?? 0;
            nudCivilAl.Value = m.CivilAluminumChange ?? 0;
            nudCivilSi.Value = m.CivilSilverChange ?? 0;
        }

        /// <summary>
        /// Every coin field gets a number here, so an entry whose changes were null comes back with
        /// 0 after an edit.
        /// </summary>
        private ScheduledModification BuildFromUI()
        {
            var m = new ScheduledModification();
            m.NationName = cmbNation.SelectedItem?.ToString();
            m.TargetTimePoints = (double)nudTime.Value;
            m.Description = txtDesc.Text;
            m.ResourceChanges = new Dictionary<ResourceType, int>();
            foreach (DataGridViewRow row in dgvResources.Rows)
            {
                if (row.IsNewRow) continue;
                if (row.Cells[0].Value == null) continue;
                string chinese = row.Cells[0].Value.ToString();
                // A name with no match yields an empty pair, which the next check then drops.
                var match = ResourceChineseNames.Map.FirstOrDefault(x => x.Value == chinese);
                if (match.Value == null) continue;
                var resType = match.Key;
                // An empty amount cell yields 0, and a resource that appears twice keeps the last
                // row's amount.
                int amount = Convert.ToInt32(row.Cells[1].Value);
                m.ResourceChanges[resType] = amount;
            }
            m.CoinCopperChange = (int)nudCoinCu.Value;
            m.CoinAluminumChange = (int)nudCoinAl.Value;
            m.CoinSilverChange = (int)nudCoinSi.Value;
            m.CivilCopperChange = (int)nudCivilCu.Value;
            m.CivilAluminumChange = (int)nudCivilAl.Value;
            m.CivilSilverChange = (int)nudCivilSi.Value;
            return m;
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            var m = BuildFromUI();
            // An entry is added only when a nation is selected.
            if (string.IsNullOrEmpty(m.NationName)) { MessageBox.Show("请选择国家"); return; }
            scheduled.Add(m);
            RefreshList();
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            if (lbScheduled.SelectedIndex < 0) return;
            var m = BuildFromUI();
            // The whole entry at that index is replaced rather than the old object being updated.
            scheduled[lbScheduled.SelectedIndex] = m;
            RefreshList();
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (lbScheduled.SelectedIndex < 0) return;
            scheduled.RemoveAt(lbScheduled.SelectedIndex);
            RefreshList();
        }
    }
}
