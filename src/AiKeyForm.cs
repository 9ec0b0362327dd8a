namespace AtlasDecompiler;

/// <summary>
/// Dialog KUNCI AI dari lembar spesifikasi: halaman PENGATURAN yang sama, modal di atas pemiliknya.
/// </summary>
internal static class AiKeyForm
{
    /// <summary>true bila sebuah kunci tersimpan selama dialog terbuka.</summary>
    public static bool Show(IWin32Window owner)
    {
        bool saved = false;
        using var f = new Form
        {
            Text = "KUNCI AI — ATLAS DECOMPILER",
            Width = 900, Height = 640,
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Color.FromArgb(24, 24, 28),
            ShowInTaskbar = false,
        };
        var tab = new SettingsTab();
        tab.KeyChanged += () => saved |= GeminiKey.IsSet;
        f.Controls.Add(tab);
        f.ShowDialog(owner);
        return saved;
    }
}
