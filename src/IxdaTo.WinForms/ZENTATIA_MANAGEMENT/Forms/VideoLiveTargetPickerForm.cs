/*
 * A modal dialog that offers two live-target options in a list box and reports the user's choice
 * through Selected. Double-clicking the list, clicking MULAI, or pressing Enter (the AcceptButton)
 * all run AcceptSelection, which records the choice, sets DialogResult to OK and closes the form.
 * Batal or Escape returns Cancel and leaves Selected null, so callers should check DialogResult or
 * null before reading the value.
 */
using Drawing = System.Drawing;

namespace ZENTATIA_MANAGEMENT.Forms
{
    using Forms = System.Windows.Forms;

    internal sealed class VideoLiveTargetPickerForm : Forms.Form
    {
        /// <summary>
        /// Set only by AcceptSelection, so it stays null when the dialog is cancelled or closed
        /// another way.
        /// </summary>
        public VideoLiveTargetKind? Selected { get; private set; }
        private readonly Forms.ListBox _list = new();
        private readonly Forms.Label _hint = new();

        public VideoLiveTargetPickerForm()
            : base()
        {
            Text = "PILIH TUJUAN LIVE";
            StartPosition = Forms.FormStartPosition.CenterParent;
            FormBorderStyle = Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Drawing.Size(560, 280);
            Font = new Drawing.Font("Segoe UI", 9.5f);

            var title = new Forms.Label
            {
                AutoSize = false,
                Dock = Forms.DockStyle.Top,
                Height = 36,
                Padding = new Forms.Padding(12, 10, 12, 0),
                Font = new Drawing.Font("Verdana", 10f, Drawing.FontStyle.Bold),
                ForeColor = Drawing.Color.FromArgb(8, 43, 87),
                Text = "LIVE — pilih salah satu opsi:"
            };

            _hint.AutoSize = false;
            _hint.Dock = Forms.DockStyle.Top;
            _hint.Height = 52;
            _hint.Padding = new Forms.Padding(12, 2, 12, 4);
            _hint.ForeColor = Drawing.Color.DimGray;
            _hint.Text =
                "1) STREAMING VIDEO SERVICE DATABASE CHAT — reuse sesi login yang sama.\n" +
                "2) Live lewat sosial media lain (FB/YT/RTMP). BAGIKAN WA muncul setelah opsi 1.";

            _list.Dock = Forms.DockStyle.Fill;
            _list.Font = new Drawing.Font("Consolas", 10.5f);
            _list.IntegralHeight = false;
            _list.BorderStyle = Forms.BorderStyle.FixedSingle;
            _list.Items.Add("1. STREAMING VIDEO SERVICE DATABASE CHAT");
            _list.Items.Add("2. Live lewat sosial media lain (FB/YT/RTMP)");
            // Preselecting the first item lets MULAI or Enter accept at once. The i < 0 branch in
            // AcceptSelection is reached only if the selection has been cleared.
            _list.SelectedIndex = 0;
            _list.DoubleClick += (_, _) => AcceptSelection();

            var bottom = new Forms.Panel { Dock = Forms.DockStyle.Bottom, Height = 52, Padding = new Forms.Padding(12, 8, 12, 8) };
            // DialogResult None keeps this button from closing the form on its own, so
            // AcceptSelection can validate the selection and set OK itself.
            var btnOk = new Forms.Button
            {
                Text = "MULAI",
                DialogResult = Forms.DialogResult.None,
                Size = new Drawing.Size(120, 34),
                Font = new Drawing.Font("Verdana", 9f, Drawing.FontStyle.Bold),
                BackColor = Drawing.Color.FromArgb(15, 76, 138),
                ForeColor = Drawing.Color.White
            };
            btnOk.FlatStyle = Forms.FlatStyle.Flat;
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Anchor = Forms.AnchorStyles.Top | Forms.AnchorStyles.Right;
            btnOk.Click += (_, _) => AcceptSelection();
            var btnCancel = new Forms.Button
            {
                Text = "Batal",
                DialogResult = Forms.DialogResult.Cancel,
                Size = new Drawing.Size(100, 34),
            };
            btnCancel.FlatStyle = Forms.FlatStyle.Flat;
            btnCancel.Anchor = Forms.AnchorStyles.Top | Forms.AnchorStyles.Right;
            bottom.Controls.Add(btnCancel);
            bottom.Controls.Add(btnOk);
            // The buttons are placed by hand from the panel's right edge: Cancel sits 12 px in
            // from the edge and OK sits 8 px to its left. At width 560, Cancel lands at x = 448
            // and OK at x = 320.
            bottom.Resize += (_, _) =>
            {
                btnCancel.Location = new Drawing.Point(bottom.ClientSize.Width - btnCancel.Width - 12, 8);
                btnOk.Location = new Drawing.Point(btnCancel.Left - btnOk.Width - 8, 8);
            };

            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // Docking runs in reverse order of addition, so title and then _hint claim the top,
            // bottom takes the bottom edge, and the Fill list gets the remaining space without
            // being covered.
            Controls.Add(_list);
            Controls.Add(bottom);
            Controls.Add(_hint);
            Controls.Add(title);

            // The initial positions are computed here because the Resize handler may not have
            // fired before the form is first shown.
            bottom.PerformLayout();
            var w = bottom.ClientSize.Width;
            btnCancel.Location = new Drawing.Point(w - btnCancel.Width - 12, 8);
            btnOk.Location = new Drawing.Point(btnCancel.Left - btnOk.Width - 8, 8);
        }

        private void AcceptSelection()
        {
            var i = _list.SelectedIndex;
            if (i < 0)
            {
                AmsNotify.Show(this, "Pilih salah satu opsi dulu.", Text, Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
                return;
            }

            // Index 0 maps to the first option; any other non-negative index maps to
            // LiveSosialMediaLain.
            Selected = i == 0 ? VideoLiveTargetKind.StreamingVideoServiceDatabaseChat : VideoLiveTargetKind.LiveSosialMediaLain;
            DialogResult = Forms.DialogResult.OK;
            Close();
        }
    }
}
