// Stand-in for Topic Bot, the host program that the updater closes, updates and starts again:
// a plain window titled "Topic Bot", nothing more.
using System;
using System.Windows.Forms;

static class TopicBot
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "Topic Bot" });
    }
}
