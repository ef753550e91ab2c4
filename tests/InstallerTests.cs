using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

// Each test runs the built installer under Mono in a temp folder of its own, with HOME there too,
// and ends the 결 PC it opened, by its id.
public class InstallerTests : IDisposable
{
  readonly string tmp = Directory.CreateTempSubdirectory("gyeol").FullName;
  string X => Path.Combine(tmp, "x");

  int Setup(params string[] args)
  { ProcessStartInfo psi = new ProcessStartInfo("mono") { WorkingDirectory = tmp };
    psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GyeolSetup.exe"));
    foreach (string a in args) psi.ArgumentList.Add(a);
    psi.Environment["HOME"] = tmp; psi.Environment.Remove("XDG_CONFIG_HOME");
    using Process p = Process.Start(psi)!;
    Assert.True(p.WaitForExit(60000), "installer did not exit");
    return p.ExitCode;
  }

  // Ids of the processes that run X's GyeolPC.exe, waiting up to `waits` tenths of a second for one.
  int[] Opened(int waits = 50)
  { string exe = Path.Combine(X, "GyeolPC.exe");
    for (int i = 0; ; i++, Thread.Sleep(100))
    { int[] ids = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n!.All(char.IsDigit))
        .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(exe); } catch { return false; } })
        .Select(n => int.Parse(n!)).ToArray();
      if (ids.Length > 0 || i >= waits) return ids;
    }
  }

  string Version() => Regex.Match(File.ReadAllText(Path.Combine(X, "resources", "app", "package.json")), "\"version\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;

  public void Dispose()
  { foreach (int id in Opened(0)) try { Process.GetProcessById(id).Kill(); } catch { }
    Directory.Delete(tmp, true);
  }

  [Fact]
  public void NoRunInstallsOnlyWithTopFolderStripped()
  { Assert.Equal(0, Setup("--no-run", "--dir", X));
    Assert.True(File.Exists(Path.Combine(X, "GyeolPC.exe")));
    Assert.Equal("1.9.0", Version());
    Assert.False(Directory.Exists(X + ".new"));
    Assert.Empty(Opened(10));
  }

  [Fact]
  public void InstallsThenOpensAndDropsOldShortcut()
  { string old = Path.Combine(tmp, "Desktop", "결 PC.lnk");
    Directory.CreateDirectory(Path.GetDirectoryName(old)!); File.WriteAllText(old, "");
    Assert.Equal(0, Setup("--dir", X));
    Assert.Equal("1.9.0", Version());
    Assert.NotEmpty(Opened());
    Assert.False(File.Exists(old));
  }

  // 1.10.0 is newer than the bundled 1.9.0 by number, older as text.
  [Theory]
  [InlineData("1.10.0", true)]
  [InlineData("1.2.0", false)]
  public void OpensAnUpToDateInstallElseReinstallsInPlace(string installed, bool kept)
  { Assert.Equal(0, Setup("--no-run", "--dir", X));
    File.WriteAllText(Path.Combine(X, "resources", "app", "package.json"), "{ \"version\": \"" + installed + "\" }");
    string mine = Path.Combine(X, "mine.txt"); File.WriteAllText(mine, "");
    Assert.Equal(0, Setup("--dir", X));
    Assert.Equal(kept, File.Exists(mine));
    Assert.Equal(kept ? installed : "1.9.0", Version());
    Assert.False(Directory.Exists(X + ".old"));
    Assert.NotEmpty(Opened());
  }

  [Fact]
  public void FailureExitsWithOneAndKeepsTheOldInstall()
  { Assert.Equal(0, Setup("--no-run", "--dir", X));
    File.WriteAllText(X + ".new", "");   // a regular file where the new folder must go
    Assert.Equal(1, Setup("--no-run", "--dir", X));
    Assert.True(File.Exists(Path.Combine(X, "GyeolPC.exe")));
    Assert.Equal("1.9.0", Version());
  }
}
