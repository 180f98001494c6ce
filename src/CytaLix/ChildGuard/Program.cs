/*
 * Picks an action from a single command-line switch: the GUI actions go through Gui, and a
 * non-interactive start with no arguments runs the Windows service.
 */
using System.Linq;

namespace CytaLix.ChildGuard;

static class Program {
  [System.Runtime.InteropServices.DllImport("kernel32.dll")]
  static extern bool FreeConsole();

  static int Gui(System.Func<int> action) {
    // Detaches from the console before showing forms, so failures surface only as a message box or
    // an exit code.
    FreeConsole();
    try {
      return action();
    } catch (System.ComponentModel.Win32Exception failure) when (failure.NativeErrorCode == 1223) {
      // Native error 1223 is ERROR_CANCELLED, meaning the user cancelled the operation, so it
      // returns 2 with no warning box.
      return 2;
    } catch (System.Exception failure) {
      System.Windows.Forms.MessageBox.Show("Family-testen kunne ikke åbnes: " + failure.Message, "CYTALIX", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
      return 1;
    }
  }

  [System.STAThread]
  static int Main(string[] args) {
    // SequenceEqual needs the switch to be the only argument; any extra argument falls through to
    // exit code 78.
    if (args.SequenceEqual(new[] { "--setup-pause-pilot" })) return Gui(PilotForms.RunSetup);
    if (args.SequenceEqual(new[] { "--parent-panel" })) return Gui(PilotForms.RunParent);
    if (args.SequenceEqual(new[] { "--remove-pause-pilot" })) return Gui(PilotForms.Remove);
    if (args.SequenceEqual(new[] { "--pause-setup-ui-check" })) return PilotForms.CheckUi();
    if (args.SequenceEqual(new[] { "--self-test" })) return GuardChecks.Run();
    if (args.Length != 0 || System.Environment.UserInteractive) {
      System.Console.WriteLine("No action taken. Use the Family pause-test setup or parent panel. This is not a complete child lock.");
      return 78;
    }
    // Blocks until the service stops.
    System.ServiceProcess.ServiceBase.Run(new GuardService());
    return 0;
  }
}
