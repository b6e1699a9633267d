/*
 * Shows a table of address pairs, one row per pair, with both titles and addresses and a button
 * for each direction, plus an All button below them. The list constructor pairs consecutive
 * addresses and keeps the list for All. The pair constructor keeps only the pairs, so All does
 * nothing in that case. Rows are built on Load, and every direction button passes its Tag pair to
 * MapAddress.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Common
{
    public partial class DirectionsForm : Form
    {
        List<MapAddress> addresses = new List<MapAddress>();
        List<MapAddress.Pair> list_ = new List<MapAddress.Pair>();

        public DirectionsForm(List<MapAddress> list)
        {
            InitializeComponent();
            addresses = list;
            if (list.Count > 1)
            {
                // N addresses make N-1 pairs: A, B, C gives (A,B) and (B,C). Pair is a struct, so
                // each pp is a fresh value added to the list by copy.
                for (int i = 1; i < list.Count; i++)
                {
                    MapAddress.Pair pp;
                    pp.Address1 = list[i - 1];
                    pp.Address2 = list[i];
                    list_.Add(pp);
                }
            }
        }

        public DirectionsForm(List<MapAddress.Pair> list)
        {
            InitializeComponent();
            list_=list;
        }

        private void DirectionsForm_Load(object sender, EventArgs e)
        {
            tbl.RowStyles.Clear();
            tbl.RowCount = 0;
            for (int i = 0; i < list_.Count; i++)
            {
                var p = list_[i];
                var l1 = new Label();
                l1.Text = p.Address1.Title; l1.Dock = DockStyle.Fill; 
                var l2 = new Label();
                l2.Text = p.Address1.Address;l2.Dock = DockStyle.Fill; 
                var l3 = new Label();
                l3.Text = p.Address2.Title; l3.Dock = DockStyle.Fill; 
                var l4 = new Label();
                l4.Text = p.Address2.Address; l4.Dock = DockStyle.Fill; 
                var b1 = new Button();
                // The Tag array fixes the direction: b1 carries Address1 then Address2, and b2 the
                // reverse. Both buttons share b1_Click, which reads the order from the Tag.
                b1.Text = "->"; b1.Dock = DockStyle.Fill; b1.Tag = new MapAddress[] {p.Address1, p.Address2};
                var b2 = new Button();
                b2.Text = "<-"; b2.Dock = DockStyle.Fill; b2.Tag = new MapAddress[] { p.Address2, p.Address1 };
                tbl.Controls.Add(l1, 0, i);
                tbl.Controls.Add(l2, 1, i);
                tbl.Controls.Add(b1, 2, i);
                tbl.Controls.Add(b2, 3, i);
                b1.Click += new EventHandler(b1_Click);
                b2.Click += new EventHandler(b1_Click);
                tbl.Controls.Add(l3, 4, i);
                tbl.Controls.Add(l4, 5, i);
            }
            var b = new Button();
            b.Text = "All"; b.Dock = DockStyle.Fill;
            // The All button spans all six columns in the row after the pairs, and an empty label
            // fills one more row below it.
            tbl.Controls.Add(b, 0, list_.Count);
            tbl.SetColumnSpan(b, 6);
            b.Click += new EventHandler(b_Click);

            tbl.Controls.Add(new Label(), 0, list_.Count+1);
        }

        void b_Click(object sender, EventArgs e)
        {
            if (addresses.Count>1)
            {
                MapAddress.OpenGooglePoly(addresses);
            }
        }

        void b1_Click(object sender, EventArgs e)
        {
            var b = sender as Button;
            if (b != null)
            {
                var s = b.Tag as MapAddress[];
                // Only a Tag that is a two-element MapAddress array is acted on; any other sender
                // is ignored.
                if (s != null && s.Length == 2)
                {
                    MapAddress.OpenGoogle(s[0], s[1]);
                }
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
        }
    }
}
