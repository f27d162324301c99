/*
 * Lists each player-to-nation pair from the server form and kicks the selected player. The row
 * does not store the player id; it is parsed back from the displayed text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace CivilizationServer
{
    public class PlayerManagementForm : Form
    {
        private ServerForm server;
        private ListBox lbPlayers;
        private Button btnKick, btnClose;

        public PlayerManagementForm(ServerForm serverForm)
        {
            server = serverForm;
            InitializeComponent();
            RefreshList();
        }

        private void InitializeComponent()
        {
            this.Text = "玩家管理";
            this.Size = new Size(400, 300);
            this.StartPosition = FormStartPosition.CenterParent;

            lbPlayers = new ListBox { Location = new Point(10, 10), Size = new Size(360, 200) };
            btnKick = new Button { Text = "踢出玩家", Location = new Point(100, 220), Size = new Size(80, 30) };
            btnKick.Click += BtnKick_Click;
            btnClose = new Button { Text = "关闭", Location = new Point(200, 220), Size = new Size(80, 30) };
            btnClose.Click += (s, e) => this.Close();

            this.Controls.AddRange(new Control[] { lbPlayers, btnKick, btnClose });
        }

        private void RefreshList()
        {
            lbPlayers.Items.Clear();
            var map = server.GetPlayerNationMap();
            foreach (var kv in map)
            {
                lbPlayers.Items.Add($"玩家 {kv.Key} -> 国家 {kv.Value}");
            }
        }

        private void BtnKick_Click(object sender, EventArgs e)
        {
            if (lbPlayers.SelectedItem == null) return;
            string selected = lbPlayers.SelectedItem.ToString();
            int idx = selected.IndexOf("->");
            if (idx == -1) return;
            // For the row "玩家 42 -> 国家 X", the trimmed text before "->" is "玩家 42", and removing
            // the prefix leaves "42".
            string playerPart = selected.Substring(0, idx).Trim();
            string idStr = playerPart.Replace("玩家 ", "");
            server.KickPlayer(idStr);
            // The list is rebuilt from the server's map after the kick.
            RefreshList();
        }
    }
}
