// Stand-in for the game (hl.exe), for running the launcher here: the real game is a host program
// that is not rebuilt. It records the arguments and working folder it was started with in
// hl_run.txt in that folder, and shows them in a window so that a start can be seen.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class Hl
{
    [STAThread]
    static void Main(string[] args)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\tcwd=" + Environment.CurrentDirectory + "\targs=" + string.Join(" ", args);
        File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "hl_run.txt"), line + "\n");
        Form f = new Form();
        f.Text = "hl.exe (stand-in)";
        f.ClientSize = new Size(640, 200);
        f.BackColor = Color.Black;
        Label l = new Label();
        l.Dock = DockStyle.Fill; l.ForeColor = Color.Lime; l.Font = new Font("Monospace", 10f);
        l.Text = "游戏 stand-in 已启动\n\n工作目录: " + Environment.CurrentDirectory + "\n参数: " + string.Join(" ", args);
        f.Controls.Add(l);
        Application.Run(f);
    }
}
