// Stand-in for the game, which is not part of this project: a window that says so and stays
// until it is closed, so the launcher has a DEATHLINK.exe to start.
using System.Windows.Forms;

internal static class Game
{
    private static void Main()
    {
        Form window = new Form { Text = "DEATHLINK", Width = 480, Height = 200 };
        window.Controls.Add(new Label { Text = "Заглушка вместо игры DEATHLINK.", Dock = DockStyle.Fill });
        Application.Run(window);
    }
}
