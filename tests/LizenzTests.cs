/*
 * Exercises the license rules that need no key: Base64url decoding, turning DER signatures into a
 * fixed 64-byte form, canonical JSON, the machine key, matching a key to a license, and the stored
 * license state. An in-memory ISchluesselSpeicher lets tests plant raw values behind LizenzAblage.
 */
using System;
using System.Collections.Generic;
using Talrolor.ERechnung.Lizenz;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    /// <summary>
    /// Die Lizenzregeln, die ohne Signaturprüfung laufen. Die ECDSA-Prüfung selbst braucht Windows CNG,
    /// das Mono nicht hat; ein Schlüssel wird nicht erzeugt.
    /// </summary>
    public class LizenzTests
    {
        /// <summary>
        /// Each read returns null when the name is missing or the stored object has another type,
        /// so a test can plant a broken value directly.
        /// </summary>
        sealed class Speicher : ISchluesselSpeicher
        {
            public readonly Dictionary<string, object> Werte = new Dictionary<string, object>();
            public string LiesText(string name) => Werte.TryGetValue(name, out var w) ? w as string : null;
            public string[] LiesListe(string name) => Werte.TryGetValue(name, out var w) ? w as string[] : null;
            public int? LiesZahl(string name) => Werte.TryGetValue(name, out var w) && w is int i ? i : (int?)null;
            public void SchreibeText(string name, string wert) => Werte[name] = wert;
            public void SchreibeListe(string name, string[] werte) => Werte[name] = werte;
            public void SchreibeZahl(string name, int wert) => Werte[name] = wert;
            public void Loesche(string name) => Werte.Remove(name);
        }

        /// <summary>
        /// '-_8' uses the URL alphabet: 62, 63 and 60 give the bits 111110 111111 111100, which are
        /// 0xfb, 0xff and four spare zero bits. 'A+Q' fails because '+' is plain Base64 only.
        /// </summary>
        [Theory]
        [InlineData("AQID", new byte[] { 1, 2, 3 })]
        [InlineData("-_8", new byte[] { 0xfb, 0xff })]
        [InlineData("AQIDB", null)]     // Länge 4n+1
        [InlineData("AQ==", null)]      // Auffüllzeichen gehören nicht zu Base64url
        [InlineData("A+Q", null)]
        public void Base64urlLiestNurGueltigeTexte(string text, byte[] erwartet)
        {
            Assert.Equal(erwartet, Base64url.Lies(text));
        }

        [Fact]
        public void DerWirdZuRUndS()
        {
            // r = 0x80 braucht eine führende Null, s = 0x01.
            var der = new byte[] { 0x30, 0x07, 0x02, 0x02, 0x00, 0x80, 0x02, 0x01, 0x01 };
            // The result is two 32-byte big-endian halves with each number right-aligned, so r
            // ends at index 31, s ends at index 63, and all bytes before them are zero.
            var rs = EcdsaSignatur.DerNachP1363(der);
            Assert.Equal(64, rs.Length);
            Assert.Equal(0x80, rs[31]);
            Assert.Equal(0x01, rs[63]);
            for (int i = 0; i < 31; i++) Assert.Equal(0, rs[i]);
        }

        /// <summary>
        /// Malformed input must give null, not an exception. A zero is allowed only before a byte
        /// with its high bit set, and 0x81 alone is negative. The outer length must cover exactly r
        /// and s: 0x08 announces eight bytes where six follow.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x30, 0x07, 0x02, 0x02, 0x00, 0x01, 0x02, 0x01, 0x01 })]        // überflüssige Null
        [InlineData(new byte[] { 0x30, 0x06, 0x02, 0x01, 0x81, 0x02, 0x01, 0x01 })]              // negativ
        [InlineData(new byte[] { 0x30, 0x07, 0x02, 0x01, 0x01, 0x02, 0x01, 0x01, 0x00 })]        // Rest nach s
        [InlineData(new byte[] { 0x30, 0x08, 0x02, 0x01, 0x01, 0x02, 0x01, 0x01 })]              // falsche Länge
        public void StrengeDerFormWirdVerlangt(byte[] der)
        {
            Assert.Null(EcdsaSignatur.DerNachP1363(der));
        }

        [Fact]
        public void KanonischesJsonSortiertUndLiestZurueck()
        {
            // Keys come out as a, b, typ regardless of insertion order, and the quote is escaped.
            // Reading back must give the same dictionary, 5 included as a long, and a repeated key
            // must raise FormatException.
            var daten = new Dictionary<string, object> { ["typ"] = "jahr", ["b"] = 5L, ["a"] = "x\"y" };
            string text = KanonischesJson.Schreibe(daten);
            Assert.Equal("{\"a\":\"x\\\"y\",\"b\":5,\"typ\":\"jahr\"}", text);
            Assert.Equal(daten, KanonischesJson.Lies(text));
            Assert.Throws<FormatException>(() => KanonischesJson.Lies("{\"a\":1,\"a\":2}"));
        }

        [Fact]
        public void RechnerbindungHaengtAnBeidenMerkmalen()
        {
            // Case and outer spaces must not matter. 'abc-' with '142' joins to the same text as
            // 'abc-1' with '42', yet must give a different key, so the two values are not simply
            // concatenated.
            string a = Rechnerschluessel.Berechne("ABC-1", " 42 ");
            Assert.Equal(a, Rechnerschluessel.Berechne("abc-1", "42"));
            Assert.NotEqual(a, Rechnerschluessel.Berechne("abc-", "142"));
        }

        [Fact]
        public void SchluesselPasstNurZurEigenenLizenz()
        {
            // Only the full four-group key whose last group is 'mnop' matches. A changed last
            // letter fails, and so does a three-group key ending in 'mnop'.
            var lizenz = new Jahreslizenz("t", "{}", new Dictionary<string, object>(), "r",
                new DateTime(2026, 1, 1), "mnop", new DateTime(2026, 12, 31));
            Assert.True(Lizenzstand.PasstZu("abcd-efgh-ijkl-mnop", lizenz));
            Assert.False(Lizenzstand.PasstZu("abcd-efgh-ijkl-mnoq", lizenz));
            Assert.False(Lizenzstand.PasstZu("efgh-ijkl-mnop", lizenz));
        }

        [Fact]
        public void AblageHaeltZeitZaehlerUndSchluessel()
        {
            var speicher = new Speicher();
            var ablage = new LizenzAblage(speicher);
            // The time is stored as UTC text ending in Z and read back with kind Utc. Text that
            // does not parse reads as null, and a negative repair count reads as 0.
            ablage.ZuletztGesehen = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            Assert.Equal("2026-03-04T05:06:07Z", speicher.LiesText(LizenzAblage.NameZuletztGesehen));
            Assert.Equal(DateTimeKind.Utc, ablage.ZuletztGesehen.Value.Kind);
            speicher.SchreibeText(LizenzAblage.NameZuletztGesehen, "gestern");
            Assert.Null(ablage.ZuletztGesehen);

            speicher.SchreibeZahl(LizenzAblage.NameReparaturenGenutzt, -3);
            Assert.Equal(0, ablage.ReparaturenGenutzt);

            // The key is stored in another form but reads back unchanged. Assigning an empty list
            // removes the entry instead of storing it.
            ablage.Schluessel = "ABCD-EFGH-IJKL-MNOP";
            Assert.NotEqual("ABCD-EFGH-IJKL-MNOP", speicher.LiesText(LizenzAblage.NameSchluessel));
            Assert.Equal("ABCD-EFGH-IJKL-MNOP", ablage.Schluessel);

            ablage.Bestaetigungen = new string[0];
            Assert.False(speicher.Werte.ContainsKey(LizenzAblage.NameBestaetigungen));
        }

        [Fact]
        public void OhneEingebettetenSchluesselBleibtDieLizenzZu()
        {
            Assert.Null(Pruefschluessel.Eingebettet());
            Assert.Null(Lizenzstand.FuerDiesenRechner());
        }
    }
}
