/*
 * Pager panel with a "showing x to y of N" label on the left and right-aligned page buttons. A
 * host calls Update with the total count, the page, the page size and a noun. Update clamps the
 * page, writes the label and rebuilds the buttons. Clicking a button changes _page and raises
 * PageRequested. The highlighted button does not move until the host calls Update again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App1
{
    /// <summary>Control paginador tipo web: "Mostrando x a y de N" + paginación con página actual resaltada.</summary>
    public class GridPager : Panel
    {
        private readonly Label _info;
        private readonly FlowLayoutPanel _pages;

        public event Action<int> PageRequested;

        public int Page { get { return _page; } }
        public int PageCount { get { return _pageCount; } }
        private int _page = 1;
        private int _pageCount = 1;

        public GridPager()
        {
            Dock = DockStyle.Fill;
            BackColor = Theme.Surface;
            Margin = new Padding(0);

            _info = Theme.Label("", 9f, Theme.Muted, FontStyle.Regular, Theme.Surface);
            _info.Location = new Point(16, 16);
            Controls.Add(_info);

            _pages = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Theme.Surface,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Margin = new Padding(0)
            };
            Controls.Add(_pages);

            // Reposition on panel resize and also when the auto-sized button strip re-lays out.
            // Otherwise a strip whose width changed would no longer sit 16px from the right edge.
            Resize += (s, e) => PositionPages();
            _pages.Layout += (s, e) => PositionPages();
        }

        private void PositionPages()
        {
            _pages.Location = new Point(Width - _pages.Width - 16, 10);
        }

        public void Update(int count, int page, int pageSize, string noun)
        {
            // Example: 45 items with pageSize 20 gives ceil(2.25) = 3 pages. Zero items still
            // gives 1 page.
            _pageCount = Math.Max(1, (int)Math.Ceiling(count / (double)pageSize));
            _page = Math.Clamp(page, 1, _pageCount);
            // Page 3 of 45 items at 20 per page gives 41 to min(45, 60) = 45. An empty list shows
            // 0 to 0.
            int desde = count == 0 ? 0 : (_page - 1) * pageSize + 1;
            int hasta = Math.Min(count, _page * pageSize);
            _info.Text = L10n.F("Mostrando {0:N0} a {1:N0} de {2:N0} {3}", desde, hasta, count, noun);
            Rebuild();
        }

        private void Rebuild()
        {
            while (_pages.Controls.Count > 0) _pages.Controls[0].Dispose();
            _pages.Controls.Add(PageButton(L10n.T("Anterior"), false, GoPrev));
            if (_pageCount <= 7)
            {
                for (int p = 1; p <= _pageCount; p++)
                {
                    // The for variable is shared across iterations, so each lambda needs its own
                    // copy.
                    int target = p;
                    _pages.Controls.Add(PageButton(target.ToString(), target == _page, () => Go(target)));
                }
            }
            else
            {
                // This computes a 7-page window around the current page, shifted back when it hits
                // the end. Example with 20 pages on page 19: inicio 16, fin min(20, 22) = 20, then
                // inicio = max(1, 14) = 14, giving 14 to 20.
                int inicio = Math.Max(1, _page - 3);
                int fin = Math.Min(_pageCount, inicio + 6);
                inicio = Math.Max(1, fin - 6);
                // The ellipsis buttons get no click handler, so they do nothing.
                if (inicio > 1) _pages.Controls.Add(PageButton("…", false, null));
                for (int p = inicio; p <= fin; p++)
                {
                    int target = p;
                    _pages.Controls.Add(PageButton(target.ToString(), target == _page, () => Go(target)));
                }
                if (fin < _pageCount) _pages.Controls.Add(PageButton("…", false, null));
            }
            _pages.Controls.Add(PageButton(L10n.T("Siguiente"), false, GoNext));
            PositionPages();
        }

        private RoundedButton PageButton(string text, bool active, Action onClick)
        {
            var font = Theme.F(9f, active ? FontStyle.Bold : FontStyle.Regular);
            // Width is the text width plus 20, but never less than 32, so single digits still get
            // a usable button.
            int w = Math.Max(32, TextRenderer.MeasureText(text, font).Width + 20);
            var b = new RoundedButton
            {
                Text = text,
                Font = font,
                FillColor = active ? Theme.Primary : Theme.ButtonFill,
                HoverColor = active ? Theme.PrimaryDark : Theme.ButtonHover,
                ForeColor = active ? Color.White : Theme.Text,
                GlyphColor = active ? Color.White : Theme.Muted,
                BorderColor = active ? Color.Empty : Theme.ButtonBorder,
                BorderSize = active ? 0 : 1,
                Radius = 8,
                Size = new Size(w, 30),
                Margin = new Padding(3, 0, 3, 0)
            };
            if (onClick != null) b.Click += (s, e) => onClick();
            return b;
        }

        private void Go(int page)
        {
            // Prev on page 1, Next on the last page and clicks on the current page raise no event.
            if (page < 1 || page > _pageCount || page == _page) return;
            _page = page;
            PageRequested?.Invoke(_page);
        }

        private void GoPrev() { Go(_page - 1); }
        private void GoNext() { Go(_page + 1); }
    }
}
