/*
 * Windows Forms main window of a shutter-count reader for Canon, Fujifilm and Leica cameras, plus
 * the program entry point. Run finds the camera on USB, picks one reading path (Canon service mode
 * over WinUSB, Canon or Fujifilm or Leica over WPD, or Fujifilm service log) and sends what it
 * reads into the shared fields model, serial, result and remark. Show and Note fill the on-screen
 * result and the status panel, Log appends to the technical log, and Run's finally block always
 * calls Save and then PoOdczycie. Uloz positions every control by hand and runs after any change
 * to text or visibility. Server notices arriving during a read are held in oczekujace and shown
 * once the read ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace LicznikMigawki {

/// <summary>
/// Main window; it owns all reading state, so only one reading is in progress at a time, guarded by
/// disabling the go button.
/// </summary>
class MainForm : Form {
	/// <summary>
	/// Colour passed to Note on success; Note only tests for DimGray and Firebrick, so any other
	/// colour such as this one selects the green "Done" panel.
	/// </summary>
	static readonly Color Green = Color.FromArgb(45, 106, 52);
	Label digits = new Label();
	Label note = new Label();
	Label facts = new Label();
	Label saved = new Label();
	TextBox logBox = new TextBox();
	Przycisk go = new Przycisk(true);
	Button copy = new Button();
	Przycisk fujiEs = new Przycisk(false);
	/// <summary>
	/// Whole technical log of the current reading; it is cleared by Run, shown in logBox, copied by
	/// the copy button, attached to problem reports and written to the log file by Save.
	/// </summary>
	StringBuilder logText = new StringBuilder();

	Panel naglowek = new Panel();
	Panel stopka = new Panel();
	Panel tresc = new Panel();
	Label wersjaLbl = new Label();
	Label intro = new Label();
	Label hint2 = new Label();
	Label podpis = new Label();
	Label zuzycie = new Label();
	Label terazTyt = new Label();
	LinkLabel szczegoly = new LinkLabel();
	Przycisk zglos = new Przycisk(false);
	Przycisk zglos2 = new Przycisk(false);
	Karta k1 = new Karta(), k2 = new Karta(), k3 = new Karta();
	Karta ekran = new Karta();
	Karta teraz = new Karta();
	PasekZuzycia pasek = new PasekZuzycia();
	/// <summary>
	/// Brand selector buttons in the order Canon, Fujifilm, Leica M11; the index of a button is the
	/// value UstawMarke stores in marka.
	/// </summary>
	List<Przycisk> marki = new List<Przycisk>();
	/// <summary>
	/// Bullet labels for step 1, stored in pairs (dot, then text); Uloz reads them two at a time
	/// and relies on this order.
	/// </summary>
	List<Control> punkty = new List<Control>();
	/// <summary>
	/// Notice cards currently shown above the intro text; Komunikaty rebuilds the list and each
	/// card's close label removes itself from it.
	/// </summary>
	List<Karta> banery = new List<Karta>();
	Krok s1, s2, s3;
	/// <summary>
	/// Server response that arrived while a reading was running; PoOdczycie passes it to Komunikaty
	/// after the reading ends.
	/// </summary>
	Serwer.Odpowiedz oczekujace;
	int marka = 0;
	/// <summary>
	/// Text of the last status message set by Note; it is repeated in the final panel and included
	/// in problem reports.
	/// </summary>
	string ostatnia = string.Empty;

	/// <summary>
	/// Set from the --auto command-line switch; when true the form starts a reading as soon as it
	/// is shown.
	/// </summary>
	public static bool AutoRun;
	/// <summary>
	/// Number of readings started in this process; after the first one, the go button restarts the
	/// program instead of reading again.
	/// </summary>
	int readsDone = 0;
	/// <summary>
	/// Results of the current reading; Run resets them to empty, the reading methods fill them,
	/// Save writes them as one CSV row, and PoOdczycie treats an empty result as a failed reading.
	/// </summary>
	string model = string.Empty, serial = string.Empty, result = string.Empty, remark = string.Empty;

	/// <summary>
	/// Always returns the English text, so every visible string and also the folder and file names
	/// built with it (results, logs, driver, results.csv) come out in English.
	/// </summary>
	static string L(string pl, string en) { return en; }

	/// <summary>
	/// Builds the whole window in code: a dark header, a footer with the log toggle and report
	/// button, and a scrolling content panel with three step cards, a status card and the hidden
	/// log box. Uloz sets all positions.
	/// </summary>
	public MainForm() {
		Text = L("Licznik migawki Belteto (stare modele)", "Belteto Shutter Count (legacy models)");
		Icon ikona = Rys.Ikona();
		if (ikona != null) Icon = ikona;
		Font = Fonty.Tekst(10.5f);
		BackColor = Pal.Tlo; ForeColor = Pal.Tekst;
		// Window height is the primary screen's working area minus 60, capped at 830; if reading
		// the screen throws, 830 is kept, and the next line raises the result to at least 560.
		int wys = 830; try { wys = Math.Min(830, Screen.PrimaryScreen.WorkingArea.Height - 60); } catch {}
		ClientSize = new Size(700, Math.Max(560, wys)); MinimumSize = new Size(560, 520);
		StartPosition = FormStartPosition.CenterScreen;
		naglowek.Dock = DockStyle.Top; naglowek.Height = 74; naglowek.BackColor = Pal.Ciemne;
		naglowek.Paint += (s, e) => { using (Pen lp = new Pen(Pal.Linia)) e.Graphics.DrawLine(lp, 0, naglowek.Height - 1, naglowek.Width, naglowek.Height - 1); };
		Image logo = Rys.Logo(46);
		PictureBox logoPic = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Normal, BackColor = Pal.Ciemne,
			Location = new Point(20, 14), Size = logo == null ? Size.Empty : logo.Size };
		Label tn = new Label { Text = L("Licznik migawki", "Shutter count").ToUpperInvariant(), Font = Fonty.Naglowek(20f),
			ForeColor = Pal.Tekst, AutoSize = true, BackColor = Pal.Ciemne };
		tn.Location = new Point(logoPic.Right + (logo == null ? 0 : 16), 20);
		wersjaLbl.Font = Fonty.Mono(9f); wersjaLbl.ForeColor = Pal.Szary; wersjaLbl.BackColor = Pal.Ciemne;
		wersjaLbl.AutoSize = false; wersjaLbl.TextAlign = ContentAlignment.MiddleRight;
		wersjaLbl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		wersjaLbl.Size = new Size(230, 44); wersjaLbl.Location = new Point(naglowek.Width - 250, 15);
		naglowek.Controls.AddRange(new Control[] { logoPic, tn, wersjaLbl });

		stopka.Dock = DockStyle.Bottom; stopka.Height = 46; stopka.BackColor = Pal.Tlo;
		stopka.Paint += (s, e) => { using (Pen lp = new Pen(Pal.Linia)) e.Graphics.DrawLine(lp, 0, 0, stopka.Width, 0); };
		szczegoly.Text = "▸ " + L("Szczegóły techniczne", "Technical details");
		szczegoly.AutoSize = true; szczegoly.Location = new Point(18, 14);
		szczegoly.VisitedLinkColor = szczegoly.ActiveLinkColor = szczegoly.LinkColor = Pal.Pomar;
		szczegoly.LinkBehavior = LinkBehavior.HoverUnderline;
		// Toggles the log box, switches the arrow glyph, lays the page out again and scrolls the
		// log into view when it opens.
		szczegoly.LinkClicked += (s, e) => { logBox.Visible = !logBox.Visible;
			szczegoly.Text = (logBox.Visible ? "▾ " : "▸ ") + L("Szczegóły techniczne", "Technical details"); Uloz();
			if (logBox.Visible) tresc.ScrollControlIntoView(logBox); };
		copy.Text = L("Kopiuj dane techniczne", "Copy technical data"); copy.FlatStyle = FlatStyle.Flat;
		copy.FlatAppearance.BorderSize = 0; copy.FlatAppearance.MouseOverBackColor = Pal.Przycisk; copy.FlatAppearance.MouseDownBackColor = Pal.Linia;
		copy.BackColor = Pal.Tlo; copy.ForeColor = Pal.Szary; copy.Cursor = Cursors.Hand; copy.AutoSize = true;
		copy.Location = new Point(200, 8); copy.Height = 30;
		// Does nothing before the first log line, so the clipboard is never set to an empty
		// string; the button label changes to confirm the copy.
		copy.Click += (s, e) => { if (logText.Length > 0) { Clipboard.SetText(logText.ToString()); copy.Text = L("Skopiowano", "Copied"); } };
		saved.AutoSize = false; saved.AutoEllipsis = true; saved.TextAlign = ContentAlignment.MiddleRight;
		saved.ForeColor = Pal.Szary; saved.Font = Fonty.Tekst(9f);
		saved.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		saved.Location = new Point(400, 8); saved.Size = new Size(280, 30);
		saved.Text = L("Wyniki zapisuję w folderze „wyniki” obok programu", "Results are saved in the “results” folder next to the program"); saved.Visible = false;
		zglos.Text = L("Zgłoś błąd", "Report a problem"); zglos.Height = 32; zglos.Font = Fonty.Mocny(9.5f);
		zglos.Width = zglos.Szerokosc(); zglos.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		// Footer and status-card report buttons both open the same dialog; zglos2 appears only
		// while the status card shows an error.
		zglos.Click += (s, e) => Zglos();
		zglos2.Text = L("Zgłoś błąd", "Report a problem"); zglos2.Width = zglos2.Szerokosc(); zglos2.Visible = false;
		zglos2.Click += (s, e) => Zglos();
		stopka.Controls.AddRange(new Control[] { szczegoly, copy, saved, zglos });

		tresc.Dock = DockStyle.Fill; tresc.AutoScroll = true; tresc.BackColor = Pal.Tlo;
		intro.ForeColor = Pal.Szary; intro.AutoSize = true;
		intro.Text = L("Program odczytuje licznik migawki (przebieg) aparatu przez kabel USB: Canon EOS, Fujifilm (w fazie testów) i Leica M11 (wersja testowa). Niczego w aparacie nie zmienia. Dane o aparacie wysyła tylko wtedy, gdy sam klikniesz „Zgłoś błąd”.", "The program reads the shutter count of your camera over a USB cable: Canon EOS, Fujifilm (in testing) and Leica M11 (test version). It changes nothing in the camera. It sends camera data only when you click “Report a problem”.");

		s1 = new Krok(1, L("Przygotuj aparat", "Prepare the camera")); k1.Controls.Add(s1);
		string[] mnazw = { "Canon", "Fujifilm", "Leica M11" };
		// The loop index is copied into nr so that each click handler captures its own button
		// number and not the final loop value.
		for (int i = 0; i < mnazw.Length; i++) {
			int nr = i;
			Przycisk m = new Przycisk(false) { Text = mnazw[i], Font = Fonty.Mocny(9.5f), Height = 30 };
			m.Width = m.Szerokosc(); m.Click += (s, e) => UstawMarke(nr);
			marki.Add(m); k1.Controls.Add(m);
		}
		s2 = new Krok(2, L("Odczytaj licznik", "Read the count"));
		go.Text = L("Odczytaj licznik", "Read shutter count");
		// The first click reads in this window; later clicks start a new copy of the program with
		// --auto and close this one, so each further reading begins in a fresh process that reads
		// at once.
		go.Click += (s, e) => { if (readsDone == 0) Run(); else { System.Diagnostics.Process.Start(Application.ExecutablePath, "--auto"); Application.Exit(); } };
		fujiEs.Text = L("Pokaż też migawkę elektroniczną…", "Also show electronic shutter…");
		fujiEs.Visible = false; fujiEs.Height = 44; fujiEs.Click += (s, e) => FujiServiceHelp();
		hint2.ForeColor = Pal.Szary; hint2.AutoSize = true;
		hint2.Text = L("Kliknij, gdy aparat jest włączony i podłączony.", "Click when the camera is on and connected.");
		k2.Controls.AddRange(new Control[] { s2, go, fujiEs, hint2 });

		s3 = new Krok(3, L("Wynik", "Result"));
		ekran.Wypelnienie = Pal.Ciemne; ekran.BackColor = Pal.Ciemne;
		digits.Font = Fonty.Cyfry(44f); digits.AutoSize = true; digits.Text = "——————"; digits.ForeColor = Pal.Wylaczony; digits.BackColor = Pal.Ciemne;
		podpis.Text = L("Zdjęć wykonanych migawką", "Shots taken with the shutter").ToUpperInvariant();
		podpis.Font = Fonty.Mocny(8.5f); podpis.ForeColor = Pal.Szary; podpis.AutoSize = true; podpis.BackColor = Pal.Ciemne;
		facts.AutoSize = true; facts.ForeColor = Pal.Tekst; facts.BackColor = Pal.Ciemne;
		zuzycie.AutoSize = true; zuzycie.ForeColor = Pal.Tekst2; zuzycie.BackColor = Pal.Ciemne; zuzycie.Visible = false;
		pasek.Visible = false; pasek.BackColor = Pal.Ciemne;
		ekran.Controls.AddRange(new Control[] { digits, podpis, facts, zuzycie, pasek });
		k3.Controls.AddRange(new Control[] { s3, ekran });

		terazTyt.Font = Fonty.Naglowek(12f); terazTyt.AutoSize = true;
		note.AutoSize = true; note.ForeColor = Pal.Tekst;
		teraz.Controls.AddRange(new Control[] { terazTyt, note, zglos2 });

		logBox.Multiline = true; logBox.ReadOnly = true; logBox.ScrollBars = ScrollBars.Vertical;
		logBox.Font = Fonty.Mono(8.5f); logBox.BackColor = Pal.Ciemne; logBox.ForeColor = Pal.Tekst2;
		logBox.BorderStyle = BorderStyle.FixedSingle; logBox.Visible = false; logBox.Height = 220;

		tresc.Controls.AddRange(new Control[] { intro, k1, k2, k3, teraz, logBox });
		Controls.Add(tresc); Controls.Add(stopka); Controls.Add(naglowek);

		// Initial state: Canon instructions and step state 0, with the "What now?" prompt in the
		// status card.
		marka = 0; UstawMarke(0); Stan(0);
		PokazWersje();
		HandleCreated += (s, e) => Rys.CiemnyPasek(this);
		tresc.Resize += (s, e) => Uloz();
		// Lays out once the real size is known, then fetches server notices; the callback is
		// marshalled to the UI thread with BeginInvoke and ignored if the response is null or the
		// window has no handle. With --auto the reading starts right after this.
		Shown += (s, e) => { Uloz(); Serwer.Pobierz(o => { if (o != null && IsHandleCreated) try { BeginInvoke((Action)(() => Komunikaty(o))); } catch {} }); if (AutoRun) Run(); };
	}

	/// <summary>
	/// Opens the problem-report dialog with the current reading data.
	/// </summary>
	void Zglos() {
		string wariant = L("PL stare", "EN legacy");
		// Passed as a function so the dialog builds the text from the fields and log at the moment
		// it needs them, not when the dialog opens.
		Func<string> dane = () => "Aparat: " + model + "\r\nNumer seryjny: " + serial + "\r\nLicznik: " + result + "\r\nUwagi: " + remark + "\r\nKomunikat: " + ostatnia + "\r\n\r\n" + (logText.Length > 0 ? logText.ToString() : "(nie było jeszcze odczytu)");
		using (OknoZgloszenia z = new OknoZgloszenia(dane, wariant)) z.ShowDialog(this);
	}

	/// <summary>
	/// Shows the version in the header and, when Ochrona.WaznaDo has a value, how long it stays
	/// valid.
	/// </summary>
	void PokazWersje() {
		string tekst = L("wersja ", "version ") + "0.9.5";
		if (Ochrona.WaznaDo != null) {
			// Whole days left, counted from today. For example a value three days ahead gives 3,
			// shown as "valid for 3 more days" in orange; more than 5 days shows the full date
			// instead, and a date already passed shows 0.
			int dni = (int)(Ochrona.WaznaDo.Value - DateTime.Today).TotalDays;
			tekst += "\n" + (dni <= 5 ? L("ważna jeszcze ", "valid for ") + Math.Max(0, dni) + L(dni == 1 ? " dzień" : " dni", dni == 1 ? " more day" : " more days") : L("ważna do ", "valid until ") + Ochrona.WaznaDo.Value.ToString("dd.MM.yyyy"));
			if (dni <= 5) wersjaLbl.ForeColor = Pal.Pomar;
		}
		wersjaLbl.Text = tekst;
	}

	/// <summary>
	/// Selects brand m (0 Canon, 1 Fujifilm, 2 Leica M11), highlights its button and rebuilds the
	/// step-1 bullet list with that brand's preparation tips.
	/// </summary>
	void UstawMarke(int m) {
		marka = m;
		for (int i = 0; i < marki.Count; i++) { marki[i].Wybrany = i == m; marki[i].Invalidate(); }
		// Old bullet labels are removed from the card and disposed before the new ones are made,
		// so switching brands repeatedly leaves no stray controls.
		foreach (Control c in punkty) { k1.Controls.Remove(c); c.Dispose(); }
		punkty.Clear();
		string[] d;
		if (m == 1) d = new[] { L("Naładuj baterię i użyj kabla USB, który przesyła dane (nie tylko ładuje).", "Charge the battery and use a USB cable that carries data (not a charge-only one)."),
			L("W menu aparatu: Ustawienia połączenia > Tryb połączenia z PC > Fotografowanie automatyczne przez port USB (w nowszych: Ustawienia sieci/USB > Tryb połączenia).", "In the camera menu: Connection Setting > PC Connection Mode > USB Tether Shooting Auto (newer models: Network/USB Setting > Connection Mode)."),
			L("Jeśli jest opcja Ustawienia zasilania/kom. USB, wybierz Automatyczne albo Zasilanie wył./kom. wł.", "If there is a USB Power Supply/Comm Setting option, choose Auto or Power Supply Off/Comm On."),
			L("Zamknij FUJIFILM X Acquire, X RAW Studio i Lightroom.", "Close FUJIFILM X Acquire, X RAW Studio and Lightroom."),
			L("Podłącz kabel prosto do komputera (bez huba), dopiero potem włącz aparat.", "Plug the cable straight into the computer (no hub), then turn the camera on.") };
		else if (m == 2) d = new[] { L("Naładuj baterię.", "Charge the battery."), L("Zamknij Leica FOTOS i Lightroom.", "Close Leica FOTOS and Lightroom."), L("Podłącz aparat kablem USB-C prosto do komputera (bez huba) i włącz go.", "Connect the camera with a USB-C cable straight to the computer (no hub) and turn it on."),
			L("Odczyt Leiki M11 to wersja testowa. Leica M10 nie ma złącza USB.", "Reading the Leica M11 is a test version. The Leica M10 has no USB port.") };
		else d = new[] { L("Naładuj baterię (przy słabej aparat potrafi odmówić odczytu).", "Charge the battery (with a low battery the camera may refuse the reading)."),
			L("Wyłącz Wi-Fi w menu aparatu.", "Turn off Wi-Fi in the camera menu."),
			L("Zamknij EOS Utility, Zdjęcia, Lightroom i stronę z licznikiem w przeglądarce.", "Close EOS Utility, Photos, Lightroom and any shutter count page in your browser."),
			L("Podłącz aparat kablem USB prosto do komputera (bez huba) i włącz go.", "Connect the camera with a USB cable straight to the computer (no hub) and turn it on."),
			L("Stare modele (10D, 30D, 350D, 400D, 1D Mark III): pełna bateria i nie ruszaj aparatu podczas odczytu. Za pierwszym razem program zainstaluje sterownik.", "Old models (10D, 30D, 350D, 400D, 1D Mark III): use a full battery and don't touch the camera while reading. The first time, the program will install a driver.") };
		// Each tip adds a dot label and then a text label, keeping the pair order that Uloz
		// expects.
		foreach (string p in d) {
			Label dot = new Label { Text = "•", AutoSize = true, ForeColor = Pal.Pomar };
			Label tx = new Label { Text = p, AutoSize = true, ForeColor = Pal.Tekst2 };
			punkty.Add(dot); punkty.Add(tx); k1.Controls.Add(dot); k1.Controls.Add(tx);
		}
		Uloz();
	}

	/// <summary>
	/// Sets the three step indicators from the overall state: 0 before any reading, 1 while
	/// reading, 2 after a successful reading, 3 after a failed one. Only state 0 also resets the
	/// status card and placeholder text.
	/// </summary>
	void Stan(int st) {
		s1.Ustaw(st == 0 || st == 3 ? 1 : 2);
		s2.Ustaw(st == 2 ? 2 : 1);
		s3.Ustaw(st == 2 ? 2 : (st == 1 ? 1 : 0));
		if (st == 0) {
			Teraz(L("Co teraz?", "What now?"), Pal.Pomar, L("Przygotuj aparat według punktu 1, a potem kliknij „Odczytaj licznik”.", "Prepare the camera as in step 1, then click “Read shutter count”."));
			facts.Text = L("Tu pojawi się licznik,\nmodel i numer seryjny.", "The count, model and serial\nnumber will appear here.");
			facts.ForeColor = Pal.Szary;
		}
	}

	/// <summary>
	/// Fills the status card with a title, accent colour and message, then lays the page out again
	/// because the message height may change.
	/// </summary>
	void Teraz(string tytul, Color kolor, string tekst) {
		terazTyt.Text = tytul.ToUpperInvariant(); terazTyt.ForeColor = kolor;
		// The report button inside the card is shown only for the error colour, so it appears only
		// after failures and warnings.
		zglos2.Visible = kolor == Pal.Blad;
		teraz.Akcent = kolor; teraz.Wypelnienie = Pal.TloAkcentu(kolor);
		note.Text = tekst; teraz.Invalidate(); Uloz();
	}

	/// <summary>
	/// Applies a server response: it may block this version, and it shows an update card and up to
	/// two notice cards in total.
	/// </summary>
	void Komunikaty(Serwer.Odpowiedz o) {
		// While a reading runs (go disabled) the response is kept for later; changing the layout
		// or closing the program mid-reading is avoided this way.
		if (!go.Enabled) { oczekujace = o; return; }
		oczekujace = null;
		// When Wersja.Porownaj puts the running version 0.9.5 below o.Blokada, the window hides,
		// Ochrona.Zablokuj is called and the program exits.
		if (o.Blokada != string.Empty && Wersja.Porownaj("0.9.5", o.Blokada) < 0) { Hide(); Ochrona.Zablokuj(); Application.Exit(); return; }
		foreach (Karta b in banery) { tresc.Controls.Remove(b); b.Dispose(); }
		banery.Clear();
		// The update card is added first, so it counts toward the limit of two cards; with an
		// update pending only one server message is shown.
		if (o.Najnowsza != string.Empty && Wersja.Porownaj("0.9.5", o.Najnowsza) < 0)
			Baner(new Komunikat { Rodzaj = "aktualizacja", Tytul = L("Jest nowa wersja ", "New version ") + o.Najnowsza + L(string.Empty, " is available"), Tekst = L("Pobierz ją ze strony Belteto, to zajmie minutę. Masz teraz wersję ", "Download it from the Belteto website, it takes a minute. You have version ") + "0.9.5.", Link = o.Pobieranie, Przycisk = L("Pobierz", "Download") });
		foreach (Komunikat k in o.Lista) { if (banery.Count >= 2) break; Baner(k); }
		Uloz();
	}

	/// <summary>
	/// Builds one notice card; its child labels are named t, d and x and the optional button b,
	/// because Uloz finds them by these names.
	/// </summary>
	void Baner(Komunikat k) {
		// Kind "aktualizacja" gets orange, "reklama" blue, and any other kind the success colour;
		// a missing title falls back to a default for the same kind.
		Color kol = k.Rodzaj == "aktualizacja" ? Pal.Pomar : (k.Rodzaj == "reklama" ? Pal.Nieb : Pal.Ok);
		string tyt = k.Tytul != string.Empty ? k.Tytul : (k.Rodzaj == "aktualizacja" ? L("Aktualizacja", "Update") : (k.Rodzaj == "reklama" ? L("Polecamy", "Recommended") : L("Nowość", "New")));
		Karta b = new Karta { Akcent = kol, Wypelnienie = Pal.TloAkcentu(kol) };
		Label t = new Label { Text = tyt.ToUpperInvariant(), Font = Fonty.Naglowek(12f), ForeColor = kol, AutoSize = true, BackColor = b.Wypelnienie, Name = "t" };
		Label d = new Label { Text = k.Tekst, ForeColor = Pal.Tekst, AutoSize = true, BackColor = b.Wypelnienie, Name = "d" };
		Label x = new Label { Text = "✕", ForeColor = Pal.Szary, AutoSize = true, BackColor = b.Wypelnienie, Cursor = Cursors.Hand, Name = "x" };
		// The close mark removes the card from the list and the panel and disposes it, then lays
		// the page out again so the gap closes.
		x.Click += (s, e) => { banery.Remove(b); tresc.Controls.Remove(b); b.Dispose(); Uloz(); };
		b.Controls.AddRange(new Control[] { t, d, x });
		if (k.Link != string.Empty) {
			Przycisk p = new Przycisk(k.Rodzaj == "aktualizacja") { Text = k.Przycisk != string.Empty ? k.Przycisk : L("Zobacz", "Open"), Name = "b", Height = 38 };
			p.Width = p.Szerokosc();
			// The link is copied into a local so the click handler opens this card's link;
			// failures to open it are ignored.
			string link = k.Link;
			p.Click += (s, e) => { try { System.Diagnostics.Process.Start(link); } catch {} };
			b.Controls.Add(p);
		}
		banery.Add(b); tresc.Controls.Add(b);
	}

	/// <summary>
	/// Sizes a label to wrap within width w (at least 50) and returns the new size. For example w =
	/// 30 is raised to 50, and a short text measuring 120 wide in a 400 limit gets width 124, with
	/// 2 added to the measured height.
	/// </summary>
	static Size Mier(Label l, int w) {
		w = Math.Max(50, w);
		Size s = TextRenderer.MeasureText(l.Text, l.Font, new Size(w, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
		// AutoSize is switched off here, so after one call the label keeps this fixed size until
		// the next Mier call.
		l.AutoSize = false; l.Size = new Size(Math.Min(w, s.Width + 4), s.Height + 2);
		return l.Size;
	}

	/// <summary>
	/// Places every control in the content panel from top to bottom (notices, intro, step 1, step
	/// 2, result, status card, optional log) and sets the scroll height. y is the running top edge
	/// and z the inner margin of each card.
	/// </summary>
	void Uloz() {
		// Resize can fire before the constructor has created s1, and the form can be closing, so
		// layout is skipped in both cases.
		if (s1 == null || tresc.IsDisposed) return;
		tresc.SuspendLayout();
		// AutoScrollPosition is negative when scrolled down, so adding it to the start coordinates
		// places controls correctly in the scrolled panel; for example scrolled 100 down, the
		// first control goes at y = 16 - 100 = -84.
		int skrol = tresc.AutoScrollPosition.X, skrolV = tresc.AutoScrollPosition.Y;
		int w = tresc.ClientSize.Width - 40, x = 20 + skrol, y = 16 + skrolV, z = 16;
		// Content width is the panel minus 40 pixels of side margins, but never below 300.
		if (w < 300) w = 300;
		foreach (Karta b in banery) {
			Control t = b.Controls["t"], d = b.Controls["d"], xx = b.Controls["x"], p = b.Controls["b"];
			int pw = p != null ? p.Width + 12 : 0;
			b.Width = w;
			t.Location = new Point(z + 4, 12);
			Mier((Label)d, w - 2 * z - 4 - pw - 20); d.Location = new Point(z + 4, t.Bottom + 4);
			// Card height fits the text or the button plus 24, whichever is larger, and the button
			// is centred vertically in it.
			int h = Math.Max(d.Bottom + 12, p != null ? p.Height + 24 : 0);
			if (p != null) p.Location = new Point(w - z - p.Width - 18, (h - p.Height) / 2);
			xx.Location = new Point(w - xx.Width - 8, 6);
			b.Height = h; b.Location = new Point(x, y); y += h + 10;
		}
		Mier(intro, w); intro.Location = new Point(x, y); y = intro.Bottom + 12;
		int a = 12, ax = w - z;
		// Brand buttons are placed right to left from the card's right margin with 6-pixel gaps;
		// the step title gets the rest of the row, at least 60 pixels.
		for (int i = marki.Count - 1; i >= 0; i--) { ax -= marki[i].Width; marki[i].Location = new Point(ax, a); ax -= 6; }
		s1.SetBounds(z, a, Math.Max(60, ax - z - 6), 30); a += 38;
		// Steps through the bullet pairs: the dot sits at the margin and the wrapped text 22
		// pixels to its right, and each row starts below the previous text.
		for (int i = 0; i + 1 < punkty.Count; i += 2) {
			punkty[i].Location = new Point(z + 4, a);
			Label tx = (Label)punkty[i + 1];
			Mier(tx, w - 2 * z - 22); tx.Location = new Point(z + 22, a);
			a = tx.Bottom + 4;
		}
		k1.SetBounds(x, y, w, a + 10); y = k1.Bottom + 12;
		s2.SetBounds(z, 12, w - 2 * z, 30);
		go.Width = go.Szerokosc(); go.Location = new Point(z, 50);
		int rx2 = go.Right + 12;
		if (fujiEs.Visible) { fujiEs.Width = fujiEs.Szerokosc(); fujiEs.Location = new Point(rx2, 50); rx2 = fujiEs.Right + 12; }
		hint2.Visible = !fujiEs.Visible;
		// The hint takes the space right of the go button (or right of the Fujifilm button, when
		// that one hides the hint), at least 80 pixels wide, and is centred on the button's
		// height.
		Mier(hint2, Math.Max(80, w - rx2 - z)); hint2.Location = new Point(rx2, 50 + (go.Height - hint2.Height) / 2);
		k2.SetBounds(x, y, w, go.Bottom + 16); y = k2.Bottom + 12;
		s3.SetBounds(z, 12, w - 2 * z, 30);
		int iw = w - 2 * z;
		digits.Location = new Point(14, 10);
		podpis.Location = new Point(20, digits.Bottom);
		int rx = Math.Max(digits.Right, podpis.Right) + 28;
		// Facts go beside the big digits only if at least 220 pixels remain to the right;
		// otherwise they drop below the caption at x = 20.
		bool obok = iw - rx >= 220;
		if (!obok) rx = 20;
		int fy = obok ? 18 : podpis.Bottom + 12;
		Mier(facts, iw - rx - 16); facts.Location = new Point(rx, fy);
		int by = facts.Bottom;
		if (zuzycie.Visible) {
			Mier(zuzycie, iw - rx - 16); zuzycie.Location = new Point(rx, by + 6);
			pasek.SetBounds(rx, zuzycie.Bottom + 6, Math.Min(260, iw - rx - 16), 12);
			by = pasek.Bottom;
		}
		// Result screen height follows whichever is taller, the digits with their caption or the
		// facts with the optional wear line and bar.
		int hek = Math.Max(podpis.Bottom + 14, by + 14);
		ekran.SetBounds(z, 50, iw, hek); k3.SetBounds(x, y, w, ekran.Bottom + 16); y = k3.Bottom + 12;
		terazTyt.Location = new Point(z + 4, 10);
		Mier(note, w - 2 * z - 8); note.Location = new Point(z + 4, terazTyt.Bottom + 3);
		int th = note.Bottom + 12;
		if (zglos2.Visible) { zglos2.Location = new Point(z + 4, note.Bottom + 10); th = zglos2.Bottom + 14; }
		teraz.SetBounds(x, y, w, th); y = teraz.Bottom + 12;
		if (logBox.Visible) { logBox.SetBounds(x, y, w, 220); y = logBox.Bottom + 12; }
		// Scroll height is the content bottom converted back to unscrolled coordinates, plus 4
		// pixels.
		tresc.AutoScrollMinSize = new Size(0, y - skrolV + 4);
		tresc.ResumeLayout();
		foreach (Control c2 in new Control[] { k1, k2, k3, teraz, ekran }) c2.Invalidate();
		// The footer's copy and report buttons are repositioned here because their positions
		// depend on the link width and the footer width.
		if (saved.Parent != null) { copy.Location = new Point(szczegoly.Right + 12, 8); zglos.Location = new Point(stopka.ClientSize.Width - zglos.Width - 18, 7); }
	}

	/// <summary>
	/// Ends a reading: shows the shutter wear estimate when the model is known and sets the final
	/// status card for success or failure.
	/// </summary>
	void PoOdczycie() {
		bool ok = result != string.Empty;
		if (facts.Text != string.Empty) facts.ForeColor = Pal.Tekst;
		// The go button becomes the highlighted main button again only after a failure.
		go.Text = L("Odczytaj kolejny aparat", "Read another camera"); go.Glowny = !ok; go.Invalidate();
		zuzycie.Visible = pasek.Visible = false;
		Zyw z = ok ? Zywotnosc.Znajdz(model) : null;
		uint ile;
		// A leading "<=" is removed so that upper-bound Canon counts still produce a wear
		// estimate; a result that is not a plain number shows no bar.
		if (z != null && uint.TryParse(result.Replace("<=", string.Empty), out ile)) {
			// Wear as a percentage of typical life. For example 52000 shots against 200000 gives
			// 26, shown as "medium · 26% of approx. 200 000"; up to 25 is low, up to 60 medium, up
			// to 100 high, above 100 "above typical life".
			double p = ile * 100.0 / z.Ile;
			string o = p > 100 ? L("ponad typową żywotność", "above typical life") : (p <= 25 ? L("niskie", "low") : (p <= 60 ? L("średnie", "medium") : L("wysokie", "high")));
			// Any value between 0 and 1 percent is shown as "<1" so that a new shutter does not
			// read as 0 percent; 0 itself shows 0.
			zuzycie.Text = L("Zużycie migawki: ", "Shutter wear: ") + o + " · " + (p < 1 && p > 0 ? "<1" : Math.Round(p).ToString()) + L("% z ok. ", "% of approx. ") + Num((uint)z.Ile) + (z.Producent ? L(" (dane producenta)", " (manufacturer data)") : L(" (szacunek)", " (estimate)"));
			pasek.Procent = p; zuzycie.Visible = pasek.Visible = true; pasek.Invalidate();
		}
		if (ok) {
			Stan(2);
			Teraz(L("Gotowe", "Done"), Pal.Ok, (ostatnia != string.Empty ? ostatnia + "\n" : string.Empty) + L("Wynik zapisałem w pliku wyniki.csv. Możesz odłączyć aparat. Masz kolejny? Podłącz go i kliknij „Odczytaj kolejny aparat”.", "The result is saved in results.csv. You can disconnect the camera. Another one? Connect it and click “Read another camera”."));
		} else {
			Stan(3);
			// With neither model nor serial known the camera was not found at all, which gets a
			// different title from a found camera that gave no count.
			bool zero = model == string.Empty && serial == string.Empty;
			Teraz(zero ? L("Nie widzę aparatu", "No camera found") : L("Nie udało się", "Something went wrong"), Pal.Blad, (ostatnia != string.Empty ? ostatnia : L("Aparat nie podał licznika.", "The camera did not report a count.")) + "\n" + L("Sprawdź punkt 1 i kliknij przycisk jeszcze raz. Jeśli nadal nie działa, kliknij „Zgłoś błąd”: wyślesz nam opis i dane techniczne.", "Check step 1 and click the button again. If it still fails, click “Report a problem” to send us a description and technical data."));
		}
		// Shows any server response that arrived during the reading, now that the go button is
		// enabled again.
		if (oczekujace != null) Komunikaty(oczekujace);
	}
	/// <summary>
	/// Groups digits with spaces, for example 1234567 becomes "1 234 567".
	/// </summary>
	static string Num(uint n) { return n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " "); }

	/// <summary>
	/// Appends one log line, refreshes the whole log box and scrolls to its end. DoEvents lets the
	/// window repaint during the long USB calls that run on the UI thread.
	/// </summary>
	void Log(string s) { logText.AppendLine(s); logBox.Text = logText.ToString(); logBox.SelectionStart = logBox.TextLength; logBox.ScrollToCaret(); Application.DoEvents(); }

	/// <summary>
	/// Records the message in ostatnia and picks the status card from the colour: DimGray means in
	/// progress, Firebrick means a warning, anything else means done. Update repaints at once
	/// because the caller keeps the UI thread busy.
	/// </summary>
	void Note(string s, Color c) {
		ostatnia = s;
		if (c == Color.DimGray) Teraz(L("Trwa odczyt", "Reading"), Pal.Pomar, s + "\n" + L("Nie odłączaj i nie wyłączaj aparatu. Zwykle trwa to kilka sekund.", "Don't disconnect or turn off the camera. It usually takes a few seconds."));
		else if (c == Color.Firebrick) Teraz(L("Uwaga", "Attention"), Pal.Blad, s);
		else Teraz(L("Gotowe", "Done"), Pal.Ok, s);
		Update();
	}

	/// <summary>
	/// Set during a reading when the connection dropped; Run's finally block shows the connection
	/// help once, after saving, and clears the flag.
	/// </summary>
	bool usbHelp = false;
	/// <summary>
	/// Explains a dropped connection, naming the model when one was read.
	/// </summary>
	void UsbHelp() {
		string q = model != null && model != string.Empty ? model : L("Aparat", "The camera");
		MessageBox.Show(this, L(q + " przestał odpowiadać przed końcem odczytu. Najczęściej korzysta z niego inny program albo połączenie zostało przerwane.\n\nSpróbuj tak:\n1. Zamknij EOS Utility, Zdjęcia, Lightroom i każdy inny program, który może używać aparatu (także stronę do sprawdzania licznika w przeglądarce).\n2. Wyłącz Wi-Fi w menu aparatu, a potem wyłącz aparat. Sprawdź baterię: przy słabej aparat potrafi odmówić odczytu.\n3. Odłącz go, podłącz bezpośrednio do komputera (bez huba i stacji dokującej), włącz, odczekaj kilka sekund, aż aparat się uruchomi, i dopiero wtedy kliknij „Odczytaj licznik”.\n\nJeśli to nie pomoże, wyślij nam plik z folderu „wyniki\\logi”.", q + " stopped responding before the reading finished. Usually another program is using it or the connection was interrupted.\n\nTry this:\n1. Close EOS Utility, Photos, Lightroom and any other program that may use the camera (including a shutter count page in your browser).\n2. Turn off Wi-Fi in the camera menu, then turn the camera off. Check the battery: when it is low, the camera may refuse the reading.\n3. Unplug it, connect it directly to the computer (no hub or docking station), turn it on, wait a few seconds for the camera to start up, then click “Read shutter count”.\n\nIf that doesn't help, send us the file from the “results\\logs” folder."),
			L("Połączenie z aparatem przerwane", "Camera connection lost"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
	}

	/// <summary>
	/// Runs one reading. It clears the previous result, then tries the readers in a fixed order,
	/// and every path, including errors and early returns, ends in the finally block that saves the
	/// results and shows the outcome.
	/// </summary>
	void Run() {
		logText.Clear(); logBox.Text = string.Empty; facts.Text = string.Empty; copy.Text = L("Kopiuj dane techniczne", "Copy technical data");
		digits.Text = "——————"; digits.ForeColor = Pal.Wylaczony;
		model = serial = result = remark = string.Empty; ostatnia = string.Empty;
		facts.ForeColor = Pal.Tekst; zuzycie.Visible = pasek.Visible = false;
		Stan(1);
		Teraz(L("Trwa odczyt", "Reading"), Pal.Pomar, L("Szukam aparatu… Nie odłączaj i nie wyłączaj go.", "Looking for the camera… Don't disconnect or turn it off."));
		Update();
		// Disabling go during the reading keeps the DoEvents calls from starting a second reading;
		// it also makes Komunikaty defer notices.
		go.Enabled = false; Cursor = Cursors.WaitCursor; readsDone++;
		try {
			Log("Licznik migawki Belteto 0.9.5, Windows " + Environment.OSVersion.Version + (Environment.Is64BitProcess ? " x64" : " x86"));
			// Fujifilm devices (vendor 0x04CB, as InstallWinUsb also names it) are checked first;
			// PID 0xFF80 is handed to ReadFujiService.
			List<UsbDev> dev = SetupApi.List(0x04CB);
			foreach (UsbDev d in dev) Log("USB: " + d);

			UsbDev fuji = dev.Find(d => d.Pid == 0xFF80);
			if (fuji != null) { ReadFujiService(fuji); return; }

			// Canon devices (vendor 0x04A9) come next; this list is also used below for the WinUSB
			// fallbacks.
			List<UsbDev> usb = SetupApi.List(0x04A9);
			foreach (UsbDev d in usb) Log("USB: " + d);

			UsbDev svc = usb.Find(d => d.Pid == 0x3086);
			if (svc != null) {
				// For PID 0x3086 the model is taken from CanonDcp.Recall, which returns what
				// Remember stored when the camera was switched, since the service-mode device
				// carries no model PID of its own.
				ReadDcp(svc, CanonDcp.Recall());
				return;
			}
			UsbDev svc10 = usb.Find(d => d.Pid == 0x3083);
			if (svc10 != null) {
				Read10D(svc10);
				return;
			}
			// A Canon whose PID is in CanonDcp.Models and which already has WinUSB is switched to
			// service mode over WinUSB instead of WPD.
			UsbDev sw = usb.Find(d => CanonDcp.Models.ContainsKey(d.Pid) && d.HasWinUsb);
			if (sw != null) {
				SwitchWinUsb(sw);
				return;
			}

			List<CameraInfo> cams = Reader.ListCameras();
			foreach (CameraInfo c in cams) Log("Urządzenie: " + c.Maker + " | " + c.Name + " | " + c.Description + " | " + c.Id);

			CameraInfo fuj = cams.Find(c => (c.Maker + c.Name + c.Description).IndexOf("FUJIFILM", StringComparison.OrdinalIgnoreCase) >= 0);
			// Fujifilm and Leica are read over WPD only when no Canon WPD device is also present,
			// so a connected Canon takes precedence.
			if (fuj != null && cams.Find(c => (c.Maker + c.Name + c.Description).IndexOf("Canon", StringComparison.OrdinalIgnoreCase) >= 0) == null) { ReadFuji(fuj); return; }
			CameraInfo lei = cams.Find(c => (c.Maker + c.Name + c.Description).IndexOf("Leica", StringComparison.OrdinalIgnoreCase) >= 0);
			if (lei != null && cams.Find(c => (c.Maker + c.Name + c.Description).IndexOf("Canon", StringComparison.OrdinalIgnoreCase) >= 0) == null) { ReadLeica(lei); return; }
			CameraInfo cam = cams.Find(c => (c.Maker + c.Name + c.Description).IndexOf("Canon", StringComparison.OrdinalIgnoreCase) >= 0);
			// When Windows lists no Canon WPD camera, a Canon USB device with WinUSB and a device
			// path is read directly through WinUSB.
			UsbDev bezWpd = cam == null ? usb.Find(d => d.HasWinUsb && d.Path != null) : null;
			if (bezWpd != null) {
				ReadEos(new CameraInfo { Id = string.Empty, Name = string.Empty, Description = "Canon (WinUSB)", Maker = "Canon" }, bezWpd);
				return;
			}
			if (cam == null) {
				// Any Canon USB device without a usable driver gets the driver hint; no Canon
				// device at all gets the generic "no camera" message.
				if (usb.Count > 0) {
					model = "Canon";
					Note(L("Widzę urządzenie Canon, ale Windows nie ma do niego sterownika. Zobacz CZYTAJ.txt (Zadig).", "I can see a Canon device, but Windows has no driver for it. See README.txt (Zadig)."), Color.Firebrick);
				} else
					Note(L("Nie widzę aparatu. Sprawdź, czy aparat jest włączony i podłączony, i czy widać go w Eksploratorze plików.", "No camera found. Check that the camera is on and connected, and that it shows up in File Explorer."), Color.Firebrick);
				return;
			}
			ushort vid, pid;
			// The PID is taken from the WPD device id; models listed in CanonDcp.Models go through
			// the service-mode switch, all other Canons through the normal property read.
			SetupApi.Parse(cam.Id, out vid, out pid);
			if (CanonDcp.Models.ContainsKey(pid)) { SwitchWpd(cam, pid); }
			else ReadEos(cam);
		} catch (Exception ex) {
			// Any exception ends the reading as a failure: it is logged in full, shown with its
			// message, recorded in remark for the CSV, and brings up the connection help.
			Log("BŁĄD: " + ex);
			Note(L("Nie udało się odczytać: ", "Reading failed: ") + ex.Message, Color.Firebrick);
			remark = L("błąd: ", "error: ") + ex.Message;
			usbHelp = true;
		} finally {
			// Runs on every exit path, so every reading attempt, even a failed one, adds a CSV row
			// and a log file before the final status is shown.
			go.Enabled = true; Cursor = Cursors.Default; Save(); PoOdczycie();
			if (usbHelp) { usbHelp = false; UsbHelp(); }
		}
	}

	/// <summary>
	/// Records a finished count and shows it. For example count 1234 is shown as 001234 and stored
	/// as "1234"; an empty serial is shown as "none".
	/// </summary>
	void Show(string mdl, string sn, uint count, string how) {
		model = mdl; serial = sn; result = count.ToString();
		digits.Text = count.ToString("D6"); digits.ForeColor = Pal.Pomar;
		facts.Text = L("Aparat: ", "Camera: ") + mdl + L("\nNumer seryjny: ", "\nSerial number: ") + (sn != string.Empty ? sn : L("brak", "none"));
		Note(L("Licznik odczytany ", "Count read ") + how + ".", Green);
		Log("Licznik migawki: " + count);
	}

	/// <summary>
	/// Reads an EOS 10D that is in its service USB mode (PID 0x3083), installing WinUSB first when
	/// needed.
	/// </summary>
	void Read10D(UsbDev d) {
		// The original device is kept because InstallWinUsb returns null on failure, and the
		// driver hint still needs its vendor and product ids.
		UsbDev was = d;
		if (!d.HasWinUsb || d.Path == null) {
			d = InstallWinUsb(d, "EOS 10D");
			if (d == null) { NeedZadig(was, "EOS 10D"); return; }
		}
		Note(L("Czytam EOS 10D (tryb serwisowy)…", "Reading EOS 10D (service mode)…"), Color.DimGray);
		using (WinUsb u = new WinUsb(d.Path)) {
			string m, sn;
			uint n = Canon10D.Read(u, Log, out m, out sn);
			Show(m != string.Empty ? m : "Canon EOS 10D", sn, n, L("z pamięci serwisowej aparatu", "from the camera's service memory"));
		}
	}

	/// <summary>
	/// Reads a Canon in service mode with the model remembered before the switch; a null model
	/// means the switch was not seen by this program, so the count cannot be read.
	/// </summary>
	void ReadDcp(UsbDev d, CanonDcp.Model m) {
		if (m == null) {
			model = "Canon";
			Note(L("Aparat jest w trybie serwisowym, ale nie wiem, który to model. Wyłącz i włącz aparat, potem kliknij jeszcze raz.", "The camera is in service mode, but I don't know which model it is. Turn the camera off and on, then click again."), Color.Firebrick);
			return;
		}
		UsbDev was = d;
		if (!d.HasWinUsb || d.Path == null) {
			d = InstallWinUsb(d, m.Name);
			if (d == null) { NeedZadig(was, m.Name + L(" w trybie serwisowym", " in service mode")); return; }
		}
		Note(L("Czytam ", "Reading ") + m.Name + L(" (tryb serwisowy)…", " (service mode)…"), Color.DimGray);
		using (WinUsb u = new WinUsb(d.Path)) {
			string sn;
			uint n = CanonDcp.Read(u, m, Log, out sn);
			Show(m.Name, sn, n, L("z pamięci serwisowej aparatu", "from the camera's service memory"));
		}
	}

	/// <summary>
	/// Switches a Canon reached through WPD into service mode, then waits for it to reappear as the
	/// service-mode device.
	/// </summary>
	void SwitchWpd(CameraInfo cam, ushort pid) {
		CanonDcp.Model m = CanonDcp.Models[pid];
		Note(L("Przełączam ", "Switching ") + m.Name + L(" w tryb serwisowy…", " to service mode…"), Color.DimGray);
		Log(m.Name + ": przełączam w tryb serwisowy USB.");
		// The model is remembered before switching because afterwards the camera reappears under
		// the service PID and ReadDcp needs the model from CanonDcp.Recall.
		CanonDcp.Remember(pid);
		using (Wpd wpd = new Wpd(cam.Id)) {
			try {
				// Models flagged Switch901F get command 0x901F with parameter 3; the others get a
				// data write of an ASCII command string with a terminating zero, with an FA_
				// prefix when m.Fa is set.
				uint r = m.Switch901F
					? wpd.Command(0x901F, new uint[] { 3 })
					: wpd.Write(0x91FE, Encoding.ASCII.GetBytes(m.Fa ? "FA_SetUSBToDCPMode\0" : "SetUSBToDCPMode\0"));
				Log((m.Switch901F ? "0x901F(3)" : (m.Fa ? "FA_SetUSBToDCPMode" : "SetUSBToDCPMode")) + ": 0x" + r.ToString("X4"));
				// 0x2001 is the PTP OK response; for the string command anything else means the
				// camera refused, and the reading stops with a message.
				if (!m.Switch901F && r != 0x2001) {
					Note(L("Aparat odmówił przejścia w tryb serwisowy (0x", "The camera refused to enter service mode (0x") + r.ToString("X4") + L("). Wyłącz i włącz aparat i spróbuj jeszcze raz.", "). Turn the camera off and on and try again."), Color.Firebrick);
					return;
				}
			} catch (Exception ex) { Log("Przełączenie: " + ex.Message + (m.Switch901F ? " (to normalne, aparat się rozłącza)" : string.Empty)); if (!m.Switch901F) throw; }
		}
		WaitDcp(m);
	}

	/// <summary>
	/// Same switch as SwitchWpd but sent as raw PTP over WinUSB, for Canons that already have
	/// WinUSB instead of the Windows camera driver.
	/// </summary>
	void SwitchWinUsb(UsbDev d) {
		CanonDcp.Model m = CanonDcp.Models[d.Pid];
		Note(L("Przełączam ", "Switching ") + m.Name + L(" w tryb serwisowy…", " to service mode…"), Color.DimGray);
		Log(m.Name + " (WinUSB): przełączam w tryb serwisowy USB.");
		CanonDcp.Remember(d.Pid);
		using (WinUsb u = new WinUsb(d.Path)) {
			// Opens PTP session 1 (operation 0x1002) first; a failure here is only logged, and the
			// switch is still attempted.
			try { Log("OpenSession: 0x" + PtpWinUsb.Cmd(u, 0x1002, new uint[] { 1 }, null).ToString("X4")); } catch (Exception ex) { Log("OpenSession: " + ex.Message); }
			try {
				uint r = m.Switch901F
					? PtpWinUsb.Cmd(u, 0x901F, new uint[] { 3 }, null)
					: PtpWinUsb.Cmd(u, 0x91FE, new uint[0], Encoding.ASCII.GetBytes(m.Fa ? "FA_SetUSBToDCPMode\0" : "SetUSBToDCPMode\0"));
				Log("Przełączenie: 0x" + r.ToString("X4"));
			} catch (Exception ex) { Log("Przełączenie: " + ex.Message + " (przy 350D i 400D to normalne)"); }
		}
		WaitDcp(m);
	}

	/// <summary>
	/// Polls the Canon device list every 250 ms, up to 80 times (20 s), for the service-mode device
	/// 0x3086 with a usable device path.
	/// </summary>
	void WaitDcp(CanonDcp.Model m) {
		Note(L("Aparat przełącza się w tryb serwisowy…", "The camera is switching to service mode…"), Color.DimGray);
		UsbDev svc = null;
		List<UsbDev> usb = null;
		for (int i = 0; i < 80 && (svc == null || svc.Path == null); i++) {
			System.Threading.Thread.Sleep(250); Application.DoEvents();
			usb = SetupApi.List(0x04A9);
			svc = usb.Find(d => d.Pid == 0x3086);
			// After the 13th poll (about 3.25 s), a service device that has neither a path nor
			// WinUSB stops the wait early; ReadDcp then offers to install the driver instead of
			// waiting out the full 20 s.
			if (svc != null && svc.Path == null && !svc.HasWinUsb && i > 12) break;
		}
		if (svc == null) {
			Log("Po 20 s nie widzę 04A9:3086. Urządzenia Canon teraz: " + (usb == null || usb.Count == 0 ? "brak" : string.Join(", ", usb.ConvertAll(x => x.ToString()).ToArray())));
			Note(L("Aparat nie pojawił się w trybie serwisowym. Kliknij „Odczytaj licznik” jeszcze raz; jeśli nie pomoże, wyłącz i włącz aparat.", "The camera did not appear in service mode. Click “Read shutter count” again; if that doesn't help, turn the camera off and on."), Color.Firebrick);
			remark = L("brak trybu serwisowego", "no service mode");
			return;
		}
		Log("USB: " + svc);
		ReadDcp(svc, m);
	}

	/// <summary>
	/// Installs WinUSB for device d with the bundled wdi-simple tool after asking the user, then
	/// waits for the device to come back with WinUSB. Returns the new device entry, or null for any
	/// failure or refusal.
	/// </summary>
	UsbDev InstallWinUsb(UsbDev d, string what) {
		string dir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
		string wdi = System.IO.Path.Combine(System.IO.Path.Combine(dir, L("sterownik", "driver")), "wdi-simple.exe");
		// Only attempted on 64-bit Windows and when the tool exists in the driver folder next to
		// the program; otherwise null sends the caller to the Zadig hint.
		if (!Environment.Is64BitOperatingSystem || !System.IO.File.Exists(wdi)) { Log("Instalator sterownika niedostępny: " + wdi); return null; }
		if (MessageBox.Show(this, L(what + " potrzebuje sterownika WinUSB, żeby program mógł odczytać licznik. Zainstalować go teraz? Windows zapyta o zgodę administratora. Robi się to jednorazowo na tym komputerze.", what + " needs the WinUSB driver so the program can read the count. Install it now? Windows will ask for administrator permission. This is needed only once on this computer."),
			L("Zainstalować sterownik? (jednorazowo)", "Install the driver? (one time)"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return null;
		Note(L("Instaluję sterownik WinUSB… (do minuty)", "Installing the WinUSB driver… (up to a minute)"), Color.DimGray);
		string dest = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "licznik-canon-sterownik");
		string vendor = d.Vid == 0x04CB ? "Fujifilm" : "Canon";
		System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo(wdi,
			"--vid 0x" + d.Vid.ToString("X4") + " --pid 0x" + d.Pid.ToString("X4") + " --type 0 --name \"" + vendor + " " + d.Pid.ToString("X4") + " (Belteto)\" --manufacturer \"" + vendor + "\" --dest \"" + dest + "\" --timeout 120000 --progressbar");
		// runas starts the tool elevated, so Windows asks for administrator consent; cancelling
		// that prompt raises Win32Exception, which is caught below and returns null.
		si.UseShellExecute = true; si.Verb = "runas"; si.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
		try {
			System.Diagnostics.Process p = System.Diagnostics.Process.Start(si);
			while (!p.WaitForExit(200)) Application.DoEvents();
			Log("wdi-simple: kod " + p.ExitCode);
			if (p.ExitCode != 0) { Note(L("Instalacja sterownika nie powiodła się (kod ", "Driver installation failed (code ") + p.ExitCode + L("). Zobacz CZYTAJ.txt (Zadig).", "). See README.txt (Zadig)."), Color.Firebrick); return null; }
		} catch (System.ComponentModel.Win32Exception ex) { Log("wdi-simple: " + ex.Message); return null; }
		// The device re-enumerates after the driver change, so it is looked up again by vendor and
		// product id for up to 20 s until it has WinUSB and a path.
		for (int i = 0; i < 80; i++) {
			System.Threading.Thread.Sleep(250); Application.DoEvents();
			UsbDev n = SetupApi.List(d.Vid).Find(x => x.Pid == d.Pid && x.HasWinUsb && x.Path != null);
			if (n != null) { Log("USB po instalacji: " + n); return n; }
		}
		Log("Po instalacji nie widzę WinUSB na " + d.Vid.ToString("X4") + ":" + d.Pid.ToString("X4"));
		return null;
	}

	/// <summary>
	/// Reports a device without a WinUSB driver. It sets model and remark so the saved CSV row
	/// still names the device that failed.
	/// </summary>
	void NeedZadig(UsbDev d, string what) {
		model = what; remark = L("brak sterownika WinUSB", "no WinUSB driver");
		Note(what + " (USB " + d.Vid.ToString("X4") + ":" + d.Pid.ToString("X4") + L(") nie ma sterownika WinUSB. Uruchom Zadig, wybierz to urządzenie (Options > List All Devices), zainstaluj WinUSB i kliknij jeszcze raz. Aparat zostaw włączony.", ") has no WinUSB driver. Run Zadig, select this device (Options > List All Devices), install WinUSB and click again. Leave the camera on."), Color.Firebrick);
	}

	/// <summary>
	/// Reads a Fujifilm over WPD: device info for model, serial and firmware, then vendor
	/// properties for the mechanical count; when the count property is missing it logs every vendor
	/// property for diagnosis.
	/// </summary>
	void ReadFuji(CameraInfo cam) {
		using (Wpd wpd = new Wpd(cam.Id)) {
			byte[] data;
			string mdl = cam.Description != string.Empty ? cam.Description : cam.Name;
			string sn = string.Empty, firm = string.Empty;

			// 0x1001 is the PTP GetDeviceInfo operation; its data also supplies the list of
			// supported properties.
			uint r = wpd.Read(0x1001, out data);
			Log("GetDeviceInfo: 0x" + r.ToString("X4"));
			List<ushort> props = FujiPropList(data);
			string[] id = Reader.ParseDeviceInfo(data, "FUJIFILM");
			if (id != null) {
				mdl = id[1].Trim();
				if (!mdl.StartsWith("FUJIFILM", StringComparison.OrdinalIgnoreCase)) mdl = "Fujifilm " + mdl;
				// Indexes 2 and 3 of the parsed device info are used as firmware and serial
				// number, as the log line below labels them.
				firm = id[2]; sn = id[3].Trim();
				Log("Dane urządzenia: " + id[0] + " | " + id[1] + " | firmware " + firm + " | SN " + sn);
			}
			model = mdl; serial = sn;
			facts.Text = L("Aparat: ", "Camera: ") + mdl + L("\nNumer seryjny: ", "\nSerial number: ") + (sn != string.Empty ? sn : L("brak", "none"));

			Dictionary<ushort, uint> wszystkie = new Dictionary<ushort, uint>();
			foreach (ushort p in new ushort[] { 0xD154, 0xD310, 0xD155, 0xD153 }) {
				try {
					r = wpd.Read(0x1015, out data, p);
					Log("GetDevicePropValue(0x" + p.ToString("X4") + "): 0x" + r.ToString("X4") + (data != null && data.Length > 0 ? ", " + BitConverter.ToString(data) : string.Empty));
					// Only OK replies with at least two bytes count; four or more bytes are read
					// as a 32-bit value, two or three bytes as a 16-bit value.
					if (r == 0x2001 && data != null && data.Length >= 2) wszystkie[p] = data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : BitConverter.ToUInt16(data, 0);
				} catch (Exception ex) { Log("GetDevicePropValue(0x" + p.ToString("X4") + "): " + ex.Message); }
			}

			Log("Właściwości producenta: " + props.Count);
			// The full dump of vendor properties (codes from 0xD000) runs only when 0xD154 is
			// missing; long values are logged as hex, cut at 4096 bytes.
			if (!wszystkie.ContainsKey(0xD154)) {
				foreach (ushort p in props) {
					if (p < 0xD000 || wszystkie.ContainsKey(p)) continue;
					try {
						r = wpd.Read(0x1015, out data, p);
						if (r == 0x2001 && data != null && data.Length > 64) Log("  0x" + p.ToString("X4") + " [" + data.Length + "] " + BitConverter.ToString(data, 0, Math.Min(data.Length, 4096)));
						else if (r == 0x2001 && data != null && data.Length > 0) Log("  0x" + p.ToString("X4") + " [" + data.Length + "] " + BitConverter.ToString(data) + (data.Length == 4 ? " = " + BitConverter.ToUInt32(data, 0) : (data.Length == 2 ? " = " + BitConverter.ToUInt16(data, 0) : string.Empty)));
						else Log("  0x" + p.ToString("X4") + ": 0x" + r.ToString("X4") + (data != null ? ", " + data.Length + " B" : string.Empty));
					} catch (Exception ex) { Log("  0x" + p.ToString("X4") + ": " + ex.Message); }
				}
			}

			uint mech = 0;
			// 0xD154 is used when present and non-zero, else 0xD310; without either the reading
			// ends as "no shutter count".
			if (!wszystkie.TryGetValue(0xD154, out mech) || mech <= 0) {
				if (!wszystkie.TryGetValue(0xD310, out mech) || mech <= 0) {
					remark = L("brak licznika", "no shutter count");
					Note(L("Ten Fujifilm nie podał licznika przez USB. Wyślij nam plik z folderu „wyniki”.", "This Fujifilm did not report a shutter count over USB. Please send us the file from the “results” folder."), Color.Firebrick);
					return;
				}
			}
			if (firm != string.Empty) remark = "firmware " + firm;
			Show(mdl, sn, mech, L("z aparatu (właściwość Fujifilm 0xD154)", "from the camera (Fujifilm property 0xD154)"));
			remark = L("migawka mechaniczna", "mechanical shutter") + (firm != string.Empty ? ", firmware " + firm : string.Empty);
			// This second Note replaces the one from Show, stating that electronic-shutter shots
			// are not in the count; it also reveals the button that explains the service-log
			// reading.
			Note(L("Licznik migawki mechanicznej odczytany z aparatu. Zdjęcia z migawki elektronicznej nie są w nim liczone.", "Mechanical shutter count read from the camera. Shots taken with the electronic shutter are not included."), Green);
			fujiEs.Visible = true; Uloz();
		}
	}

	/// <summary>
	/// Explains how to start the camera in the mode that ReadFujiService reads.
	/// </summary>
	void FujiServiceHelp() {
		MessageBox.Show(this, L("Fujifilm zapisuje zdjęcia z migawki elektronicznej tylko w dzienniku serwisowym. Żeby go odczytać (wersja testowa):\n\n1. Wyłącz aparat. Kabel USB zostaw podłączony.\n2. Trzymaj tylne pokrętło przesunięte do góry (X-M5; w GFX wciśnięte jak przycisk) oraz spust migawki wciśnięty do końca.\n3. Trzymając oba, włącz aparat. Aparat uruchomi się w trybie serwisowym, ekran może wyglądać inaczej niż zwykle.\n4. Puść przyciski i kliknij „Odczytaj licznik”.\n\nZa pierwszym razem program poprosi o zgodę na instalację sterownika WinUSB (jednorazowo, Windows zapyta o uprawnienia administratora). Program tylko czyta dziennik, niczego w aparacie nie zmienia. Po odczycie wyłącz i włącz aparat, wróci do zwykłej pracy.",
			"Fujifilm records electronic shutter shots only in its service log. To read it (test version):\n\n1. Turn the camera off. Leave the USB cable connected.\n2. Hold the rear command dial pushed up (X-M5; on GFX pressed in like a button) and the shutter button pressed all the way.\n3. While holding both, turn the camera on. It starts in service mode; the screen may look different than usual.\n4. Release the buttons and click “Read shutter count”.\n\nThe first time, the program will ask to install the WinUSB driver (one time; Windows will ask for administrator permission). The program only reads the log and changes nothing in the camera. Afterwards turn the camera off and on to return to normal use."),
			L("Migawka elektroniczna Fujifilm", "Fujifilm electronic shutter"), MessageBoxButtons.OK, MessageBoxIcon.Information);
	}

	/// <summary>
	/// Reads the Fujifilm service log over WinUSB (installing the driver when needed) and shows the
	/// mechanical count, adding electronic and total counts when the log has them.
	/// </summary>
	void ReadFujiService(UsbDev d) {
		UsbDev was = d;
		string what = L("Fujifilm w trybie serwisowym", "Fujifilm in service mode");
		if (!d.HasWinUsb || d.Path == null) { d = InstallWinUsb(d, what); if (d == null) { NeedZadig(was, what); return; } }
		Note(L("Czytam dziennik serwisowy Fujifilm…", "Reading the Fujifilm service log…"), Color.DimGray);
		FujiService.Result r;
		using (WinUsb u = new WinUsb(d.Path)) r = FujiService.Read(u, Log);
		// The model is prefixed with "Fujifilm" unless it already starts with FUJIFILM; an empty
		// model becomes just "Fujifilm".
		string mdl = r.Model == string.Empty ? "Fujifilm" : (r.Model.StartsWith("FUJIFILM", StringComparison.OrdinalIgnoreCase) ? r.Model : "Fujifilm " + r.Model);
		Show(mdl, r.Serial, r.Mech, L("z dziennika serwisowego", "from the service log"));
		string el = r.Elec.HasValue ? Num(r.Elec.Value) : L("brak danych", "no data");
		if (r.Elec != null && r.Total != null) {
			remark = L("tryb serwisowy: mechaniczna ", "service mode: mechanical ") + r.Mech + L(", elektroniczna ", ", electronic ") + r.Elec.Value + L(", razem ", ", total ") + r.Total.Value;
			Note(L("Migawka mechaniczna: ", "Mechanical shutter: ") + Num(r.Mech) + L(",  elektroniczna: ", ",  electronic: ") + el + L(",  razem: ", ",  total: ") + Num(r.Total.Value) + L(".\nPo odczycie wyłącz i włącz aparat.", ".\nTurn the camera off and on afterwards."), Green);
			// TotalChecked false is logged only; the total from the log is still shown unchanged.
			if (!r.TotalChecked) Log("Uwaga: suma @108 różni się od mechaniczna + elektroniczna");
		} else {
			remark = L("tryb serwisowy: mechaniczna ", "service mode: mechanical ") + r.Mech + L(", elektroniczna nie zapisana", ", electronic not recorded");
			Note(L("Migawka mechaniczna: ", "Mechanical shutter: ") + Num(r.Mech) + L(". Ten model nie zapisuje w dzienniku zdjęć z migawki elektronicznej.\nPo odczycie wyłącz i włącz aparat.", ". This model does not record electronic shutter shots in its log.\nTurn the camera off and on afterwards."), Green);
		}
	}

	/// <summary>
	/// Extracts the DevicePropertiesSupported list from a PTP DeviceInfo dataset. Any read past the
	/// end, or null data, is caught and returns the codes collected so far.
	/// </summary>
	static List<ushort> FujiPropList(byte[] d) {
		List<ushort> l = new List<ushort>();
		try {
			// Offset 8 skips the standard version, vendor extension id and vendor extension
			// version (2 + 4 + 2 bytes).
			int p = 8;
			// Skips the vendor extension description, a PTP string whose first byte is the count
			// of 2-byte characters. For example a count of 5 moves p from 8 to 19.
			p += 1 + 2 * d[p];
			// Skips the 2-byte functional mode.
			p += 2;
			// Skips the operations and events arrays, each a 4-byte count followed by that many
			// 2-byte codes.
			for (int i = 0; i < 2; i++) p += 4 + 2 * (int)BitConverter.ToUInt32(d, p);
			uint n = BitConverter.ToUInt32(d, p); p += 4;
			// Reads at most 1000 property codes, whatever count the data claims.
			for (uint i = 0; i < n && i < 1000; i++) l.Add(BitConverter.ToUInt16(d, p + 2 * (int)i));
		} catch { }
		return l;
	}

	/// <summary>
	/// Reads a Leica M11 over WPD: device info, then a Leica session with the statistics text, in
	/// which the shutter count is found by a pattern match.
	/// </summary>
	void ReadLeica(CameraInfo cam) {
		using (Wpd wpd = new Wpd(cam.Id)) {
			byte[] data;
			string mdl = cam.Description != string.Empty ? cam.Description : cam.Name;
			string sn = string.Empty, firm = string.Empty;
			uint r = wpd.Read(0x1001, out data);
			Log("GetDeviceInfo: 0x" + r.ToString("X4"));
			string[] id = Reader.ParseDeviceInfo(data, "Leica");
			if (id != null) {
				// Prefixes "Leica" and collapses a doubled prefix, so "Leica M11" as reported
				// stays "Leica M11".
				mdl = ("Leica " + id[1].Trim()).Replace("Leica Leica", "Leica");
				firm = id[2]; sn = id[3].Trim();
				Log("Dane urządzenia: " + id[0] + " | " + id[1] + " | firmware " + firm + " | SN " + sn);
			}
			model = mdl; serial = sn;
			facts.Text = L("Aparat: ", "Camera: ") + mdl + L("\nNumer seryjny: ", "\nSerial number: ") + (sn != string.Empty ? sn : L("brak", "none"));

			// Any model name without M11 is recorded as unsupported and the reading stops after
			// the device info.
			if (mdl.IndexOf("M11", StringComparison.OrdinalIgnoreCase) < 0) {
				remark = L("Leica bez obsługi", "unsupported Leica");
				Note(L("Na razie odczytuję tylko Leikę M11 (M10 nie ma złącza USB). Dane techniczne są zapisane w folderze „wyniki”.", "For now I can only read the Leica M11 (the M10 has no USB port). Technical data is saved in the “results” folder."), Color.Firebrick);
				return;
			}
			r = wpd.Command(0x9005, new uint[] { 0xFF55 });
			Log("LEOpenLESession: 0x" + r.ToString("X4"));
			// A refused session is treated like a dropped connection, so the connection help is
			// shown after saving.
			if (r != 0x2001) { remark = "LEOpenLESession " + r.ToString("X4"); Note(L("Aparat nie otworzył sesji Leica. Wyłącz i włącz aparat i spróbuj jeszcze raz.", "The camera refused the Leica session. Turn it off and on and try again."), Color.Firebrick); usbHelp = true; return; }
			string stat = string.Empty;
			try {
				r = wpd.Read(0x904D, out data);
				Log("LEGetStatistics: 0x" + r.ToString("X4") + ", " + (data == null ? 0 : data.Length) + " B");
				if (r == 0x2001 && data != null) stat = Encoding.UTF8.GetString(data).TrimEnd('\0');
				Log("Statystyki: " + stat);
			} finally {
				try { Log("LECloseLESession: 0x" + wpd.Command(0x9006, new uint[] { 0xFF55 }).ToString("X4")); } catch (Exception ex) { Log("LECloseLESession: " + ex.Message); }
			}
			// Matches a quoted key that starts with Shutter and ends with Count, followed by a
			// number; for example "ShutterCount": 12345 gives 12345, regardless of case.
			System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(stat, "\"Shutter[^\"]*Count\"\\s*:\\s*(\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			uint n;
			if (!m.Success || !uint.TryParse(m.Groups[1].Value, out n)) {
				remark = L("brak licznika", "no shutter count"); Note(L("Leica nie podała licznika. Wyślij nam plik z folderu „wyniki”.", "The Leica did not report a shutter count. Please send us the file from the “results” folder."), Color.Firebrick);
				return;
			}
			if (firm != string.Empty) remark = "firmware " + firm;
			Show(mdl, sn, n, L("z aparatu (statystyki Leica)", "from the camera (Leica statistics)"));
		}
	}

	/// <summary>
	/// Reads a Canon through Reader.Run (over WPD, or over WinUSB when usb is given) and chooses
	/// the count from several sources in a fixed priority order.
	/// </summary>
	void ReadEos(CameraInfo cam, UsbDev usb = null) {
		Note(L("Czytam: ", "Reading: ") + (cam.Name != string.Empty ? cam.Name : cam.Description) + "…", Color.DimGray);
		if (usb != null) Log("Brak aparatu w Windows, łączę się przez WinUSB: " + usb);
		Dictionary<uint, byte[]> e = Reader.Run(cam, Log, usb);
		Log("Właściwości z aparatu (" + e.Count + "):");
		List<uint> keys = new List<uint>(e.Keys); keys.Sort();
		// Every property is logged in code order with up to its first 32 bytes.
		foreach (uint p in keys) Log("  0x" + p.ToString("X4") + " [" + e[p].Length + "] " + BitConverter.ToString(e[p], 0, Math.Min(32, e[p].Length)));

		byte[] data;
		// Property 0xD1AC, when it has at least 4 bytes, is the first choice for the count.
		uint? legacy = e.TryGetValue(Reader.ShutterCounter, out data) && data.Length >= 4 ? (uint?)BitConverter.ToUInt32(data, 0) : null;
		uint? ele = null, mech = null;
		bool mechLayout = false;
		if (e.TryGetValue(Reader.ShutterReleaseCounter, out data)) {
			// A block of at least 16 bytes whose first 32-bit value equals its own length holds
			// two counts at offsets 8 and 12, stored as ele and mech; otherwise the first 4 bytes
			// serve as a single count for both.
			if (data.Length >= 16 && BitConverter.ToUInt32(data, 0) == (uint)data.Length) {
				ele = BitConverter.ToUInt32(data, 8);
				mech = BitConverter.ToUInt32(data, 12);
				mechLayout = true;
			} else if (data.Length >= 4) mech = ele = BitConverter.ToUInt32(data, 0);
		}
		string sn = e.TryGetValue(Reader.SerialNumber, out data) ? Encoding.ASCII.GetString(data).Trim('\0', ' ') : string.Empty;
		int neg;
		// A serial that parses as a negative integer is shown as its unsigned 32-bit value, for
		// example "-1" becomes 4294967295.
		if (sn.StartsWith("-") && int.TryParse(sn, out neg)) sn = ((uint)neg).ToString();
		// When 0xD1AF gives no serial, Reader.ProcSerial and then Reader.DeviceSerial are tried in
		// that order.
		if (sn == string.Empty) sn = Reader.ProcSerial;
		if (sn == string.Empty) sn = Reader.DeviceSerial;

		model = Reader.DeviceModel != string.Empty ? Reader.DeviceModel : (cam.Description != string.Empty ? cam.Description : cam.Name);
		serial = sn;
		facts.Text = L("Aparat: ", "Camera: ") + model + L("\nNumer seryjny: ", "\nSerial number: ") + (sn != string.Empty ? sn : L("brak", "none"));

		if (legacy != null) {
			digits.Text = legacy.Value.ToString("D6"); digits.ForeColor = Pal.Pomar;
			result = legacy.Value.ToString();
			Note(L("Licznik odczytany z aparatu (właściwość 0xD1AC).", "Count read from the camera (property 0xD1AC)."), Green);
		} else if (ele != null && mech != null && (mechLayout || mech.Value != ele.Value)) {
			digits.Text = "≤ " + Num(mech.Value); digits.ForeColor = Pal.Pomar;
			result = "<=" + mech.Value;
			// The electronic count is the difference only when the first number is not smaller.
			// For example 15000 and 12000 give electronic 3000 and total 15000; if the first
			// number is smaller, no electronic count is given.
			uint? elek = ele.Value >= mech.Value ? (uint?)(ele.Value - mech.Value) : null;
			if (elek != null) remark = L("elektroniczna ", "electronic ") + elek.Value;
			Log("0xD167: pierwsza liczba " + Num(ele.Value) + ", druga " + Num(mech.Value) + " = migawka mechaniczna" + (elek != null ? ", elektroniczna = " + Num(elek.Value) : " (pierwsza mniejsza od drugiej: znaczenie nieznane)"));
			Note(L("Migawka mechaniczna: najwyżej ", "Mechanical shutter: at most ") + Num(mech.Value) + L(" zdjęć (Canon podaje w krokach co 1000).", " shots (Canon reports it in steps of 1000).") +
				(elek != null ? L(" Migawka elektroniczna: ", " Electronic shutter: ") + Num(elek.Value) + L(". Razem: ", ". Total: ") + Num(ele.Value) + "." : string.Empty) +
				L(" Dokładną liczbę (dla R5/R6/R6 II/R8/R50) pokaże licznik ze zdjęcia.", " For the exact number (R5/R6/R6 II/R8/R50) use the photo-based counter."), Green);
		} else if (mech != null) {
			digits.Text = mech.Value.ToString("D6"); digits.ForeColor = Pal.Pomar;
			result = mech.Value.ToString();
			Note(L("Licznik odczytany z aparatu (właściwość 0xD167).", "Count read from the camera (property 0xD167)."), Green);
		} else if (Reader.MonCount != null && Reader.MonCount.Value > 0) {
			uint v = Reader.MonCount.Value;
			digits.Text = v.ToString("D6"); digits.ForeColor = Pal.Pomar;
			result = v.ToString(); remark = L("pamięć 0x", "memory 0x") + Reader.MonAddr.ToString("X4");
			Note(L("Licznik odczytany z pamięci aparatu (procedura serwisowa, wersja testowa).", "Count read from the camera memory (service routine)."), Green);
		} else if (Reader.TotalShoot != null) {
			digits.Text = Reader.TotalShoot.Value.ToString("D6"); digits.ForeColor = Pal.Pomar;
			result = Reader.TotalShoot.Value.ToString(); remark = "GetTotalShootCount";
			Note(L("Licznik odczytany z aparatu (procedura serwisowa GetTotalShootCount, jak w płatnej aplikacji).", "Count read from the camera (service routine GetTotalShootCount)."), Green);
		} else if (Reader.Lost) {
			remark = L("aparat zerwał połączenie", "camera dropped the connection"); usbHelp = true;
			Note(L("Aparat przerwał połączenie, gdy zapytałem o licznik. Ten model nie podaje licznika w zwykły sposób. Wyłącz i włącz aparat. Dane techniczne są zapisane w folderze „wyniki”.", "The camera dropped the connection when asked for the count. This model doesn't report it the usual way. Turn the camera off and on. Technical data is saved in the “results” folder."), Color.Firebrick);
		} else {
			remark = L("brak licznika", "no shutter count");
			Note(L("Ten aparat nie podał licznika przez USB. Dane techniczne są zapisane w folderze „wyniki”.", "This camera did not report a shutter count over USB. Technical data is saved in the “results” folder."), Color.Firebrick);
		}
	}

	/// <summary>
	/// Appends one row to results.csv and writes the full log to its own file. On any error the
	/// footer shows the message instead of the save location.
	/// </summary>
	void Save() {
		try {
			string baza = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), L("wyniki", "results"));
			string katalog = L("logi", "logs");
			try {
				// Results go to a results folder next to the program; if the logs folder cannot be
				// created there, the BeltetoShutterCount folder in the user's documents is used
				// instead.
				System.IO.Directory.CreateDirectory(System.IO.Path.Combine(baza, katalog));
			} catch {
				baza = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), L("LicznikBelteto", "BeltetoShutterCount"));
				System.IO.Directory.CreateDirectory(System.IO.Path.Combine(baza, katalog));
			}
			DateTime t = DateTime.Now;
			string csv = System.IO.Path.Combine(baza, L("wyniki.csv", "results.csv"));
			// The header row is written only when the file is new, with a UTF-8 byte order mark so
			// spreadsheet programs pick up the encoding.
			if (!System.IO.File.Exists(csv)) System.IO.File.WriteAllText(csv, L("data;aparat;numer seryjny;licznik;uwagi\r\n", "date;camera;serial number;shutter count;notes\r\n"), new UTF8Encoding(true));
			// Semicolons inside values are replaced with commas so that one value cannot split
			// into two CSV columns; null becomes empty.
			Func<string, string> bez = x => (x ?? string.Empty).Replace(";", ",");
			System.IO.File.AppendAllText(csv, t.ToString("yyyy-MM-dd HH:mm") + ";" + bez(model) + ";" + bez(serial) + ";" + bez(result) + ";" + bez(remark) + "\r\n", Encoding.UTF8);
			// The log file name joins a timestamp with the model, spaces replaced by underscores,
			// or the word "reading" when no model is known.
			string plik = t.ToString("yyyyMMdd-HHmmss") + " " + (model != string.Empty ? bez(model).Replace(" ", "_") : L("odczyt", "reading")) + ".txt";
			// Characters that Windows rejects in file names are removed from the built name before
			// the log file is written into the logs folder.
			foreach (char c in System.IO.Path.GetInvalidFileNameChars()) plik = plik.Replace(c.ToString(), string.Empty);
			System.IO.File.WriteAllText(System.IO.Path.Combine(baza, katalog, System.IO.Path.GetFileName(plik)), logText.ToString(), Encoding.UTF8);
			saved.Text = L("Zapisano w: ", "Saved in: ") + baza;
		} catch (Exception ex) { saved.Text = L("Nie udało się zapisać wyników: ", "Could not save results: ") + ex.Message; }
	}

	[STAThread]
	static void Main(string[] a) {
		// --auto starts the first reading as soon as the window appears; MainForm uses it when
		// restarting itself for a new camera.
		AutoRun = Array.IndexOf(a, "--auto") >= 0;
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// The window is created only when Ochrona.Sprawdz returns true; otherwise the program ends
		// here.
		if (!Ochrona.Sprawdz()) return;
		Application.Run(new MainForm());
	}
}

}
