/*
 * Shows a fixed-size dialog with one row per ResourceType and its amount from the given nation's
 * state. The grid is filled once in the constructor. The save button writes every row's amount
 * back through State.Resources, sets DialogResult.OK and closes; cancel just closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CivilizationServer
{
    public class ResourceEditForm : Form
    {
        private Nation nation;
        private DataGridView dgvResources;
        private Button btnSave, btnCancel;

        /// <summary>
        /// Edits the caller's Nation. Only 保存 writes the grid back into its state.
        /// </summary>
        public ResourceEditForm(Nation n)
        {
            nation = n;
            InitializeComponent();
            LoadData();
        }

        private void InitializeComponent()
        {
            this.Text = "编辑资源 - " + nation.Name;
            this.Size = new Size(400, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            dgvResources = new DataGridView();
            dgvResources.Location = new Point(10, 10);
            dgvResources.Size = new Size(360, 500);
            dgvResources.AllowUserToAddRows = false;
            dgvResources.AllowUserToDeleteRows = false;
            dgvResources.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvResources.Columns.Add("Type", "资源类型");
            dgvResources.Columns.Add("Amount", "数量");
            dgvResources.Columns[0].ValueType = typeof(string);
            dgvResources.Columns[0].ReadOnly = true;
            dgvResources.Columns[1].ValueType = typeof(int);

            btnSave = new Button { Text = "保存", Location = new Point(100, 520), Size = new Size(80, 30) };
            btnSave.Click += BtnSave_Click;
            btnCancel = new Button { Text = "取消", Location = new Point(200, 520), Size = new Size(80, 30) };
            btnCancel.Click += (s, e) => this.Close();

            this.Controls.AddRange(new Control[] { dgvResources, btnSave, btnCancel });
        }

        /// <summary>
        /// One row per ResourceType; the Tag keeps the type so a row never depends on its name.
        /// </summary>
        private void LoadData()
        {
            var res = nation.State.Resources;
            foreach (ResourceType type in Enum.GetValues(typeof(ResourceType)))
            {
                // An enum member absent from the name map still gets a row, labelled with its enum
                // name.
                string name = ResourceChineseNames.Map.ContainsKey(type) ? ResourceChineseNames.Map[type] : type.ToString();
                int idx = dgvResources.Rows.Add(name, res[type]);
                dgvResources.Rows[idx].Cells[0].Tag = type;
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            var res = nation.State.Resources;
            foreach (DataGridViewRow row in dgvResources.Rows)
                res[(ResourceType)row.Cells[0].Tag] = Convert.ToInt32(row.Cells[1].Value);
            nation.State.Resources = res;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
