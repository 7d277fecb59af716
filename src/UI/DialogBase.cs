/*
 * Base dialog that lays out labelled input rows in a two-column table above a Salvar/Cancelar bar.
 * The constructor suspends layout and builds the grid and the buttons. A subclass constructor then
 * adds rows through Section, Field, Full and Hint, each taking the next grid row, and must finish
 * with FinishLayout, which resumes layout and sizes the window to its content. Salvar calls the
 * overridable ValidateAndSave and closes with OK only when it returns true. Cancelar and Escape
 * close with Cancel.
 */
using System.Drawing;
using System.Windows.Forms;


namespace FentaNor.UI;

/// <summary>Diálogo padrão: formulário com tabela de rótulos/campos + OK/Cancelar.</summary>
internal class DialogBase : Form
{
    protected readonly TableLayoutPanel Grid;   // 2 colunas (rótulo, campo)
    protected readonly FlowLayoutPanel Buttons;
    protected readonly FlatButton OkButton;
    protected readonly FlatButton CancelBtn;
    protected readonly ToolTip Tips = new() { AutoPopDelay = 15000, InitialDelay = 300 };

    public DialogBase(string title, int width, bool scroll = true)
    {
        // Layout stays suspended until FinishLayout, so the rows added by subclass constructors
        // are laid out in one pass.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        Text = title;
        Font = Theme.Normal;
        BackColor = Theme.Background;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(width, 400);
        Icon = Theme.MakeAppIcon(Theme.Accent, 32);

        Buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 54,
            Padding = new Padding(12, 10, 12, 10),
            BackColor = Theme.Surface,
        };
        OkButton = Ui.Primary("Salvar", Glyphs.Check);
        OkButton.Width = 110;
        CancelBtn = Ui.Button("Cancelar");
        CancelBtn.Width = 100;
        CancelBtn.Height = 34;
        OkButton.Margin = CancelBtn.Margin = new Padding(6, 0, 0, 0);
        Buttons.Controls.Add(OkButton);
        Buttons.Controls.Add(CancelBtn);

        Grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(16, 10, 16, 10),
            BackColor = Theme.Background,
        };
        Grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));
        Grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        // The scroll flag sets AutoScroll here, so rows below the capped window height can still
        // be reached.
        Panel scroller = new() { Dock = DockStyle.Fill, AutoScroll = scroll, BackColor = Theme.Background };
        scroller.Controls.Add(Grid);
        Controls.Add(scroller);
        // Buttons is added last, so it docks to the bottom first and the Fill panel takes only the
        // space above it.
        Controls.Add(Buttons);

        // When ValidateAndSave returns false, the dialog stays open so the user can correct the
        // input.
        OkButton.Click += (_, _) => { if (ValidateAndSave()) { DialogResult = DialogResult.OK; Close(); } };
        CancelBtn.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // KeyPreview lets the form see Escape even while a child control has focus.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
    }

    /// <summary>Finaliza o layout automático: altura real do conteúdo (limitada a maxHeight).</summary>
    protected void FinishLayout(int maxHeight = 640)
    {
        ResumeLayout(false);
        PerformLayout();
        // For example, a grid 500 px tall gives 500 + 54 + 4 = 558, which is under 640 at 96 DPI,
        // so the window fits its content exactly. Taller content is capped and scrolls.
        int height = Grid.PreferredSize.Height + Buttons.Height + 4;
        ClientSize = new Size(ClientSize.Width, Math.Min(height, LogicalToDeviceUnits(maxHeight)));
    }

    protected virtual bool ValidateAndSave() => true;

    protected void Section(string title)
    {
        Label label = Ui.Label(title, Theme.Bold, Theme.Accent);
        // The first row gets a top margin of 2 px; later sections get 12 px to separate the
        // groups.
        label.Margin = new Padding(0, Grid.RowCount == 0 ? 2 : 12, 0, 4);
        Grid.Controls.Add(label, 0, Grid.RowCount);
        Grid.SetColumnSpan(label, 2);
        Grid.RowCount++;
    }

    /// <summary>Adiciona uma linha rótulo + campo; devolve o controle.</summary>
    protected T Field<T>(string label, T control, string tip = null) where T : Control
    {
        Label l = Ui.Label(label, null, Theme.Text);
        l.Anchor = AnchorStyles.Left;
        l.Margin = new Padding(0, 6, 6, 6);
        control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        control.Margin = new Padding(0, 3, 0, 3);
        // RowCount serves as the index of the next free row and is bumped after each row, so rows
        // appear in the order they are added.
        Grid.Controls.Add(l, 0, Grid.RowCount);
        Grid.Controls.Add(control, 1, Grid.RowCount);
        Grid.RowCount++;
        // The tip goes on both the label and the control, so hovering either one shows it.
        if (tip != null) { Tips.SetToolTip(l, tip); Tips.SetToolTip(control, tip); }
        return control;
    }

    /// <summary>Controle que ocupa a linha inteira (ex.: checkbox, observação).</summary>
    protected Control Full(Control c)
    {
        c.Margin = new Padding(0, 3, 0, 3);
        Grid.Controls.Add(c, 0, Grid.RowCount);
        Grid.SetColumnSpan(c, 2);
        Grid.RowCount++;
        return c;
    }

    protected Label Hint(string text)
    {
        Label l = Ui.Label(text, Theme.Small, Theme.MutedText);
        // The width is bounded to the client width less 40; a maximum height of 0 leaves the
        // height unbounded.
        l.MaximumSize = new Size(LogicalToDeviceUnits(ClientSize.Width - 40), 0);
        return (Label)Full(l);
    }

    protected static TextBox Text_(string value = "", bool password = false) => new()
    {
        Text = value,
        UseSystemPasswordChar = password,
        BorderStyle = BorderStyle.None,   // fundo vem do painel estilizado do Field
        BackColor = Theme.Surface,
    };

    /// <summary>Campo de texto estilizado (cantos arredondados + foco), no lugar do controle informado.</summary>
    protected TextBox Field(string label, TextBox raw, string tip = null)
    {
        // The raw box only carries settings. Its text and flags are copied onto a new styled box,
        // and that styled box, not raw, is placed in the grid and returned.
        var (panel, text) = Ui.StyledInput("", false, 6);
        text.Text = raw.Text;
        text.UseSystemPasswordChar = raw.UseSystemPasswordChar;
        text.MaxLength = raw.MaxLength;
        text.Multiline = raw.Multiline;
        text.ReadOnly = raw.ReadOnly;
        // Multiline boxes get an 80 px panel, single-line boxes 30 px.
        panel.Height = raw.Multiline ? 80 : 30;
        panel.Padding = new Padding(8, 3, 8, 3);
        Field(label, panel, tip);
        return text;
    }

    protected static ComboBox Combo(IEnumerable<string> items, string selected)
    {
        ComboBox c = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Normal };
        foreach (string i in items) c.Items.Add(i);
        // A stored value that is not in the list falls back to the first item. Nothing is selected
        // only if the list is empty.
        c.SelectedItem = c.Items.Contains(selected) ? selected : (c.Items.Count > 0 ? c.Items[0] : null);
        return c;
    }

    /// <summary>
    /// Math.Clamp keeps Value inside Minimum..Maximum, since NumericUpDown throws for a value
    /// outside that range.
    /// </summary>
    protected static NumericUpDown Number(int value, int min, int max) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = Math.Clamp(value, min, max),
        Width = 90,
        Anchor = AnchorStyles.Left,
        BackColor = Theme.Surface,
    };

    protected static CheckBox Check(string text, bool value) => new()
    {
        Text = text,
        Checked = value,
        AutoSize = true,
        BackColor = Color.Transparent,
    };
}
