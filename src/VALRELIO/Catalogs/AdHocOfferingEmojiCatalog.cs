/*
 * Holds a fixed catalogue of emoji with German keywords, grouped by theme, and a search over it.
 * The static Groups list is built once during type initialisation, and All flattens it in group
 * order. Filter narrows the catalogue by a query. Both the query and the catalogue text go through
 * Fold, so letter case, surrounding whitespace, umlauts and ß do not affect matching. Filter
 * returns the unchanged catalogue, whole groups, or groups rebuilt with only their matching
 * entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALRELIO.Catalogs;

public static class AdHocOfferingEmojiCatalog
{
    /// <summary>
    /// Immutable pair of an emoji and a space-separated keyword string. The keywords are searched
    /// as one folded substring, not split into words, so a two-word query matches only when those
    /// words sit next to each other in that order.
    /// </summary>
    public sealed class Entry
    {
        public Entry(string symbol, string keywords)
        {
            Symbol = symbol;
            Keywords = keywords;
        }

        public string Symbol { get; }
        public string Keywords { get; }
    }

    /// <summary>
    /// Named list of entries. Filter returns either the original instance from Groups or a new
    /// Group with the same name holding a subset of the items, so a group's Items need not be the
    /// full set.
    /// </summary>
    public sealed class Group
    {
        public Group(string name, IReadOnlyList<Entry> items)
        {
            Name = name;
            Items = items;
        }

        public string Name { get; }
        public IReadOnlyList<Entry> Items { get; }
    }

    /// <summary>
    /// This order is the search order: Filter walks groups and entries in this sequence and keeps
    /// it in its result. Items are plain arrays exposed as read-only lists.
    /// </summary>
    public static IReadOnlyList<Group> Groups { get; } = new[]
    {
        new Group("Sport & Bewegung", new[]
        {
            new Entry("⚽", "Fußball Ball Sport Schulhof"), new Entry("🏀", "Basketball Ball Sport"),
            new Entry("🏐", "Volleyball Ball Sport"), new Entry("🤾", "Handball Ball Sport"),
            new Entry("🎾", "Tennis Ball Sport"), new Entry("🏓", "Tischtennis Ping Pong Sport"),
            new Entry("🏸", "Badminton Federball Sport"), new Entry("🏑", "Hockey Schläger Sport"),
            new Entry("🥅", "Tor Torwart Sport"), new Entry("🥏", "Frisbee Wurfscheibe Schulhof Sport"),
            new Entry("⛳", "Minigolf Golf Sport"), new Entry("🤸", "Turnen Rad schlagen Gymnastik Sport Bewegung"),
            new Entry("🏊", "Schwimmen Wasser Schwimmbad Sport"), new Entry("🏃", "Laufen Rennen Joggen Sport Bewegung"),
            new Entry("🚴", "Fahrrad Radfahren Fahrradprüfung Sport"), new Entry("🚲", "Fahrrad Rad Fahrradprüfung Sport"), new Entry("🛹", "Skateboard Rollen Sport"),
            new Entry("🛼", "Rollschuh Inliner Skaten Sport"), new Entry("⛸️", "Schlittschuh Eislaufen Winter Sport"),
            new Entry("⛷️", "Ski Skifahren Wintersport Sport"), new Entry("🛷", "Schlitten Rodeln Winter Sport"),
            new Entry("🥋", "Judo Karate Kampfsport Selbstverteidigung"), new Entry("🥊", "Boxen Sport"),
            new Entry("🤺", "Fechten Sport"), new Entry("🏹", "Bogenschießen Pfeil Sport"),
            new Entry("🎳", "Kegeln Bowling Sport"), new Entry("🧗", "Klettern Wand Sport"),
            new Entry("🏇", "Reiten Pferd Reitunterricht Sport"), new Entry("🪢", "Seil Seilspringen Springseil Sport"), new Entry("🧘", "Yoga Entspannung Ruhe Bewegung"),
            new Entry("💃", "Tanzen Tanz Hip-Hop Bewegung"), new Entry("📣", "Cheerleading Anfeuern Megafon Sport"),
            new Entry("🥇", "Medaille Gold Sieger Wettkampf"), new Entry("🤹", "Jonglieren Zirkus Geschick")
        }),
        new Group("Spiele & Denken", new[]
        {
            new Entry("♟️", "Schach Denken Strategie Spiel"), new Entry("🎲", "Würfel Brettspiel Gesellschaftsspiel Spiel"),
            new Entry("🧩", "Puzzle Knobeln Denken Spiel"), new Entry("🎯", "Dart Zielen Treffer Spiel"),
            new Entry("🎮", "Computerspiel Konsole Gaming Spiel Medien"), new Entry("🃏", "Karten Kartenspiel Joker Spiel"), new Entry("🧸", "Teddy Kuscheltier Freispiel Kuschelecke Spielzeug Spielen"),
            new Entry("🪀", "Jojo Geschick Spielzeug Spiel"), new Entry("🕵️", "Detektiv Rätsel Spurensuche Krimi Escape"),
            new Entry("🧠", "Gehirn Denken Gedächtnis Knobeln"), new Entry("🎱", "Billard Kugel Spiel"), new Entry("🀄", "Mahjong Spiel Steine")
        }),
        new Group("Fantasie & Freispiel", new[]
        {
            new Entry("🎠", "Karussell Spielplatz Kirmes Freispiel"), new Entry("🪄", "Zauberstab Zauber Magie Hexe"),
            new Entry("🦸", "Superheld Held Verkleiden"), new Entry("🦄", "Einhorn Fantasie Märchen"),
            new Entry("🦕", "Dinosaurier Dino Urzeit"), new Entry("🏴‍☠️", "Pirat Piraten Abenteuer"),
            new Entry("👑", "Krone Prinzessin König Märchen"), new Entry("🗺️", "Schatzkarte Schatzsuche Karte Ausflug"),
            new Entry("🧭", "Kompass Orientierung Wandern"), new Entry("🪆", "Puppe Puppenstube Puppentheater Spielen")
        }),
        new Group("Kreatives & Basteln", new[]
        {
            new Entry("🎨", "Malen Farben Kunst Basteln kreativ Gestalten"), new Entry("🖌️", "Pinsel Malen Kunst"),
            new Entry("🖍️", "Wachsmalstift Malen Stifte Kreide"), new Entry("✂️", "Schere Schneiden Basteln"),
            new Entry("📿", "Perlen Kette Schmuck Basteln"), new Entry("🧶", "Wolle Stricken Häkeln Handarbeit"),
            new Entry("🧵", "Nähen Faden Handarbeit"), new Entry("🪡", "Nadel Nähen Sticken Handarbeit"),
            new Entry("👗", "Kleid Mode Nähen Verkleiden"), new Entry("🏺", "Töpfern Ton Keramik Kunst"),
            new Entry("🪵", "Holz Werken Sägen Werkraum"), new Entry("🪚", "Säge Werken Holz Werkraum"), new Entry("🗿", "Skulptur Stein Kunst"),
            new Entry("🖼️", "Bild Rahmen Kunst Ausstellung"), new Entry("📷", "Foto Kamera Fotografie"),
            new Entry("🎬", "Film Video Kino drehen"), new Entry("🎭", "Theater Schauspiel Bühne Masken Musical"),
            new Entry("🩰", "Ballett Tanzen Tanz"), new Entry("🏮", "Laterne Laternelaufen Sankt Martin Martinsumzug"), new Entry("📰", "Zeitung Schülerzeitung Presse"),
            new Entry("📻", "Radio Schulradio"), new Entry("🎙️", "Podcast Aufnahme Mikrofon Radio"),
            new Entry("🎀", "Schleife Geschenk Deko Basteln"), new Entry("🎈", "Luftballon Ballon Party"),
            new Entry("🎁", "Geschenk Paket Basteln")
        }),
        new Group("Musik & Hören", new[]
        {
            new Entry("🎵", "Musik Note Lied Singen"), new Entry("🎶", "Musik Noten Melodie"),
            new Entry("🎼", "Noten Notenblatt Musik"), new Entry("🎤", "Singen Mikrofon Chor Gesang Musical"),
            new Entry("🎧", "Kopfhörer Hören Hörspiel Musik"), new Entry("🎸", "Gitarre Ukulele Musik Instrument"),
            new Entry("🎹", "Klavier Keyboard Musik Instrument"), new Entry("🥁", "Trommel Schlagzeug Rhythmus Orff Musik Instrument"),
            new Entry("🎺", "Trompete Blasinstrument Musik"), new Entry("🎻", "Geige Violine Musik Instrument"),
            new Entry("🪈", "Flöte Blockflöte Musik Instrument"), new Entry("🎷", "Saxophon Musik Instrument"),
            new Entry("🪗", "Akkordeon Musik Instrument"), new Entry("🔔", "Glocke Klingel Orff Musik")
        }),
        new Group("Lesen, Lernen & Forschen", new[]
        {
            new Entry("📚", "Bücher Lesen Bibliothek Bücherei Leseclub Lernen"), new Entry("📖", "Buch Lesen Vorlesen Leseclub Geschichte"),
            new Entry("📓", "Heft Hausaufgaben Lernzeit Lernen"), new Entry("✏️", "Stift Schreiben Hausaufgaben Lernzeit Lernen"),
            new Entry("📝", "Schreiben Notiz Aufgabe Hausaufgaben Lernzeit"), new Entry("✍️", "Schreiben Schreibwerkstatt Schrift"), new Entry("✒️", "Feder Schönschrift Schreiben"),
            new Entry("🔤", "Buchstaben ABC Sprache Deutsch Rechtschreibung"), new Entry("🔢", "Zahlen Mathe Rechnen"),
            new Entry("🧮", "Rechnen Mathe Abakus Zahlen"), new Entry("📐", "Geometrie Mathe Dreieck Zeichnen"),
            new Entry("🗣️", "Sprechen Sprache Fremdsprache"), new Entry("🇬🇧", "Englisch England Sprache Fremdsprache"),
            new Entry("🇫🇷", "Französisch Frankreich Sprache Fremdsprache"), new Entry("🇪🇸", "Spanisch Spanien Sprache Fremdsprache"),
            new Entry("🇩🇪", "Deutsch Deutschland Sprache"), new Entry("🤟", "Gebärdensprache Gebärden Inklusion"), new Entry("🧚", "Fee Märchen Fantasie Geschichte"),
            new Entry("🏰", "Burg Schloss Ritter Märchen"), new Entry("🔬", "Mikroskop Forschen Experiment Labor"),
            new Entry("🧪", "Experiment Chemie Forschen Labor"), new Entry("💡", "Idee Forschen Glühbirne Experiment"),
            new Entry("🧲", "Magnet Experiment Forschen"), new Entry("🔭", "Teleskop Sterne Weltall Astronomie"),
            new Entry("💻", "Computer Laptop Programmieren Medien"), new Entry("🤖", "Roboter Technik Programmieren Robotik"),
            new Entry("🌍", "Erde Welt Erdkunde Geografie Länder"), new Entry("🏫", "Schule Gebäude Klassenzimmer"),
            new Entry("🧑‍🏫", "Lehrer Lehrerin Unterricht Lernen")
        }),
        new Group("Natur & Tiere", new[]
        {
            new Entry("🌳", "Baum Wald Waldtag Natur draußen"), new Entry("🌲", "Wald Tanne Nadelbaum Natur draußen"),
            new Entry("🌻", "Blume Sonnenblume Schulgarten Garten Natur"), new Entry("🌸", "Blüte Frühling Garten Blume Natur"),
            new Entry("🌱", "Pflanze Garten Säen wachsen Schulgarten Natur"), new Entry("🪴", "Pflanze Topf Garten Zimmerpflanze Schulgarten"),
            new Entry("🌿", "Kräuter Blatt Natur Garten"), new Entry("🍀", "Kleeblatt Glück Natur"),
            new Entry("🍄", "Pilz Wald Natur"), new Entry("🐛", "Raupe Insekt Natur"),
            new Entry("🦋", "Schmetterling Insekt Natur"), new Entry("🐞", "Marienkäfer Käfer Insekt Natur"), new Entry("🐝", "Biene Honig Imkerei Insekt Natur"),
            new Entry("🦔", "Igel Tier Wald"), new Entry("🐿️", "Eichhörnchen Wald Tier"),
            new Entry("🐇", "Hase Kaninchen Tier"), new Entry("🐸", "Frosch Teich Tier"),
            new Entry("🐦", "Vogel Tier Natur"), new Entry("🦉", "Eule Wald Tier"),
            new Entry("🐟", "Fisch Aquarium Tier Wasser"), new Entry("🐠", "Aquarium Fisch Wasser Tier"),
            new Entry("🐢", "Schildkröte Tier"), new Entry("🐴", "Pferd Tier"), new Entry("🐕", "Hund Schulhund Tier"),
            new Entry("🐄", "Kuh Bauernhof Hof Tier"), new Entry("🐔", "Huhn Hühner Bauernhof Tier"),
            new Entry("🌦️", "Wetter Regen Sonne Natur"), new Entry("🌈", "Regenbogen Wetter"),
            new Entry("⛺", "Zelt Zelten Abenteuer draußen"), new Entry("🥾", "Wandern Ausflug draußen Natur"),
            new Entry("🧺", "Picknick Korb Ausflug draußen"), new Entry("🚌", "Bus Ausflug Fahrt Klassenfahrt"), new Entry("🌾", "Ernte Getreide Erntedank Feld")
        }),
        new Group("Kochen & Essen", new[]
        {
            new Entry("🍪", "Keks Plätzchen Backen Essen"), new Entry("🧁", "Muffin Cupcake Backen Essen"),
            new Entry("🍰", "Kuchen Torte Backen Essen"), new Entry("🎂", "Geburtstag Torte Kuchen Feier"),
            new Entry("🥨", "Brezel Backen Essen"), new Entry("🍞", "Brot Backen Essen"),
            new Entry("🥐", "Frühstück Hörnchen Essen"), new Entry("🧇", "Waffel Waffeln Backen Essen"),
            new Entry("🥞", "Pfannkuchen Backen Essen"), new Entry("🍦", "Eis Sommer Essen"),
            new Entry("🍕", "Pizza Kochen Essen"), new Entry("🍝", "Nudeln Pasta Kochen Essen"),
            new Entry("🍲", "Suppe Eintopf Kochen Essen"), new Entry("🍳", "Kochen Braten Pfanne Küche"), new Entry("🧑‍🍳", "Koch Köchin Kochen Küche"),
            new Entry("🥗", "Salat gesund Ernährung Essen"), new Entry("🍎", "Apfel Obst gesund Essen"),
            new Entry("🥕", "Karotte Möhre Gemüse Essen Schulgarten"), new Entry("🥛", "Milch Kakao Trinken"),
            new Entry("🥤", "Smoothie Saft Becher Trinken"), new Entry("🍽️", "Teller Mittagessen Mensa Essen")
        }),
        new Group("Betreuung & Schulalltag", new[]
        {
            new Entry("😴", "Ruhezeit Mittagsruhe Schlafen Entspannung Pause"), new Entry("🤫", "Leise Stille Flüstern Ruhe"),
            new Entry("🛋️", "Sofa Kuschelecke Ruhe Ecke"), new Entry("🤗", "Umarmung Kuscheln Trost"),
            new Entry("🤝", "Freundschaft Streitschlichter Paten Helfen Hände"), new Entry("💬", "Gespräch Gesprächskreis Reden Klassenrat"),
            new Entry("⭐", "Stern Belohnung Lob"), new Entry("🏆", "Pokal Sieg Urkunde Wettkampf"),
            new Entry("🎒", "Ranzen Schulranzen Tasche Einschulung"), new Entry("🚦", "Ampel Verkehr Verkehrserziehung Schulweg Sicherheit"),
            new Entry("🧹", "Besen Aufräumen Putzen Dienst"), new Entry("🧼", "Seife Waschen Hände Hygiene"),
            new Entry("📋", "Liste Plan Aufgabe"), new Entry("🏠", "Haus Abholen Zuhause"), new Entry("👋", "Winken Begrüßung Abschied")
        }),
        new Group("Sonstiges", new[]
        {
            new Entry("🛠️", "Werken Werkzeug Bauen Handwerk"), new Entry("🧱", "Bausteine Lego Bauen Freispiel"),
            new Entry("🪁", "Drachen Drachensteigen Wind draußen"), new Entry("🎪", "Zirkus Zelt Vorstellung"),
            new Entry("🎉", "Party Fest Feier Konfetti"), new Entry("🚒", "Feuerwehr Auto Retten"),
            new Entry("🧯", "Feuerlöscher Sicherheit Feuerwehr"), new Entry("🩹", "Erste Hilfe Pflaster Sanitäter Sanitätsdienst"),
            new Entry("♻️", "Umwelt Recycling Nachhaltigkeit Müll"), new Entry("🚀", "Rakete Weltall Weltraum"),
            new Entry("🕯️", "Kerze Advent Weihnachten besinnlich"), new Entry("🎄", "Weihnachten Tannenbaum Advent"),
            new Entry("🎅", "Nikolaus Weihnachten"), new Entry("🎃", "Halloween Kürbis Herbst"), new Entry("🤡", "Clown Fasching Karneval"),
            new Entry("🐣", "Ostern Küken Frühling"), new Entry("🐰", "Hase Ostern Frühling"),
            new Entry("🥚", "Ei Ostern"), new Entry("☀️", "Sonne Sommer Ferien"), new Entry("❄️", "Schnee Winter Schneeflocke")
        })
    };

    /// <summary>
    /// Static property initialisers run in textual order, so this must stay below Groups; otherwise
    /// Groups would still be null here and SelectMany would throw. It is computed once, and Filter
    /// does not read it.
    /// </summary>
    public static IReadOnlyList<Entry> All { get; } = Groups.SelectMany(g => g.Items).ToList();

    /// <summary>
    /// Returns the matching groups in catalogue order and drops groups with no match, so the result
    /// can be an empty list. For example, "spo" has three characters and occurs in "sport &amp;
    /// bewegung", so that whole group is kept; in the other groups only entries whose folded
    /// keywords contain "spo" survive.
    /// </summary>
    public static IReadOnlyList<Group> Filter(string search)
    {
        // Null, empty or whitespace-only input folds to an empty string.
        string fold = Fold(search);
        // An empty query returns the same list object as Groups, not a copy.
        if (fold.Length == 0)
            return Groups;
        // Stays empty when nothing matches, so callers get an empty list rather than null.
        var outGroups = new List<Group>();
        foreach (Group g in Groups)
        {
            // Group names are matched only for queries of three or more folded characters. Without
            // that limit, a one-character query such as "&" would return in full every group whose
            // name contains "&". A name match adds the original group unfiltered and skips the
            // per-entry check.
            if (fold.Length >= 3 && Fold(g.Name).Contains(fold))
            {
                outGroups.Add(g);
                continue;
            }

            // Per-entry check, used when the name did not match or the query is shorter than three
            // characters.
            var list = new List<Entry>();
            foreach (Entry e in g.Items)
            {
                // Keywords match by substring, so "eis" finds "Eis Sommer Essen" and also
                // "Schlittschuh Eislaufen Winter Sport". The symbol must equal the whole folded
                // query, which lets a pasted emoji find its own entry. Fold runs again on every
                // keyword string on each call.
                if (Fold(e.Keywords).Contains(fold) || Fold(e.Symbol) == fold)
                    list.Add(e);
            }

            // A new Group with the original name carries only the matches; groups with none are
            // left out.
            if (list.Count > 0)
                outGroups.Add(new Group(g.Name, list));
        }

        return outGroups;
    }

    /// <summary>
    /// Normalises text for comparison: it trims, lowercases with the invariant culture, then maps
    /// ä, ö and ü to their base vowel and ß to "ss". Lowercasing comes first, so Ä, Ö and Ü are
    /// mapped as well. For example, "  Fußball " becomes "fussball" and "Müll" becomes "mull".
    /// Spellings with "ue" such as "muell" do not match, since only the single characters are
    /// replaced.
    /// </summary>
    private static string Fold(string value)
    {
        // Null and whitespace-only values give the empty string, which Filter treats as no query.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Trim().ToLowerInvariant()
            .Replace("ä", "a")
            .Replace("ö", "o")
            .Replace("ü", "u")
            .Replace("ß", "ss");
    }
}
