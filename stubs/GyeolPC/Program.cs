// Stand-in for the 결 PC program, which can't be had here: one window that stays until it is
// closed, so that the installer has a GyeolPC.exe to unpack and start.
using System;
using System.Windows.Forms;

static class Program
{
  [STAThread]
  static void Main()
  { Form f = new Form();
    f.Text = "결 PC (stand-in)";
    Application.Run(f);
  }
}
