/*
 * Builds the Windows Forms screens for a pause pilot. The setup form links a chosen standard child
 * Windows account to an online family profile and installs the pause service. The parent form asks
 * the running service for a five-minute unlock or a recovery. Window and Panel give a styled form
 * with a scrolling panel that re-stacks its children whenever it resizes or gains a control, so
 * Text, Secret and Button only need to add controls in display order. RunSetup and RunParent
 * relaunch elevated when not already administrator. CheckUi renders both forms in fixture mode
 * off-screen, asserts their start state and narrow layout, and saves screenshots.
 */
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using JALRETOR;

namespace CytaLix.ChildGuard;

internal static class PilotForms
{
    /// <summary>
    /// Form whose Show does not activate the window, so the off-screen fixture forms in CheckUi do
    /// not take focus from the active window.
    /// </summary>
    private sealed class PreviewForm : Form { protected override bool ShowWithoutActivation => true; }

    /// <summary>
    /// A preview selects the non-activating form; every window starts at 780×720, centred, cannot
    /// shrink below 600×600, and uses white text on a dark background.
    /// </summary>
    private static Form Window(string title, bool preview = false)
    {
        var form = preview ? new PreviewForm() : new Form();
        form.Text = title; form.Width = 780; form.Height = 720; form.MinimumSize = new(600, 600);
        form.StartPosition = FormStartPosition.CenterScreen;
        form.Font = new("Segoe UI", 10F); form.BackColor = Color.FromArgb(20, 31, 49); form.ForeColor = Color.White;
        return form;
    }

    /// <summary>
    /// Lays children out by hand instead of relying on a layout container: each control is placed
    /// under the previous one at the panel's left padding with a 13-pixel gap, and text boxes,
    /// combo boxes, check boxes and labels get the full usable width.
    /// </summary>
    private static Panel Panel(Form form)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new(24), AutoScroll = true };
        form.Controls.Add(panel);
        // Setting sizes and locations inside Fit raises Layout again; this flag makes that nested
        // call return at once, and the finally resets it even if measuring throws, so later
        // resizes still refit.
        var fitting = false;
        void Fit()
        {
            if (fitting) return;
            fitting = true;
            try
            {
                // Usable width is the client width minus the 24-pixel padding on both sides and a
                // further 22 pixels kept for the vertical scrollbar, never below 240; a client
                // width of 560 gives 560 − 48 − 22 = 490.
                var width = Math.Max(240, panel.ClientSize.Width - panel.Padding.Horizontal - 22);
                var y = panel.Padding.Top;
                foreach (Control control in panel.Controls)
                {
                    // Labels are re-wrapped at the usable width and resized to their preferred
                    // height for that width, so long Danish sentences grow downward instead of
                    // spilling sideways.
                    if (control is Label label) { label.MaximumSize = new(width, 0); label.Size = label.GetPreferredSize(new(width, 0)); }
                    if (control is TextBox or ComboBox or CheckBox) control.Width = width;
                    if (control is CheckBox box)
                        box.Height = Math.Max(54, TextRenderer.MeasureText(box.Text, box.Font, new(width - 24, int.MaxValue), TextFormatFlags.WordBreak).Height + 16);
                    // Buttons stop auto-sizing so their width is text width plus padding (24) plus
                    // 24 more, capped at the usable width, and their height is at least 42.
                    if (control is Button button) { button.AutoSize = false; button.Width = Math.Min(width, TextRenderer.MeasureText(button.Text, button.Font).Width + button.Padding.Horizontal + 24); button.Height = Math.Max(42, button.Font.Height + button.Padding.Vertical + 12); }
                    // AutoScrollPosition is zero or negative while scrolled; adding it keeps
                    // refits after scrolling in the panel's scrolled coordinates, so controls do
                    // not jump.
                    control.Location = new(panel.Padding.Left + panel.AutoScrollPosition.X, y + panel.AutoScrollPosition.Y);
                    y += control.Height + 13;
                }
                // A minimum width of 0 allows only vertical scrolling; the height is the running y
                // after the last control plus the bottom padding.
                panel.AutoScrollMinSize = new(0, y + panel.Padding.Bottom);
            }
            finally { fitting = false; }
        }
        panel.ClientSizeChanged += (_, _) => Fit(); panel.ControlAdded += (_, _) => Fit(); panel.Layout += (_, _) => Fit();
        return panel;
    }
    /// <summary>
    /// Adds a wrapping label; a heading gets 17-point bold type, and the returned label lets
    /// callers rewrite it later as a status line.
    /// </summary>
    private static Label Text(Panel panel, string text, bool heading = false)
    {
        var label = new Label { Text = text, AutoSize = true, MaximumSize = new(650, 0), Margin = new(0, 0, 0, 13) };
        if (heading) label.Font = new("Segoe UI", 17F, FontStyle.Bold);
        panel.Controls.Add(label);
        return label;
    }
    /// <summary>
    /// Adds a masked text box whose MaxLength caps input: 64 characters for the one-time code, 12
    /// for each PIN box.
    /// </summary>
    private static TextBox Secret(Panel panel, int maximum)
    {
        var box = new TextBox { Width = 620, MaxLength = maximum, UseSystemPasswordChar = true, Margin = new(0, 0, 0, 13) };
        panel.Controls.Add(box);
        return box;
    }
    private static Button Button(Panel panel, string title)
    {
        var button = new Button
        {
            Text = title, AutoSize = true, Height = 42,
            BackColor = Color.FromArgb(53, 124, 228), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Padding = new(12, 5, 12, 5), Margin = new(0, 5, 0, 13)
        };
        panel.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// With fixture set, sample accounts replace the real inventory and the start button stays
    /// disabled, so the form can be rendered without touching the machine.
    /// </summary>
    internal static Form Setup(bool fixture = false)
    {
        var form = Window("CYTALIX Family · kontrolleret pausetest", fixture);
        var panel = Panel(form);
        Text(panel, "Forbind barnets Windows-konto med Family", true);
        Text(panel, "Denne beta tester kun Pause fra hjemmesiden og forældreadgang. Den er ikke den færdige børnelås: skærmtidsgrænser, spil- og hjemmesideblokering samt automatiske opdateringer er ikke aktive i denne prøve.");
        // The process user's SID is treated as the parent account: it is kept out of the child
        // list and later compared with the owner of the interactive session.
        using var identity = WindowsIdentity.GetCurrent();
        var parentSid = identity.User!.Value;
        // The fixture list pairs a sample child with the current user as sample parent, so the
        // parent lookup below finds a match without reading real accounts.
        var inventory = fixture
            ? new ChildAccountInventory([
                new ChildWindowsAccount("Barn · eksempel", "S-1-5-21-101-202-303-1001", true, false, false, true),
                new ChildWindowsAccount("Forælder · eksempel", parentSid, true, true, false, true)], true, "")
            : ChildWindowsAccounts.Read();
        var current = inventory.Accounts.SingleOrDefault(account => account.Sid == parentSid);
        Text(panel, "Forældrekonto: " + (fixture ? "Forælder · eksempel" : current?.Name ?? "Ikke fundet"));
        Text(panel, "Vælg barnets standardkonto i Windows. Ingen konto bliver oprettet eller ændret.");
        var child = new ComboBox { Width = 620, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(ChildWindowsAccount.Name), Margin = new(0, 0, 0, 13) };
        // Only enabled accounts that are not administrators, not guests and not the parent are
        // offered as the child.
        foreach (var account in inventory.Accounts.Where(account => account.Enabled && !account.Administrator && !account.Guest && account.Sid != parentSid))
            child.Items.Add(account);
        // No child is preselected; CheckUi fails if this index is anything but -1.
        child.SelectedIndex = -1;
        panel.Controls.Add(child);
        Text(panel, "Engangskode fra cytalix.com → Family → barnets profil → Computere");
        var code = Secret(panel, 64);
        Text(panel, "Vælg en forældre-PIN med 6–12 tal, og gentag den nedenunder.");
        var pin = Secret(panel, 12);
        var repeat = Secret(panel, 12);
        var consent = new CheckBox
        {
            Text = "Jeg kan logge ind på denne separate Windows-forældrekonto og ved, at pausetesten kan afbryde barnets session.",
            AutoSize = false, Width = 640, Height = 54, Checked = false,
            Margin = new(0, 0, 0, 10)
        };
        panel.Controls.Add(consent);
        // While the async setup runs, busy cancels every close request so the form cannot close
        // halfway through installation.
        var busy = false;
        form.FormClosing += (_, args) => { if (busy) args.Cancel = true; };
        var start = Button(panel, "Start den kontrollerede pausetest");
        start.Enabled = !fixture;
        var status = Text(panel, "Når prøven er installeret: log ind som barnet, og afprøv Pause på hjemmesiden. Brug Skift bruger til forældrekontoen for at åbne forældrepanelet. Programmer lukkes ikke af pausetesten.");
        // Checks run cheapest first and nothing is installed before Prepare: form input, then the
        // session owner, then a fresh account read, then PIN format, then existing installs, and
        // only then network enrollment and the user's confirmation.
        start.Click += async (_, _) =>
        {
            if (fixture) return;
            // Disabling the button and every input blocks a second submission while the awaits
            // below yield to the message loop.
            start.Enabled = false; busy = true; var prepared = false;
            foreach (var input in new Control[] { child, code, pin, repeat, consent }) input.Enabled = false;
            // Any exception goes to the status label. The finally clears the code and both PIN
            // boxes on every outcome, including a declined confirmation, and re-enables the
            // inputs. The start button is re-enabled only on decline or error, so after a success
            // it stays disabled.
            try
            {
                if (child.SelectedItem is not ChildWindowsAccount selected || !consent.Checked || pin.Text != repeat.Text)
                    throw new InvalidOperationException("Vælg barnets konto, gentag samme PIN og bekræft forældreadgangen.");
                if (WindowsChildSessions.CurrentSessionOwnerSid() != parentSid)
                    throw new InvalidOperationException("Log først ind på Windows-forældrekontoen. Opsætningen må ikke køres i barnets Windows-session.");
                var readinessCheck = ChildAccountPreparation.Evaluate(ChildWindowsAccounts.Read(), selected.Sid, parentSid);
                if (!readinessCheck.AccountsReady) throw new InvalidOperationException(readinessCheck.Message);
                if (!PinAuthority.ValidPin(pin.Text)) throw new InvalidOperationException("PIN skal bestå af 6–12 tal.");
                status.Text = "Kontrollerer installation og forbinder med Family…";
                var runtime = PilotRuntime.Load(bootstrap: true);
                // An existing state file or service registration stops setup before enrollment, so
                // the PIN stored by an earlier install is never replaced.
                if (File.Exists(Path.Combine(GuardStore.ProductionRoot, "guard.json"))) throw new InvalidOperationException("En tidligere pausetest findes allerede. Afinstallér den først; dens PIN bliver ikke overskrevet.");
                if (NativeGuardRegistration.Exists()) throw new InvalidOperationException("En eksisterende pausetjeneste bevares. Afinstallér den først.");
                using var client = new FamilyDeviceClient();
                // The machine name sent at enrollment is cut to its first 60 characters when
                // longer.
                await client.Enroll(code.Text.Trim(), Environment.MachineName.Length <= 60 ? Environment.MachineName : Environment.MachineName[..60]);
                var device = await client.Poll();
                // The dialog defaults to No (Button2); any answer other than Yes returns before
                // Prepare, so nothing local is changed.
                if (MessageBox.Show(form, "Family-profil: " + device.Name + "\nWindows-konto: " + selected.Name + "\n\nSkal pausetesten knytte netop disse to sammen? Kun den valgte standardkonto må pauses.", "Kontrollér barnets profil og Windows-konto", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    status.Text = "Tilknytningen er afbrudt, og pausetjenesten er ikke aktiveret. Fjern den uafsluttede computer under Family på hjemmesiden. Brug en ny engangskode ved genforsøg.";
                    start.Enabled = true; return;
                }
                var childId = client.Session.ChildId;
                // From here on the machine holds pilot state, so prepared switches the error text
                // to ask for an uninstall before retrying.
                GuardInstallation.Prepare(selected.Sid, parentSid, childId, pin.Text);
                prepared = true;
                var store = new GuardStore();
                // The enrollment is saved, read back through Restore (false aborts setup), and
                // polled once; the connection is disposed before the service is installed.
                using (var family = new GuardFamilyConnection(store))
                {
                    family.SaveEnrollment(client.Saved());
                    if (!family.Restore()) throw new InvalidDataException("Family kunne ikke gendannes.");
                    await family.Poll(null);
                }
                // Service installation must finish within 45 seconds or the token cancels it and
                // the catch reports failure.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                await GuardServiceInstallation.InstallPrepared(runtime.Root, runtime.Manifest, deadline.Token);
                status.Text = "Pausetesten er installeret. Skift til barnets konto og afprøv Pause og Genoptag på hjemmesiden. Via Windows-forældrekontoen kan du åbne 'Family Forældreadgang' eller afinstallere prøven. Kun denne pausefunktion er klar til kontrolleret afprøvning; resten af børnelåsen er ikke aktiv.";
            }
            catch (Exception exception)
            { status.Text = "Opsætningen blev ikke gennemført: " + exception.Message + (prepared ? " Afinstallér denne pausetest før ny opsætning." : " Ingen ny pausetjeneste er aktiveret. Ret oplysningerne, og prøv igen."); start.Enabled = true; }
            finally { code.Clear(); pin.Clear(); repeat.Clear(); busy = false; foreach (var input in new Control[] { child, code, pin, repeat, consent }) input.Enabled = true; }
        };
        return form;
    }

    /// <summary>
    /// Gives the parent two requests to the running service: unlock, which sends the PIN, and
    /// recover, which sends none; fixture mode disables both buttons.
    /// </summary>
    internal static Form Parent(bool fixture = false)
    {
        var form = Window("CYTALIX Family · forældreadgang til pausetest", fixture);
        var panel = Panel(form);
        Text(panel, "Forældreadgang", true);
        Text(panel, "Denne side åbner en midlertidig pausefritagelse i fem minutter. Hvis Family stadig står på Pause, gælder pausen igen, når tiden udløber. Skift derefter Windows-bruger til barnet.");
        Text(panel, "Forældre-PIN");
        var pin = Secret(panel, 12);
        var unlock = Button(panel, "Tillad fem minutter med PIN");
        var recover = Button(panel, "Gendan via Windows-forældrekonto");
        Text(panel, "Gendannelse virker kun fra den Windows-forældrekonto, der blev valgt ved opsætningen. Den kræver ikke internet. Prøven kan også fjernes via Windows → Apps → CYTALIX Family pausetest.");
        unlock.Enabled = recover.Enabled = !fixture;
        var status = Text(panel, "Ingen ændring er foretaget.");
        // The PIN format is checked locally only for unlock. A reply counts as granted only when
        // it is both authorized and temporarily unlocked. Any exception is reported as the service
        // not answering. The PIN box is cleared after every attempt.
        async Task Request(string action)
        {
            if (fixture) return;
            if (action == "unlock" && !PinAuthority.ValidPin(pin.Text)) { status.Text = "Indtast din forældre-PIN med 6–12 tal."; return; }
            unlock.Enabled = recover.Enabled = false;
            try
            {
                var reply = await GuardClient.Request(action, action == "unlock" ? pin.Text : null);
                status.Text = reply.Authorized && reply.TemporarilyUnlocked
                    ? "Midlertidig adgang er givet i fem minutter. Skift nu til barnets Windows-konto."
                    : "Adgang blev ikke givet. Kontrollér PIN eller brug den valgte Windows-forældrekonto.";
            }
            catch { status.Text = "Pausetjenesten svarer ikke. Prøv igen, eller afinstallér pausetesten fra forældrekontoen."; }
            finally { pin.Clear(); unlock.Enabled = recover.Enabled = true; }
        }
        unlock.Click += async (_, _) => await Request("unlock");
        recover.Click += async (_, _) => await Request("recover");
        return form;
    }

    /// <summary>
    /// Returns false when already an administrator, so the caller goes on in this process.
    /// Otherwise it starts the same executable through the runas verb with the given argument and
    /// returns true, so the caller exits with 0.
    /// </summary>
    private static bool Elevate(string argument)
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return false;
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = Environment.ProcessPath!,
            Arguments = argument, UseShellExecute = true, Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory
        });
        return true;
    }

    /// <summary>
    /// The argument passed to Elevate is the one the relaunched, elevated process receives.
    /// </summary>
    internal static int RunSetup()
    {
        if (Elevate("--setup-pause-pilot")) return 0;
        Application.SetHighDpiMode(HighDpiMode.SystemAware); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using var form = Setup();
        Application.Run(form);
        return 0;
    }

    internal static int RunParent()
    {
        if (Elevate("--parent-panel")) return 0;
        Application.SetHighDpiMode(HighDpiMode.SystemAware); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using var form = Parent();
        Application.Run(form);
        return 0;
    }

    /// <summary>
    /// Self-check that builds both forms in fixture mode far off-screen and throws on failure.
    /// Controls[0] is the panel that Panel added, so these checks read the stacked controls
    /// directly.
    /// </summary>
    internal static int CheckUi()
    {
        Application.SetHighDpiMode(HighDpiMode.SystemAware); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using var setup = Setup(true);
        setup.ShowInTaskbar = false;
        setup.StartPosition = FormStartPosition.Manual;
        setup.Location = new(-30000, -30000);
        setup.Show();
        // DoEvents handles the pending layout and paint messages so Fit has placed everything
        // before the checks and screenshots.
        Application.DoEvents();
        setup.PerformLayout();
        var controls = setup.Controls[0].Controls;
        // The setup form must open with no child chosen, consent unchecked, no enabled button and
        // every text box masked.
        if (controls.OfType<ComboBox>().Single().SelectedIndex != -1 || controls.OfType<CheckBox>().Single().Checked
            || controls.OfType<Button>().Any(button => button.Enabled) || controls.OfType<TextBox>().Any(t => !t.UseSystemPasswordChar))
            throw new InvalidOperationException("Setup must start without guessed identity/consent or exposed secrets");
        using (var image = new Bitmap(setup.Width, setup.Height)) { setup.DrawToBitmap(image, new(0,0,image.Width,image.Height)); image.Save(Path.Combine(AppContext.BaseDirectory, "family-pause-setup.png")); }
        // At the 600-pixel minimum width there must be no horizontal scrollbar and no text box
        // ending within 5 pixels of the panel's right edge.
        setup.Width = 600;
        setup.PerformLayout();
        Application.DoEvents();
        var flow = (Panel)setup.Controls[0];
        if (flow.HorizontalScroll.Visible || flow.Controls.OfType<TextBox>().Any(c => c.Right > flow.ClientSize.Width - 5))
            throw new InvalidOperationException("Narrow setup input overflow");
        using (var image = new Bitmap(setup.Width, setup.Height)) { setup.DrawToBitmap(image, new(0,0,image.Width,image.Height)); image.Save(Path.Combine(AppContext.BaseDirectory, "family-pause-setup-narrow.png")); }
        setup.Hide();
        using var parent = Parent(true);
        parent.ShowInTaskbar = false;
        parent.StartPosition = FormStartPosition.Manual;
        parent.Location = new(-30000, -30000);
        parent.Show();
        Application.DoEvents();
        using (var image = new Bitmap(parent.Width, parent.Height)) { parent.DrawToBitmap(image, new(0,0,image.Width,image.Height)); image.Save(Path.Combine(AppContext.BaseDirectory, "family-pause-parent.png")); }
        parent.Hide();
        return 0;
    }

    /// <summary>
    /// Uninstalls the pilot. When a state file exists, only the parent SID it records may remove
    /// it. Stopping the service and waiting for it to disappear share one 20-second deadline. Pilot
    /// data is deleted only after the registration is gone. Returns 0 on success, or 1 after a
    /// warning dialog.
    /// </summary>
    internal static int Remove()
    {
        try
        {
            var root = PilotRuntime.ResolveForRemoval();
            var statePath = Path.Combine(GuardStore.ProductionRoot, "guard.json");
            GuardStore? store = null;
            if (File.Exists(statePath))
            {
                store = new GuardStore();
                var state = store.Read();
                using var identity = WindowsIdentity.GetCurrent();
                if (identity.User?.Value != state.ParentSid) throw new UnauthorizedAccessException("Brug den valgte Windows-forældrekonto.");
            }
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // The registration is opened only when it is verified against this install's
            // executable; null means there is nothing to stop or delete.
            using (var serviceRegistration = NativeGuardRegistration.OpenVerifiedForRemoval(Path.Combine(root, "CYTALIX.ChildGuard.exe")))
            {
                if (serviceRegistration is not null)
                {
                    serviceRegistration.Stop(deadline.Token).GetAwaiter().GetResult();
                    serviceRegistration.DeleteOwnedRegistration();
                }
            }
            NativeGuardRegistration.WaitAbsent(deadline.Token).GetAwaiter().GetResult();
            store?.RemovePilotData();
            return 0;
        }
        catch (Exception exception)
        {
            MessageBox.Show("Pausetesten kunne ikke fjernes sikkert: " + exception.Message, "CYTALIX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}
