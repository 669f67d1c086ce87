/*
 * A Windows Forms installer that unpacks an embedded MSI package into a per-user cache and runs
 * msiexec with shortcut feature choices. The form collects language, shortcut and launch options
 * and shows the archive-erasure warning. It then runs Install on a worker thread and, if the user
 * asked, switches to an empty archive profile through RestartWithNewArchive before starting the
 * studio. Main either shows the form or, with --quiet, calls Install directly, but only after an
 * explicit acceptance flag or a receipt left by an earlier successful install. Every path (cache,
 * receipt, executable, profile pointer) hangs off Home.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class Setup : Form {
    /// <summary>
    /// Written into the receipt after a successful install and compared in quiet mode, so changing
    /// this text makes every existing receipt fail the check and quiet installs return 1602 until
    /// --accept-archive-reset is passed.
    /// </summary>
    const string ArchivePolicy = "six-attempt-archive-reset-v1";
    static string Receipt => Path.Combine(Home, "archive-policy.accepted");
    /// <summary>
    /// With no active-profile.txt the archive is home itself; otherwise the file must hold a GUID
    /// in "N" form (32 hex digits) and the archive is home\Profiles\&lt;guid&gt;. Other content
    /// throws IOException, which also aborts the form constructor where this is called.
    /// </summary>
    static string CurrentArchive(string home) {
        string active = Path.Combine(home, "active-profile.txt");
        if (!File.Exists(active)) return home;
        string id = File.ReadAllText(active);
        Guid parsed;
        if (!Guid.TryParseExact(id, "N", out parsed)) throw new IOException("Invalid archive location");
        // The path is built from the parsed GUID re-formatted, never from the raw file text, so
        // only a hex directory name can reach Path.Combine.
        return Path.Combine(home, "Profiles", parsed.ToString("N"));
    }
    /// <summary>
    /// Refuses unless the current archive already has Data\vault-v1.json, then creates
    /// Profiles\&lt;new guid&gt;\Data and points active-profile.txt at it; the previous profile
    /// directory is left untouched.
    /// </summary>
    static void NewArchive(string home) {
        if (!File.Exists(Path.Combine(CurrentArchive(home), "Data", "vault-v1.json"))) throw new IOException("No existing password-protected archive");
        string id = Guid.NewGuid().ToString("N");
        string active = Path.Combine(home, "active-profile.txt");
        // The temporary name carries the new id, so two runs cannot write the same temp file, and
        // the pointer is swapped in one step instead of being rewritten in place.
        string temp = active + "." + id + ".tmp";
        Directory.CreateDirectory(Path.Combine(home, "Profiles", id, "Data"));
        // No byte-order mark, so the file holds exactly the 32 characters that CurrentArchive
        // parses.
        File.WriteAllText(temp, id, new UTF8Encoding(false));
        // File.Replace needs an existing destination and File.Move needs a missing one, hence the
        // branch.
        if (File.Exists(active)) File.Replace(temp, active, null); else File.Move(temp, active);
    }
    /// <summary>
    /// Serializes with anything else using the same session-local mutex name, waits up to 20
    /// seconds for it, then asks the installed executable to stop and switches the profile only if
    /// that command exits with code 0 within 30 seconds.
    /// </summary>
    static void RestartWithNewArchive() {
        using (var launchLock = new Mutex(false, @"Local\BrataLia-Trial-Launch")) {
            if (!launchLock.WaitOne(TimeSpan.FromSeconds(20))) throw new IOException("Close BrataLia and run setup again.");
            try {
                using (var stopProcess = Process.Start(new ProcessStartInfo(Path.Combine(Home, "BrataLia-Trial.exe"), "--stop") {UseShellExecute=false, CreateNoWindow=true})) {
                    if (!stopProcess.WaitForExit(30000) || stopProcess.ExitCode != 0) throw new IOException("Close BrataLia and run setup again.");
                }
                NewArchive(Home);
            } finally {
                // Reached only after WaitOne succeeded, because the timeout throws before the try;
                // releasing in finally keeps the mutex free even when the stop command or
                // NewArchive throws.
                launchLock.ReleaseMutex();
            }
        }
    }
    /// <summary>
    /// Recomputed on every access from the current user's local application data folder.
    /// </summary>
    static string Home { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrataLia Limited Test"); } }
    /// <summary>
    /// Before the first install (no executable yet) shortcuts default to on; afterwards the box
    /// mirrors whether the .lnk currently exists, so a reinstall keeps the earlier choice.
    /// </summary>
    static bool ShortcutDefault(Environment.SpecialFolder folder) {
        string exe = Path.Combine(Home, "BrataLia-Trial.exe");
        if (!File.Exists(exe)) return true;
        return File.Exists(Path.Combine(Environment.GetFolderPath(folder), "BrataLia Trial.lnk"));
    }
    /// <summary>
    /// Every text array is indexed by lang.SelectedIndex and must keep four entries in the order of
    /// the combo items: English, Swedish, Spanish, German.
    /// </summary>
    static readonly string[] intro = {"Install the BrataLia trial", "Installera BrataLias provversion", "Instala la versión de prueba de BrataLia", "BrataLia-Testversion installieren"};
    static readonly string[] copy = {"Try three illustrated stories with four steps each. Each text reply or image uses one step. All models are available to download.", "Prova tre illustrerade berättelser med fyra steg vardera. Ett textsvar eller en bild använder ett steg. Du kan ladda ner alla modeller.", "Prueba tres relatos ilustrados con cuatro pasos cada uno. Cada respuesta de texto o imagen utiliza un paso. Puedes descargar todos los modelos.", "Teste drei illustrierte Geschichten mit je vier Schritten. Jede Textantwort und jedes Bild zählen als ein Schritt. Alle Modelle stehen zum Download bereit."};
    static readonly string[] hw = {"Minimum and recommended hardware", "Minimikrav och rekommenderad dator", "Equipo mínimo y recomendado", "Mindestbedarf und Empfehlung"};
    static readonly string[] advice = {"Minimum to try: 64-bit Windows 10 22H2 or 11, 16 GB RAM, 20 GB free for stories. A dedicated GPU is optional for chat.\nFor Lustify V10 illustrations, aim for 32 GB RAM, 12 GB VRAM and 50–60 GB free on SSD.", "Miniminivå för att prova: 64-bitars Windows 10 22H2 eller 11, 16 GB RAM och 20 GB ledigt för berättelser. Chatt fungerar även utan separat grafikkort.\nFör bilder med Lustify V10, sikta på 32 GB RAM, 12 GB grafikminne och 50–60 GB ledigt på SSD.", "Mínimo orientativo: Windows 10 22H2 u 11 de 64 bits, 16 GB de RAM y 20 GB libres para relatos. El chat puede usar solo la CPU.\nPara ilustraciones con Lustify V10 recomendamos 32 GB de RAM, 12 GB de VRAM y 50–60 GB libres en SSD.", "Mindestbedarf zum Einstieg: Windows 10 22H2 oder 11 (64 Bit), 16 GB RAM und 20 GB frei für Geschichten. Chat ist auch ohne eigene GPU möglich.\nFür Bilder mit Lustify V10 empfehlen wir 32 GB RAM, 12 GB Grafikspeicher und 50–60 GB frei auf SSD."};
    static readonly string[] archiveNotice = {"Six consecutive incorrect passwords permanently erase every user’s BrataLia archive in this installation, including stories, pictures and memories. Continue installing?", "Sex felaktiga lösenord i rad raderar permanent alla användares BrataLia-arkiv i den här installationen, inklusive berättelser, bilder och minnen. Fortsätt installera?", "Seis contraseñas incorrectas consecutivas borran permanentemente los archivos de todos los usuarios de esta instalación de BrataLia, incluidos sus relatos, imágenes y recuerdos. ¿Continuar con la instalación?", "Sechs falsche Passwörter in Folge löschen dauerhaft die Archive aller Nutzer dieser BrataLia-Installation, einschließlich Geschichten, Bildern und Erinnerungen. Installation fortsetzen?"};
    static readonly string[] buttons = {"Install trial edition", "Installera provversionen", "Instalar versión de prueba", "Testversion installieren"};
    static readonly string[] waiting = {"Installing…", "Installerar…", "Instalando…", "Installation läuft…"};
    static readonly string[] open = {"Open studio when finished", "Öppna studion när det är klart", "Abrir el estudio al terminar", "Studio anschließend öffnen"};
    static readonly string[] desktopLabel = {"Create a desktop shortcut", "Skapa en genväg på skrivbordet", "Crear un acceso directo en el escritorio", "Desktop-Verknüpfung erstellen"};
    static readonly string[] startMenuLabel = {"Add BrataLia to the Start menu", "Lägg till BrataLia i Start-menyn", "Añadir BrataLia al menú Inicio", "BrataLia zum Startmenü hinzufügen"};
    static readonly string[] freshLabel = {"Forgot password · reinstall with an empty archive", "Glömt lösenord · installera om med tomt arkiv", "Olvidé la contraseña · reinstalar con un archivo vacío", "Passwort vergessen · mit leerem Archiv neu installieren"};
    static readonly string[] freshConfirm = {"Start with an empty archive and a new password? The previous archive stays encrypted with its old password.", "Vill du börja med ett tomt arkiv och ett nytt lösenord? Det tidigare arkivet förblir krypterat med sitt gamla lösenord.", "¿Empezar con un archivo vacío y una contraseña nueva? El archivo anterior seguirá cifrado con la contraseña antigua.", "Mit leerem Archiv und neuem Passwort beginnen? Das bisherige Archiv bleibt mit dem alten Passwort verschlüsselt."};
    Label title, description, hwTitle, tips;
    ComboBox lang;
    Button install;
    CheckBox launch;
    /// <summary>
    /// True while an install is in progress; FormClosing reads it to refuse closing the window.
    /// </summary>
    bool running;
    CheckBox desktop, startMenu, fresh;

    public Setup() {
        Text = "BrataLia Trial 1.1.14 · Setup";
        Font = new Font("Segoe UI", 10);
        ClientSize = new Size(585, 500);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(25, 20, 26);
        ForeColor = Color.WhiteSmoke;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var logo = new PictureBox();
        using (Stream logoResource = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo")) {
            using (Image logoImage = Image.FromStream(logoResource)) logo.Image = new Bitmap(logoImage);
        }
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        logo.SetBounds(28, 24, 180, 44);
        Controls.Add(logo);
        lang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        lang.Items.AddRange(new object[]{"English", "Svenska", "Español", "Deutsch"});
        lang.SetBounds(423, 30, 135, 32);
        Controls.Add(lang);
        title = new Label { Font = new Font(Font.FontFamily, 18, FontStyle.Bold) };
        title.SetBounds(28, 82, 532, 44);
        Controls.Add(title);
        description = new Label();
        description.SetBounds(30, 129, 520, 60);
        Controls.Add(description);
        hwTitle = new Label { ForeColor = Color.FromArgb(255, 154, 165), Font = new Font(Font, FontStyle.Bold) };
        hwTitle.SetBounds(30, 194, 520, 25);
        Controls.Add(hwTitle);
        tips = new Label();
        tips.SetBounds(30, 224, 525, 124);
        Controls.Add(tips);
        desktop = new CheckBox();
        desktop.SetBounds(30, 352, 515, 26);
        desktop.Checked = ShortcutDefault(Environment.SpecialFolder.DesktopDirectory);
        Controls.Add(desktop);
        startMenu = new CheckBox();
        startMenu.SetBounds(30, 380, 515, 26);
        startMenu.Checked = ShortcutDefault(Environment.SpecialFolder.Programs);
        Controls.Add(startMenu);
        launch = new CheckBox();
        launch.SetBounds(30, 408, 515, 26);
        launch.Checked = true;
        Controls.Add(launch);
        fresh = new CheckBox();
        // Only when an archive already exists does the forgot-password box appear. The window
        // grows from 500 to 538 pixels and the install button moves from 446 to 480. Otherwise
        // fresh is never added, stays unchecked and createFresh is false.
        bool archived = File.Exists(Path.Combine(CurrentArchive(Home), "Data", "vault-v1.json"));
        if (archived) {
            ClientSize = new Size(585, 538);
            fresh.SetBounds(30, 436, 530, 28);
            Controls.Add(fresh);
        }
        install = new Button();
        install.SetBounds(310, archived ? 480 : 446, 245, 36);
        install.BackColor = Color.FromArgb(255, 100, 124);
        install.ForeColor = Color.Black;
        install.FlatStyle = FlatStyle.Flat;
        Controls.Add(install);
        // Rewrites every visible text for the chosen language, including the window title, which
        // replaces the one set in the first line of the constructor.
        lang.SelectedIndexChanged += (a, b) => {
            int index = lang.SelectedIndex;
            Text = new[]{"BrataLia · Trial edition", "BrataLia · Provversion", "BrataLia · Versión de prueba", "BrataLia · Testversion"}[index];
            title.Text = intro[index];
            description.Text = copy[index];
            hwTitle.Text = hw[index];
            tips.Text = advice[index];
            desktop.Text = desktopLabel[index];
            startMenu.Text = startMenuLabel[index];
            launch.Text = open[index];
            install.Text = buttons[index];
        };
        // Setting the index raises SelectedIndexChanged, which fills all the labels for the first
        // time.
        lang.SelectedIndex = 0;
        // fresh is labelled here and in its own handler because it is subscribed only after the
        // initial selection has already fired.
        fresh.Text = freshLabel[lang.SelectedIndex];
        lang.SelectedIndexChanged += (a, b) => fresh.Text = freshLabel[lang.SelectedIndex];
        FormClosing += (a, b) => { if (running) b.Cancel = true; };
        install.Click += async (a, b) => {
            // Control values are captured on the UI thread before any await, so the background
            // lambdas never touch controls.
            int chosen = lang.SelectedIndex; bool addDesktop = desktop.Checked, addStart = startMenu.Checked;
            bool createFresh = fresh.Checked;
            // Button2 makes No the default, so pressing Enter cancels rather than accepting the
            // erasure policy.
            if (MessageBox.Show(this, archiveNotice[chosen], "BrataLia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            if (createFresh && MessageBox.Show(this, freshConfirm[chosen], "BrataLia", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            running = true;
            // Every input is disabled so launch.Checked, read after the awaits, cannot change
            // mid-install.
            lang.Enabled = install.Enabled = desktop.Enabled = startMenu.Enabled = launch.Enabled = fresh.Enabled = false;
            install.Text = waiting[chosen];
            try {
                int code = await Task.Run(() => Install(false, addDesktop, addStart));
                // 3010 is the Windows Installer code for success with a restart required; any
                // other non-zero code goes to the catch, which re-enables the form.
                if (code != 0 && code != 3010) throw new Exception("Windows Installer (" + code + ")");
                // The profile switch runs only after the package installed successfully.
                if (createFresh) await Task.Run(() => RestartWithNewArchive());
                if (launch.Checked) StartStudio();
                // running is cleared first, otherwise the FormClosing handler would cancel this
                // Close.
                running = false; Close();
            } catch (Exception error) {
                running = false;
                MessageBox.Show(this, error.Message, "BrataLia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lang.Enabled = install.Enabled = desktop.Enabled = startMenu.Enabled = launch.Enabled = fresh.Enabled = true;
                install.Text = buttons[chosen];
            }
        };
    }

    static void StartStudio() {
        Process.Start(new ProcessStartInfo(Path.Combine(Home, "BrataLia-Trial.exe")) { UseShellExecute=true });
    }

    /// <summary>
    /// Studio is always added; each shortcut goes to ADDLOCAL or REMOVE. For example desktop true
    /// and startMenu false gives " ADDLOCAL=Studio,DesktopShortcut REMOVE=StartMenuShortcut", and
    /// with both true the REMOVE part is omitted.
    /// </summary>
    static string ShortcutFeatures(bool desktop, bool startMenu) {
        var added = new List<string> { "Studio" };
        var removed = new List<string>();
        (desktop ? added : removed).Add("DesktopShortcut");
        (startMenu ? added : removed).Add("StartMenuShortcut");
        return " ADDLOCAL=" + string.Join(",", added) + (removed.Count == 0 ? "" : " REMOVE=" + string.Join(",", removed));
    }

    /// <summary>
    /// The embedded package is hashed and cached as BrataLia-1.1.14-&lt;first 16 hex digits of its
    /// SHA-256&gt;.msi, then msiexec runs and this blocks until it exits. The exit code is returned
    /// unchanged, and the receipt is written only on 0 or 3010.
    /// </summary>
    static int Install(bool quiet, bool desktop, bool startMenu) {
        string cache = Path.Combine(Home, "InstallerCache");
        Directory.CreateDirectory(cache);
        string hash;
        string msi;
        string temporary;
        using (Stream package = Assembly.GetExecutingAssembly().GetManifestResourceStream("package")) {
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "");
            package.Position = 0;
            msi = Path.Combine(cache, "BrataLia-1.1.14-" + hash.Substring(0, 16) + ".msi");
            // The package is always copied to a fresh temp file first; the finally block deletes
            // it whenever it was not moved into place.
            temporary = Path.Combine(cache, Guid.NewGuid().ToString("N") + ".tmp");
            try {
                using (var output = File.Create(temporary)) {
                    package.CopyTo(output);
                }
                if (File.Exists(msi)) {
                    using (var sha = SHA256.Create()) {
                        using (var existing = File.OpenRead(msi)) {
                            // A cached file with this name but different contents stops the
                            // install rather than being overwritten or used.
                            if (BitConverter.ToString(sha.ComputeHash(existing)).Replace("-", "") != hash) throw new IOException("Package cache verification failed.");
                        }
                    }
                } else {
                    File.Move(temporary, msi);
                }
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
            "/i \"" + msi + "\" " + (quiet ? "/qn" : "/passive") + ShortcutFeatures(desktop, startMenu) + " /norestart /l*v \"" + Path.Combine(cache, "setup.log") + "\"");
        psi.UseShellExecute = false;
        using (var installer = Process.Start(psi)) {
            installer.WaitForExit();
            int code = installer.ExitCode;
            // The receipt records that this policy text was accepted, allowing later --quiet runs
            // without the acceptance flag.
            if (code == 0 || code == 3010) File.WriteAllText(Receipt, ArchivePolicy, new UTF8Encoding(false));
            return code;
        }
    }

    /// <summary>
    /// The return value is the process exit code; quiet mode passes the msiexec code through.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        if (!Environment.Is64BitOperatingSystem) {
            MessageBox.Show("BrataLia requires Windows x64.");
            return 1;
        }
        if (Array.IndexOf(args, "--quiet") >= 0) {
            try {
                // 1602 is the Windows Installer "user cancelled" code, returned when quiet mode
                // cannot show the warning and has neither the acceptance flag nor a receipt
                // matching ArchivePolicy.
                if (Array.IndexOf(args, "--accept-archive-reset") < 0 && (!File.Exists(Receipt) || File.ReadAllText(Receipt) != ArchivePolicy)) return 1602;
                // Quiet installs keep the shortcut state found on disk, or add both shortcuts on a
                // first install.
                return Install(true, ShortcutDefault(Environment.SpecialFolder.DesktopDirectory), ShortcutDefault(Environment.SpecialFolder.Programs));
            } catch {
                // Any exception, including a cache hash mismatch or an unreadable receipt, becomes
                // exit code 1.
                return 1;
            }
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Setup());
        // The interactive path returns 0 whether or not the install succeeded or was cancelled.
        return 0;
    }
}
