/*
 * Shows the team list on the right side of the window and can swap it for a narrow strip of
 * per-state counts. SetMembers stores the roster, rebuilds the summary line and calls Fill, which
 * filters by the search text, sorts, adds department header rows and restores the selection and
 * scroll position. Double clicks, icon clicks and the context menu do not change any member; they
 * only raise DialRequested, DndChangeRequested or AutoAnswerChangeRequested, and the list changes
 * when the next SetMembers arrives. A 30-second timer repaints the list so the relative times stay
 * current without new data.
 */
using System.Drawing.Drawing2D;
using FentaNor.Online;

namespace FentaNor.UI;

/// <summary>Painel de equipe no lado direito da janela do softphone.</summary>
internal sealed class TeamPanel : Panel
{
    /// <summary>
    /// Also sets the summary label's first width (250 - 56 = 194) until the header's Resize handler
    /// recomputes it.
    /// </summary>
    public const int ExpandedWidth = 250;
    public const int CollapsedWidth = 34;  // faixa estreita: bolinhas por estado + botão de expandir

    private readonly Panel header, strip, expandedArea;
    private readonly Label title, summary;
    private readonly FlatButton collapseBtn, expandBtn;
    private readonly TextBox search;
    private readonly TeamList list;
    /// <summary>
    /// One tooltip component serves the collapse button, the list rows, the expand button and the
    /// strip.
    /// </summary>
    private readonly ToolTip tips = new() { InitialDelay = 400, AutoPopDelay = 15000 };
    // Atualiza os tempos relativos e o tempo falado mesmo sem evento chegar
    private readonly System.Windows.Forms.Timer clock = new() { Interval = 30000 };

    private bool collapsed;
    /// <summary>
    /// Replaced as a whole by SetMembers and read by Fill, Count and PaintStrip; it starts empty,
    /// so anything painted before the first SetMembers shows zero counts.
    /// </summary>
    private List<TeamMember> members = [];

    /// <summary>
    /// Sort rank of a state inside each department; Fill gives rank 99 to any state not listed
    /// here, so unknown states sort after offline.
    /// </summary>
    static readonly string[] Order = ["recebendo", "em_chamada", "online", "dnd", "sem_registro", "offline"];
    /// <summary>Texto e cor de cada estado (as bolinhas da faixa recolhida usam a mesma paleta).</summary>
    static readonly Dictionary<string, (string Texto, Color Cor)> States = new()
    {
        ["recebendo"] = ("Recebendo ligação", Color.FromArgb(30, 115, 232)),
        ["em_chamada"] = ("Em ligação", Color.FromArgb(30, 115, 232)),
        ["online"] = ("Disponível", Color.FromArgb(28, 164, 90)),
        ["dnd"] = ("Não perturbe", Color.FromArgb(226, 64, 70)),
        ["sem_registro"] = ("Sem registro SIP", Color.FromArgb(234, 142, 20)),
        ["offline"] = ("Offline", Color.FromArgb(160, 168, 180)),
    };

    /// <summary>Clique no botão de recolher/expandir.
    /// Recolher/expandir automático NÃO passa aqui.</summary>
    public event Action<bool>? CollapsedChanged;
    public event Action<string>? DialRequested;
    /// <summary>
    /// Both toggle events carry the member Id and the requested new value, which is always the
    /// negation of the member's current flag.
    /// </summary>
    public event Action<int, bool>? DndChangeRequested;
    public event Action<int, bool>? AutoAnswerChangeRequested;

    public TeamPanel()
    {
        BackColor = Theme.Surface;
        // The 1-pixel left padding keeps child controls off the border line that OnPaint draws at
        // x = 0.
        Padding = new Padding(1, 0, 0, 0);

        // ---- Cabeçalho expandido: título + contadores + botão de recolher ----
        expandedArea = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
        header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Header };
        title = Ui.Label("Equipe", Theme.Bold, Theme.HeaderText);
        title.Location = new Point(12, 9);
        summary = Ui.Label("", Theme.Small, Color.FromArgb(185, 196, 212));
        summary.AutoSize = false;
        summary.AutoEllipsis = true;
        summary.Bounds = new Rectangle(12, 32, ExpandedWidth - 56, 17);
        collapseBtn = new FlatButton
        {
            Glyph = "\uE76C", // ChevronRight — aponta para "ir para a direita", que é o que recolhe neste painel
            GlyphSize = 10,
            BaseColor = Theme.Header,
            ForeColor = Color.White,
            Size = new Size(32, 32),
        };
        collapseBtn.Click += (_, _) => SetCollapsed(true, user: true);
        tips.SetToolTip(collapseBtn, "Recolher a equipe");
        header.Controls.AddRange([title, summary, collapseBtn]);
        header.Resize += (_, _) =>
        {
            // Keeps the button 8 logical units from the right edge and ends the summary 4 pixels
            // before it, so long summaries are cut with an ellipsis instead of running under the
            // button.
            collapseBtn.Location = new Point(header.ClientSize.Width - collapseBtn.Width - LogicalToDeviceUnits(8), LogicalToDeviceUnits(12));
            summary.Width = collapseBtn.Left - summary.Left - 4;
        };

        // ---- Busca por nome/ramal ----
        var searchBox = new Panel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8, 7, 8, 7), BackColor = Theme.Surface };
        var (field, input) = Ui.StyledInput("Pesquisar nome ou ramal");
        search = input;
        search.TabStop = false;
        field.Dock = DockStyle.Fill;
        field.Padding = new Padding(8, 2, 8, 2);
        // Every keystroke rebuilds the whole list from members.
        search.TextChanged += (_, _) => Fill();
        searchBox.Controls.Add(field);

        // ---- Lista ----
        list = new TeamList { Dock = DockStyle.Fill, TabStop = false };
        list.MouseMove += (_, e) =>
        {
            int idx = list.IndexFromPoint(e.Location);
            // Group rows and empty space give an empty tooltip; it is only reset when the text
            // changes, so moving inside one row does not restart the tooltip delay.
            string tip = idx >= 0 && idx < list.Items.Count && list.Items[idx] is TeamMember m ? Describe(m) : "";
            if (tips.GetToolTip(list) != tip) tips.SetToolTip(list, tip);
        };
        list.DoubleClick += (_, _) =>
        {
            // Group rows are not TeamMember and are ignored, as are members without an extension.
            if (list.SelectedItem is TeamMember m && m.Ramal.Length > 0)
                DialRequested?.Invoke(m.Ramal);
        };
        list.MouseClick += (_, e) =>
        {
            int idx = list.IndexFromPoint(e.Location);
            if (idx < 0 || idx >= list.Items.Count || list.Items[idx] is not TeamMember m) return;
            Rectangle rect = list.GetItemRectangle(idx);
            // Hit areas are computed in device units from the row rectangle. At 100% scaling with
            // a row ending at x = 250: right = 242, the AA area spans 214–242 and the DND area
            // 182–210, both from row top + 29 for 16 pixels.
            int margin = list.LogicalToDeviceUnits(8), iconW = list.LogicalToDeviceUnits(28), gap = list.LogicalToDeviceUnits(4);
            int right = rect.Right - margin, pillsTop = rect.Top + list.LogicalToDeviceUnits(29), pillsH = list.LogicalToDeviceUnits(16);
            var aaArea = new Rectangle(right - iconW, pillsTop, iconW, pillsH);
            var dndArea = new Rectangle(right - iconW * 2 - gap, pillsTop, iconW, pillsH);
            if (aaArea.Contains(e.Location))
                AutoAnswerChangeRequested?.Invoke(m.Id, !m.Aa);
            else if (dndArea.Contains(e.Location))
                DndChangeRequested?.Invoke(m.Id, !m.Dnd);
        };

        // ---- menu de contexto (botão direito) com as mesmas ações dos ícones ----
        var menu = new ContextMenuStrip { ShowImageMargin = false };
        var ctxDnd = new ToolStripMenuItem();
        var ctxAa = new ToolStripMenuItem();
        menu.Items.Add(ctxDnd);
        menu.Items.Add(ctxAa);
        menu.Opening += (_, e) =>
        {
            // The menu is cancelled when the right click hit a group row or empty space, because
            // the MouseDown handler has already cleared the selection.
            if (list.SelectedItem is not TeamMember m) { e.Cancel = true; return; }
            ctxDnd.Text = m.Dnd ? "Desativar Não perturbe" : "Ativar Não perturbe";
            ctxAa.Text = m.Aa ? "Desativar Atendimento automático" : "Ativar Atendimento automático";
        };
        // Both menu items act on whichever member is selected when the item is clicked.
        ctxDnd.Click += (_, _) => { if (list.SelectedItem is TeamMember m) DndChangeRequested?.Invoke(m.Id, !m.Dnd); };
        ctxAa.Click += (_, _) => { if (list.SelectedItem is TeamMember m) AutoAnswerChangeRequested?.Invoke(m.Id, !m.Aa); };
        // MouseDown (direito) seleciona o item sob o cursor antes de o ContextMenuStrip abrir
        list.MouseDown += (_, e) =>
        {
            // Right clicks select the row under the cursor so the menu's Opening handler and items
            // read the right member; a miss clears the selection.
            if (e.Button != MouseButtons.Right) return;
            int idx = list.IndexFromPoint(e.Location);
            if (idx >= 0 && idx < list.Items.Count && list.Items[idx] is TeamMember)
                list.SelectedIndex = idx;
            else
                list.SelectedIndex = -1;
        };
        list.ContextMenuStrip = menu;

        var hint = Ui.Label("Duplo clique para ligar · DND/AA clicáveis por membro", Theme.Small, Theme.MutedText);
        hint.AutoSize = false;
        hint.Dock = DockStyle.Bottom;
        hint.Height = 22;
        hint.TextAlign = ContentAlignment.MiddleCenter;

        expandedArea.Controls.Add(list); // Dock=Fill: deve ser o primeiro do conjunto para ficar com o resto da área
        expandedArea.Controls.Add(hint);
        // Docking runs in reverse order of addition, so the header, added last, claims the top
        // edge before the search box, and the list, added first, takes what remains.
        expandedArea.Controls.Add(searchBox);
        expandedArea.Controls.Add(header);

        // ---- Faixa recolhida: bolinhas com a contagem de cada estado + botão de expandir no topo ----
        strip = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Header, Visible = false, Cursor = Cursors.Hand };
        expandBtn = new FlatButton
        {
            Glyph = "\uE76B", // ChevronLeft — aponta para "ir para a esquerda", que expande o painel
            GlyphSize = 10,
            BaseColor = Theme.Header,
            ForeColor = Color.White,
            Size = new Size(30, 32),
            Location = new Point(2, 12),
        };
        expandBtn.Click += (_, _) => SetCollapsed(false, user: true);
        // Clicking anywhere on the strip, not only on the button, expands the panel.
        strip.Click += (_, _) => SetCollapsed(false, user: true);
        tips.SetToolTip(expandBtn, "Mostrar a equipe");
        tips.SetToolTip(strip, "Mostrar a equipe");
        strip.Controls.Add(expandBtn);
        strip.Paint += PaintStrip;

        Controls.Add(expandedArea);
        Controls.Add(strip); // Dock=Fill; a que fica Visible=false é ignorada no layout

        clock.Tick += (_, _) => list.Invalidate(); // só os sufixos de tempo e o tempo falado — o Fill() não é chamado
        clock.Start();
        // The timer is stopped and released together with the panel.
        Disposed += (_, _) => clock.Dispose();
    }

    public bool Collapsed => collapsed;

    /// <summary>
    /// A non-user call with an unchanged value does nothing; a user call always reapplies and
    /// raises CollapsedChanged. Only the visibility of the two areas changes, never this panel's
    /// width.
    /// </summary>
    public void SetCollapsed(bool value, bool user = false)
    {
        if (collapsed == value && !user) return;
        collapsed = value;
        expandedArea.Visible = !value;
        strip.Visible = value;
        if (user) CollapsedChanged?.Invoke(value);
    }

    public void SetMembers(List<TeamMember> newMembers)
    {
        members = newMembers;
        // The online count includes in-call and receiving members but not unregistered ones.
        // Example: 3 online, 2 in call, 1 receiving gives "6 online · 1 recebendo · 2 em ligação ·
        // 0 não perturbe".
        int online = Count("online") + Count("em_chamada") + Count("recebendo"), emLigacao = Count("em_chamada"), recebendo = Count("recebendo");
        summary.Text = members.Count == 0
            ? "Ninguém nos seus departamentos"
            : $"{online} online{(recebendo > 0 ? $" · {recebendo} recebendo" : "")} · {emLigacao} em ligação · {Count("dnd")} não perturbe";
        Fill();
        // The strip's dot counts come from members, so it must repaint as well.
        strip.Invalidate();
    }

    /// <summary>Filtra pela busca, ordena por departamento e estado e insere
    /// uma linha de cabeçalho por departamento quando há mais de um na lista.</summary>
    private void Fill()
    {
        // Name and department match by culture-aware, case-insensitive search; the extension uses
        // ordinal comparison.
        string q = search.Text.Trim();
        var shown = members
            .Where(m => q.Length == 0
                || m.Nome.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || m.Ramal.Contains(q, StringComparison.OrdinalIgnoreCase)
                || m.Departamento.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(m => m.Departamento)
            .ThenBy(m => Array.IndexOf(Order, m.Estado) is var i && i >= 0 ? i : 99)
            .ThenBy(m => m.Nome)
            .ToList();

        // Header rows are added only when the filtered result spans more than one department.
        bool grouped = shown.Select(m => m.Departamento).Distinct().Count() > 1;
        // The items are recreated, so the selection is restored by member Id and the scroll
        // position by index.
        int? selectedId = (list.SelectedItem as TeamMember)?.Id;
        int top = list.TopIndex;
        list.BeginUpdate();
        list.Items.Clear();
        string? lastGroup = null;
        foreach (var m in shown)
        {
            if (grouped && m.Departamento != lastGroup)
            {
                lastGroup = m.Departamento;
                list.Items.Add(new TeamList.Group(lastGroup.Length > 0 ? lastGroup : "Sem departamento"));
            }
            list.Items.Add(m);
        }
        // A single placeholder row keeps the list from being blank: empty text when there are no
        // members at all, "Nada encontrado" when the search filtered everyone out.
        if (list.Items.Count == 0)
            list.Items.Add(new TeamList.Group(members.Count == 0 ? "" : "Nada encontrado"));
        for (int i = 0; i < list.Items.Count; i++)
            if (list.Items[i] is TeamMember m && m.Id == selectedId) { list.SelectedIndex = i; break; }
        // The old scroll position is restored only if it is still inside the new, possibly
        // shorter, list.
        if (top < list.Items.Count) list.TopIndex = top;
        list.EndUpdate();
    }

    private static string Describe(TeamMember m)
    {
        // Builds the multi-line tooltip for one member: name and extension, department, state,
        // today's call counts and talk time.
        string s = m.Nome + (m.Ramal.Length > 0 ? " — ramal " + m.Ramal : "") + (m.Departamento.Length > 0 ? "\n" + m.Departamento : "");
        s += "\n" + StateText(m);
        s += $"\nHoje: {m.Chamadas} chamada(s) — {m.Recebidas} recebida(s), {m.Efetuadas} efetuada(s), {m.Perdidas} perdida(s)";
        // Talk time is in seconds. Example: 3725 gives "1 h 02 min", and 30 gives "1 min" because
        // of the Math.Max floor.
        if (m.Falado > 0)
            s += "\nTempo falado: " + (m.Falado >= 3600
                ? $"{m.Falado / 3600} h {m.Falado % 3600 / 60:00} min"
                : $"{Math.Max(1, m.Falado / 60)} min");
        return s;
    }

    /// <summary>Rótulo do estado com o tempo relativo, calculado no horário local.</summary>
    internal static string StateText(TeamMember m)
    {
        // An unknown state code is shown as the raw code.
        string rotulo = States.TryGetValue(m.Estado, out var s) ? s.Texto : m.Estado;
        if (m.Desde is not { } desde)
            return rotulo;
        var quando = desde.LocalDateTime;
        // Offline shows an absolute time: only the hour for today, day and month for earlier days.
        if (m.Estado == "offline")
            return "Offline desde " + (quando.Date == DateTime.Today ? $"{quando:HH:mm}" : $"{quando:dd/MM HH:mm}");
        var dur = DateTime.Now - quando;
        // Examples: 45 seconds gives "agora", 90 minutes gives "há 1 h 30", and one day or more
        // falls back to the date and time.
        string relativo = dur.TotalMinutes < 1 ? "agora"
            : dur.TotalHours < 1 ? $"há {(int)dur.TotalMinutes} min"
            : dur.TotalDays < 1 ? $"há {(int)dur.TotalHours} h {dur.Minutes:00}"
            : $"desde {quando:dd/MM HH:mm}";
        // In-call members get no time suffix.
        return rotulo + (m.Estado == "em_chamada" ? "" : " " + relativo);
    }

    /// <summary>
    /// Unknown states are painted gray.
    /// </summary>
    internal static Color StateColor(string estado) =>
        States.TryGetValue(estado, out var s) ? s.Cor : Color.Gray;

    /// <summary>Faixa recolhida: bolinha por estado com a contagem — dá para ver de relance
    /// quem está disponível sem expandir o painel nem passar o mouse por cada um.</summary>
    private void PaintStrip(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The first dot starts at 58 logical units, below the expand button (top 12 + height 32),
        // and each following state is 36 units further down.
        int y = LogicalToDeviceUnits(58), step = LogicalToDeviceUnits(36);
        string[] ordem = ["em_chamada", "online", "dnd", "offline"];
        foreach (string estado in ordem)
        {
            // Unregistered members are counted in the online dot; members who are receiving a call
            // are counted in none of the four dots.
            int n = estado == "online" ? members.Count(m => m.Estado is "online" or "sem_registro") : members.Count(m => m.Estado == estado);
            int dot = LogicalToDeviceUnits(8);
            using var brush = new SolidBrush(StateColor(estado));
            g.FillEllipse(brush, (strip.Width - dot) / 2, y, dot, dot);
            TextRenderer.DrawText(g, n.ToString(), Theme.Small, new Rectangle(0, y + dot + 1, strip.Width, LogicalToDeviceUnits(16)),
                Color.FromArgb(205, 214, 226), TextFormatFlags.HorizontalCenter | TextFormatFlags.Top);
            y += step;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Border);
        // Draws the left border over the full height after the base painting.
        e.Graphics.DrawLine(pen, 0, 0, 0, Height); // separa a equipe da coluna do softphone
    }

    /// <summary>
    /// Exact, case-sensitive match on the state code.
    /// </summary>
    private int Count(string s) => members.Count(m => m.Estado == s);
}
