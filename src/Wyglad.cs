/*
 * Look of the dark window: colours, fonts, the dark title bar, and the custom controls the main
 * window is built from (buttons, cards, step markers, wear bar). The project ships no icon or art.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LicznikMigawki {

static class Pal {
	public static readonly Color Tlo = Color.FromArgb(24, 26, 30), Ciemne = Color.FromArgb(15, 16, 19), Linia = Color.FromArgb(54, 58, 66);
	public static readonly Color Tekst = Color.FromArgb(236, 237, 240), Tekst2 = Color.FromArgb(190, 193, 200), Szary = Color.FromArgb(134, 139, 150);
	public static readonly Color Pomar = Color.FromArgb(242, 130, 36), Przycisk = Color.FromArgb(50, 54, 62), Wylaczony = Color.FromArgb(70, 74, 82);
	public static readonly Color Blad = Color.FromArgb(232, 84, 72), Ok = Color.FromArgb(84, 190, 112), Nieb = Color.FromArgb(72, 150, 232);

	/// <summary>The accent mixed 14% into the body colour, as a card fill.</summary>
	public static Color TloAkcentu(Color a) {
		return Color.FromArgb(Tlo.R + (a.R - Tlo.R) * 14 / 100, Tlo.G + (a.G - Tlo.G) * 14 / 100, Tlo.B + (a.B - Tlo.B) * 14 / 100);
	}
}

/// <summary>Windows fonts; where they are missing GDI+ picks its own fallback.</summary>
static class Fonty {
	public static Font Tekst(float s) { return new Font("Segoe UI", s); }
	public static Font Naglowek(float s) { return new Font("Segoe UI", s, FontStyle.Bold); }
	public static Font Mocny(float s) { return Naglowek(s); }
	public static Font Mono(float s) { return new Font("Consolas", s); }
	public static Font Cyfry(float s) { return new Font("Consolas", s, FontStyle.Bold); }
}

static class Rys {
	[DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int atr, ref int v, int n);

	public static Icon Ikona() { return null; }
	public static Image Logo(int rozmiar) { return null; }

	/// <summary>Asks for a dark title bar (attribute 20, 19 on older Windows 10); no dwmapi, no change.</summary>
	public static void CiemnyPasek(Form f) {
		int v = 1;
		try { if (DwmSetWindowAttribute(f.Handle, 20, ref v, 4) != 0) DwmSetWindowAttribute(f.Handle, 19, ref v, 4); } catch {}
	}
}

/// <summary>Flat button: the main one filled orange, the others quiet; a selected one has an orange edge.</summary>
class Przycisk : Button {
	bool glowny, wybrany;

	public Przycisk(bool glowny) {
		FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand; Font = Fonty.Mocny(10f); Height = glowny ? 40 : 32;
		Glowny = glowny;
	}

	public bool Glowny { get { return glowny; } set { glowny = value; Barwy(); } }
	public bool Wybrany { get { return wybrany; } set { wybrany = value; Barwy(); } }

	void Barwy() {
		BackColor = glowny ? Pal.Pomar : Pal.Tlo;
		ForeColor = glowny ? Pal.Ciemne : (wybrany ? Pal.Pomar : Pal.Tekst);
		FlatAppearance.BorderSize = glowny ? 0 : 1;
		FlatAppearance.BorderColor = wybrany ? Pal.Pomar : Pal.Linia;
		FlatAppearance.MouseOverBackColor = glowny ? ControlPaint.Light(Pal.Pomar, 0.3f) : Pal.Przycisk;
		FlatAppearance.MouseDownBackColor = glowny ? ControlPaint.Dark(Pal.Pomar, 0.1f) : Pal.Linia;
	}

	public int Szerokosc() { return TextRenderer.MeasureText(Text, Font).Width + 36; }
}

/// <summary>Panel filled with Wypelnienie, with a thin border and the accent as a bar on its left edge.</summary>
class Karta : Panel {
	public Color Akcent { get; set; }
	public Color Wypelnienie { get { return BackColor; } set { BackColor = value; } }

	public Karta() { Wypelnienie = Color.FromArgb(31, 34, 39); DoubleBuffered = true; ResizeRedraw = true; }

	protected override void OnPaint(PaintEventArgs e) {
		base.OnPaint(e);
		using (Pen p = new Pen(Pal.Linia)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
		if (!Akcent.IsEmpty) using (SolidBrush b = new SolidBrush(Akcent)) e.Graphics.FillRectangle(b, 0, 0, 4, Height);
	}
}

/// <summary>Step marker: numbered circle and title; grey waiting, orange current, green tick done.</summary>
class Krok : Control {
	int numer, stan;
	Font cyfra = Fonty.Mocny(10f);

	public Krok(int numer, string tytul) {
		this.numer = numer; Text = tytul; Font = Fonty.Naglowek(12f); DoubleBuffered = true; ResizeRedraw = true;
	}

	public void Ustaw(int stan) { this.stan = stan; Invalidate(); }

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
		Color k = stan == 2 ? Pal.Ok : (stan == 1 ? Pal.Pomar : Pal.Szary);
		Rectangle r = new Rectangle(1, (Height - 24) / 2, 24, 24);
		if (stan == 0) using (Pen p = new Pen(k, 1.5f)) g.DrawEllipse(p, r);
		else using (SolidBrush b = new SolidBrush(k)) g.FillEllipse(b, r);
		if (stan == 2) using (Pen p = new Pen(Pal.Ciemne, 2.5f)) g.DrawLines(p, new[] { new Point(r.X + 7, r.Y + 12), new Point(r.X + 11, r.Y + 16), new Point(r.X + 18, r.Y + 8) });
		else TextRenderer.DrawText(g, numer.ToString(), cyfra, r, stan == 1 ? Pal.Ciemne : k, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		TextRenderer.DrawText(g, Text, Font, new Rectangle(34, 0, Width - 34, Height), stan == 0 ? Pal.Szary : Pal.Tekst, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
	}
}

/// <summary>Wear bar filled to Procent (full above 100): green up to 25, orange up to 60, red above.</summary>
class PasekZuzycia : Control {
	public double Procent { get; set; }

	public PasekZuzycia() { DoubleBuffered = true; ResizeRedraw = true; }

	protected override void OnPaint(PaintEventArgs e) {
		using (SolidBrush t = new SolidBrush(Pal.Linia)) e.Graphics.FillRectangle(t, ClientRectangle);
		using (SolidBrush b = new SolidBrush(Procent <= 25 ? Pal.Ok : (Procent <= 60 ? Pal.Pomar : Pal.Blad)))
			e.Graphics.FillRectangle(b, 0, 0, (int)(Width * Math.Min(100, Math.Max(0, Procent)) / 100), Height);
	}
}

}
