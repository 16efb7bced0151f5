/*
 * Problem report dialog: the user describes the problem, may leave an e-mail for the answer and
 * sees the technical data that goes with it; Send posts all of it to the Belteto server and the
 * dialog says whether it was sent.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace LicznikMigawki {

/// <summary>
/// Modal dialog that posts one problem report to the server and shows the outcome in its status
/// line.
/// </summary>
class OknoZgloszenia : Form {
	/// <summary>
	/// Always returns the English text of each Polish/English pair.
	/// </summary>
	static string L(string pl, string en) { return en; }

	public OknoZgloszenia(Func<string> dane, string wariant) {
		Text = L("Zgłoś błąd", "Report a problem");
		Font = Fonty.Tekst(10f); BackColor = Pal.Tlo; ForeColor = Pal.Tekst;
		FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = ShowInTaskbar = ShowIcon = false;
		StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(560, 580);
		// The handle must exist before the dark title bar can be requested, so the request waits
		// for HandleCreated.
		HandleCreated += (s, e) => Rys.CiemnyPasek(this);
		Label Napis(string t, int y) => new Label { Text = t, AutoSize = true, ForeColor = Pal.Tekst2, Location = new Point(20, y) };
		// Fields taller than 30 px become multiline with a vertical scroll bar, so the 26 px
		// e-mail field stays single-line.
		TextBox Pole(int y, int h) => new TextBox { Multiline = h > 30, ScrollBars = h > 30 ? ScrollBars.Vertical : ScrollBars.None, BackColor = Pal.Ciemne, ForeColor = Pal.Tekst,
			BorderStyle = BorderStyle.FixedSingle, Location = new Point(20, y), Size = new Size(520, h) };
		TextBox opis = Pole(42, 120), email = Pole(200, 26), tech = Pole(262, 210);
		// The data is taken once, so what is sent is exactly what the user sees.
		string d = dane();
		tech.Text = d; tech.ReadOnly = true; tech.Font = Fonty.Mono(8.5f); tech.ForeColor = Pal.Tekst2;
		// Status line for the outcome; AutoEllipsis cuts long error messages to its 520×40 box.
		Label stan = new Label { AutoSize = false, AutoEllipsis = true, Location = new Point(20, 482), Size = new Size(520, 40) };
		Przycisk wyslij = new Przycisk(true) { Text = L("Wyślij", "Send"), Height = 34 }, zamknij = new Przycisk(false) { Text = L("Zamknij", "Close"), Height = 34 };
		wyslij.Width = wyslij.Szerokosc(); zamknij.Width = zamknij.Szerokosc();
		// Close ends at x 540, the fields' right edge (20 + 520), and Send sits 10 px to its left.
		zamknij.Location = new Point(540 - zamknij.Width, 530); wyslij.Location = new Point(zamknij.Left - 10 - wyslij.Width, 530);
		zamknij.Click += (s, e) => Close(); CancelButton = zamknij;
		// The upload runs on the UI thread, so the dialog is blocked until the server answers or
		// the request fails.
		wyslij.Click += (s, e) => {
			Cursor = Cursors.WaitCursor;
			try {
				// Sends opis, email, wariant and the captured technical data as form fields to
				// Adres + "zgloszenie".
				using (WebClient w = new WebClient())
					w.UploadValues(Serwer.Adres + "zgloszenie", new NameValueCollection { { "opis", opis.Text }, { "email", email.Text }, { "wariant", wariant }, { "dane", d } });
				// Disabling Send after success stops a second copy of the report from going out.
				stan.ForeColor = Pal.Ok; stan.Text = L("Wysłano. Dziękujemy!", "Sent. Thank you!"); wyslij.Enabled = false;
			} catch (Exception ex) {
				// On failure Send stays enabled, so the user can retry.
				stan.ForeColor = Pal.Blad; stan.Text = L("Nie udało się wysłać: ", "Could not send: ") + ex.Message;
			}
			Cursor = Cursors.Default;
		};
		Controls.AddRange(new Control[] { Napis(L("Opisz problem: co robisz, co się dzieje, jaki aparat.", "Describe the problem: what you did, what happened, which camera."), 16), opis,
			Napis(L("Twój e-mail, jeśli chcesz odpowiedzi (niewymagany)", "Your e-mail, if you want an answer (optional)"), 174), email,
			Napis(L("Dane techniczne wysyłane razem z opisem", "Technical data sent with the report"), 236), tech, stan, wyslij, zamknij });
	}
}

}
