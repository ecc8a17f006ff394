/*
 * Windows Forms launcher that validates a disc image, edits video, input and save settings, keeps
 * memory-card backups and starts an external runtime with those settings. Settings are read once
 * from graphics.ini into a static array, and each page's controls take their starting values from
 * it through Setting and Saved. SelectDisc runs Inspect on the chosen image and enables the play
 * button only when it passes and the runtime files exist. Play rebuilds the launch options from
 * the controls, revalidates and caches the executable, saves settings, copies the card, runs the
 * child process, logs its error stream and refreshes diagnostics. Main offers a headless --check
 * mode that returns 0 or 1, and otherwise allows one launcher per folder through a named mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Forms;

class Launcher : Form {
    /// <summary>
    /// Executable name that must appear in SYSTEM.CNF's boot line and as a root directory entry; it
    /// is also the file name used in the cache folder.
    /// </summary>
    private const string Id = "SLES_556.05";
    /// <summary>
    /// Used when HasGpu finds both GPU files; otherwise the Legacy executable is launched instead.
    /// </summary>
    private const string Runner = "runtime/ps2run.exe";
    private const string Legacy = "runtime/ps2run-cpu.exe";
    private const string Card = "saves/un5.ps2";
    /// <summary>
    /// A card present before play, or a backup chosen for restore, must have exactly this length in
    /// bytes or the operation is refused.
    /// </summary>
    private const long CardSize = 8650752;
    private static readonly Color Ink = Color.FromArgb(17, 22, 30);
    private static readonly Color Rail = Color.FromArgb(23, 30, 41);
    private static readonly Color Box = Color.FromArgb(35, 45, 60);
    private static readonly Color Amber = Color.FromArgb(255, 167, 54);
    private static readonly Color Muted = Color.FromArgb(170, 187, 209);
    private static readonly Color Mint = Color.FromArgb(102, 225, 179);
    /// <summary>
    /// Read once when the type is initialised; a missing file gives an empty array, so every
    /// Setting call returns its fallback. SaveOptions does not refresh this array during the run.
    /// </summary>
    private static string[] lines = File.Exists("graphics.ini") ? File.ReadAllLines("graphics.ini") : new string[0];
    private Panel[] pages = new Panel[4];
    private Button[] nav = new Button[4];
    private Label status, discName, summary, hint, cardInfo, notes, hw;
    private Button play, browse;
    private CheckBox gpu, aa, full, adapt, aniso, partner, pause, pack;
    private ComboBox scale, aspect, rate, height, port, profile;
    private ListBox backups;
    /// <summary>
    /// Keeps the last GPU line found in the log, so later Diagnostics calls still show it when a
    /// newer log has no such line.
    /// </summary>
    private string iso = "", device = "Windows x64";
    /// <summary>
    /// True only while ChooseProfile sets controls, so their change handlers do not switch the
    /// profile back to Personalizado halfway through.
    /// </summary>
    private bool selecting;
    /// <summary>
    /// Parallel by index with defaults and keyBoxes: 22 entries each.
    /// </summary>
    private string[] keylabels = { "Cima", "Baixo", "Esquerda", "Direita", "Cruz", "Círculo", "Quadrado", "Triângulo", "L1", "R1", "L2", "R2", "Start", "Select", "Esq. ←", "Esq. →", "Esq. ↑", "Esq. ↓", "Dir. ←", "Dir. →", "Dir. ↑", "Dir. ↓" };
    private string[] defaults = "Up,Down,Left,Right,Z,X,A,S,Q,W,1,2,Return,Backspace,J,L,I,K,4,6,8,5".Split(',');
    /// <summary>
    /// These 14 names are both the row labels and the choice list of every pad combo, so a stored
    /// pad value is an index into this array.
    /// </summary>
    private string[] padnames = { "A / Cruz", "B / Círculo", "X / Quadrado", "Y / Triângulo", "LB / L1", "RB / R1", "L3", "R3", "Select", "Start", "Cima", "Baixo", "Esquerda", "Direita" };
    private string[] physical = { "Up","Down","Left","Right","Return","Backspace","Space","Tab","Left Shift",
        "Right Shift","Left Ctrl","Right Ctrl","Left Alt","Right Alt","CapsLock","Home","End","PageUp",
        "PageDown","Insert","Delete" };
    private ComboBox[] keyBoxes = new ComboBox[22];
    /// <summary>
    /// padBoxes[0] belongs to port entry 1 and padBoxes[1] to port entry 2.
    /// </summary>
    private ComboBox[][] padBoxes = { new ComboBox[14], new ComboBox[14] };
    private Panel[] inputSets = new Panel[3];

    /// <summary>
    /// Seeks to sector × 2048, computed as long so large sectors don't overflow; sector 16 lands at
    /// byte 32768. The checked cast throws OverflowException for sizes above int.MaxValue, and a
    /// short read means the image is truncated.
    /// </summary>
    static byte[] Read(BinaryReader r, uint sector, uint size) {
        r.BaseStream.Position = sector * 2048L;
        byte[] data = r.ReadBytes(checked((int)size));
        if (data.Length != size) throw new InvalidDataException("ISO incompleta.");
        return data;
    }
    /// <summary>
    /// Walks ISO 9660 directory records, whose first byte is the record length. A zero length is
    /// sector padding, so p jumps to the next 2048 boundary, for example p = 2100 becomes 4096.
    /// Names are matched exactly with the ";1" version suffix. Offset 2 holds the extent sector and
    /// offset 10 the data size, read by BitConverter in host order, which is little-endian on x86
    /// and x64.
    /// </summary>
    static byte[] Entry(BinaryReader r, byte[] dir, string name) {
        for (int p = 0; p < dir.Length;) {
            int n = dir[p];
            if (n == 0) { p = (p / 2048 + 1) * 2048; continue; }
            // A record needs at least 34 bytes, must lie inside the buffer, and its name length at
            // offset 32 must fit after the 33-byte fixed part.
            if (n < 34 || p + n > dir.Length || dir[p + 32] > n - 33) throw new InvalidDataException();
            if (Encoding.ASCII.GetString(dir, p + 33, dir[p + 32]) == name + ";1") {
                uint size = BitConverter.ToUInt32(dir, p + 10);
                // Files above 32,000,000 bytes are rejected before any read is attempted.
                if (size > 32000000) throw new InvalidDataException();
                return Read(r, BitConverter.ToUInt32(dir, p + 2), size);
            }
            p += n;
        }
        throw new InvalidDataException("Arquivo ausente na ISO: " + name);
    }
    /// <summary>
    /// Reads the primary volume descriptor at sector 16 and takes the root directory's extent from
    /// offset 158 and its size from offset 166, capping that size at 1 MiB. SYSTEM.CNF must name
    /// the expected executable, and that executable must pass header and SHA-256 checks. Returns
    /// the executable bytes, which Play writes into the cache; SelectDisc and the --check mode use
    /// it only for validation.
    /// </summary>
    static byte[] Inspect(string path) {
        using (var r = new BinaryReader(File.OpenRead(path))) {
            byte[] pvd = Read(r, 16, 2048);
            uint rootSize = BitConverter.ToUInt32(pvd, 166);
            if (pvd[0] != 1 || Encoding.ASCII.GetString(pvd, 1, 5) != "CD001" || rootSize > 1048576)
                throw new InvalidDataException("ISO 9660 inválida.");
            byte[] root = Read(r, BitConverter.ToUInt32(pvd, 158), rootSize);
            string cnf = Encoding.ASCII.GetString(Entry(r, root, "SYSTEM.CNF"));
            if (!cnf.Contains("cdrom0:\\" + Id + ";1")) throw new InvalidDataException("Selecione a edição europeia SLES_556.05.");
            byte[] elf = Entry(r, root, Id);
            // Checks the ELF signature, a class byte of 1 (32-bit) and a machine field of 8; 52
            // bytes is the smallest header that covers those fields.
            if (elf.Length < 52 || BitConverter.ToUInt32(elf, 0) != 0x464C457F || elf[4] != 1 || BitConverter.ToUInt16(elf, 18) != 8)
                throw new InvalidDataException("ELF inválido.");
            using (SHA256 sha = SHA256.Create()) {
                // BitConverter.ToString yields uppercase hex pairs joined by dashes, so stripping
                // the dashes gives the same form as the literal it is compared with.
                string hash = BitConverter.ToString(sha.ComputeHash(elf)).Replace("-", "");
                if (hash != "20A43677397731A2A20899336D1165ACE5B436906B9B89BE90FB10F4558DD19D")
                    throw new InvalidDataException("Revisão do executável incompatível.");
            }
            return elf;
        }
    }
    /// <summary>
    /// Decides both which executable LaunchInfo starts and whether the GPU checkbox stays usable.
    /// </summary>
    bool HasGpu() { return File.Exists(Runner) && File.Exists("runtime/wgpu_native.dll"); }
    /// <summary>
    /// The first line beginning with "key=" wins, and the "=" keeps "pad" from matching "pad1=".
    /// For "scale=2" the result is "2".
    /// </summary>
    string Saved(string key, string fallback) {
        foreach (string s in lines) if (s.StartsWith(key + "=")) return s.Substring(key.Length + 1);
        return fallback;
    }
    /// <summary>
    /// Accepts only integers from 0 to max. Missing, non-numeric, negative or too-large values all
    /// return the fallback, which keeps restored combo indexes in range.
    /// </summary>
    int Setting(string key, int fallback, int max) {
        int value;
        return int.TryParse(Saved(key, ""), out value) && value >= 0 && value <= max ? value : fallback;
    }
    static Font Face(float size, bool bold = false) { return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular); }
    static T Put<T>(Control parent, T c, int x, int y, int w, int h) where T : Control {
        parent.Controls.Add(c); c.SetBounds(x, y, w, h); return c;
    }
    Label TextAt(Control parent, string s, int x, int y, int w, int h, float size, Color color, bool bold = false) {
        return Put(parent, new Label { Text = s, ForeColor = color, Font = Face(size, bold),
          AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft }, x, y, w, h);
    }
    Button Btn(Control parent, string text, int x, int y, int w, int h, EventHandler click) {
        Button b = Put(parent, new Button { Text = text, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = Box, ForeColor = Color.White, Font = Face(10, true) }, x, y, w, h);
        b.FlatAppearance.BorderSize = 0; b.Click += click; return b;
    }
    /// <summary>
    /// A box starts checked only when the stored value is exactly 1.
    /// </summary>
    CheckBox Flag(Control parent, string label, int x, int y, string key, int fallback, int width = 265) {
        return Put(parent, new CheckBox { Text = label, Checked = Setting(key, fallback, 1)==1,
          ForeColor = Color.White, AutoSize = false, Font = Face(10) }, x, y, width, 29);
    }
    /// <summary>
    /// DropDownList limits input to the listed items; the index is applied after the items are
    /// added.
    /// </summary>
    ComboBox Drop(Control c, int x, int y, int w, string[] options, int index) {
        ComboBox b = Put(c, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            BackColor = Box, ForeColor = Color.White, Font = Face(10) }, x, y, w, 29);
        b.Items.AddRange(options); b.SelectedIndex = index; return b;
    }
    /// <summary>
    /// The label sits 26 px above its combo. With four choices a stored "7" exceeds max 3, so def
    /// is used.
    /// </summary>
    ComboBox Choice(Control c, string label, int x, int y, string key, int def, params string[] choices) {
        TextAt(c, label, x, y, 260, 22, 9, Muted, true);
        return Drop(c, x, y + 26, 271, choices, Setting(key, def, choices.Length - 1));
    }
    /// <summary>
    /// Clears iso and disables play first, so a failed check leaves no disc selected. On success
    /// the path is stored in iso.txt. Play stays disabled unless one runtime executable and
    /// SDL2.dll exist, and the exception message is shown as the status text.
    /// </summary>
    void SelectDisc(string path) {
        play.Enabled = false; iso = "";
        try { Inspect(path); iso = path;
            File.WriteAllText("iso.txt", path);
            discName.Text = Path.GetFileName(path);
            play.Enabled = (HasGpu() || File.Exists(Legacy)) && File.Exists("runtime/SDL2.dll");
            status.Text = play.Enabled ? "●   ISO verificada     /     Europa     /     " + Id : "Confira os arquivos da pasta runtime.";
            status.ForeColor = play.Enabled ? Mint : Amber;
        } catch (Exception ex) { discName.Text = "Selecione outra imagem de disco"; status.ForeColor = Amber; status.Text = ex.Message; }
    }
    /// <summary>
    /// Shows one of four panels and highlights its button; the card list and diagnostics are
    /// reloaded only when their pages are opened.
    /// </summary>
    void Navigate(int n) {
        for (int i = 0; i < nav.Length; i++) {
            pages[i].Visible = i == n;
            nav[i].BackColor = i == n ? Box : Rail;
            nav[i].ForeColor = i == n ? Amber : Muted;
        }
        if (n == 2) RefreshCard();
        if (n == 3) Diagnostics();
    }
    /// <summary>
    /// GPU-only options follow the GPU box, and adaptive quality is offered only with scaling above
    /// 1× or smoothing on. Widths use integer math: 1080 at 16:9 gives 1920 × 1080, 1080 at 4:3
    /// gives 1440 × 1080, and 900 at 16:9 gives 1600 × 900. Rate 2 without the GPU reads as PAL 50
    /// Hz, matching LaunchInfo, which sets UN5_PAL60 only when the GPU is on.
    /// </summary>
    void RefreshOptions() {
        bool g = gpu.Checked; scale.Enabled = pack.Enabled = aniso.Enabled = aa.Enabled = g;
        adapt.Enabled = g && (scale.SelectedIndex > 0 || aa.Checked);
        height.Enabled = !full.Checked;
        int[] heights = {720,900,1080,1440};
        // The index stays within 0 to 3 because Choice clamps it to the four height options.
        int value = heights[height.SelectedIndex];
        string size = full.Checked ? "Tela cheia"
            : (aspect.SelectedIndex == 1 ? (value * 16 / 9) : (value * 4 / 3)) + " × " + value;
        summary.Text = size + "     /     " + (g ? "WebGPU  " + (scale.SelectedIndex + 1) + "×" : "CPU  1×")
            + "     /     " + (rate.SelectedIndex == 1 ? "60 Hz acelerado"
              : (rate.SelectedIndex == 2 && g ? "PAL → 60 Hz" : "PAL 50 Hz"));
        hint.Text = rate.SelectedIndex == 1
            ? "A luta fica cerca de 20% mais rápida. Para o ritmo original, selecione PAL ou Suave."
            : (rate.SelectedIndex == 2 && g ? "Suave mantém o ritmo PAL e mistura imagens para a saída a 60 Hz. Pode haver rastros."
            : "PAL mantém o ritmo original e apresenta 50 quadros por segundo.");
    }
    /// <summary>
    /// Index 0 (Personalizado) changes nothing. Profile p selects scale index p − 1, turns
    /// smoothing on from 2, anisotropic filtering from 3, and adaptive quality for every profile
    /// except 4. Example: Alto (3) gives 3×, smoothing on, anisotropic on, adaptive on.
    /// </summary>
    void ChooseProfile() {
        int p = profile.SelectedIndex; if (p <= 0) return;
        selecting = true;
        gpu.Checked = HasGpu(); scale.SelectedIndex = p - 1;
        aa.Checked = p >= 2; aniso.Checked = p >= 3; adapt.Checked = p < 4;
        selecting = false; RefreshOptions();
    }
    void GraphicsPage(Panel p) {
        TextAt(p, "Vídeo", 0, 0, 290, 47, 21, Color.White, true);
        TextAt(p, "Perfil", 297, 0, 65, 42, 10, Muted, true);
        // The profile is not saved, so it always opens on Personalizado.
        profile = Drop(p, 359, 8, 209, new[] {"Personalizado","Baixo","Médio","Alto","Ultra"}, 0);
        scale = Choice(p, "Resolução interna", 0, 60, "scale", 1, "1×   Original","2×   HD","3×   Alta","4×   Ultra");
        aspect = Choice(p, "Proporção", 297, 60, "wide", 1, "4:3   Original","16:9   Widescreen");
        height = Choice(p, "Altura da janela", 0, 131, "height", 0, "720p","900p","1080p","1440p");
        rate = Choice(p, "Ritmo e saída", 297, 131, "rate", 2, "50 Hz   PAL original","60 Hz   Acelerado","60 Hz   Suave (ritmo PAL)");
        gpu = Flag(p, "Aceleração WebGPU", 0, 206, "gpu", 1);
        full = Flag(p, "Tela cheia", 297, 206, "full", 0);
        aa = Flag(p, "Suavizar bordas", 0, 241, "aa", 0);
        aniso = Flag(p, "Filtro anisotrópico 2×", 297, 241, "aniso", 0);
        adapt = Flag(p, "Qualidade adaptativa", 0, 276, "adapt", 0);
        pack = Flag(p, "Texturas locais (experimental)", 297, 276, "textures", 0, 274);
        // Without the GPU files the box is forced off and locked, whatever the saved value is.
        if (!HasGpu()) { gpu.Checked = false; gpu.Enabled = false; }
        TextAt(p, "O modo adaptativo reduz a escala e suspende a suavização quando há queda de FPS. A qualidade retorna após alguns segundos estáveis.",
            0, 311, 568, 52, 9, Muted);
        hint = TextAt(p, "", 0, 368, 568, 52, 10, Amber);
        // Handlers are attached only after the initial values are set, so construction does not
        // reset the profile. Any later manual change does; pack is in neither list, so toggling it
        // leaves the profile and summary as they are.
        foreach (ComboBox c in new[] { scale, aspect, height, rate }) c.SelectedIndexChanged += delegate { if (!selecting) profile.SelectedIndex = 0; RefreshOptions(); };
        foreach (CheckBox b in new[] { gpu,full,aa,aniso,adapt }) b.CheckedChanged += delegate { if (!selecting) profile.SelectedIndex = 0; RefreshOptions(); };
        profile.SelectedIndexChanged += delegate { ChooseProfile(); };
    }
    /// <summary>
    /// Builds three overlapping panels, one per port entry, with only the selected one visible.
    /// Keyboard choices are the named keys followed by A–Z and 0–9. Saved keys are comma-separated
    /// names by position, and unknown or missing names fall back to defaults. Saved pad values are
    /// space-separated indexes from 0 to 13, and invalid ones fall back to the row's own index.
    /// </summary>
    void InputPage(Panel p) {
        TextAt(p, "Controles", 0, 0, 214, 46, 21, Color.White, true);
        port = Drop(p, 288, 8, 280, new[] {"Teclado • Jogador 1","Controle • Jogador 1","Controle • Jogador 2"}, 0);
        List<string> choices = new List<string>(physical);
        for (char c = 'A'; c <= 'Z'; c++) choices.Add(c.ToString());
        for (int n = 0; n < 10; n++) choices.Add(n.ToString());
        string[] keys = Saved("keys", "").Split(',');
        for (int n = 0; n < 3; n++) {
            Panel rows = inputSets[n] = Put(p, new Panel { AutoScroll = true }, 0, 58, 568, 257);
            rows.Visible = n == 0;
            // The loop reads "pad1" for n = 1 and "pad2" for n = 2, matching the keys SaveOptions
            // writes; the value read for n = 0 is not used.
            string[] padValues = Saved("pad" + n, "").Split(' ');
            int count = n == 0 ? keyBoxes.Length : padnames.Length;
            for (int i = 0; i < count; i++) {
                // Two columns 274 px apart with rows 36 px apart; i = 5 lands at x = 274, y = 72.
                int x = (i % 2) * 274, y = (i / 2) * 36;
                if (n == 0) {
                    TextAt(rows, keylabels[i], x, y, 98, 27, 9, Muted, true);
                    int sel = choices.IndexOf(i < keys.Length ? keys[i] : "");
                    keyBoxes[i] = Drop(rows, x + 99, y, 159, choices.ToArray(), sel < 0 ? choices.IndexOf(defaults[i]) : sel);
                } else {
                    TextAt(rows, padnames[i], x, y, 104, 27, 9, Muted, true);
                    int sel;
                    if (i >= padValues.Length || !int.TryParse(padValues[i], out sel) || sel < 0 || sel >= padnames.Length) sel = i;
                    padBoxes[n-1][i] = Drop(rows, x + 106, y, 154, padnames, sel);
                }
            }
        }
        port.SelectedIndexChanged += delegate { for (int n = 0; n < 3; n++) inputSets[n].Visible = (n == port.SelectedIndex); };
        partner = Flag(p, "Primeiro controle no jogador 2", 0, 322, "partner", 0, 283);
        pause = Flag(p, "Pausar ao minimizar", 300, 322, "pause", 1);
        // Keyboard rows are reset by default key name, while pad rows are reset to the identity
        // mapping in which row i selects choice i.
        Btn(p, "Restaurar mapeamento", 0, 365, 203, 38, delegate {
            if (port.SelectedIndex == 0) {
                for (int i = 0; i < keyBoxes.Length; i++) keyBoxes[i].SelectedItem = defaults[i];
            } else {
                for (int i = 0; i < padnames.Length; i++) padBoxes[port.SelectedIndex - 1][i].SelectedIndex = i;
            }
        });
        TextAt(p, "F8   Pausa     •     F9   Suavização     •     F11   Tela cheia", 216, 360, 352, 48, 9, Muted);
    }
    /// <summary>
    /// Index 0 returns keyboard names joined by commas, and 1 or 2 return pad indexes joined by
    /// spaces; an identity pad gives "0 1 2 … 13". A repeated value throws, which aborts
    /// SaveOptions and LaunchInfo, so conflicting bindings are neither saved nor launched.
    /// </summary>
    string Mapping(int i) {
        ComboBox[] items = i == 0 ? keyBoxes : padBoxes[i - 1];
        HashSet<string> seen = new HashSet<string>();
        List<string> values = new List<string>();
        foreach (ComboBox b in items) {
            string v = i == 0 ? b.Text : b.SelectedIndex.ToString();
            if (!seen.Add(v)) throw new IOException("Entrada repetida em " + port.Items[i] + ". Troque uma das atribuições.");
            values.Add(v);
        }
        return string.Join(i == 0 ? "," : " ", values);
    }
    /// <summary>
    /// Backup names start with a yyyy-MM-dd_HH-mm-ss-fff timestamp, which sorts in time order, so
    /// reversing the sorted list puts the newest backup first.
    /// </summary>
    void RefreshCard() {
        backups.Items.Clear();
        Directory.CreateDirectory("saves/backups");
        string[] files = Directory.GetFiles("saves/backups", "*.ps2");
        Array.Sort(files); Array.Reverse(files);
        foreach (string f in files) backups.Items.Add(Path.GetFileName(f));
        cardInfo.Text = File.Exists(Card)
            ? "Cartão local  •  " + new FileInfo(Card).Length.ToString("N0") + " bytes  •  " + File.GetLastWriteTime(Card).ToString("dd/MM/yyyy HH:mm")
            : "Nenhum cartão criado. Use Start na seleção de modos para salvar.";
    }
    /// <summary>
    /// The name is precise to the millisecond; File.Copy without overwrite throws if that name
    /// already exists.
    /// </summary>
    void Backup() {
        if (!File.Exists(Card)) throw new IOException("O cartão ainda não foi criado.");
        Directory.CreateDirectory("saves/backups");
        File.Copy(Card, Path.Combine("saves/backups", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".ps2"));
    }
    void SavesPage(Panel p) {
        TextAt(p, "Partidas salvas", 0, 0, 520, 47, 21, Color.White, true);
        cardInfo = TextAt(p, "", 0, 56, 568, 50, 10, Mint);
        TextAt(p, "Backups do cartão inteiro", 0, 120, 560, 24, 10, Muted, true);
        backups = Put(p, new ListBox { BackColor = Box, ForeColor = Color.White, BorderStyle = BorderStyle.None, Font = Face(11) }, 0, 152, 565, 145);
        Btn(p, "Criar backup", 0, 302, 180, 39, delegate { try { Backup(); RefreshCard(); } catch (Exception ex) { MessageBox.Show(ex.Message); } });
        // Checks the selection and its exact size and asks for confirmation. It then backs up the
        // current card, copies the source to a temporary file and swaps it in with File.Replace,
        // or moves it into place when no card exists yet.
        Btn(p, "Restaurar", 193, 302, 180, 39, delegate {
            try {
                if (backups.SelectedItem == null) throw new IOException("Selecione um backup na lista.");
                string source = Path.Combine("saves/backups", backups.SelectedItem.ToString());
                if (new FileInfo(source).Length != CardSize) throw new IOException("Tamanho de cartão inválido.");
                if (MessageBox.Show("Restaurar o cartão selecionado? O cartão atual será copiado antes da restauração.",
                    "Partidas salvas", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                if (File.Exists(Card)) Backup();
                string temp = "saves/un5.ps2.restore";
                File.Copy(source, temp, true);
                if (File.Exists(Card)) File.Replace(temp, Card, null);
                else File.Move(temp, Card);
                RefreshCard();
            } catch (Exception ex) { MessageBox.Show(ex.Message); }
        });
        Btn(p, "Abrir pasta", 386, 302, 179, 39, delegate { Process.Start("explorer.exe", "\"" + Path.GetFullPath("saves") + "\""); });
        TextAt(p, "O launcher preserva uma cópia do último cartão antes de iniciar o jogo. Cada backup inclui todos os espaços de salvamento.",
            0, 352, 566, 62, 10, Muted);
    }
    /// <summary>
    /// Scans the whole log, taking the last "[gpu] " line without "submits" as the device name. A
    /// queue keeps only the seven newest matching lines, which are printed with the video prefix
    /// removed.
    /// </summary>
    void Diagnostics() {
        StringBuilder b = new StringBuilder();
        b.AppendLine("Processadores lógicos   " + Environment.ProcessorCount);
        b.AppendLine("WebGPU   " + (HasGpu() ? "Arquivos presentes" : "Indisponível"));
        if (File.Exists("ultimo-jogo.log")) {
            Queue<string> recent = new Queue<string>();
            foreach (string s in File.ReadLines("ultimo-jogo.log")) {
                if (s.StartsWith("[gpu] ") && !s.Contains("submits")) device = s.Substring(6);
                if (s.StartsWith("[video] Ultimate") || s.StartsWith("[auto]") || s.StartsWith("[ee] stopped") || s.Contains("cannot write")) {
                    recent.Enqueue(s);
                    if (recent.Count > 7) recent.Dequeue();
                }
            }
            foreach (string s in recent) b.AppendLine(s.Replace("[video] Ultimate Ninja 5  |  ", ""));
        } else b.AppendLine("Execute o jogo para registrar os dados de vídeo.");
        notes.Text = b.ToString(); hw.Text = device;
    }
    void InfoPage(Panel p) {
        TextAt(p, "Diagnóstico", 0, 0, 450, 47, 21, Color.White, true);
        hw = TextAt(p, "", 0, 55, 560, 56, 11, Mint, true);
        notes = TextAt(p, "", 0, 110, 565, 228, 10, Color.White);
        notes.TextAlign = ContentAlignment.TopLeft;
        Btn(p,"Abrir último log",0,353,210,38,delegate{ if(File.Exists("ultimo-jogo.log"))Process.Start("notepad.exe","ultimo-jogo.log"); else MessageBox.Show("Nenhum log disponível."); });
        Btn(p,"Pasta de texturas",225,353,210,38,delegate{ Directory.CreateDirectory("textures"); Process.Start("explorer.exe","\"" + Path.GetFullPath("textures") + "\""); });
    }
    /// <summary>
    /// Widescreen needs runtime\wide.txt, and the accelerated rate passes --ntsc while the other
    /// rates pass --pal. The executable follows HasGpu rather than the checkbox, so with the GPU
    /// files present and the box off, Runner starts with PS2_GS=cpu. The mappings are built last,
    /// so a duplicate binding throws here.
    /// </summary>
    ProcessStartInfo LaunchInfo() {
        bool widescreen = aspect.SelectedIndex == 1;
        if (widescreen && !File.Exists("runtime/wide.txt")) throw new IOException("Falta runtime\\wide.txt.");
        string args = "cache\\" + Id + " --disc \"" + iso + "\" --window --memcard saves\\un5.ps2" + (rate.SelectedIndex == 1 ? " --ntsc" : " --pal")
            + (widescreen ? " --widescreen --patches runtime\\wide.txt" : "")
            + (full.Checked ? " --fullscreen" : "");
        ProcessStartInfo info = new ProcessStartInfo(HasGpu() ? Runner : Legacy, args) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        // This starts as a copy of the launcher's own environment; removing the optional names
        // first keeps inherited values from reaching the child, so only options set below apply.
        StringDictionary env = info.EnvironmentVariables;
        env["PS2_GS"] = gpu.Checked ? "gpu" : "cpu";
        env["PS2_INTERP"] = "1";
        env["UN5_PAL_DISPLAY"] = "1";
        env["PS2_SCALE"] = gpu.Checked ? (scale.SelectedIndex + 1).ToString() : "1";
        env["UN5_HEIGHT"] = new[] { "720", "900", "1080", "1440" }[height.SelectedIndex];
        foreach (string name in new[] { "UN5_PAUSE", "UN5_PAD2", "UN5_AA", "UN5_PAL60", "UN5_ANISO", "UN5_ADAPT", "UN5_TEXTURES", "UN5_TEST_PADS", "PS2_TEST_HIDDEN" }) env.Remove(name);
        if (gpu.Checked) {
            if (rate.SelectedIndex == 2) env["UN5_PAL60"] = "1";
            if (aa.Checked) env["UN5_AA"] = "1";
            if (aniso.Checked) env["UN5_ANISO"] = "1";
            if (adapt.Checked) env["UN5_ADAPT"] = "1";
            if (pack.Checked) {
                Directory.CreateDirectory("textures/dump");
                env["UN5_TEXTURES"] = "textures";
            }
        }
        env["UN5_KEYS"] = Mapping(0);
        env["UN5_PAD_A"] = Mapping(1);
        env["UN5_PAD_B"] = Mapping(2);
        if (pause.Checked) env["UN5_PAUSE"] = "1";
        if (partner.Checked) env["UN5_PAD2"] = "1";
        return info;
    }
    int On(CheckBox box) { return box.Checked ? 1 : 0; }
    /// <summary>
    /// Every Mapping call runs while the array is built, so a duplicate binding throws before any
    /// file is written. The file is written to a temporary name and then replaced or moved, so
    /// graphics.ini is either the old version or the new one. The keys match those read by Setting
    /// and Saved.
    /// </summary>
    void SaveOptions() {
        string[] values = { "gpu=" + On(gpu), "scale=" + scale.SelectedIndex,
            "wide=" + aspect.SelectedIndex,
            "height=" + height.SelectedIndex, "rate=" + rate.SelectedIndex, "full=" + On(full),
            "aa=" + On(aa), "adapt=" + On(adapt), "aniso=" + On(aniso), "textures=" + On(pack), "pause=" + On(pause), "partner=" + On(partner),
            "keys=" + Mapping(0), "pad1=" + Mapping(1), "pad2=" + Mapping(2) };
        File.WriteAllLines("graphics.tmp", values);
        if (File.Exists("graphics.ini")) File.Replace("graphics.tmp", "graphics.ini", null);
        else File.Move("graphics.tmp", "graphics.ini");
    }
    /// <summary>
    /// LaunchInfo runs first so option errors stop the launch before anything is written. The image
    /// is then checked again, its executable cached, options saved and the card size checked and
    /// copied. After start the form hides until the child exits, and success needs exit code 0 and
    /// neither failure marker in stderr. Any exception shows the form again with the message.
    /// </summary>
    private async void Play(object sender, EventArgs evt) {
        try {
            ProcessStartInfo info = LaunchInfo();
            // Validate first; a corrupted or wrong file is not copied to the cache.
            byte[] elf = Inspect(iso);
            Directory.CreateDirectory("cache");
            Directory.CreateDirectory("saves");
            // The launch arguments point to this relative cache path, so it must be written before
            // the process starts.
            File.WriteAllBytes("cache/" + Id, elf);
            SaveOptions();
            if (File.Exists(Card)) {
                if (new FileInfo(Card).Length != CardSize) throw new IOException("Cartão com tamanho inválido. Verifique seus backups.");
                // Overwritten on every launch, so only the card from the most recent launch is
                // kept here.
                File.Copy(Card, "saves/before-play.ps2", true);
            }
            using (Process p = Process.Start(info)) {
                Hide();
                // Drain the error stream before waiting so a full pipe buffer cannot stall the emulator.
                string errors = await p.StandardError.ReadToEndAsync();
                // Once ReadToEndAsync completes the stream has closed; WaitForExit then makes sure
                // ExitCode can be read.
                p.WaitForExit();
                File.WriteAllText("ultimo-jogo.log", errors);
                Show(); Diagnostics(); RefreshCard();
                bool success = p.ExitCode == 0 && !errors.Contains("missing code at") && !errors.Contains("cannot write");
                status.ForeColor = success ? Mint : Amber;
                status.Text = success ? "●   Jogo encerrado     /     " + Id : "Falha na execução ou gravação. Veja Diagnóstico.";
            }
        } catch (Exception ex) { Show(); MessageBox.Show(ex.Message, "Ultimate Ninja 5"); }
    }
    /// <summary>
    /// summary, hint and every graphics control exist before RefreshOptions runs, and play exists
    /// before SelectDisc enables it. Pages are created inside the nav loop so Navigate(0) can index
    /// both arrays.
    /// </summary>
    private Launcher() {
        Text = "Ultimate Ninja 5   |   PC"; ClientSize = new Size(820, 626); StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; Font = Face(10); BackColor = Ink; ForeColor = Color.White; DoubleBuffered = true;

        Panel side = Put(this, new Panel { BackColor = Rail }, 0,0,192,626);
        Put(side, new Panel { BackColor = Amber }, 0,0,192,5);
        TextAt(side,"ULTIMATE",19,24,162,34,17,Color.White,true);
        TextAt(side,"NINJA 5",17,52,168,50,25,Amber,true);
        TextAt(side,"PC    /    EUROPA",20,107,160,23,9,Muted,true);
        string[] names = {"Vídeo","Controles","Partidas salvas","Diagnóstico"};
        for(int n=0;n<4;n++){ int i=n;
            nav[n]=Btn(side,"   "+names[n],12,171+52*n,168,44,delegate{Navigate(i);});
            nav[n].TextAlign=ContentAlignment.MiddleLeft;
            pages[n]=Put(this,new Panel{},222,111,570,425);
        }
        TextAt(side,"ATALHOS",21,463,160,26,9,Amber,true);
        TextAt(side,"F8     Pausa\r\nF9     Suavização\r\nF11   Tela cheia",21,493,165,82,10,Muted);
        Panel source=Put(this,new Panel{BackColor=Rail},216,17,580,77);
        discName=TextAt(source,"Selecione uma ISO",14,9,408,27,10,Color.White,true);
        status=TextAt(source,"Edição europeia   /   SLES_556.05",14,37,410,25,9,Muted);
        browse=Btn(source,"Selecionar ISO",436,19,130,38,delegate{
          using (OpenFileDialog d=new OpenFileDialog{Filter="Imagem de disco|*.iso",RestoreDirectory=true})
          if(d.ShowDialog()==DialogResult.OK) SelectDisc(d.FileName); });
        summary=TextAt(this,"",220,534,570,25,9,Muted,true);
        GraphicsPage(pages[0]); InputPage(pages[1]); SavesPage(pages[2]); InfoPage(pages[3]);
        Btn(this,"Salvar ajustes",221,568,210,42,delegate{ try{SaveOptions();status.Text="Ajustes salvos.";status.ForeColor=Mint;}catch(Exception ex){MessageBox.Show(ex.Message);} });
        play=Btn(this,"Iniciar jogo",448,568,343,42,Play);
        play.BackColor=Amber;play.ForeColor=Ink;play.Enabled=false;
        RefreshOptions(); Navigate(0);
        // The last disc is reloaded only if the file still exists, and it is validated again
        // before play is enabled.
        if (File.Exists("iso.txt") && File.Exists(File.ReadAllText("iso.txt").Trim())) SelectDisc(File.ReadAllText("iso.txt").Trim());
        Shown += delegate { if (play.Enabled) play.Focus(); else browse.Focus(); };
    }
    /// <summary>
    /// In --check mode the image is validated without any UI, returning 0 when it passes and 1 on
    /// any error.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        if (args.Length == 2 && args[0] == "--check") {
            try { Inspect(args[1]); return 0; } catch { return 1; }
        }
        // Every relative path in the launcher resolves against the executable's folder from this
        // point on.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        Application.EnableVisualStyles();
        // A named mutex stops double-clicking from starting more than one launcher.
        string key = @"Local\UN5Portable-" + AppDomain.CurrentDomain.BaseDirectory.ToUpperInvariant().GetHashCode();
        using (Mutex mutex = new Mutex(false, key)) {
            try {
                // WaitOne(0) returns at once instead of blocking. When an AbandonedMutexException
                // is caught, this thread still gains ownership and the launcher goes on to start.
                if (!mutex.WaitOne(0)) { MessageBox.Show("O launcher já está aberto."); return 1; }
            } catch (AbandonedMutexException) { /* previous run ended abruptly */ }
            try { Application.Run(new Launcher()); }
            finally { mutex.ReleaseMutex(); }
        }
        return 0;
    }
}
