/*
 * Checks for a newer build of the running application and installs it. It looks first in a local
 * folder, then at a web feed, both read from updater.cfg beside the executable. CheckAsync defers
 * the check until the UI loop first goes idle, while CekManualAsync runs it inline and returns the
 * status text that Check writes into the shared Alasan field. When a newer installer is found,
 * WithProgressAsync shows a progress dialog on its own STA thread while the installer is copied or
 * downloaded to the temp folder. RunSetup then starts that installer, schedules a PowerShell
 * relaunch script and exits the application.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AtlasDecompiler;

internal static class Updater
{
	/// <summary>
	/// Last status message written by Check; CekManualAsync clears it first, so an empty value
	/// afterwards means no branch reported anything.
	/// </summary>
	public static string Alasan = "";

	public static void CheckAsync()
	{
		// The handler removes itself on the first Idle event, so the check runs once, and on a
		// thread-pool thread rather than the UI thread.
		Application.Idle += Start;
		static void Start(object sender, EventArgs e)
		{
			Application.Idle -= Start;
			Task.Run(Check);
		}
	}

	/// <summary>
	/// The fallback message is returned when no branch sets Alasan, for example when the DIR folder
	/// does not exist and URL is empty.
	/// </summary>
	public static async Task<string> CekManualAsync()
	{
		Alasan = "";
		await Check();
		if (Alasan != "")
		{
			return Alasan;
		}
		return "tidak ada yang bisa dicek";
	}

	/// <summary>
	/// Keys match case-insensitively and a later duplicate line overrides an earlier one, so
	/// "DIR=C:\Builds" yields dir "C:\Builds". A missing file or any read error gives two empty
	/// strings.
	/// </summary>
	public static (string dir, string url) BacaCfg()
	{
		try
		{
			string path = Path.Combine(AppContext.BaseDirectory, "updater.cfg");
			string dir = "";
			string url = "";
			if (!File.Exists(path))
			{
				return (dir, url);
			}
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.StartsWith("DIR=", StringComparison.OrdinalIgnoreCase))
				{
					dir = line.Substring(4).Trim();
				}
				if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
				{
					url = line.Substring(4).Trim();
				}
			}
			return (dir, url);
		}
		catch
		{
			return ("", "");
		}
	}

	private static async Task Check()
	{
		try
		{
			var (dir, url) = BacaCfg();
			if (dir == "" && url == "")
			{
				Alasan = "updater.cfg tidak ada / kosong di folder aplikasi";
				return;
			}
			// Drops any suffix after '-' or '+', so "1.2.3-beta+abc" becomes "1.2.3"; an
			// unparseable version throws into the outer catch.
			Version cur = new Version(Application.ProductVersion.Split('-', '+')[0]);
			if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
			{
				string path = Path.Combine(dir, "version.txt");
				if (File.Exists(path) && Version.TryParse(File.ReadAllText(path).Trim(), out var nv) && nv > cur)
				{
					// Prefers the versioned installer name and falls back to the unversioned one.
					string setup = Path.Combine(dir, ProcName + "-Setup-" + nv.ToString() + ".exe");
					if (!File.Exists(setup))
					{
						setup = Path.Combine(dir, ProcName + "-Setup.exe");
					}
					if (File.Exists(setup))
					{
						Alasan = "memasang v" + nv.ToString() + " dari folder lokal";
						await WithProgressAsync(nv, async delegate(Form form, ProgressBar bar, Label lbl)
						{
							// The temp copy's path is the work result that WithProgressAsync hands
							// to RunSetup.
							string dst = Path.Combine(Path.GetTempPath(), ProcName + "-Setup-" + nv.ToString() + ".exe");
							SetLbl(lbl, "Menyalin installer v" + nv.ToString() + " ...");
							await CopyWithProgress(setup, dst, delegate(int p)
							{
								SetBar(form, bar, p);
							});
							return dst;
						});
						// A local install returns here, so the web feed is not consulted.
						return;
					}
					Alasan = "version.txt lokal menyebut v" + nv.ToString() + " tapi installer-nya belum ada di folder";
					return;
				}
				else
				{
					Alasan = "folder lokal belum lebih baru dari v" + cur;
				}
			}
			// Without a URL, whatever message the local-folder branch set is kept.
			if (string.IsNullOrEmpty(url))
			{
				return;
			}
			using HttpClient http = new HttpClient
			{
				Timeout = TimeSpan.FromMinutes(15.0)
			};
			if (!Version.TryParse((await http.GetStringAsync(url.TrimEnd('/') + "/version.txt")).Trim(), out var nvFeed))
			{
				Alasan = "version.txt feed tidak bisa dibaca";
				return;
			}
			if (nvFeed <= cur)
			{
				Alasan = "sudah versi terbaru (" + cur.ToString() + ")";
				return;
			}
			Alasan = "memasang v" + nvFeed.ToString() + " dari server";
			string baseUrl = url.TrimEnd('/') + "/";
			// If the versioned download fails, for example with a 404 from
			// EnsureSuccessStatusCode, the error is recorded and the unversioned name is tried.
			// The last failure stays in Alasan.
			foreach (string name in new[] { ProcName + "-Setup-" + nvFeed.ToString() + ".exe", ProcName + "-Setup.exe" })
			{
				try
				{
					await WithProgressAsync(nvFeed, async delegate(Form form, ProgressBar bar, Label lbl)
					{
						string tmp = Path.Combine(Path.GetTempPath(), ProcName + "-Setup-" + nvFeed.ToString() + ".exe");
						SetLbl(lbl, "Mengunduh update v" + nvFeed.ToString() + " ...");
						using HttpResponseMessage resp = await http.GetAsync(baseUrl + name, HttpCompletionOption.ResponseHeadersRead);
						resp.EnsureSuccessStatusCode();
						// -1 means the server sent no Content-Length; the label then shows whole
						// megabytes instead of a percentage.
						long total = resp.Content.Headers.ContentLength ?? (-1);
						using Stream src = await resp.Content.ReadAsStreamAsync();
						using FileStream dst = File.Create(tmp);
						byte[] buf = new byte[262144];
						long got = 0L;
						int n;
						while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
						{
							await dst.WriteAsync(buf, 0, n);
							got += n;
							if (total > 0)
							{
								// For example, 5,242,880 bytes received of 20,971,520 gives 25.
								SetBar(form, bar, (int)(got * 100 / total));
							}
							SetLbl(lbl, "Mengunduh update v" + nvFeed.ToString() + " ... " + ((total <= 0) ? ((got / 1048576).ToString() + " MB") : ((int)(got * 100 / total)) + "%"));
						}
						return tmp;
					});
					return;
				}
				catch (Exception ex)
				{
					Alasan = "unduhan gagal: " + Trunc(ex.Message, 120);
				}
			}
		}
		catch (Exception ex)
		{
			Alasan = "cek update gagal: " + Trunc(ex.Message, 120);
		}
	}

	/// <summary>
	/// Used to build installer names such as "&lt;name&gt;-Setup-1.2.3.exe".
	/// </summary>
	private static string ProcName => Process.GetCurrentProcess().ProcessName;

	private static string Trunc(string s, int n)
	{
		if (s.Length <= n)
		{
			return s;
		}
		return s.Substring(0, n);
	}

	/// <summary>
	/// Runs the dialog with its own message loop on a separate STA thread. It waits for that thread
	/// to end via Join on a pool thread, then awaits tcs, which rethrows any exception from work. A
	/// non-null path is passed to RunSetup.
	/// </summary>
	private static async Task WithProgressAsync(Version nv, Func<Form, ProgressBar, Label, Task<string>> work)
	{
		TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
		Thread w = new Thread(delegate()
		{
			Form form = new Form
			{
				Text = "AUTO UPDATE ATLAS DECOMPILER",
				Width = 420,
				Height = 150,
				FormBorderStyle = FormBorderStyle.FixedDialog,
				StartPosition = FormStartPosition.CenterScreen,
				TopMost = true
			};
			Label lbl = new Label
			{
				Dock = DockStyle.Top,
				Height = 40,
				TextAlign = ContentAlignment.MiddleCenter,
				Font = new Font("Segoe UI", 10f, FontStyle.Bold),
				Text = "Update v" + nv.ToString() + " ditemukan..."
			};
			ProgressBar bar = new ProgressBar
			{
				Dock = DockStyle.Top,
				Height = 24,
				Minimum = 0,
				Maximum = 100
			};
			Label hint = new Label
			{
				Dock = DockStyle.Fill,
				TextAlign = ContentAlignment.MiddleCenter,
				ForeColor = Color.Gray,
				Text = "Program akan ter-install & terbuka otomatis."
			};
			form.Controls.Add(hint);
			form.Controls.Add(bar);
			form.Controls.Add(lbl);
			// Application.Run installs a WinForms synchronization context, so the awaits inside
			// work resume on this dialog thread. form.Close then ends the loop and lets the thread
			// finish.
			form.Shown += async delegate
			{
				try
				{
					tcs.TrySetResult(await work(form, bar, lbl));
				}
				catch (Exception ex)
				{
					tcs.TrySetException(ex);
				}
				form.Close();
			};
			Application.Run(form);
		});
		w.SetApartmentState(ApartmentState.STA);
		w.Start();
		await Task.Run(w.Join);
		string s = await tcs.Task;
		if (s != null)
		{
			RunSetup(s);
		}
	}

	/// <summary>
	/// Posts the update to the dialog's thread and clamps it to the bar's 0–100 range; failures
	/// such as a closed form are ignored.
	/// </summary>
	private static void SetBar(Form f, ProgressBar b, int pct)
	{
		try
		{
			f.BeginInvoke((Action)delegate
			{
				b.Value = Math.Clamp(pct, 0, 100);
			});
		}
		catch
		{
		}
	}

	private static void SetLbl(Label l, string t)
	{
		try
		{
			l.BeginInvoke((Action)delegate
			{
				l.Text = t;
			});
		}
		catch
		{
		}
	}

	private static async Task CopyWithProgress(string src, string dst, Action<int> report)
	{
		long total = new FileInfo(src).Length;
		using FileStream r = File.OpenRead(src);
		using FileStream w = File.Create(dst);
		byte[] buf = new byte[262144];
		long got = 0L;
		int n;
		while ((n = await r.ReadAsync(buf, 0, buf.Length)) > 0)
		{
			await w.WriteAsync(buf, 0, n);
			got += n;
			// Math.Max keeps the divisor at least 1 for an empty source file.
			report((int)(got * 100 / Math.Max(1L, total)));
		}
	}

	/// <summary>
	/// A failed start shows a message box and leaves the application running. Otherwise, after 400
	/// ms the exit is posted to the first open form that has a handle, or Application.Exit is
	/// called directly.
	/// </summary>
	private static void RunSetup(string path)
	{
		try
		{
			string exe = Path.Combine(AppContext.BaseDirectory, Process.GetCurrentProcess().ProcessName + ".exe");
			Process process = Process.Start(new ProcessStartInfo(path, "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES")
			{
				UseShellExecute = true
			});
			if (process != null)
			{
				ScheduleRelaunch(process.Id, exe);
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show("Installer update tidak bisa dijalankan:\n" + ex.Message, "AUTO UPDATE", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return;
		}
		Thread.Sleep(400);
		Form form = null;
		foreach (Form openForm in Application.OpenForms)
		{
			if (openForm.IsHandleCreated)
			{
				form = openForm;
				break;
			}
		}
		static void exitNow()
		{
			try
			{
				Application.Exit();
			}
			catch
			{
			}
		}
		if (form != null)
		{
			try
			{
				form.BeginInvoke((Action)exitNow);
			}
			catch
			{
				exitNow();
			}
		}
		else
		{
			exitNow();
		}
	}

	/// <summary>
	/// The script polls every 500 ms until the installer process ends. It then tries up to 40 times
	/// (about 20 s) to open the exe with no sharing, so a file still held by the install is not
	/// run. It starts the exe only if no process with that name is running, then deletes itself.
	/// Single quotes are doubled for PowerShell literals, so Bob's becomes Bob''s.
	/// </summary>
	public static string RelaunchScript(int setupPid, string exe)
	{
		string path = exe.Replace("'", "''");
		string name = Path.GetFileNameWithoutExtension(exe).Replace("'", "''");
		return "while (Get-Process -Id " + setupPid + " -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 500 }\n$ok = $false\nfor ($i = 0; $i -lt 40; $i++) { try { $f = [IO.File]::Open('" + path + "', 'Open', 'Read', 'None'); $f.Close(); $ok = $true; break } catch { Start-Sleep -Milliseconds 500 } }\nif ($ok -and -not (Get-Process -Name '" + name + "' -ErrorAction SilentlyContinue)) { Start-Process -FilePath '" + path + "' }\nRemove-Item -Path $PSCommandPath -ErrorAction SilentlyContinue";
	}

	private static void ScheduleRelaunch(int setupPid, string exe)
	{
		try
		{
			// The fixed file name means each run overwrites the previous script.
			string script = Path.Combine(Path.GetTempPath(), "atlas-dec-relaunch.ps1");
			File.WriteAllText(script, RelaunchScript(setupPid, exe));
			// Any failure is ignored; the update still proceeds, only without the relaunch.
			Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"")
			{
				UseShellExecute = true
			});
		}
		catch
		{
		}
	}
}
