using ZALDELIA;

internal static class FormDepan
{
    // Semua dialog app harus NAIK ke depan. Form tanpa Owner eksplisit sering
    // diselipkan WindowManager di BELAKANG aplikasi (terutama saat form utama belum
    // aktif/minur), sehingga penanya terasa "tidak bereaksi". Di sini owner dikunci
    // ke form level atas milik pemanggil dan dialog diwajibkan aktif saat Shown.
    public static DialogResult ShowDialog(Form dlg, Control pemanggil)
    {
        // A caller that is itself a top-level Form becomes the owner; otherwise its top-level
        // container is used, which is null for an unparented control.
        var owner = (pemanggil as Form)?.TopLevel == true ? (Form)pemanggil : pemanggil.TopLevelControl;
        dlg.StartPosition = FormStartPosition.CenterParent;
        dlg.ShowInTaskbar = true;
        // TopMost: tidak boleh tenggelam di belakang form lain (mis. Onebridge
        // yang juga TopMost), supaya layar penanya selalu terlihat.
        dlg.TopMost = true;
        // Attached before showing, so activation runs on the first display.
        dlg.Shown += (_, _) =>
        {
            // Focus errors are swallowed so they never stop the dialog from opening.
            try { dlg.BringToFront(); } catch { /* abaikan */ }
            try { dlg.Activate(); } catch { /* abaikan */ }
        };
        // Without a live owner the dialog is shown unowned instead of failing.
        return owner != null && !owner.IsDisposed ? dlg.ShowDialog(owner) : dlg.ShowDialog();
    }
}
