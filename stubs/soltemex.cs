// Stand-in for the game soltemex.exe (not the game): a window that says so and where it runs from.
using System;
using System.Windows.Forms;

static class Game {
    [STAThread]
    static void Main() {
        var text = new Label { Dock = DockStyle.Fill, Text = "游戏替身程序（stubs/soltemex.cs）\n程序目录：" + AppDomain.CurrentDomain.BaseDirectory + "\n工作目录：" + Environment.CurrentDirectory };
        Application.Run(new Form { Text = "soltemex", Width = 560, Height = 140, Controls = { text } });
    }
}
