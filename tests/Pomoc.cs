/*
 * Shared test helpers: each test starts behind Ochrona.Sprawdz as Main does (with a fresh state
 * file in its own config folder), drives MainForm through its private members, and answers the
 * modal dialogs the program opens (recording their texts) so no test waits for a person.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicznikMigawki.Tests {
    static class Pomoc {
        const BindingFlags Wszystko = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>Where Save writes: the "results" folder next to the running executable.</summary>
        public static readonly string Wyniki = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "results");
        /// <summary>Texts of the modal dialogs answered so far (title, then every text in them).</summary>
        public static readonly List<string> Dialogi = new List<string>();
        /// <summary>The answer given to the next question (MessageBox Yes/No).</summary>
        public static DialogResult Odpowiedz = DialogResult.No;
        static Timer zamykacz;

        /// <summary>A fresh config folder (Ochrona's state file, CanonDcp's memory) and camera state; no results yet.</summary>
        public static void Nowy(string kamera = null) {
            SerwerTestowy.Uruchom();
            string d = Path.Combine(Path.GetTempPath(), "lm-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", d);
            Environment.SetEnvironmentVariable("KAMERA_STAN", Path.Combine(d, "kamera.stan"));
            Environment.SetEnvironmentVariable("KAMERA", kamera);
            if (Directory.Exists(Wyniki)) Directory.Delete(Wyniki, true);
            Dialogi.Clear(); Odpowiedz = DialogResult.No;
            if (zamykacz == null) {
                zamykacz = new Timer { Interval = 100 };
                zamykacz.Tick += delegate { Zamknij(); };
                zamykacz.Start();
            }
        }

        static void Zamknij() {
            foreach (Form f in Application.OpenForms) {
                if (!f.Modal) continue;
                string t = f.Text;
                foreach (Control c in Wszystkie(f)) if (c is Label || c is TextBox) t += "\n" + c.Text;
                Dialogi.Add(t);
                f.DialogResult = Odpowiedz; f.Close();
                return;
            }
        }

        static IEnumerable<Control> Wszystkie(Control c) {
            foreach (Control d in c.Controls) { yield return d; foreach (Control e in Wszystkie(d)) yield return e; }
        }

        /// <summary>Starts as Main does: Ochrona.Sprawdz first, then the shown main window.</summary>
        public static MainForm Okno(string kamera = null) {
            Nowy(kamera);
            Assert.True(Ochrona.Sprawdz());
            MainForm f = new MainForm();
            f.Show(); Application.DoEvents();
            return f;
        }

        /// <summary>Clicks "Read shutter count" and returns when the reading has ended.</summary>
        public static void Czytaj(MainForm f) {
            Pole<Button>(f, "go").PerformClick();
            Application.DoEvents();
        }

        /// <summary>A window with that camera plugged in after one reading; questions get odpowiedz.</summary>
        public static MainForm Odczyt(string kamera, DialogResult odpowiedz = DialogResult.No) {
            MainForm f = Okno(kamera);
            Odpowiedz = odpowiedz;
            Czytaj(f);
            return f;
        }

        public static string Log(MainForm f) { return Pole<System.Text.StringBuilder>(f, "logText").ToString(); }

        public static T Pole<T>(object o, string nazwa) {
            Type t = o as Type ?? o.GetType();
            return (T)t.GetField(nazwa, Wszystko).GetValue(o is Type ? null : o);
        }

        public static void Ustaw(object o, string nazwa, object wartosc) {
            Type t = o as Type ?? o.GetType();
            t.GetField(nazwa, Wszystko).SetValue(o is Type ? null : o, wartosc);
        }

        public static object Wywolaj(object o, string nazwa, params object[] a) {
            Type t = o as Type ?? o.GetType();
            return t.GetMethod(nazwa, Wszystko).Invoke(o is Type ? null : o, a);
        }

        /// <summary>The rows of results.csv, header first.</summary>
        public static string[] Csv() { return File.ReadAllLines(Path.Combine(Wyniki, "results.csv")); }
    }
}
