using System.Collections.Generic;
using System.Windows.Forms;

namespace AtlasDecompiler;

/// <summary>
/// Membuka lembar apa pun di jendela maksimal tersendiri, dan menutupnya
/// mengembalikan lembar ke tempat asalnya di kendali induk yang sama.
/// </summary>
internal static class SheetZoom
{
    // Sheet -> jendela yang sedang membesarkannya + tombol yang disamakan labelnya.
    private static readonly Dictionary<Control, (Form win, Button? btn)> _open = new();

    /// <summary>Buka sheet di jendela maksimal tersendiri, atau kembalikan lagi bila sudah terbuka.</summary>
    public static void Toggle(Control sheet, string title, Button? btn = null)
    {
        // A second call for the same sheet closes its window; the FormClosed handler then puts the
        // sheet back.
        if (_open.TryGetValue(sheet, out var aktif))
        {
            // Removed first so that IsOpen reports false even while Close is still running.
            _open.Remove(sheet);          // hapus ini DULU agar Closed di bawah menjadi no-op
            if (!aktif.win.IsDisposed) aktif.win.Close();
            return;
        }
        var home = sheet.Parent;          // kendali induk tempat tinggal biasanya
        if (home == null || home.IsDisposed) return;
        // Remembered so the sheet can return to the same position among its siblings, keeping
        // docking order intact.
        var homeIndex = home.Controls.GetChildIndex(sheet);

        var owner = sheet.FindForm();
        var win = new Form
        {
            Text = title,
            Icon = owner?.Icon,
            StartPosition = FormStartPosition.CenterScreen,
            MinimumSize = new System.Drawing.Size(560, 320),
            Size = new System.Drawing.Size(1200, 780),
            BackColor = sheet.BackColor,
            ShowInTaskbar = true,
            WindowState = FormWindowState.Maximized,
        };
        win.FormClosed += (_, _) =>
        {
            _open.Remove(sheet);
            if (btn != null) btn.Text = "PERBESAR";
            // If the sheet or its old parent was disposed while zoomed, it is left where it is
            // instead of being re-attached.
            if (sheet.IsDisposed || home.IsDisposed) return;
            // Only moves the sheet back if it still belongs to this window; if other code
            // re-parented it, that placement is kept.
            if (ReferenceEquals(sheet.Parent, win))
            {
                win.Controls.Remove(sheet);
                home.Controls.Add(sheet);
                // kembalikan ke tempat semula agar lembar lain di kendali tersebut tidak berubah urutan
                home.Controls.SetChildIndex(sheet, homeIndex);
            }
        };
        // Adding to the new window removes the sheet from its old parent, so it exists in only one
        // place at a time.
        win.Controls.Add(sheet);          // pindah otomatis dari kendali induk
        _open[sheet] = (win, btn);
        if (btn != null) btn.Text = "TUTUP";
        // Shown with an owner so the window stays above the main form and closes with it, which
        // also runs the restore handler.
        win.Show(owner);
    }

    /// <summary>Apakah sheet sedang diperbesar.</summary>
    public static bool IsOpen(Control sheet) => _open.ContainsKey(sheet);
}
