/*
 * Builds a scrollable help page as a column of bordered cards. Each card is a top-down flow of
 * labels, read-only text boxes, grids and a colour legend, and all of their texts and font names
 * come from UiText. The constructor builds every card once through BuildSections, then
 * UpdateLayout sets the widths from the current client size. UpdateLayout runs again on every
 * Resize and when the handle is created. The card builders share small static factories for each
 * kind of element, and FitChild is the one place where a child's width is fitted to its card.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using UiText = App.UiText;

namespace CallAnalysis;

public sealed class HelpPanel : Panel
{
    /// <summary>
    /// The single auto-sizing top-down column that holds every card. It is the panel's only direct
    /// child, so AutoScroll scrolls the whole page as one block.
    /// </summary>
    private readonly FlowLayoutPanel content;

    public HelpPanel()
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = Color.FromArgb(248, 250, 252);
        Padding = new Padding(0);

        content = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16, 12, 20, 24),
            BackColor = Color.FromArgb(248, 250, 252)
        };

        // The cards are built before the column is added and before any sizing, so the first
        // UpdateLayout already sees every child.
        BuildSections();
        Controls.Add(content);
        Resize += OnResize;
        HandleCreated += OnHandleCreated;
        // This first pass uses whatever size the panel has before docking gives it one. The Resize
        // and HandleCreated handlers repeat the pass once a real size exists.
        UpdateLayout();
    }

    private void UpdateLayout()
    {
        // The scrollbar width and 12 pixels are held back so the column never sits under the
        // vertical scrollbar. For example, a 1000-pixel client area with a 17-pixel scrollbar
        // gives max(520, 971) = 971. A narrow window never drops below 520, and the panel scrolls
        // sideways instead.
        int width = Math.Max(520, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 12);
        content.Width = width;
        foreach (Control section in content.Controls)
        {
            // Each card fills the column minus its padding (16 + 20 = 36) and 4 more pixels. With
            // a 971 column that is 931, and the width never goes below 480.
            int sectionWidth = Math.Max(480, width - content.Padding.Horizontal - 4);
            // An auto-sized card takes its preferred width, so both limits pin it to this width
            // while a zero height leaves its height free.
            section.MaximumSize = new Size(sectionWidth, 0);
            section.MinimumSize = new Size(sectionWidth, 0);
            section.Width = sectionWidth;
            if (section is FlowLayoutPanel card)
            {
                // Children are fitted to the card's inner width: its client width minus 14 + 14
                // padding. Only direct children of a card are visited, so the legend's own
                // swatches and labels keep their fixed positions.
                foreach (Control child in card.Controls)
                    FitChild(child, card.ClientSize.Width - card.Padding.Horizontal);
            }
        }
    }

    private static void FitChild(Control control, int width)
    {
        // The 400 floor keeps text readable when the card is very narrow. In that case the child
        // is wider than the card interior, and it is not shrunk further.
        width = Math.Max(400, width);
        // A label gets both a maximum and an actual width. A maximum height of 0 leaves the height
        // unlimited, so an auto-sizing label wraps at this width and grows downward. Text boxes,
        // grids and plain panels (the legend) only take the width, and any other control is left
        // as is.
        if (control is Label label)
        {
            label.MaximumSize = new Size(width, 0);
            label.Width = width;
        }
        else if (control is TextBox or DataGridView || control is Panel)
            control.Width = width;
    }

    /// <summary>
    /// The order of these calls is the top-to-bottom order of the cards on the page.
    /// </summary>
    private void BuildSections()
    {
        content.Controls.Add(CreateIntroCard());
        content.Controls.Add(CreateSecondCard());
        content.Controls.Add(CreateThirdCard());
        content.Controls.Add(CreateFourthCard());
        content.Controls.Add(CreateFifthCard());
        content.Controls.Add(CreateSixthCard());
        content.Controls.Add(CreateNoticeCard());
    }

    private FlowLayoutPanel CreateIntroCard()
    {
        var card = CreateCard();
        card.Controls.Add(CreateTitle(UiText.hit(), 16f, true));
        card.Controls.Add(CreateEmphasis(UiText.hiu()));
        card.Controls.Add(CreateParagraph(UiText.hiv(), null));
        return card;
    }

    private FlowLayoutPanel CreateSecondCard()
    {
        var card = CreateCard();
        card.Controls.Add(CreateTitle(UiText.hiw(), 13f, true));
        card.Controls.Add(CreateEmphasis(UiText.hix()));
        card.Controls.Add(CreateParagraph(UiText.hiy(), null));
        card.Controls.Add(CreateHeading(UiText.hiz()));
        // Every row holds exactly two strings, one for each of the two header columns.
        card.Controls.Add(CreateTable(new[] { UiText.evm(), UiText.hja() }, new string[][]
        {
            new[] { UiText.elf(), UiText.hjb() },
            new[] { UiText.fqo(), UiText.hjc() },
            new[] { UiText.eoc(), UiText.hjd() },
            new[] { UiText.glv(), UiText.hje() },
            new[] { UiText.ecm(), UiText.hjf() },
            new[] { UiText.equ(), UiText.hjg() },
            new[] { UiText.eqv(), UiText.hjh() },
            new[] { UiText.glw(), UiText.hji() }
        }));
        card.Controls.Add(CreateHeading(UiText.hjj()));
        card.Controls.Add(CreateEmphasis(UiText.hjk()));
        card.Controls.Add(CreateParagraph(UiText.hjl(), null));
        card.Controls.Add(CreateBulletList(UiText.hjm(), UiText.hjn(), UiText.hjo(), UiText.hjp(), UiText.hjq(), UiText.hjr(), UiText.hjs(), UiText.hjt()));
        card.Controls.Add(CreateHeading(UiText.hju()));
        card.Controls.Add(CreateCodeBox(UiText.hjv()));
        card.Controls.Add(CreateParagraph(UiText.hjw(), null));
        return card;
    }

    private FlowLayoutPanel CreateThirdCard()
    {
        var card = CreateCard();
        card.Controls.Add(CreateTitle(UiText.hjx(), 13f, true));
        card.Controls.Add(CreateEmphasis(UiText.hjy()));
        card.Controls.Add(CreateParagraph(UiText.hjz(), null));
        card.Controls.Add(CreateHeading(UiText.hka()));
        card.Controls.Add(CreateCodeBox(UiText.hkb()));
        card.Controls.Add(CreateHeading(UiText.hkc()));
        card.Controls.Add(CreateParagraph(UiText.hkd(), null));
        card.Controls.Add(CreateEmphasis(UiText.hke()));
        card.Controls.Add(CreateBulletList(UiText.hkf(), UiText.hkg()));
        card.Controls.Add(CreateHeading(UiText.hkh()));
        card.Controls.Add(CreateBulletList(UiText.hki(), UiText.hkj(), UiText.hkk(), UiText.hkl(), UiText.hkm(), UiText.hkn(), UiText.hko(), UiText.hkp(), UiText.hkq()));
        card.Controls.Add(CreateParagraph(UiText.hkr(), null));
        card.Controls.Add(CreateHeading(UiText.hks()));
        card.Controls.Add(CreateLegend());
        card.Controls.Add(CreateParagraph(UiText.hkt(), null));
        card.Controls.Add(CreateHeading(UiText.gcf()));
        card.Controls.Add(CreateEmphasis(UiText.hku()));
        card.Controls.Add(CreateParagraph(UiText.hkv(), null));
        card.Controls.Add(CreateParagraph(UiText.hkw(), null));
        return card;
    }

    private FlowLayoutPanel CreateFourthCard()
    {
        var card = CreateCard();
        card.Controls.Add(CreateTitle(UiText.hkx(), 13f, true));
        // The same two-column layout as the table in the second card, one string per header in
        // each row.
        card.Controls.Add(CreateTable(new[] { UiText.hky(), UiText.gcw() }, new string[][]
        {
            new[] { UiText.hkz(), UiText.hla() },
            new[] { UiText.hlb(), UiText.hlc() },
            new[] { UiText.hld(), UiText.hle() },
            new[] { UiText.hlf(), UiText.hlg() },
            new[] { UiText.hlh(), UiText.hli() },
            new[] { UiText.hlj(), UiText.hlk() },
            new[] { UiText.hll(), UiText.hlm() },
            new[] { UiText.hln(), UiText.hlo() }
        }));
        card.Controls.Add(CreateEmphasis(UiText.hlp()));
        return card;
    }

    private FlowLayoutPanel CreateFifthCard()
    {
        var card = CreateCard();
        card.Controls.Add(CreateTitle(UiText.hlq(), 13f, true));
        card.Controls.Add(CreateCodeBox(UiText.hlr()));
        card.Controls.Add(CreateEmphasis(UiText.hls()));
        return card;
    }

    private FlowLayoutPanel CreateSixthCard()
    {
        var card = CreateCard();
        // The title reuses the text shown as a heading inside the second card.
        card.Controls.Add(CreateTitle(UiText.hju(), 13f, true));
        card.Controls.Add(CreateParagraph(UiText.hlt(), null));
        card.Controls.Add(CreateParagraph(UiText.hlu(), null));
        card.Controls.Add(CreateBulletList(UiText.hlv(), UiText.hlw(), UiText.hlx(), UiText.hly(), UiText.hlz(), UiText.hma(), UiText.hmb()));
        card.Controls.Add(CreateEmphasis(UiText.hmc()));
        return card;
    }

    private FlowLayoutPanel CreateNoticeCard()
    {
        var card = CreateCard();
        // This replaces the white background set by CreateCard, and the darker title and paragraph
        // colours below are chosen to sit on it.
        card.BackColor = Color.FromArgb(255, 248, 225);
        card.Controls.Add(CreateTitle(UiText.hmd(), 12f, true, Color.FromArgb(120, 80, 0)));
        card.Controls.Add(CreateParagraph(UiText.hme(), Color.FromArgb(90, 60, 0)));
        return card;
    }

    /// <summary>
    /// The shared card frame: an auto-sizing top-down flow with a single border and a 12-pixel gap
    /// below it that separates it from the next card.
    /// </summary>
    private static FlowLayoutPanel CreateCard()
    {
        return new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(14, 12, 14, 16),
            Margin = new Padding(0, 0, 0, 12),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
    }

    /// <summary>
    /// Falls back to a dark slate colour when no colour is given. The 860 maximum width is only the
    /// wrap limit until FitChild replaces it on the first layout pass.
    /// </summary>
    private static Label CreateTitle(string text, float size, bool bold, Color? color = null)
    {
        var label = new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font(UiText.dso(), size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color ?? Color.FromArgb(30, 50, 70),
            Margin = new Padding(0, 2, 0, 8),
            MaximumSize = new Size(860, 0)
        };
        return label;
    }

    private static Label CreateHeading(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font(UiText.dso(), 10.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 90, 160),
            Margin = new Padding(0, 10, 0, 4),
            MaximumSize = new Size(860, 0)
        };
    }

    private static Label CreateEmphasis(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font(UiText.dso(), 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(40, 60, 90),
            Margin = new Padding(0, 2, 0, 8),
            MaximumSize = new Size(860, 0)
        };
    }

    /// <summary>
    /// The notice card passes its own colour here, and every other caller passes null and gets the
    /// default grey.
    /// </summary>
    private static Label CreateParagraph(string text, Color? color = null)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font(UiText.dso(), 9.5f),
            ForeColor = color ?? Color.FromArgb(50, 60, 70),
            Margin = new Padding(0, 0, 0, 8),
            MaximumSize = new Size(860, 0)
        };
    }

    private static Label CreateBulletList(params string[] items)
    {
        // The bullet prefix from UiText.hmf goes before the first item and after every line break.
        // Two items a and b give prefix+a, newline, prefix+b. With no items the label shows just
        // the prefix.
        string text = UiText.hmf() + string.Join(Environment.NewLine + UiText.hmf(), items);
        return new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font(UiText.dso(), 9.5f),
            ForeColor = Color.FromArgb(50, 60, 70),
            Margin = new Padding(8, 0, 0, 10),
            MaximumSize = new Size(860, 0)
        };
    }

    private static TextBox CreateCodeBox(string text)
    {
        // Counts lines by splitting on the two separators returned by UiText.gjz and UiText.fim.
        // Keeping empty entries means blank lines and a trailing separator each add a line.
        int lineCount = text.Split(new[] { UiText.gjz(), UiText.fim() }, StringSplitOptions.None).Length;
        // The height is 20 pixels plus 16 per line, capped at 260. Five lines give 100, and from
        // 15 lines on the cap applies and the vertical scrollbar takes over.
        var box = new TextBox
        {
            Text = text,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(245, 247, 250),
            Font = new Font(UiText.fdg(), 9f),
            ForeColor = Color.FromArgb(40, 50, 60),
            ScrollBars = ScrollBars.Vertical,
            Height = Math.Min(260, 20 + lineCount * 16),
            Width = 860,
            Margin = new Padding(0, 0, 0, 10),
            TabStop = false
        };
        return box;
    }

    private static Panel CreateLegend()
    {
        // The children use absolute positions rather than a flow. The first swatch and its label
        // sit at x 0 and 16, and the second pair starts at x 180, so the first label has to fit in
        // the 164 pixels in between or it overlaps the second swatch.
        var legend = new Panel { Height = 36, Width = 860, Margin = new Padding(0, 4, 0, 8) };
        legend.Controls.Add(new Panel { BackColor = Color.MediumPurple, Size = new Size(10, 14), Location = new Point(0, 8) });
        legend.Controls.Add(new Label
        {
            Text = UiText.hmg(),
            AutoSize = true,
            Font = new Font(UiText.dso(), 9.5f),
            Location = new Point(16, 6)
        });
        // This flatter swatch, 14 by 8 at y 11, is centred against the label just like the taller
        // first one at y 8.
        legend.Controls.Add(new Panel { BackColor = Color.SteelBlue, Size = new Size(14, 8), Location = new Point(180, 11) });
        legend.Controls.Add(new Label
        {
            Text = UiText.hmh(),
            AutoSize = true,
            Font = new Font(UiText.dso(), 9.5f),
            Location = new Point(200, 6)
        });
        return legend;
    }

    private static DataGridView CreateTable(string[] headers, string[][] rows)
    {
        var grid = new DataGridView
        {
            AutoSize = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            EnableHeadersVisualStyles = false,
            Margin = new Padding(0, 0, 0, 12),
            ScrollBars = ScrollBars.None,
            Width = 860
        };
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 236, 242);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(30, 50, 70);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font(UiText.dso(), 9f, FontStyle.Bold);
        grid.DefaultCellStyle.Font = new Font(UiText.dso(), 9f);
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.DefaultCellStyle.Padding = new Padding(4);
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);

        foreach (string header in headers)
        {
            // Every column gets the same weight, so with Fill mode the columns share the width
            // equally. With two headers each column takes half.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                Name = header,
                FillWeight = 50
            });
        }
        foreach (string[] row in rows)
        {
            // A string[] is accepted as the params object[] argument, so each string becomes one
            // cell in column order.
            grid.Rows.Add(row);
        }

        // Scrollbars are off, so the grid must be tall enough for every row. The height is the
        // header height plus 8, plus each row's height with a 28-pixel minimum. For example, a
        // 30-pixel header and rows of 22, 40 and 28 give 38 + 28 + 40 + 28 = 134. When a later
        // width change makes the rows or header taller or shorter, the height is computed again.
        FitGridHeight(grid);
        grid.RowHeightChanged += (s, e) => FitGridHeight(grid);
        grid.ColumnHeadersHeightChanged += (s, e) => FitGridHeight(grid);
        return grid;
    }

    private static void FitGridHeight(DataGridView grid)
    {
        int height = grid.ColumnHeadersHeight + 8;
        foreach (DataGridViewRow row in grid.Rows)
            height += Math.Max(28, row.Height);
        grid.Height = height;
    }

    /// <summary>
    /// Every size change re-runs the full width pass, so the cards and their contents keep track of
    /// the window width.
    /// </summary>
    private void OnResize(object? sender, EventArgs e)
    {
        UpdateLayout();
    }

    /// <summary>
    /// This catches the first real client size, which may not be known when the constructor's own
    /// layout pass runs.
    /// </summary>
    private void OnHandleCreated(object? sender, EventArgs e)
    {
        UpdateLayout();
    }
}
