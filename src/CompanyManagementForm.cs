/*
 * Lets an operator add, edit, delete and pay out the companies of one nation through a list box
 * and two input fields. The form works on the nation's own company list rather than a copy, so
 * each change lands in the nation state at once. List rows are rebuilt from that list in order, so
 * a row index is also the company's list index. The dividend button taxes the selected company's
 * monthly profit, moves most of its retained profit to the nation's civil copper and sends both
 * taxes to its coin copper.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using CivilizationServer.Shared;
using System.Linq;

namespace CivilizationServer
{
    public class CompanyManagementForm : Form
    {
        private Nation nation;
        private ListBox lbCompanies;
        private TextBox txtCompanyName;
        private NumericUpDown nudProfit;
        private Button btnAdd, btnEdit, btnDelete, btnDividend;
        private List<Company> companies;

        public CompanyManagementForm(Nation n)
        {
            nation = n;
            // Keeps a reference to nation.State.Companies, so adding, editing and removing below
            // change the nation's data directly.
            companies = nation.State.Companies;
            InitializeComponent();
            RefreshList();
        }

        private void InitializeComponent()
        {
            this.Text = "公司管理 - " + nation.Name;
            this.Size = new Size(500, 400);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            lbCompanies = new ListBox { Location = new Point(10, 10), Size = new Size(300, 300) };
            lbCompanies.SelectedIndexChanged += (s, e) => LoadSelectedCompany();

            Label lblName = new Label { Text = "公司名:", Location = new Point(320, 10), AutoSize = true };
            txtCompanyName = new TextBox { Location = new Point(380, 7), Width = 100 };
            Label lblProfit = new Label { Text = "月利润:", Location = new Point(320, 40), AutoSize = true };
            nudProfit = new NumericUpDown { Location = new Point(380, 37), Width = 100, Minimum = -1000000, Maximum = 1000000, DecimalPlaces = 2 };

            btnAdd = new Button { Text = "添加", Location = new Point(320, 70), Size = new Size(80, 25) };
            btnAdd.Click += BtnAdd_Click;
            btnEdit = new Button { Text = "修改", Location = new Point(410, 70), Size = new Size(80, 25) };
            btnEdit.Click += BtnEdit_Click;
            btnDelete = new Button { Text = "删除", Location = new Point(320, 100), Size = new Size(80, 25) };
            btnDelete.Click += BtnDelete_Click;
            btnDividend = new Button { Text = "分红", Location = new Point(410, 100), Size = new Size(80, 25) };
            btnDividend.Click += BtnDividend_Click;

            this.Controls.AddRange(new Control[] { lbCompanies, lblName, txtCompanyName, lblProfit, nudProfit, btnAdd, btnEdit, btnDelete, btnDividend });
        }

        private void RefreshList()
        {
            // Clearing and refilling drops the current selection, so after any button the user has
            // to pick a row again.
            lbCompanies.Items.Clear();
            foreach (var c in companies)
                lbCompanies.Items.Add($"{c.Name} 利润:{c.MonthlyProfit:F2}");
        }

        private void LoadSelectedCompany()
        {
            if (lbCompanies.SelectedIndex < 0) return;
            var c = companies[lbCompanies.SelectedIndex];
            txtCompanyName.Text = c.Name;
            nudProfit.Value = (decimal)c.MonthlyProfit;
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtCompanyName.Text)) { MessageBox.Show("请输入公司名"); return; }
            // A new company starts with no retained or total profit. FoundedYear is the nation's
            // time points divided by 1460 and truncated; for example, 2920 points gives 2.
            var company = new Company
            {
                Name = txtCompanyName.Text,
                OwnerNation = nation.Name,
                MonthlyProfit = (double)nudProfit.Value,
                UndistributedProfit = 0,
                TotalProfit = 0,
                FoundedYear = (int)(nation.State.CurrentTimePoints / 1460.0)
            };
            companies.Add(company);
            RefreshList();
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            if (lbCompanies.SelectedIndex < 0) return;
            var c = companies[lbCompanies.SelectedIndex];
            // Unlike add, edit does not check for an empty name.
            c.Name = txtCompanyName.Text;
            c.MonthlyProfit = (double)nudProfit.Value;
            RefreshList();
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (lbCompanies.SelectedIndex < 0) return;
            // Removing by the selected index is valid because rows mirror the list order one to
            // one.
            companies.RemoveAt(lbCompanies.SelectedIndex);
            RefreshList();
        }

        private void BtnDividend_Click(object sender, EventArgs e)
        {
            if (lbCompanies.SelectedIndex < 0) return;
            var c = companies[lbCompanies.SelectedIndex];

            // 公司税
            double corporateTax = 0;

            if (nation.State.CorporateTaxSettings.Progressive && nation.State.CorporateTaxSettings.Brackets.Count > 0)
            {
                // 累进计算
                double remaining = c.MonthlyProfit;
                // Brackets are sorted by Min, and each one taxes a slice as wide as its Max minus
                // Min, whatever its Min is. For example, profit 1500 with 0–1000 at 0.1 and
                // 1000–2000 at 0.2 gives 100 plus 500×0.2=100, a total of 200. Anything left after
                // the last bracket is taxed at that bracket's rate.
                var brackets = nation.State.CorporateTaxSettings.Brackets.OrderBy(b => b.Min).ToList();
                for (int i = 0; i < brackets.Count; i++)
                {
                    var cur = brackets[i];
                    double mn = cur.Min;
                    double mx = cur.Max;
                    double width = Math.Min(remaining, mx - mn);
                    corporateTax += width * cur.Rate;
                    remaining -= width;
                    if (remaining <= 0) break;
                }
                // 超出最高档部分按最高档税率
                if (remaining > 0 && brackets.Count > 0)
                    corporateTax += remaining * brackets.Last().Rate;
            }
            else
            {
                // 线性
                corporateTax = c.MonthlyProfit * nation.State.CorporateTaxSettings.LinearRate;
            }

            // 总督拿走公司税
            nation.State.CoinCopperAmount += (int)corporateTax;

            // 月利润转为未分配利润 (after the corporate tax)
            c.UndistributedProfit += c.MonthlyProfit - corporateTax;

            // 分红给个人（90%）
            double dividend = c.UndistributedProfit * 0.9;

            // 个人所得税（按分红部分计算）
            double personalTax = 0;
            // With TaxOnIncome off, the personal tax stays 0 and the whole dividend reaches civil
            // copper. The bracket branch repeats the corporate loop, applied to the dividend.
            if (nation.State.PersonalTaxSettings.TaxOnIncome)
            {
                if (nation.State.PersonalTaxSettings.Progressive && nation.State.PersonalTaxSettings.Brackets.Count > 0)
                {
                    double remaining = dividend;
                    var brackets = nation.State.PersonalTaxSettings.Brackets.OrderBy(b => b.Min).ToList();
                    for (int i = 0; i < brackets.Count; i++)
                    {
                        var cur = brackets[i];
                        double mn = cur.Min;
                        double mx = cur.Max;
                        double width = Math.Min(remaining, mx - mn);
                        personalTax += width * cur.Rate;
                        remaining -= width;
                        if (remaining <= 0) break;
                    }
                    if (remaining > 0 && brackets.Count > 0)
                        personalTax += remaining * brackets.Last().Rate;
                }
                else
                {
                    personalTax = dividend * nation.State.PersonalTaxSettings.LinearRate;
                }
            }

            double netDividend = dividend - personalTax;
            // The int casts here and on the corporate tax truncate toward zero, so fractions of a
            // coin never reach the balances, while UndistributedProfit keeps the full double.
            nation.State.CivilCopper += (int)netDividend;
            nation.State.CoinCopperAmount += (int)personalTax; // 个人所得税给总督
            // Only 90% of the accumulated retained profit leaves the company, so the rest stays
            // and is counted again at the next payout. For example, 0 retained, profit 1000 and
            // tax 200 give 800 retained, 720 paid and 80 left.
            c.UndistributedProfit -= dividend;

            // The shown amounts are the unrounded doubles, so they can differ by a fraction from
            // what was added to the coin balances.
            MessageBox.Show($"分红完成\n公司税: {corporateTax:F2}\n个人税: {personalTax:F2}\n民间获得: {netDividend:F2}");
            RefreshList();
        }
    }
}
