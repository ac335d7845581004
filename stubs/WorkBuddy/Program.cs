// Stand-in for the WorkBuddy assistant (an outside desktop program that cannot be had here).
// Galsalia only finds it, reads its file version, deploys a skill into its skills folder and
// starts it; this window says what it is and which skills it sees.
using System;
using System.IO;
using System.Windows.Forms;

static class WorkBuddy {
  [STAThread] static void Main() {
    string skills = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".workbuddy", "skills");
    string[] found = Directory.Exists(skills) ? Directory.GetDirectories(skills) : new string[0];
    var form = new Form { Text = "WorkBuddy (stand-in)", Width = 520, Height = 240 };
    form.Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(16), Text = "WorkBuddy stand-in 2.6.1\r\nSkills in " + skills + ":\r\n" + string.Join("\r\n", Array.ConvertAll(found, Path.GetFileName)) });
    Application.Run(form);
  }
}
