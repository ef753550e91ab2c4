using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// 결 PC 설치 프로그램.
//   안에 결 PC 꾸러미(app.zip)가 들어 있고, 실행하면 이 사용자 혼자 쓰는 로컬 앱 폴더
//   (%LOCALAPPDATA%\GyeolPC — 관리자 권한 불필요, 예전 C:\GyeolPC 도 찾아본다)에 풀고,
//   실행 중인 결 PC 를 새 것으로 바꾸고, 바탕화면의 "결 - GetGyeol" 바로가기를 만든 뒤 연다
//   (예전 "결 PC" 바로가기는 지운다).
// 이미 깔려 있고 동봉한 버전보다 새것이거나 같으면 손대지 않고 그냥 연다.
// --dir <폴더> 로 설치 위치를 바꾸고, --no-run 을 붙이면 설치만 하고 메시지도 안 띄운다.

static class Program
{
  static string dir;
  static bool run = true;

  [STAThread]
  static int Main(string[] args)
  { dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GyeolPC");
    for (int a = 0; a < args.Length; a++)
    { if (args[a] == "--dir" && a + 1 < args.Length) dir = Path.GetFullPath(args[++a]);
      else if (args[a] == "--no-run") run = false;
    }
    Application.EnableVisualStyles();
    // 예전 버전은 C:\GyeolPC 에 깔았다 — 거기도 찾아본다.
    string bv = BundledVersion();
    // With --no-run the versions are not checked, so it always reinstalls.
    if (run)
      foreach (string d in new[] { dir, @"C:\GyeolPC" })
      { string exe = Path.Combine(d, "GyeolPC.exe");
        if (File.Exists(exe) && Directory.Exists(Path.Combine(d, "resources", "app")))
        { // 이미 깔려 있고 앱이 남아 있음 → 그대로 연다 — 단 동봉해 온 버전이 지금 깔린 것보다 새것이면 그 자리에 새로 깐다.
          string iv = InstalledVersion(d);
          // If either version can't be read, the existing copy is opened as is. Versions are
          // compared by number, so "1.10.0" is newer than "1.9.3".
          if (bv == null || iv == null || CmpVer(iv, bv) >= 0) { Shortcut(exe); Start(exe); return 0; }
          // Only the first location found is reinstalled. From here on dir points there, for
          // Extract and for the launch afterwards. The running app is stopped first so its files
          // aren't locked.
          dir = d; StopGyeol(); break;   // 찾은 자리를 새로 깐다
        }
      }
    // --no-run 으로 깔 때도(앱이 스스로 시작한 업데이트 등) 깔려 있는 자리면 실행 중인 결 PC 를 먼저 끈다.
    else if (File.Exists(Path.Combine(dir, "GyeolPC.exe"))) StopGyeol();
    // 그 밖에는 진행 창을 보여 주며 설치한다.
    Form f = new Form();
    f.Text = "결 - GetGyeol 설치"; f.ClientSize = new Size(440, 150); f.FormBorderStyle = FormBorderStyle.FixedDialog;
    f.MaximizeBox = false; f.MinimizeBox = false; f.StartPosition = FormStartPosition.CenterScreen;
    f.Font = new Font("Malgun Gothic", 10); f.BackColor = Color.White;
    try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    Label heading = new Label(); heading.Text = "결(GetGyeol)을 설치하고 있어요"; heading.Font = new Font("Malgun Gothic", 13, FontStyle.Bold);
    heading.SetBounds(22, 20, 400, 30);
    Label note = new Label(); note.Text = "1분쯤 걸립니다. 끝나면 스스로 열립니다."; note.ForeColor = Color.FromArgb(90, 90, 100);
    note.SetBounds(22, 54, 400, 24);
    ProgressBar bar = new ProgressBar(); bar.SetBounds(22, 92, 396, 22); bar.Maximum = 100;
    f.Controls.Add(heading); f.Controls.Add(note); f.Controls.Add(bar);
    string err = null; bool done = false;
    BackgroundWorker w = new BackgroundWorker();
    w.WorkerReportsProgress = true;
    w.DoWork += delegate { Extract(w); };
    // ProgressBar.Value throws above Maximum.
    w.ProgressChanged += delegate(object o, ProgressChangedEventArgs e) { bar.Value = Math.Min(bar.Maximum, e.ProgressPercentage); };
    w.RunWorkerCompleted += delegate(object o, RunWorkerCompletedEventArgs e)
    { if (e.Error != null) err = e.Error.Message; done = true; f.Close(); };
    f.Shown += delegate { w.RunWorkerAsync(); };
    f.FormClosing += delegate(object o, FormClosingEventArgs e) { if (!done) e.Cancel = true; };   // 설치 중에는 창을 닫지 않는다
    Application.Run(f);
    // Only the leftover .new folder is removed.
    if (err != null)
    { try { if (Directory.Exists(dir + ".new")) Directory.Delete(dir + ".new", true); } catch { }
      if (run) MessageBox.Show("결 PC 를 설치하지 못했어요.\n\n" + err + "\n\n이 창을 사진 찍어 결 담당자에게 보내 주세요.", "결 PC 설치", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return 1;
    }
    if (run) { string exe = Path.Combine(dir, "GyeolPC.exe"); Shortcut(exe); Start(exe); }
    return 0;
  }

  // 결 PC 꾸러미를 dir + ".new" 에 푼 뒤 dir 로 옮긴다(예전 설치는 새 것이 다 풀린 뒤에 치운다).
  // 꾸러미의 맨 위 폴더 한 단계는 떼고 푼다.
  static void Extract(BackgroundWorker w)
  { string nw = dir + ".new", old = dir + ".old";
    if (Directory.Exists(nw)) Directory.Delete(nw, true);
    Directory.CreateDirectory(nw);
    // The trailing separator keeps a sibling such as "GyeolPC.new2" from passing the prefix check
    // below.
    string root = Path.GetFullPath(nw) + Path.DirectorySeparatorChar;
    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
    using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
    { int total = zip.Entries.Count, n = 0;
      foreach (ZipArchiveEntry e in zip.Entries)
      { n++;
        string full = e.FullName.Replace('\\', '/');
        int slash = full.IndexOf('/');
        // The top folder level is stripped, so "X/resources/app/a.js" becomes
        // "resources/app/a.js". Entries with no slash, and the top folder itself, are skipped.
        if (slash < 0) continue;
        string rel = full.Substring(slash + 1);
        if (rel.Length == 0) continue;
        string target = Path.GetFullPath(Path.Combine(nw, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
          throw new IOException("꾸러미 안의 길이 이상해요."); //  ../ 로 빠져나가려는 것을 막는다
        if (full.EndsWith("/"))   // 빈 폴더 항목
          Directory.CreateDirectory(target);
        else
        { Directory.CreateDirectory(Path.GetDirectoryName(target));
          using (Stream src = e.Open())
          using (FileStream fs = new FileStream(target, FileMode.Create, FileAccess.Write))
            src.CopyTo(fs);
          // Progress is reported every 20 entries; n=40 of total=200 gives 20%. n counts folder
          // entries too.
          if (n % 20 == 0) w.ReportProgress(n * 100 / total);
        }
      }
    }
    if (!File.Exists(Path.Combine(nw, "GyeolPC.exe")))
      throw new IOException("꾸러미에 결 PC 가 없어요.");
    // Directory.Move fails if dir already exists. The old install is moved aside whole first, so a
    // locked file stops the install before anything is lost; it is put back if the new one can't
    // move in, and deleted once it has.
    if (Directory.Exists(old)) Directory.Delete(old, true);
    if (Directory.Exists(dir)) Directory.Move(dir, old);   // 예전 버전을 치운다
    try { Directory.Move(nw, dir); } catch { if (Directory.Exists(old)) Directory.Move(old, dir); throw; }
    try { if (Directory.Exists(old)) Directory.Delete(old, true); } catch { }
    w.ReportProgress(100);
  }

  // package.json 의 "version" — 못 읽으면 null.
  static string VerOf(string json)
  { Match m = Regex.Match(json ?? "", "\"version\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+)\""); return m.Success ? m.Groups[1].Value : null; }
  // 설치된 폴더의 결 PC 버전(resources\app\package.json) — 못 읽으면 null.
  static string InstalledVersion(string d)
  { try { return VerOf(File.ReadAllText(Path.Combine(d, "resources", "app", "package.json"))); } catch { return null; } }
  // 이 설치 프로그램이 동봉해 온 결 PC 버전 — 못 읽으면 null.
  static string BundledVersion()
  { try
    { using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
      using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
        foreach (ZipArchiveEntry e in zip.Entries)
          if (e.FullName.Replace('\\', '/').EndsWith("/resources/app/package.json", StringComparison.OrdinalIgnoreCase))
            using (StreamReader sr = new StreamReader(e.Open()))
              return VerOf(sr.ReadToEnd());
    } catch { }
    return null;
  }
  /// <summary>
  /// Expects the three numeric parts that VerOf produces. Returns -1, 0 or 1.
  /// </summary>
  static int CmpVer(string a, string b)
  { string[] A = a.Split('.'), B = b.Split('.');
    for (int i = 0; i < 3; i++) { int x = int.Parse(A[i]), y = int.Parse(B[i]); if (x != y) return x < y ? -1 : 1; }
    return 0;
  }
  // 실행 중인 결 PC 를 끄고 파일 잠금이 풀리기를 잠깐 기다린다.
  static void StopGyeol()
  { try
    { foreach (Process p in Process.GetProcessesByName("GyeolPC"))
        try { p.Kill(); p.WaitForExit(10000); } catch { }   // 못 꺼도 계속한다
      // A fixed pause, whether or not every process exited.
      Thread.Sleep(1500);                                         // 잠금이 풀리기를 기다린다
    } catch { }
  }
  // 바탕화면의 "결 - GetGyeol" 바로가기 → 이번에 깐 곳의 GyeolPC.exe.
  // 예전 "결 PC.lnk" 는 지운다.
  static void Shortcut(string exe)
  { try
    { string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      string path = Path.Combine(desk, "결 - GetGyeol.lnk");
      // The old shortcut name is removed even if creating the new one fails.
      try { string old = Path.Combine(desk, "결 PC.lnk"); if (File.Exists(old)) File.Delete(old); } catch { }
      // Uses the WScript.Shell COM object late-bound. Any failure leaves the shortcut out without
      // stopping the install.
      Type t = Type.GetTypeFromProgID("WScript.Shell");
      object sh = Activator.CreateInstance(t);
      object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { path });
      Type lt = lnk.GetType();
      lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { exe });
      lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Path.GetDirectoryName(exe) });
      lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { "결 - GetGyeol" });
      string ic = Path.Combine(Path.GetDirectoryName(exe), "resources", "app", "ui", "icon.ico");
      // ",0" picks the first icon in the file.
      if (File.Exists(ic)) lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { ic + ",0" });
      lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
    } catch { }
  }
  static void Start(string exe)
  { try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true }); } catch { }
  }
}
