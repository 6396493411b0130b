/*
 * Builds the launcher's news page from two sources: free news text and a list of patch-notes days.
 * SetText splits the text into blocks and cards, and SetPatchNotes makes one dense card per day.
 * Compose then merges both lists into the paged card list. Layout sizes the current page's cards.
 * Tick, MouseMove and Wheel update the hover lift and scroll state that Paint reads. Paint also
 * records each card's visible body height, and MaxScroll depends on that height, so scroll limits
 * only take effect after a card has been painted once. Clicks turn pages or open a day in the
 * shared PatchNotesPanel overlay, which takes all input while it is open.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Evvino.Patcher;

namespace MelteNor.Ui;

/// <summary>
/// The launcher's news page: a "CHRONICLE" header with a fading rule over up to three
/// stone-slab cards per page, with page arrows when there are more. The first news card
/// carries the "LATEST" kicker; each patch-notes day gets its own dense card that opens
/// the day's full notes in an overlay when clicked. News text is split into cards at
/// heading lines, with "-"/"*"/"•" lines drawn as bullets.
/// </summary>
internal sealed class NewsView
{
    /// <summary>
    /// Pages, Shown and the LATEST kicker all count positions in _cards in steps of this size.
    /// </summary>
    private const int PAGE_SIZE = 3;
    /// <summary>
    /// A block made of a single line no longer than this counts as a heading.
    /// </summary>
    private const int TITLE_MAX_LENGTH = 64;

    /// <summary>The kicker of the very first card on the first page.</summary>
    private const string FIRST_KICKER = "LATEST";

    /// <summary>Every later card's kicker, when it carries none of its own.</summary>
    private const string KICKER = "NEWS";

    /// <summary>A patch-notes card's kicker prefix, followed by its note count.</summary>
    private const string NOTES_KICKER = "PATCH NOTES  ·  ";

    /// <summary>The hint drawn on a dated card's kicker line.</summary>
    private const string SEE_ALL = "SEE ALL ›";

    /// <summary>The page's own header.</summary>
    private const string HEADER = "CHRONICLE";
    private const string LEFT = "‹", RIGHT = "›";

    /// <summary>
    /// The merged, paged list; Compose rebuilds it from the news and note cards below.
    /// </summary>
    private readonly List<Card> _cards = [];
    private readonly List<Card> _newsCards = [];
    private readonly List<Card> _noteCards = [];
    /// <summary>
    /// News counts as a placeholder until SetText says otherwise, so it stays hidden once patch
    /// notes exist.
    /// </summary>
    private bool _newsIsPlaceholder = true;
    private const float GAP = 14, PAD = 16, RADIUS = 5;
    private const float KICKER_TRACKING = 2.2f, HEADER_TRACKING = 3.4f;
    private const float HEADER_HEIGHT = 30;
    private const float RULE_GAP = 14, TITLE_GAP = 8, BULLET_INDENT = 16, BULLET_SIZE = 3.2f;
    private const float LINE_GAP = 3, DENSE_LINE_GAP = 2, PARAGRAPH_GAP = 8;
    private const float FADE_HEIGHT = 28, WHEEL_STEP = 36, WHEEL_NOTCH = 120;
    private const float LIFT = 3, EASE_SPEED = 8;
    private const float ARROW_SIZE = 22;
    private RectangleF _area;
    private int _page;
    /// <summary>
    /// Ceiling division with a floor of one page: 7 cards give (7 + 2) / 3 = 3 pages, and 0 cards
    /// still give 1.
    /// </summary>
    private int Pages => Math.Max(1, (_cards.Count + PAGE_SIZE - 1) / PAGE_SIZE);
    private readonly PatchNotesPanel _panel = new();
    /// <summary>
    /// Index into the current page's shown cards, or -1 when no card is hovered.
    /// </summary>
    private int _hovered = -1;
    /// <summary>
    /// -1 for the left arrow, 1 for the right arrow, 0 for neither; PaintArrows compares it with
    /// each arrow's direction.
    /// </summary>
    private int _arrowHovered;

    public RectangleF PanelArea
    {
        get => _panel.Area;
        set => _panel.Area = value;
    }

    // the page arrows sit at the header's right end, short of the space kept free by HeaderReserve.
    private RectangleF LeftArrow => new(HeaderRight - ARROW_SIZE * 3, _area.Top, ARROW_SIZE, ARROW_SIZE);
    /// <summary>
    /// The arrows are ARROW_SIZE apart, which leaves one arrow-width gap between them for the page
    /// count.
    /// </summary>
    private RectangleF RightArrow => new(HeaderRight - ARROW_SIZE, _area.Top, ARROW_SIZE, ARROW_SIZE);
    private float HeaderRight => _area.Right - HeaderReserve;

    /// <summary>The horizontal space kept free at the header's right end.</summary>
    public float HeaderReserve { get; set; }

    public float HeaderTop => _area.Top;

    /// <summary>
    /// A block becomes a new titled card when its first line is not a bullet and either ends with
    /// ':' or is a lone line of up to 64 characters. Other blocks continue the current card as a
    /// new paragraph. For example, "Events:\n- Raid" makes a card titled "Events" holding one
    /// bullet, "Raid". Text before any heading goes into an untitled card, and empty text leaves no
    /// news cards.
    /// </summary>
    public void SetText(string text, Theme theme, bool placeholder = false)
    {
        _newsCards.Clear();
        _newsIsPlaceholder = placeholder;
        Card? current = null;
        foreach (List<string> block in Blocks(text))
        {
            string first = block[0];
            bool isHeading = !IsBullet(first) && (first.EndsWith(':') || block.Count == 1 && first.Length <= TITLE_MAX_LENGTH);
            if (current is null || isHeading)
            {
                // The heading's trailing colons and periods are dropped from the title.
                current = new Card(isHeading ? first.TrimEnd(':', '.').Trim() : null, dense: false);
                _newsCards.Add(current);
            }
            // Only the first line of a block that follows existing lines gets the paragraph gap.
            bool newParagraph = current.Lines.Count > 0;
            foreach (string line in isHeading ? block.Skip(1) : block)
            {
                bool bullet = IsBullet(line);
                // Every bullet marker is two characters long, so [2..] removes the marker and its
                // space.
                current.Lines.Add(new Line(bullet ? line[2..].Trim() : line, bullet, newParagraph));
                newParagraph = false;
            }
        }
        Compose(theme);
    }

    /// <summary>
    /// The patch-notes history, one card per day in the order given, each listing that day's notes.
    /// </summary>
    public void SetPatchNotes(IReadOnlyList<PatchNotesDay> days, Theme theme)
    {
        ArgumentNullException.ThrowIfNull(days);
        _noteCards.Clear();
        // Any open overlay is closed before the day cards are rebuilt.
        _panel.Close();
        foreach (PatchNotesDay day in days)
        {
            // The card's own kicker shows the note count, e.g. "PATCH NOTES  ·  12", and replaces
            // the positional LATEST/NEWS kicker.
            var card = new Card(day.Title, $"{NOTES_KICKER}{day.Notes.Count}", dense: true) { Day = day };
            card.Lines.AddRange(day.Notes.Select(note => new Line(note, Bullet: true, NewParagraph: false)));
            _noteCards.Add(card);
        }
        Compose(theme);
    }

    public void OpenNewest(Theme theme)
    {
        // Opens the first day in the order SetPatchNotes received; does nothing when there are no
        // days.
        PatchNotesDay? newest = _noteCards.FirstOrDefault()?.Day;
        if (newest is not null)
            _panel.Open(newest, theme);
    }

    private void Compose(Theme theme)
    {
        _cards.Clear();
        // Rebuilding the list always returns to the first page.
        _page = 0;
        List<Card> newsCards = _newsIsPlaceholder && _noteCards.Count > 0 ? [] : _newsCards;
        // the first news card leads the page; placeholder news gives way once patch notes arrive.
        _cards.AddRange(newsCards.Take(1));
        _cards.AddRange(_noteCards);
        _cards.AddRange(newsCards.Skip(1));
        Layout(_area, theme);
    }

    public void Layout(RectangleF area, Theme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _area = area;
        List<Card> shown = Shown().ToList();
        if (shown.Count == 0) return;
        // Shown cards split the width evenly after the gaps: 900 wide with 3 cards gives (900 -
        // 28) / 3 ≈ 290.7 each, and a last page with one card gets the full width.
        float width = (area.Width - GAP * (shown.Count - 1)) / shown.Count;
        // The cards' top edge, just below the header strip.
        float top = area.Top + HEADER_HEIGHT;
        for (int i = 0; i < shown.Count; i++)
        {
            Card card = shown[i];
            card.Bounds = new RectangleF(area.Left + i * (width + GAP), top, width, area.Bottom - top);
            float inner = width - PAD * 2;
            card.TitleHeight = card.Title is null ? 0 : Measure.Text(card.Title, TitleFont(card, theme), inner).Height;
            // The sum of LineHeight over all lines; it must match the advance PaintCard uses, or
            // scrolling would stop short or overrun.
            card.ContentHeight = card.Lines.Sum(line => LineHeight(card, line, inner, theme));
            // Keeps the scroll valid after a resize; before the first paint, MaxScroll is 0, so
            // this resets scroll to 0.
            card.Scroll = Math.Clamp(card.Scroll, 0, card.MaxScroll);
        }
    }

    public void Tick(float seconds)
    {
        // framerate-independent ease: the hovered card rises, the others settle back down.
        List<Card> shown = Shown().ToList();
        for (int i = 0; i < shown.Count; i++)
        {
            float target = i == _hovered ? 1f : 0;
            // Each card moves toward its target by at most EASE_SPEED per second without
            // overshooting, so at 60 fps one step is about 0.13 and a full lift takes about 0.125
            // s.
            shown[i].Lift += Math.Clamp(target - shown[i].Lift, -EASE_SPEED * seconds, EASE_SPEED * seconds);
        }
    }

    public void MouseMove(PointF point)
    {
        // While the overlay is open, nothing under it shows as hovered.
        if (_panel.IsOpen) { _hovered = -1; _arrowHovered = 0; return; }
        List<Card> shown = Shown().ToList();
        _hovered = shown.FindIndex(card => card.Bounds.Contains(point));
        _arrowHovered = Pages <= 1 ? 0 : LeftArrow.Contains(point) ? -1 : RightArrow.Contains(point) ? 1 : 0;
    }

    public void MouseLeave()
    {
        _hovered = -1;
        _arrowHovered = 0;
    }

    /// <summary>Only the page arrows, a card that carries a day's notes, or the open overlay respond to a click.</summary>
    public bool IsClickable(PointF point) => _panel.IsOpen ? _panel.Area.Contains(point) : OnArrows(point) || NotesCardAt(point) is not null;

    /// <summary>Dismisses an open day's notes on any click, else turns the page or opens the clicked dated card.</summary>
    public void Click(PointF point, Theme theme)
    {
        if (_panel.IsOpen)
        {
            _panel.Close();
            return;
        }
        if (OnArrows(point))
        {
            // Left adds Pages - 1, so it steps back modulo Pages: with 3 pages, left on page 0
            // wraps to page 2, and right on page 2 wraps to page 0.
            _page = (_page + (LeftArrow.Contains(point) ? Pages - 1 : 1)) % Pages;
            Layout(_area, theme);
            return;
        }
        if (NotesCardAt(point)?.Day is { } day)
        {
            // Clears the hover so the card settles back while the overlay covers it.
            _hovered = -1;
            _panel.Open(day, theme);
        }
    }

    private bool OnArrows(PointF point) => Pages > 1 && (LeftArrow.Contains(point) || RightArrow.Contains(point));

    /// <summary>
    /// Hit testing uses the unlifted Bounds, because PaintCard only offsets a copy.
    /// </summary>
    private Card? NotesCardAt(PointF point) => Shown().FirstOrDefault(card => card.Day is not null && card.Bounds.Contains(point));

    /// <summary>
    /// Returns whether the wheel was consumed. A card whose content fits does not take the wheel.
    /// </summary>
    public bool Wheel(PointF point, int delta)
    {
        if (_panel.IsOpen)
        {
            _panel.Wheel(delta);
            return true;
        }
        Card? card = Shown().FirstOrDefault(card => card.Bounds.Contains(point));
        if (card is null || card.MaxScroll <= 0) return false;
        // Positive delta scrolls toward the top: one 120-unit notch moves 120 / 120 * 36 = 36
        // pixels, clamped to the scrollable range.
        card.Scroll = Math.Clamp(card.Scroll - delta / WHEEL_NOTCH * WHEEL_STEP, 0, card.MaxScroll);
        return true;
    }

    public void Paint(Graphics g, Theme theme)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(theme);
        // the page header with a rule fading out to the right, up to the page arrows.
        float headerWidth = Theme.DrawTracked(g, HEADER, theme.Kicker, Theme.GOLD, _area.Left, _area.Top + 4, HEADER_TRACKING);
        float ruleLeft = _area.Left + headerWidth + RULE_GAP;
        // With several pages, the rule stops short of the left arrow; otherwise it runs to the
        // reserved space.
        float ruleRight = Pages > 1 ? LeftArrow.Left - RULE_GAP : HeaderRight;
        float ruleY = _area.Top + 4 + theme.Kicker.Height / 2;
        // The brush rectangle is kept at least one pixel wide, because a gradient brush cannot be
        // built over an empty rectangle.
        using (var rule = new LinearGradientBrush(new RectangleF(ruleLeft, ruleY, Math.Max(1, ruleRight - ruleLeft), 1), Theme.Fade(Theme.GOLD, 0.55f), Color.Transparent, LinearGradientMode.Horizontal))
            g.FillRectangle(rule, ruleLeft, ruleY, ruleRight - ruleLeft, 1);
        if (Pages > 1) PaintArrows(g, theme);
        List<Card> shown = Shown().ToList();
        for (int i = 0; i < shown.Count; i++)
            PaintCard(g, theme, shown[i], shown[i].Kicker ?? (_page * PAGE_SIZE + i == 0 ? FIRST_KICKER : KICKER), i == _hovered);
        // The overlay is painted last so it covers the cards.
        _panel.Paint(g, theme);
    }

    private void PaintArrows(Graphics g, Theme theme)
    {
        using (var dim = new SolidBrush(Theme.TEXT_DIM))
        {
            string count = $"{_page + 1} / {Pages}";
            SizeF countSize = Measure.Text(count, theme.Small);
            // Centers the "page / pages" label in the gap between the two arrows.
            g.DrawString(count, theme.Small, dim, LeftArrow.Right + (RightArrow.Left - LeftArrow.Right - countSize.Width) / 2, _area.Top + 5, StringFormat.GenericTypographic);
        }
        foreach (var (bounds, label, direction) in new[] { (LeftArrow, LEFT, -1), (RightArrow, RIGHT, 1) })
        {
            bool hovered = _arrowHovered == direction;
            using GraphicsPath arrow = Theme.Rounded(bounds, 3);
            using var button = new SolidBrush(hovered ? Color.FromArgb(120, 150, 40, 20) : Theme.PANEL);
            using var buttonEdge = new Pen(hovered ? Theme.Fade(Theme.EMBER, 0.9f) : Theme.PANEL_EDGE, 1);
            using var mark = new SolidBrush(hovered ? Theme.TEXT : Theme.GOLD);
            g.FillPath(button, arrow);
            g.DrawPath(buttonEdge, arrow);
            SizeF labelSize = Measure.Text(label, theme.Title);
            g.DrawString(label, theme.Title, mark, bounds.Left + (bounds.Width - labelSize.Width) / 2, bounds.Top + (bounds.Height - labelSize.Height) / 2 - 1, StringFormat.GenericTypographic);
        }
    }

    // the stone card's gradient stops, and the fade over a card's clipped bottom edge.
    private static readonly Color CARD_TOP = Color.FromArgb(214, 20, 12, 15), CARD_BOTTOM = Color.FromArgb(228, 10, 6, 8);
    /// <summary>
    /// The fade's colour is close to CARD_BOTTOM, so clipped text blends into the card's lower
    /// edge.
    /// </summary>
    private static readonly Color FADE = Color.FromArgb(236, 11, 7, 9);

    private static void PaintCard(Graphics g, Theme theme, Card card, string kicker, bool hovered)
    {
        RectangleF r = card.Bounds;
        // Lift 1 raises the drawn card by LIFT (3) pixels; card.Bounds itself stays where Layout
        // put it.
        r.Offset(0, -LIFT * card.Lift);
        using (GraphicsPath path = Theme.Rounded(r, RADIUS))
        {
            using (var fill = new LinearGradientBrush(r, CARD_TOP, CARD_BOTTOM, LinearGradientMode.Vertical))
            using (var edge = new Pen(Theme.Mix(Theme.PANEL_EDGE, Theme.Fade(Theme.EMBER, 0.85f), card.Lift)))
            {
                g.FillPath(fill, path);
                g.DrawPath(edge, path);
            }
        }
        // an ember line along the card's top edge, brightening as the card lifts.
        using (var glow = new LinearGradientBrush(new RectangleF(r.Left, r.Top, r.Width, 2), Theme.Fade(Theme.EMBER, 0.2f + 0.7f * card.Lift), Color.Transparent, LinearGradientMode.Horizontal))
            g.FillRectangle(glow, r.Left + 5, r.Top, r.Width - 10, 1.5f);

        float x = r.Left + PAD, width = r.Width - PAD * 2;
        float y = r.Top + PAD - 2;
        Theme.DrawTracked(g, kicker, theme.Kicker, hovered ? Theme.EMBER_BRIGHT : Theme.EMBER, x, y, KICKER_TRACKING);
        if (card.Day is not null)
        {
            // Tracked text is wider than its plain measure by the tracking times the character
            // count, and that total right-aligns the hint.
            float hint = Measure.Text(SEE_ALL, theme.Kicker).Width + KICKER_TRACKING * SEE_ALL.Length;
            Theme.DrawTracked(g, SEE_ALL, theme.Kicker, hovered ? Theme.EMBER_BRIGHT : Theme.GOLD, r.Right - PAD - hint, y, KICKER_TRACKING);
        }
        y += theme.Kicker.Height + 6;
        if (card.Title is { } title)
        {
            using (var titleBrush = new SolidBrush(Color.FromArgb(255, 243, 226)))
                g.DrawString(title, TitleFont(card, theme), titleBrush, new RectangleF(x, y, width, card.TitleHeight + 2));
            y += card.TitleHeight + TITLE_GAP;
        }

        // the body scrolls inside its own clip — the header above stays put.
        RectangleF body = RectangleF.FromLTRB(x, y, r.Right - PAD, r.Bottom - PAD + 4);
        // Stored for MaxScroll, so scroll limits follow the body height from the most recent
        // paint.
        card.BodyHeight = body.Height;
        // Saving the graphics state lets the clip be undone after the body is drawn, so the fade
        // below is not clipped.
        GraphicsState clipSave = g.Save();
        g.SetClip(body);
        float lineY = body.Top - card.Scroll;
        using (var line = new SolidBrush(Color.FromArgb(214, 202, 188)))
        using (var marker = new SolidBrush(Theme.EMBER))
        {
            foreach (Line item in card.Lines)
            {
                if (item.NewParagraph) lineY += PARAGRAPH_GAP;
                float indent = item.Bullet ? BULLET_INDENT : 0;
                Font font = BodyFont(card, theme);
                SizeF size = Measure.Text(item.Text, font, width - indent);
                // Lines wholly above or below the clipped body are skipped, but they still advance
                // lineY.
                if (lineY + size.Height > body.Top && lineY < body.Bottom)
                {
                    if (item.Bullet)
                        g.FillPolygon(marker, Theme.Diamond(new PointF(x + 4, lineY + font.Height / 2 + 1), BULLET_SIZE));
                    g.DrawString(item.Text, font, line, new RectangleF(x + indent, lineY, width - indent, size.Height + 2));
                }
                // Mirrors LineHeight's spacing so painted positions agree with ContentHeight.
                lineY += size.Height + (card.Dense ? DENSE_LINE_GAP : LINE_GAP);
            }
        }
        g.Restore(clipSave);

        // The fade appears only while content remains below; the 1-pixel slack hides it at the
        // bottom even with rounding.
        if (card.MaxScroll > 0 && card.Scroll < card.MaxScroll - 1)
        {
            var fadeArea = new RectangleF(r.Left + 1, body.Bottom - FADE_HEIGHT, r.Width - 2, FADE_HEIGHT);
            using var fade = new LinearGradientBrush(fadeArea, Color.Transparent, FADE, LinearGradientMode.Vertical);
            g.FillRectangle(fade, fadeArea.Left, fadeArea.Top + 1, fadeArea.Width, fadeArea.Height - 1);
        }
    }

    /// <summary>A patch-notes card can run dozens of notes, so it uses the smaller faces; news cards keep the larger ones.</summary>
    private static Font TitleFont(Card card, Theme theme) => card.Dense ? theme.Heading : theme.Title;

    private static Font BodyFont(Card card, Theme theme) => card.Dense ? theme.Small : theme.Body;

    /// <summary>
    /// The current page's slice of _cards; it holds up to three cards, and fewer on the last page.
    /// </summary>
    private IEnumerable<Card> Shown() => _cards.Skip(_page * PAGE_SIZE).Take(PAGE_SIZE);

    /// <summary>
    /// The paragraph gap, plus the wrapped text height at the indented width for bullets, plus the
    /// line gap for the card's density.
    /// </summary>
    private static float LineHeight(Card card, Line line, float width, Theme theme) =>
        (line.NewParagraph ? PARAGRAPH_GAP : 0) + Measure.Text(line.Text, BodyFont(card, theme), width - (line.Bullet ? BULLET_INDENT : 0)).Height + (card.Dense ? DENSE_LINE_GAP : LINE_GAP);

    /// <summary>Blank-line-separated blocks of trimmed, non-empty lines.</summary>
    private static IEnumerable<List<string>> Blocks(string text)
    {
        var block = new List<string>();
        // Line endings are normalized first, so "\r\n" text splits the same way as "\n" text.
        foreach (string raw in text.ReplaceLineEndings("\n").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length > 0) block.Add(line);
            else if (block.Count > 0) { yield return block; block = []; }
        }
        if (block.Count > 0) yield return block;
    }

    private static readonly string[] BULLETS = ["- ", "* ", "• "];

    private static bool IsBullet(string line) => BULLETS.Any(bullet => line.StartsWith(bullet, StringComparison.Ordinal));

    /// <summary>
    /// A card holds its text and the layout and animation state for one slab. Layout sets Bounds,
    /// TitleHeight and ContentHeight. Paint sets BodyHeight. Wheel and Tick update Scroll and Lift.
    /// </summary>
    private sealed class Card(string? title, string? kicker = null, bool dense = false)
    {
        /// <summary>A patch-notes card: tighter line spacing and a smaller body face for a long list of notes.</summary>
        public bool Dense { get; } = dense;
        /// <summary>
        /// Set only on patch-notes cards; it makes a card clickable and adds the SEE ALL hint.
        /// </summary>
        public PatchNotesDay? Day { get; init; }
        public string? Title { get; } = title;

        /// <summary>A card's own kicker, used in place of the positional LATEST/NEWS one.</summary>
        public string? Kicker { get; } = kicker;
        public List<Line> Lines { get; } = [];
        public RectangleF Bounds { get; set; }
        public float TitleHeight { get; set; }
        public float ContentHeight { get; set; }
        /// <summary>
        /// Starts at float.MaxValue, so MaxScroll is 0 and a card cannot scroll until it has been
        /// painted.
        /// </summary>
        public float BodyHeight { get; set; } = float.MaxValue;
        public float Scroll { get; set; }
        /// <summary>
        /// Runs from 0 (resting) to 1 (fully raised on hover), eased by Tick.
        /// </summary>
        public float Lift { get; set; }
        /// <summary>
        /// The content height beyond the visible body, never negative; 500 of content in a 420-tall
        /// body allows 80 pixels of scroll.
        /// </summary>
        public float MaxScroll => Math.Max(0, ContentHeight - BodyHeight);
    }

    /// <summary>
    /// One body line: bullet lines have their marker removed from Text, and NewParagraph adds
    /// PARAGRAPH_GAP above the line.
    /// </summary>
    private sealed record Line(string Text, bool Bullet, bool NewParagraph);
}
