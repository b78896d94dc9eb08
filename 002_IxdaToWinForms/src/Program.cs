namespace IxdaTo.WinForms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Jendela utama (MainForm) belum masuk build; sementara tampil panel "belum aktif".
        var form = new Form { Text = "IXDATO SYSTEM", Size = new Size(900, 600) };
        form.Controls.Add(new PlaceholderTab("IXDATO SYSTEM", "Jendela utama belum aktif."));
        Application.Run(form);
    }
}
