using Xunit;
namespace CalraDex.Tests {
  public class SmokeTests {
    [Fact] public void Harness() { var f = Ui.Run(() => { var x = new System.Windows.Forms.Form { Text = "a" }; x.Show(); return x; }); Ui.WaitFor(() => f.Visible, "form"); Ui.Close(f); }
  }
}
