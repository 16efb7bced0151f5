/*
 * Small dark message window: a title, wrapped text, a button that opens a link and a close button.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace LicznikMigawki {

class OknoInfo : Form {
	static string L(string pl, string en) { return en; }

	public OknoInfo(string tytul, string tekst, string przycisk, string link) {
		Text = tytul; Font = Fonty.Tekst(10.5f); BackColor = Pal.Tlo; ForeColor = Pal.Tekst; ShowIcon = false;
		FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
		Label t = new Label { Text = tytul.ToUpperInvariant(), Font = Fonty.Naglowek(13f), ForeColor = Pal.Pomar, AutoSize = true, Location = new Point(24, 20) };
		Label d = new Label { Text = tekst, Font = Font, Location = new Point(24, t.Bottom + 12) };
		d.Size = TextRenderer.MeasureText(tekst, Font, new Size(440, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak) + new Size(4, 2);
		Przycisk otworz = new Przycisk(true) { Text = przycisk };
		otworz.Width = otworz.Szerokosc(); otworz.Location = new Point(24, d.Bottom + 20);
		otworz.Click += (s, e) => { try { Process.Start(link); } catch {} };
		Przycisk zamknij = new Przycisk(false) { Text = L("Zamknij", "Close"), Height = otworz.Height, DialogResult = DialogResult.Cancel };
		zamknij.Width = zamknij.Szerokosc(); zamknij.Location = new Point(otworz.Right + 10, otworz.Top);
		Controls.AddRange(new Control[] { t, d, otworz, zamknij });
		CancelButton = zamknij; ClientSize = new Size(488, otworz.Bottom + 20);
		HandleCreated += (s, e) => Rys.CiemnyPasek(this);
	}
}

}
