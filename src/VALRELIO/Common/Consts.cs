/*
 * Holds the application's fixed settings (AI model names, window title, server address, database
 * file name, chart colours and mail-template placeholders) and a splash-screen message list.
 * StartupMessages keeps a private, read-only list of 100 entries and gives two ways to read it.
 * GetMessage looks up an index and falls back to the first entry. GetNextMessage takes an index
 * that the caller stores, returns that entry and hands back the following index. No state changes
 * between calls.
 */
using System;
using System.Collections.Generic;

namespace VALRELIO.Common
{
    /// <summary>
    /// Mixes const and static readonly fields. A const value is copied into every assembly that
    /// uses it when that assembly is compiled. A static readonly value is read from this class at
    /// run time.
    /// </summary>
    public static class Consts
    {
        /// <summary>
        /// Being const, a changed value reaches other assemblies only after they are recompiled
        /// too.
        /// </summary>
        public const string CLOUD_URL_SUFFIX = "cloud-host.example";

        // Ollama AI model configuration
        public const string DEFAULT_MODEL = "qwen3:4b-instruct";
        /// <summary>
        /// Both model names are const, so the same recompile rule applies to them as to the cloud
        /// suffix.
        /// </summary>
        public const string FALLBACK_MODEL = "llama3.2:3b";

        /// <summary>
        /// This and the following fields are static readonly, so an edited value takes effect in
        /// callers without recompiling them.
        /// </summary>
        public static readonly string APP_TITLE = "Ganztagsplaner 2.1";
        public static readonly string SERVER_BASE_URL = "https://planner-server.example";
        /// <summary>
        /// Holds only a file name with no folder part.
        /// </summary>
        public static readonly string DATABASE_FILENAME = "db.gtp";
        /// <summary>
        /// User-facing German text. It says that classes marked as absent are left out of the
        /// evaluation.
        /// </summary>
        public static readonly string ABSENT_HINT_MESSAGE = "Es sind Klassen als abwesend markiert. Diese werden in der Auswertung nicht berücksichtigt.";

        /// <summary>
        /// Colours use the #AARRGGBB form. The leading FF alpha makes each colour fully opaque.
        /// </summary>
        public static readonly string BAR_CHART_LIGHT_BLUE = "#FF25A0DA";
        public static readonly string BAR_CHART_DARK_BLUE = "#FF123456";
        public static readonly string BAR_CHART_ORANGE = "#FFFFA500";

        /// <summary>
        /// The pie blue and orange hold the same strings as the bar light blue and bar orange. They
        /// are separate fields, so changing one set leaves the other as it is.
        /// </summary>
        public static readonly string PIE_CHART_BLUE = "#FF25A0DA";
        public static readonly string PIE_CHART_ORANGE = "#FFFFA500";
        public static readonly string PIE_CHART_DARK_GREEN = "#FF8EC441";
        public static readonly string PIE_CHART_LIGHT_GREEN = "#FFD4DF32";

        // Placeholder constants for email templates
        public static readonly string PLACEHOLDER_FIRSTNAME = "[Vorname]";
        /// <summary>
        /// Placeholder tokens keep their square brackets. Each field is the whole literal token,
        /// brackets included.
        /// </summary>
        public static readonly string PLACEHOLDER_LASTNAME = "[Nachname]";
        public static readonly string PLACEHOLDER_SCHOOLCLASS = "[Klasse]";
    }

    /// <summary>
    /// Provides welcome messages for the application splash screen
    /// Messages are retrieved alternately from the list
    /// </summary>
    public static class StartupMessages
    {
        /// <summary>
        /// The list must never be empty. Both accessors index position 0 or take a remainder by
        /// Count, so an empty list would throw. Because the field is private and no member adds or
        /// removes items, Count stays at 100.
        /// </summary>
        private static readonly List<string> Messages = new List<string>
        {
            // Core Ganztagsplaner messages - Schulplanung und Organisation
            "Ein gut organisierter Tag beginnt mit guter Planung!",
            "Gemeinsam gestalten wir den besten Schultag für unsere Kinder.",
            "Heute wird ein großartiger Tag für Ihre Schule!",
            "Ihre Arbeit macht den Unterschied – jeden Tag aufs Neue.",
            "Struktur schafft Freiraum für das Wesentliche: Bildung.",
            "Mit Übersicht und Plan zum entspannten Schulalltag.",
            "Jeder gut geplante Tag ist ein Geschenk für Ihr Team.",
            "Sie schaffen Ordnung, damit Lernen gelingen kann.",
            "Gelassen planen, entspannt durchstarten!",
            "Ihre Organisation ist das Fundament für erfolgreiche Schultage.",

            // Zusammenarbeit und Teamwork
            "Gemeinsam erreichen wir mehr – Tag für Tag.",
            "Ihre Koordination bringt Menschen zusammen.",
            "Ein starkes Team braucht eine starke Organisation.",
            "Sie sind das Herzstück Ihrer Schulgemeinschaft.",
            "Zusammen schaffen wir eine Umgebung zum Wachsen.",
            "Ihre Planung ermöglicht echte Teamarbeit.",
            "Gut vernetzt ist halb gewonnen!",
            "Sie verbinden Menschen, Räume und Zeiten – meisterhaft!",
            "Koordination ist Teamarbeit in Bestform.",
            "Gemeinsam stark – dank Ihrer Planung!",

            // Bildung und Entwicklung
            "Bildung braucht Raum – Sie schaffen ihn.",
            "Ihre Organisation macht Bildungserfolge möglich.",
            "Lernen gedeiht in gut strukturierten Umgebungen.",
            "Sie legen den Grundstein für erfolgreiche Bildungswege.",
            "Jeder organisierte Moment ist Bildungszeit gewonnen.",
            "Ihre Planung öffnet Türen für Entwicklung.",
            "Struktur gibt Kindern Sicherheit zum Lernen.",
            "Sie gestalten Lernräume für die Zukunft.",
            "Bildung beginnt mit guter Organisation.",
            "Ihr Einsatz formt die Bildungslandschaft von morgen.",

            // Anerkennung und Wertschätzung
            "Was Sie tun, wird gesehen und geschätzt!",
            "Ihre Arbeit verdient höchste Anerkennung.",
            "Sie sind unverzichtbar für den Schulerfolg.",
            "Jeder Klick zählt – jede Planung wirkt!",
            "Ihre Kompetenz macht den Unterschied.",
            "Sie sind der ruhige Fels in der Brandung.",
            "Ohne Sie läuft nichts – mit Ihnen läuft alles!",
            "Ihr Engagement ist Gold wert.",
            "Sie sind die stillen Helden des Schulalltags.",
            "Ihre Professionalität beeindruckt jeden Tag!",

            // Effizienz und Professionalität
            "Effiziente Planung spart Zeit für das Wesentliche.",
            "Qualität entsteht durch sorgfältige Organisation.",
            "Mit System zum Erfolg – Ihr System funktioniert!",
            "Präzision in der Planung bedeutet Qualität im Alltag.",
            "Sie optimieren nicht nur Pläne, sondern Leben.",
            "Durchdacht geplant ist halb gelebt.",
            "Ihre Systematik ist Ihr Erfolgsrezept.",
            "Klare Strukturen schaffen klare Verhältnisse.",
            "Sie machen aus Chaos Ordnung – täglich!",
            "Exzellenz beginnt mit Ihrer Planung.",

            // Ruhe und Entspannung
            "Gute Organisation reduziert Stress für alle.",
            "Sie schaffen Entlastung, wo andere Druck spüren.",
            "Ihr Einsatz macht den Schulalltag leichter.",
            "Entspannte Planung für entspannte Menschen.",
            "Sie sorgen dafür, dass alle durchatmen können.",
            "Ihre Übersicht schafft Gelassenheit.",
            "Weniger Hektik, mehr Qualität – dank Ihnen!",
            "Sie sind die Ruhe im Sturm des Alltags.",
            "Ihre Organisation ist Wellness für das Kollegium.",
            "Stressfrei planen, stressfrei arbeiten!",

            // Zukunft und Innovation
            "Sie gestalten die Schule der Zukunft.",
            "Innovation beginnt mit kluger Planung.",
            "Ihre Ideen machen den Unterschied.",
            "Mutig voran – Sie zeigen den Weg!",
            "Digitale Planung für moderne Schulen.",
            "Sie bringen Ihre Schule ins 21. Jahrhundert.",
            "Fortschritt braucht Menschen wie Sie.",
            "Ihre Vision wird Realität – Schritt für Schritt.",
            "Sie machen Schule – im wahrsten Sinne!",
            "Zukunft gestalten durch smarte Organisation.",

            // Kinder und Betreuung
            "Für jedes Kind die beste Betreuung – dank Ihrer Planung.",
            "Sie schaffen Räume, in denen Kinder wachsen können.",
            "Ihr Einsatz kommt bei den Kindern an.",
            "Glückliche Kinder brauchen gute Organisation.",
            "Sie ermöglichen Kindern großartige Erlebnisse.",
            "Jeder Plan dient unseren Kindern – danke!",
            "Kinderlachen beginnt mit Ihrer Arbeit.",
            "Sie schaffen Strukturen für strahlende Kinderaugen.",
            "Ihre Organisation macht Kindertage besser.",
            "Für unsere Kinder nur das Beste – Sie machen es möglich!",

            // Motivation und Energie
            "Der frühe Vogel plant den perfekten Tag!",
            "Frisch ans Werk – heute wird großartig!",
            "Ein neuer Tag, neue Möglichkeiten, beste Organisation!",
            "Starten Sie durch – mit System und Schwung!",
            "Heute schreiben Sie Erfolgsgeschichte.",
            "Guten Morgen, Organisationstalent!",
            "Bereit für einen perfekt geplanten Tag?",
            "Ihre Energie macht den Tag zum Erfolg!",
            "Heute wird alles rund laufen – versprochen!",
            "Auf geht's – Sie rocken das heute!",

            // Humorvolle und wertschätzende Aussagen
            "Schulleitung bedeutet Verantwortung – Sie tragen sie mit Bravour!",
            "Sekretariate sind das Rückgrat jeder Schule – Sie sind spitze!",
            "Ganztagskoordination ist Kunst – Sie sind Künstler!",
            "Sie jonglieren mit Terminen wie ein Profi!",
            "Multitasking-Meister am Werk!",
            "Sie haben den Überblick – immer!",
            "Ihre Kompetenz beeindruckt täglich!",
            "Sie sind der Schlüssel zum reibungslosen Ablauf.",
            "Ohne Ihre Koordination wäre alles Chaos.",
            "Sie sind der Dirigent im Orchester des Schulalltags!"
        };

        /// <summary>
        /// Returns a message from the list based on the index
        /// If index is out of range, the first item is returned
        /// </summary>
        public static string GetMessage(int index)
        {
            // Accepts only 0 to Count-1. With 100 messages, both 100 and -3 fail this test.
            if (index >= 0 && index < Messages.Count)
                return Messages[index];
            // Out-of-range input does not wrap around. For example, index 105 returns the first
            // message, not the sixth.
            return Messages[0];
        }

        /// <summary>
        /// Returns the next message in alternating sequence
        /// Index is automatically incremented and wraps around
        /// </summary>
        public static string GetNextMessage(int currentIndex, out int newIndex)
        {
            // The caller passes the returned newIndex back in on the next call to step through the
            // list. For example, currentIndex 99 gives newIndex 0, so the sequence starts over
            // after the last message. currentIndex must not be negative: C# % keeps the sign of
            // the left operand, so -1 gives -1 here.
            newIndex = (currentIndex + 1) % Messages.Count;
            // Returns the message at the current index, not the next one. A first call with 0
            // returns message 0 and sets newIndex to 1. An index already past the end is reduced
            // first: 250 returns message 50 and sets newIndex to 51. A negative index would give a
            // negative position and make the list indexer throw.
            return Messages[currentIndex % Messages.Count];
        }

        /// <summary>
        /// Total number of available messages
        /// </summary>
        public static int Count => Messages.Count;
    }
}
