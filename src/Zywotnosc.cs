/*
 * Looks up a camera's rated shutter life by the name the camera reports. Norm reduces the name to
 * uppercase letters and digits. Znajdz then strips a leading Canon or Fujifilm brand and builds a
 * "Brand|MODEL" key. The static table T maps those keys to Zyw entries built from a model name, a
 * click count and a boolean. Only those two brands are recognised, and a miss at any stage returns
 * null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LicznikMigawki {
    // Znane zywotnosci migawek (kliki) na podstawie nazwy modelu.
    internal static class Zywotnosc {
        /// <summary>
        /// Reduces a name to ASCII uppercase letters and digits, so spaces, hyphens and case no
        /// longer matter: "Canon EOS R6 Mark II" becomes "CANONEOSR6MARKII". Null gives an empty
        /// string, and letters outside A-Z, such as accented ones, are dropped.
        /// </summary>
        private static string Norm(string s) {
            StringBuilder sb = new StringBuilder();
            // Uppercasing happens before the filter, so lowercase ASCII letters survive as
            // capitals instead of being discarded.
            foreach (char c in (s ?? string.Empty).ToUpperInvariant()) {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the entry for a camera name, or null. The name must begin with the brand:
        /// "FUJIFILM X-T30 II" normalises to "FUJIFILMXT30II", the 8-character brand is cut off,
        /// and the key "Fujifilm|XT30II" finds X-T30 II at 100000. Matching is exact after
        /// normalising, so extra words, or a name without the brand such as "EOS R5", give null.
        /// </summary>
        public static Zyw Znajdz(string nazwa) {
            string id = Norm(nazwa);
            string marka = null;
            // The Substring lengths 5 and 8 are the lengths of CANON and FUJIFILM. The brand is
            // rewritten in the mixed case used by the table keys, which the dictionary compares
            // case-sensitively.
            if (id.StartsWith("CANON")) { marka = "Canon"; id = id.Substring(5); }
            else if (id.StartsWith("FUJIFILM")) { marka = "Fujifilm"; id = id.Substring(8); }
            // Any other brand stops here, including an empty name coming from Norm.
            if (marka == null) return null;
            Zyw z;
            // Trace: "Canon EOS R6 Mark II" leaves "EOSR6MARKII", the key "Canon|EOSR6MARKII"
            // hits, and the entry carries 400000. "Canon EOS R6 Mark IV" builds
            // "Canon|EOSR6MARKIV", which is absent, so the result is null.
            return T.TryGetValue(marka + "|" + id, out z) ? z : null;
        }

        /// <summary>
        /// Each key is the brand prefix, a pipe and the model in Norm form; a key containing a
        /// space, a hyphen or a lowercase model letter can never be matched. Several keys may hold
        /// entries with the same model name and count, so alternative names lead to one result.
        /// Keys must be unique: a duplicate makes the initializer throw while the static field is
        /// set up, and every later use of the class then fails with TypeInitializationException.
        /// Keys that are prefixes of others, such as XT3 and XT30, never collide because lookup is
        /// exact.
        /// </summary>
        private static readonly Dictionary<string, Zyw> T = new Dictionary<string, Zyw>() {
                // Canon - flagship lustrzanki
        { "Canon|EOS1DX", new Zyw("EOS-1D X", 400000, true) },
        { "Canon|EOS1DXMARKII", new Zyw("EOS-1D X Mark II", 500000, true) },
        { "Canon|EOS1DXMARKIII", new Zyw("EOS-1D X Mark III", 500000, true) },
        { "Canon|EOS1DMARKIII", new Zyw("EOS-1D Mark III", 300000, true) },
        { "Canon|EOS1DMARKIV", new Zyw("EOS-1D Mark IV", 300000, true) },

                // Canon - flagship bezlusterkowe (EOS R)
        { "Canon|EOSR1", new Zyw("EOS R1", 500000, true) },
        { "Canon|EOSR3", new Zyw("EOS R3", 500000, true) },
        { "Canon|EOSR5", new Zyw("EOS R5", 500000, true) },
        { "Canon|EOSR5MARKII", new Zyw("EOS R5 Mark II", 500000, true) },
        { "Canon|EOSR5M2", new Zyw("EOS R5 Mark II", 500000, true) },
        { "Canon|EOSR6", new Zyw("EOS R6", 300000, true) },
        { "Canon|EOSR6MARKII", new Zyw("EOS R6 Mark II", 400000, true) },
        { "Canon|EOSR6M2", new Zyw("EOS R6 Mark II", 400000, true) },
        { "Canon|EOSR6MARKIII", new Zyw("EOS R6 Mark III", 400000, false) },
        { "Canon|EOSR6M3", new Zyw("EOS R6 Mark III", 400000, false) },
        { "Canon|EOSR", new Zyw("EOS R", 200000, true) },
        { "Canon|EOSRP", new Zyw("EOS RP", 100000, true) },
        { "Canon|EOSR7", new Zyw("EOS R7", 200000, true) },
        { "Canon|EOSR8", new Zyw("EOS R8", 100000, false) },
        { "Canon|EOSR10", new Zyw("EOS R10", 100000, false) },
        { "Canon|EOSR50", new Zyw("EOS R50", 100000, false) },
        { "Canon|EOSR100", new Zyw("EOS R100", 100000, false) },

                // Canon - lustrzanki srednie i APS-C
        { "Canon|EOS5DMARKII", new Zyw("EOS 5D Mark II", 150000, true) },
        { "Canon|EOS5DMARKIII", new Zyw("EOS 5D Mark III", 150000, true) },
        { "Canon|EOS5DMARKIV", new Zyw("EOS 5D Mark IV", 150000, true) },
        { "Canon|EOS5DS", new Zyw("EOS 5DS", 150000, true) },
        { "Canon|EOS5DSR", new Zyw("EOS 5DS R", 150000, true) },
        { "Canon|EOS6D", new Zyw("EOS 6D", 100000, true) },
        { "Canon|EOS6DMARKII", new Zyw("EOS 6D Mark II", 100000, true) },
        { "Canon|EOS7D", new Zyw("EOS 7D", 150000, true) },
        { "Canon|EOS7DMARKII", new Zyw("EOS 7D Mark II", 200000, true) },
        { "Canon|EOS90D", new Zyw("EOS 90D", 120000, true) },
        { "Canon|EOS80D", new Zyw("EOS 80D", 100000, true) },
        { "Canon|EOS70D", new Zyw("EOS 70D", 100000, true) },
        { "Canon|EOS77D", new Zyw("EOS 77D", 100000, false) },
        { "Canon|EOS9000D", new Zyw("EOS 77D", 100000, false) },
        { "Canon|EOS850D", new Zyw("EOS 850D", 100000, false) },
        { "Canon|EOSREBELT8I", new Zyw("EOS 850D", 100000, false) },
        { "Canon|EOSKISSX10I", new Zyw("EOS 850D", 100000, false) },
        { "Canon|EOS800D", new Zyw("EOS 800D", 100000, false) },
        { "Canon|EOSREBELT7I", new Zyw("EOS 800D", 100000, false) },
        { "Canon|EOSKISSX9I", new Zyw("EOS 800D", 100000, false) },
        { "Canon|EOS250D", new Zyw("EOS 250D", 100000, false) },
        { "Canon|EOS200DII", new Zyw("EOS 250D", 100000, false) },
        { "Canon|EOSREBELSL3", new Zyw("EOS 250D", 100000, false) },
        { "Canon|EOSKISSX10", new Zyw("EOS 250D", 100000, false) },
        { "Canon|EOS200D", new Zyw("EOS 200D", 100000, false) },
        { "Canon|EOSREBELSL2", new Zyw("EOS 200D", 100000, false) },
        { "Canon|EOSKISSX9", new Zyw("EOS 200D", 100000, false) },
        { "Canon|EOS2000D", new Zyw("EOS 2000D", 100000, false) },
        { "Canon|EOS1500D", new Zyw("EOS 2000D", 100000, false) },
        { "Canon|EOSREBELT7", new Zyw("EOS 2000D", 100000, false) },
        { "Canon|EOSKISSX90", new Zyw("EOS 2000D", 100000, false) },
        { "Canon|EOS4000D", new Zyw("EOS 4000D", 100000, false) },
        { "Canon|EOS3000D", new Zyw("EOS 4000D", 100000, false) },
        { "Canon|EOSREBELT100", new Zyw("EOS 4000D", 100000, false) },
        { "Canon|EOS1300D", new Zyw("EOS 1300D", 100000, false) },
        { "Canon|EOSREBELT6", new Zyw("EOS 1300D", 100000, false) },
        { "Canon|EOSKISSX80", new Zyw("EOS 1300D", 100000, false) },
        { "Canon|EOS1200D", new Zyw("EOS 1200D", 100000, false) },
        { "Canon|EOSREBELT5", new Zyw("EOS 1200D", 100000, false) },
        { "Canon|EOSKISSX70", new Zyw("EOS 1200D", 100000, false) },
        { "Canon|EOS750D", new Zyw("EOS 750D", 100000, false) },
        { "Canon|EOSREBELT6I", new Zyw("EOS 750D", 100000, false) },
        { "Canon|EOSKISSX8I", new Zyw("EOS 750D", 100000, false) },
        { "Canon|EOSM50", new Zyw("EOS M50", 100000, false) },
        { "Canon|EOSKISSM", new Zyw("EOS M50", 100000, false) },
        { "Canon|EOSM50MARKII", new Zyw("EOS M50 Mark II", 100000, false) },
        { "Canon|EOSM50M2", new Zyw("EOS M50 Mark II", 100000, false) },
        { "Canon|EOSKISSM2", new Zyw("EOS M50 Mark II", 100000, false) },
        { "Canon|EOSM6MARKII", new Zyw("EOS M6 Mark II", 100000, false) },

                // Canon klasyki
        { "Canon|EOS30D", new Zyw("EOS 30D", 100000, true) },
        { "Canon|EOS500D", new Zyw("EOS 500D", 100000, false) },
        { "Canon|EOSREBELT1I", new Zyw("EOS 500D", 100000, false) },
        { "Canon|EOSKISSX3", new Zyw("EOS 500D", 100000, false) },
        { "Canon|EOS550D", new Zyw("EOS 550D", 100000, false) },
        { "Canon|EOSREBELT2I", new Zyw("EOS 550D", 100000, false) },
        { "Canon|EOSKISSX4", new Zyw("EOS 550D", 100000, false) },
        { "Canon|EOS600D", new Zyw("EOS 600D", 100000, false) },
        { "Canon|EOSREBELT3I", new Zyw("EOS 600D", 100000, false) },
        { "Canon|EOSKISSX5", new Zyw("EOS 600D", 100000, false) },
        { "Canon|EOS700D", new Zyw("EOS 700D", 100000, false) },
        { "Canon|EOSREBELT5I", new Zyw("EOS 700D", 100000, false) },
        { "Canon|EOSKISSX7I", new Zyw("EOS 700D", 100000, false) },
        { "Canon|EOS1100D", new Zyw("EOS 1100D", 100000, false) },
        { "Canon|EOSREBELT3", new Zyw("EOS 1100D", 100000, false) },
        { "Canon|EOSKISSX50", new Zyw("EOS 1100D", 100000, false) },

                // Fujifilm
        { "Fujifilm|XH2S", new Zyw("X-H2S", 500000, false) },
        { "Fujifilm|XH2", new Zyw("X-H2", 500000, false) },
        { "Fujifilm|XH1", new Zyw("X-H1", 300000, false) },
        { "Fujifilm|XT5", new Zyw("X-T5", 300000, false) },
        { "Fujifilm|XT4", new Zyw("X-T4", 300000, false) },
        { "Fujifilm|XT3", new Zyw("X-T3", 150000, false) },
        { "Fujifilm|XT2", new Zyw("X-T2", 150000, false) },
        { "Fujifilm|XT1", new Zyw("X-T1", 150000, false) },
        { "Fujifilm|XT50", new Zyw("X-T50", 150000, false) },
        { "Fujifilm|XT30II", new Zyw("X-T30 II", 100000, false) },
        { "Fujifilm|XT30", new Zyw("X-T30", 100000, false) },
        { "Fujifilm|XT20", new Zyw("X-T20", 100000, false) },
        { "Fujifilm|XS20", new Zyw("X-S20", 150000, false) },
        { "Fujifilm|XS10", new Zyw("X-S10", 150000, false) },
        { "Fujifilm|XPRO3", new Zyw("X-Pro3", 150000, false) },
        { "Fujifilm|XPRO2", new Zyw("X-Pro2", 150000, false) },
        { "Fujifilm|XE4", new Zyw("X-E4", 100000, false) },
        { "Fujifilm|XE3", new Zyw("X-E3", 100000, false) },
        { "Fujifilm|X100VI", new Zyw("X100VI", 100000, false) },
        { "Fujifilm|X100V", new Zyw("X100V", 100000, false) },
        { "Fujifilm|X100F", new Zyw("X100F", 100000, false) },
        { "Fujifilm|GFX100S", new Zyw("GFX100S", 150000, false) },
        { "Fujifilm|GFX50SII", new Zyw("GFX 50S II", 150000, false) },
        };
    }

    // Wpis tabeli: typowa liczba zdjęć modelu i czy to dane producenta (inaczej szacunek).
    internal class Zyw {
        public readonly int Ile;
        public readonly bool Producent;
        public Zyw(string model, int ile, bool producent) { Ile = ile; Producent = producent; }
    }
}
