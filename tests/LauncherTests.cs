/*
 * Tests a Windows Forms launcher that is reached only through reflection. Each test works in a
 * fresh temporary current folder and writes the files it needs there. It then creates the form
 * through its non-public constructor and checks controls, labels, exit codes and the exceptions
 * thrown by private methods. Helpers build small ISO 9660 images holding a SYSTEM.CNF and an
 * optional executable, so each disc check can be made to fail on its own. The launcher's static
 * lines field is emptied before every test, and a test that wants saved settings to come back
 * loads graphics.ini into it before opening a second form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// One job a test, through the launcher's private members, in a temporary folder made current.
// The current folder is process-wide, so every test lives in this one class and runs in turn.
public class LauncherTests : IDisposable {
    /// <summary>
    /// Passing true makes the class fail to load at once if the Launcher assembly or type cannot be
    /// found, rather than leaving a null to fail later.
    /// </summary>
    static readonly Type L = Type.GetType("Launcher, Launcher", true);
    /// <summary>
    /// Lookups with these flags find only non-public members, static or instance, so every member
    /// named in these tests must be non-public.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
    /// <summary>
    /// Boot is the SYSTEM.CNF text naming the launcher's own Id; with an Id of X it reads "BOOT2 =
    /// cdrom0:\X;1" and a newline.
    /// </summary>
    static readonly string Id = (string)L.GetField("Id", All).GetValue(null), Boot = "BOOT2 = cdrom0:\\" + Id + ";1\n";
    /// <summary>
    /// Relative paths, so Open creates them as empty files inside the temporary folder.
    /// </summary>
    static readonly string[] Runtime = { "runtime/ps2run.exe", "runtime/wgpu_native.dll", "runtime/SDL2.dll", "runtime/wide.txt" };
    /// <summary>
    /// old is captured during field initialisation, before the constructor changes the current
    /// folder.
    /// </summary>
    readonly string old = Directory.GetCurrentDirectory(), dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly List<Form> forms = new List<Form>();

    /// <summary>
    /// Emptying lines makes each form start as if nothing had been saved.
    /// </summary>
    public LauncherTests() { Directory.CreateDirectory(dir); Directory.SetCurrentDirectory(dir); Lines(new string[0]); }
    /// <summary>
    /// The forms are disposed and the folder is left before it is deleted.
    /// </summary>
    public void Dispose() { forms.ForEach(f => f.Dispose()); Directory.SetCurrentDirectory(old); Directory.Delete(dir, true); }

    static void Lines(string[] saved) { L.GetField("lines", All).SetValue(null, saved); }
    Form Open(params string[] files) {
        Directory.CreateDirectory("runtime");
        foreach (string f in files) File.WriteAllText(f, "");
        // The true argument lets Activator use the non-public constructor.
        Form form = (Form)Activator.CreateInstance(L, true);
        // Showing the form matters because a control reports Visible as false while its parent is
        // hidden, and the page and input-set assertions read Visible.
        form.Show(); forms.Add(form); return form;
    }
    static T Get<T>(Form f, string name) { return (T)L.GetField(name, All).GetValue(f); }
    static object Call(Form f, string name, params object[] args) {
        // Unwrapping gives tests the launcher's own exception, so Fails sees its message rather
        // than the reflection wrapper's.
        try { return L.GetMethod(name, All).Invoke(f, args); } catch (TargetInvocationException e) { throw e.InnerException; }
    }
    static string Fails(Action a) { return Assert.ThrowsAny<Exception>(a).Message; }
    static void Click(Control c, string text) {
        // Depth-first over the whole control tree; every button whose text matches is clicked, and
        // a matching button's own children are not searched.
        foreach (Control k in c.Controls) { if (k is Button b && b.Text == text) b.PerformClick(); else Click(k, text); }
    }
    /// <summary>
    /// A 52-byte 32-bit ELF header with machine byte 8 (MIPS) and zeros elsewhere; it passes the
    /// ELF check but fails the revision check.
    /// </summary>
    static byte[] Elf() { byte[] e = new byte[52]; new byte[] { 0x7F, 0x45, 0x4C, 0x46, 1 }.CopyTo(e, 0); e[18] = 8; return e; }
    // Descriptor at sector 16, root directory at 18, SYSTEM.CNF at 19 and the executable, when given, at 20.
    static string Image(string cnf, byte[] elf, int cut = 0) {
        // Twenty sectors plus 52 bytes, so an executable at sector 20 ends exactly at the end of
        // the file.
        byte[] img = new byte[20 * 2048 + 52], c = Encoding.ASCII.GetBytes(cnf);
        // Type 1 with CD001 marks a primary volume descriptor.
        img[16 * 2048] = 1; Encoding.ASCII.GetBytes("CD001").CopyTo(img, 16 * 2048 + 1);
        // The root directory record starts at offset 156, so 158 holds its extent (sector 18) and
        // 166 its length (one sector), little-endian.
        BitConverter.GetBytes(18).CopyTo(img, 16 * 2048 + 158); BitConverter.GetBytes(2048).CopyTo(img, 16 * 2048 + 166);
        int p = Record(img, 18 * 2048, "SYSTEM.CNF", 19, c);
        if (elf != null) Record(img, p, Id, 20, elf);
        string path = Path.GetFullPath(Path.GetRandomFileName() + ".iso");
        // cut trims bytes from the end; a cut of 10 leaves the executable shorter than its
        // recorded size.
        File.WriteAllBytes(path, img.Take(img.Length - cut).ToArray()); return path;
    }
    static int Record(byte[] img, int p, string name, int sector, byte[] data) {
        byte[] n = Encoding.ASCII.GetBytes(name + ";1");
        // Record length is 33 plus the name; "SYSTEM.CNF;1" is 12 bytes, giving 45.
        img[p] = (byte)(33 + n.Length); img[p + 32] = (byte)n.Length; n.CopyTo(img, p + 33);
        BitConverter.GetBytes(sector).CopyTo(img, p + 2); BitConverter.GetBytes(data.Length).CopyTo(img, p + 10);
        // Returns the offset just past this record, so the next record follows it directly.
        data.CopyTo(img, sector * 2048); return p + img[p];
    }
    /// <summary>
    /// Every image passed here is expected to make Inspect throw; the helper returns the
    /// exception's message.
    /// </summary>
    static string Inspect(string path) { return Fails(() => Call(null, "Inspect", path)); }

    [Fact]
    public void StartShowsFourPagesAndTheRailSwitchesThem() {
        Form f = Open();
        Button[] nav = Get<Button[]>(f, "nav"); Panel[] pages = Get<Panel[]>(f, "pages");
        Assert.Equal(new[] { "Vídeo", "Controles", "Partidas salvas", "Diagnóstico" }, nav.Select(b => b.Text.Trim()));
        Assert.False(Get<Button>(f, "play").Enabled);
        nav[2].PerformClick();
        Assert.Equal(new[] { false, false, true, false }, pages.Select(p => p.Visible));
    }

    [Fact]
    public void CheckModeFailsForMissingAndMadeImages() {
        // Casting to object makes the string array a single argument; otherwise it would be taken
        // as the whole params array.
        Func<string, object> check = path => Call(null, "Main", (object)new[] { "--check", path });
        Assert.Equal(1, check("missing.iso"));
        // A well-formed image still exits with 1 because its executable fails the revision check.
        Assert.Equal(1, check(Image(Boot, Elf())));
    }

    [Fact]
    public void InspectRules() {
        // All zeros, so there is no volume descriptor at sector 16.
        File.WriteAllBytes("zero.iso", new byte[17 * 2048]);
        Assert.Equal("ISO 9660 inválida.", Inspect("zero.iso"));
        Assert.StartsWith("Selecione a edição europeia", Inspect(Image("BOOT2 = cdrom0:\\OTHER;1\n", Elf())));
        Assert.Equal("Arquivo ausente na ISO: " + Id, Inspect(Image(Boot, null)));
        Assert.Equal("ELF inválido.", Inspect(Image(Boot, new byte[52])));
        Assert.Equal("Revisão do executável incompatível.", Inspect(Image(Boot, Elf())));
        // The last ten bytes of the executable are cut off.
        Assert.Equal("ISO incompleta.", Inspect(Image(Boot, Elf(), 10)));
    }

    [Fact]
    public void AFailingImageLeavesPlayOffAndIsNotRemembered() {
        string image = Image(Boot, Elf());
        // With iso.txt naming a failing image, the error appears in the status label as the form
        // opens.
        File.WriteAllText("iso.txt", image);
        Assert.Equal("Revisão do executável incompatível.", Get<Label>(Open(Runtime), "status").Text);
        File.Delete("iso.txt");
        Form f = Open(Runtime);
        Call(f, "SelectDisc", Image(Boot, new byte[52]));
        Assert.Equal("ELF inválido.", Get<Label>(f, "status").Text);
        Assert.False(Get<Button>(f, "play").Enabled);
        // A rejected disc leaves no iso.txt behind.
        Assert.False(File.Exists("iso.txt"));
    }

    [Fact]
    public void VideoProfilesSummaryAndGpuLock() {
        Form f = Open(Runtime);
        ComboBox profile = Get<ComboBox>(f, "profile");
        Func<object[]> state = () => new object[] { Get<CheckBox>(f, "gpu").Checked, Get<ComboBox>(f, "scale").SelectedIndex,
            Get<CheckBox>(f, "aa").Checked, Get<CheckBox>(f, "aniso").Checked, Get<CheckBox>(f, "adapt").Checked };
        profile.SelectedIndex = 4;
        Assert.Equal(new object[] { true, 3, true, true, false }, state());
        Assert.Equal(4, profile.SelectedIndex);
        profile.SelectedIndex = 1;
        Assert.Equal(new object[] { true, 0, false, false, true }, state());
        // Changing the height by hand moves the profile back to index 0.
        Get<ComboBox>(f, "height").SelectedIndex = 2;
        Assert.Equal(0, profile.SelectedIndex);
        Assert.StartsWith("1920 × 1080", Get<Label>(f, "summary").Text);
        // Open recreates an empty runtime folder, so the GPU files are missing.
        Directory.Delete("runtime", true);
        CheckBox gpu = Get<CheckBox>(Open(), "gpu");
        Assert.False(gpu.Checked || gpu.Enabled);
    }

    [Fact]
    public void RestoreMappingAndPortSwitch() {
        Form f = Open();
        ComboBox[] keys = Get<ComboBox[]>(f, "keyBoxes"), pad = Get<ComboBox[][]>(f, "padBoxes")[1];
        Get<Button[]>(f, "nav")[1].PerformClick();
        keys[0].SelectedItem = "B";
        Click(f, "Restaurar mapeamento");
        Assert.Equal("Up", keys[0].Text);
        Get<ComboBox>(f, "port").SelectedIndex = 2;
        Assert.Equal(new[] { false, false, true }, Get<Panel[]>(f, "inputSets").Select(p => p.Visible));
        pad[0].SelectedIndex = 5;
        Click(f, "Restaurar mapeamento");
        Assert.Equal(Enumerable.Range(0, 14), pad.Select(b => b.SelectedIndex));
    }

    [Fact]
    public void SavedSettingsComeBackAndRepeatsAreRefused() {
        Form f = Open();
        Get<ComboBox>(f, "height").SelectedIndex = 3;
        Get<CheckBox>(f, "full").Checked = true;
        Get<ComboBox[]>(f, "keyBoxes")[0].SelectedItem = "B";
        Get<ComboBox[][]>(f, "padBoxes")[0][0].SelectedIndex = 1;
        // Swapping the first two indices keeps every pad value unique, which SaveOptions requires.
        Get<ComboBox[][]>(f, "padBoxes")[0][1].SelectedIndex = 0;
        Call(f, "SaveOptions");
        // Feeds the written file back in as saved lines before the second form opens.
        Lines(File.ReadAllLines("graphics.ini"));
        Form g = Open();
        Assert.Equal(3, Get<ComboBox>(g, "height").SelectedIndex);
        Assert.True(Get<CheckBox>(g, "full").Checked);
        Assert.Equal("B", Get<ComboBox[]>(g, "keyBoxes")[0].Text);
        Assert.Equal(1, Get<ComboBox[][]>(g, "padBoxes")[0][0].SelectedIndex);
        Get<CheckBox>(g, "full").Checked = false;
        Call(g, "SaveOptions");
        Assert.Contains("full=0", File.ReadAllLines("graphics.ini"));
        string saved = File.ReadAllText("graphics.ini");
        // Box 1 now repeats box 0's B, so the save is refused and the file is left unchanged.
        Get<ComboBox[]>(g, "keyBoxes")[1].SelectedItem = "B";
        Assert.StartsWith("Entrada repetida em Teclado", Fails(() => Call(g, "SaveOptions")));
        Assert.Equal(saved, File.ReadAllText("graphics.ini"));
    }

    [Fact]
    public void BackupNeedsACardAndListsNewestFirst() {
        Form f = Open();
        Assert.Equal("O cartão ainda não foi criado.", Fails(() => Call(f, "Backup")));
        Directory.CreateDirectory("saves/backups");
        // An older backup named by timestamp, plus a 512-byte card file to back up.
        File.WriteAllBytes("saves/backups/2000-01-01_00-00-00-000.ps2", new byte[1]);
        File.WriteAllBytes("saves/un5.ps2", new byte[512]);
        Call(f, "Backup");
        Get<Button[]>(f, "nav")[2].PerformClick();
        ListBox list = Get<ListBox>(f, "backups");
        Assert.Equal(2, Directory.GetFiles("saves/backups").Length);
        // The new backup is listed first, pushing the older one to index 1.
        Assert.Equal(new[] { 2, 1 }, new[] { list.Items.Count, list.Items.IndexOf("2000-01-01_00-00-00-000.ps2") });
        Assert.Contains("512 bytes", Get<Label>(f, "cardInfo").Text);
    }

    [Fact]
    public void DiagnosticsShowsTheLastDeviceAndSevenNewestLines() {
        List<string> log = new List<string> { "[gpu] First device" };
        for (int i = 1; i <= 9; i++) log.Add("[auto] line " + i);
        log.AddRange(new[] { "[gpu] Second device", "[gpu] 12 submits", "other" });
        // Log indices: 0 is the first device, 1 to 9 are the auto lines, then the second device,
        // the submit count and an unrelated line.
        File.WriteAllLines("ultimo-jogo.log", log);
        Form f = Open(Runtime);
        Get<Button[]>(f, "nav")[3].PerformClick();
        // The device label skips the later "[gpu] 12 submits" line.
        Assert.Equal("Second device", Get<Label>(f, "hw").Text);
        string[] notes = Get<Label>(f, "notes").Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("WebGPU   Arquivos presentes", notes[1]);
        Assert.Equal(log.GetRange(3, 7), notes.Skip(2));
    }

    [Fact]
    public void LaunchInfoBuildsArgumentsAndEnvironment() {
        Form f = Open("runtime/ps2run.exe", "runtime/wgpu_native.dll");
        // Only two of the three runtime files exist, and the message names the missing one with a
        // backslash.
        Assert.Equal("Falta runtime\\wide.txt.", Fails(() => Call(f, "LaunchInfo")));
        File.WriteAllText("runtime/wide.txt", "");
        // An inherited UN5_AA must not reach the child environment; finally clears it so later
        // tests are unaffected.
        Environment.SetEnvironmentVariable("UN5_AA", "1");
        try {
            ProcessStartInfo info = (ProcessStartInfo)Call(f, "LaunchInfo");
            Assert.Equal("runtime/ps2run.exe", info.FileName);
            Assert.Contains(" --pal --widescreen", info.Arguments);
            var env = info.EnvironmentVariables;
            Assert.Equal(new[] { "gpu", "2", "720" }, new[] { env["PS2_GS"], env["PS2_SCALE"], env["UN5_HEIGHT"] });
            Assert.Equal("Up,Down,Left,Right,Z,X,A,S,Q,W,1,2,Return,Backspace,J,L,I,K,4,6,8,5", env["UN5_KEYS"]);
            // The default pad mapping is the identity order 0 to 13.
            Assert.Equal(string.Join(" ", Enumerable.Range(0, 14)), env["UN5_PAD_A"]);
            Assert.False(env.ContainsKey("UN5_AA"));
            Get<ComboBox>(f, "rate").SelectedIndex = 1;
            Assert.Contains(" --ntsc", ((ProcessStartInfo)Call(f, "LaunchInfo")).Arguments);
        } finally { Environment.SetEnvironmentVariable("UN5_AA", null); }
    }
}
