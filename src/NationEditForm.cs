/*
 * Shows one nation's four ratings, its state and civil coin balances and its positive resources in
 * a fixed dialog, and writes the ten numeric values back on save. LoadData fills the controls from
 * nation.State. Resources change only through a separate resource dialog, after which the whole
 * form is reloaded.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using CivilizationServer.Shared;

namespace CivilizationServer
{
    public class NationEditForm : Form
    {
        private Nation nation;
        private NumericUpDown nudMorale, nudMilitary, nudPrestige, nudPower;
        private NumericUpDown nudCoinCopper, nudCoinAluminum, nudCoinSilver;
        private NumericUpDown nudCivilCopper, nudCivilAluminum, nudCivilSilver;
        private ListBox lbResources;
        private Button btnSave, btnEditResources;

        public NationEditForm(Nation n)
        {
            nation = n;
            InitializeComponent();
            LoadData();
        }

        private void InitializeComponent()
        {
            this.Text = "编辑国家 - " + nation.Name;
            this.Size = new Size(400, 650);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            int y = 10;
            Label lblMorale = new Label { Text = "民心:", Location = new Point(10, y), AutoSize = true };
            nudMorale = new NumericUpDown { Location = new Point(80, y - 3), Width = 60, Minimum = 0, Maximum = 100 };
            y += 30;
            Label lblMilitary = new Label { Text = "军心:", Location = new Point(10, y), AutoSize = true };
            nudMilitary = new NumericUpDown { Location = new Point(80, y - 3), Width = 60, Minimum = 0, Maximum = 100 };
            y += 30;
            Label lblPrestige = new Label { Text = "威望:", Location = new Point(10, y), AutoSize = true };
            nudPrestige = new NumericUpDown { Location = new Point(80, y - 3), Width = 60, Minimum = 0, Maximum = 100 };
            y += 30;
            Label lblPower = new Label { Text = "权利:", Location = new Point(10, y), AutoSize = true };
            nudPower = new NumericUpDown { Location = new Point(80, y - 3), Width = 60, Minimum = 0, Maximum = 100 };
            y += 40;

            Label lblCoins = new Label { Text = "国家货币:", Location = new Point(10, y), Font = new Font(this.Font, FontStyle.Bold) };
            y += 20;
            Label lblCoinCopper = new Label { Text = "铜币:", Location = new Point(20, y), AutoSize = true };
            nudCoinCopper = new NumericUpDown { Location = new Point(80, y - 3), Width = 80, Minimum = int.MinValue, Maximum = int.MaxValue };
            y += 30;
            Label lblCoinAluminum = new Label { Text = "铝币:", Location = new Point(20, y), AutoSize = true };
            nudCoinAluminum = new NumericUpDown { Location = new Point(80, y - 3), Width = 80, Minimum = int.MinValue, Maximum = int.MaxValue };
            y += 30;
            Label lblCoinSilver = new Label { Text = "银币:", Location = new Point(20, y), AutoSize = true };
            nudCoinSilver = new NumericUpDown { Location = new Point(80, y - 3), Width = 80, Minimum = int.MinValue, Maximum = int.MaxValue };
            y += 40;

            Label lblCivil = new Label { Text = "民间货币:", Location = new Point(10, y), Font = new Font(this.Font, FontStyle.Bold) };
            y += 20;
            Label lblCivilCopper = new Label { Text = "铜币:", Location = new Point(20, y), AutoSize = true };
            nudCivilCopper = new NumericUpDown { Location = new Point(80, y - 3), Width = 80, Minimum = int.MinValue, Maximum = int.MaxValue };
            y += 30;
            Label lblCivilAluminum = new Label { Text = "铝币:", Location = new Point(20, y), AutoSize = true };
            nudCivilAluminum = new NumericUpDown { Location = new Point(80, y - 3), Width = 80, Minimum = int.MinValue, Maximum = int.MaxValue };
            y += 30;
            Label lblCivilSilver = new Label { Text = "银币:", Location = new Point(20, y), AutoSize = true };
            nudCivilSilver = new NumericUpDown { Location = new Point(80, y - 3), Width = 80, Minimum = int.MinValue, Maximum = int.MaxValue };
            y += 40;

            Label lblResources = new Label { Text = "资源:", Location = new Point(10, y), Font = new Font(this.Font, FontStyle.Bold) };
            y += 20;
            lbResources = new ListBox { Location = new Point(10, y), Size = new Size(360, 150) };
            y += 160;
            btnEditResources = new Button { Text = "编辑资源", Location = new Point(10, y), Size = new Size(100, 30) };
            btnEditResources.Click += BtnEditResources_Click;
            btnSave = new Button { Text = "保存", Location = new Point(150, y), Size = new Size(80, 30) };
            btnSave.Click += BtnSave_Click;

            this.Controls.AddRange(new Control[] {
                lblMorale, nudMorale, lblMilitary, nudMilitary, lblPrestige, nudPrestige, lblPower, nudPower,
                lblCoins, lblCoinCopper, nudCoinCopper, lblCoinAluminum, nudCoinAluminum, lblCoinSilver, nudCoinSilver,
                lblCivil, lblCivilCopper, nudCivilCopper, lblCivilAluminum, nudCivilAluminum, lblCivilSilver, nudCivilSilver,
                lblResources, lbResources, btnEditResources, btnSave
            });
        }

        /// <summary>
        /// Each NumericUpDown throws ArgumentOutOfRangeException if a stored value is outside its
        /// range: 0..100 for the four ratings; the currencies take any int.
        /// </summary>
        private void LoadData()
        {
            nudMorale.Value = nation.State.Morale;
            nudMilitary.Value = nation.State.MilitaryMorale;
            nudPrestige.Value = nation.State.Prestige;
            nudPower.Value = nation.State.Power;
            nudCoinCopper.Value = nation.State.CoinCopperAmount;
            nudCoinAluminum.Value = nation.State.CoinAluminumAmount;
            nudCoinSilver.Value = nation.State.CoinSilverAmount;
            nudCivilCopper.Value = nation.State.CivilCopper;
            nudCivilAluminum.Value = nation.State.CivilAluminum;
            nudCivilSilver.Value = nation.State.CivilSilver;

            lbResources.Items.Clear();
            foreach (var res in nation.State.ResourceList)
            {
                if (res.Amount > 0)
                {
                    // Resource types missing from the name map fall back to the type's ToString;
                    // amounts of zero or less are not listed.
                    string name = ResourceChineseNames.Map.ContainsKey(res.Type) ? ResourceChineseNames.Map[res.Type] : res.Type.ToString();
                    lbResources.Items.Add($"{name}: {res.Amount}");
                }
            }
        }

        private void BtnEditResources_Click(object sender, EventArgs e)
        {
            // LoadData runs only when the resource dialog returns OK, and it also resets every
            // spinner to the stored state, so unsaved edits in this form are lost.
            using (ResourceEditForm form = new ResourceEditForm(nation))
                if (form.ShowDialog() == DialogResult.OK) LoadData();
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Casting decimal to int keeps the exact value, since these spinners keep the default
            // of no decimal places. Resources are not written here.
            nation.State.Morale = (int)nudMorale.Value;
            nation.State.MilitaryMorale = (int)nudMilitary.Value;
            nation.State.Prestige = (int)nudPrestige.Value;
            nation.State.Power = (int)nudPower.Value;
            nation.State.CoinCopperAmount = (int)nudCoinCopper.Value;
            nation.State.CoinAluminumAmount = (int)nudCoinAluminum.Value;
            nation.State.CoinSilverAmount = (int)nudCoinSilver.Value;
            nation.State.CivilCopper = (int)nudCivilCopper.Value;
            nation.State.CivilAluminum = (int)nudCivilAluminum.Value;
            nation.State.CivilSilver = (int)nudCivilSilver.Value;
            // Setting DialogResult to OK tells a caller using ShowDialog that the state was saved.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
