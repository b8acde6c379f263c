/*
 * Builds a case-insensitive table, once, in the static constructor. It maps attribute names to a
 * pair of short explanations, one German and one English, and answers lookups from it. Each entry
 * is registered under its English name and under every German alias listed after it, and all of
 * these keys point to the same pair. Of trims a name, looks it up and hands both texts to Loc.T.
 * Tip builds a tooltip string from a name, an optional value and that explanation. Blank or
 * unknown names give an empty explanation rather than an error.
 */
using System;
using System.Collections.Generic;

namespace IxveVia;

/// <summary>
/// Kurzerklärungen zu den FM-Attributnamen, deutsch und englisch, aus einer
/// eingebetteten Tabelle.
/// </summary>
static class AttributeInfo
{
    // Attributname (englisch sowie deutsche Varianten) → (Text deutsch, Text englisch).
    static readonly Dictionary<string, (string Text, string TextEn)> Text =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registers one entry under the English name and under each German alias in the pipe-separated
    /// list. The indexer assigns rather than adds, so a later call with the same key replaces the
    /// earlier pair instead of throwing.
    /// </summary>
    static void Add(string en, string de, string textDe, string textEn)
    {
        // Keys are stored exactly as given and are not trimmed. Of trims only the query, so a key
        // with surrounding spaces could never be found.
        Text[en] = (textDe, textEn);
        // RemoveEmptyEntries makes an empty alias string register nothing, which is how
        // English-only names such as Free Kicks are added. Aliases equal to the English name, such
        // as Dribbling or Tackling, just rewrite the same key with the same pair.
        foreach (var alt in de.Split('|', StringSplitOptions.RemoveEmptyEntries))
            Text[alt] = (textDe, textEn);
    }

    /// <summary>
    /// Runs once, before the first use of Of or Tip, so the table is complete before any lookup.
    /// The calls are grouped as technical, mental, physical and goalkeeping attributes.
    /// </summary>
    static AttributeInfo()
    {
        // The arguments are the English key, the pipe-separated German aliases, the German text,
        // then the English text.
        Add("Corners", "Ecken",
            "Wie gut er Eckbälle tritt.", "How well he takes corner kicks.");
        Add("Crossing", "Flanken",
            "Genauigkeit seiner Flanken aus dem Spiel heraus.", "How accurate his crosses from open play are.");
        Add("Dribbling", "Dribbling",
            "Wie gut er mit dem Ball am Fuß an Gegnern vorbeikommt.", "How well he gets past opponents with the ball at his feet.");
        Add("Finishing", "Abschluss",
            "Wie sicher er Torchancen verwertet.", "How reliably he converts chances.");
        Add("First Touch", "Ballannahme|Ballkontrolle",
            "Wie sauber er den Ball annimmt und sofort weiterspielbar macht.", "How cleanly he controls the ball when receiving it.");
        Add("Free Kick Taking", "Freistöße|Freistoß",
            "Wie gut er direkte und indirekte Freistöße tritt.", "How well he takes direct and indirect free kicks.");
        // An alternative English name that shares the free kick texts. Its alias list is empty, so
        // only this key is added.
        Add("Free Kicks", "",
            "Wie gut er direkte und indirekte Freistöße tritt.", "How well he takes direct and indirect free kicks.");
        Add("Heading", "Kopfball|Kopfballspiel",
            "Wie genau und kräftig er köpft – im Angriff wie in der Abwehr.", "How accurately and powerfully he heads the ball, in attack and defence.");
        Add("Long Shots", "Distanzschüsse|Fernschüsse",
            "Wie gefährlich seine Schüsse von außerhalb des Strafraums sind.", "How dangerous his shots from outside the box are.");
        Add("Long Throws", "Weite Einwürfe|Einwürfe",
            "Wie weit und genau er Einwürfe in den Strafraum wirft.", "How far and accurately he throws the ball into the box.");
        Add("Marking", "Manndeckung|Deckung",
            "Wie eng und aufmerksam er seinen Gegenspieler deckt.", "How closely and alertly he marks his opponent.");
        Add("Passing", "Passen|Passspiel",
            "Genauigkeit und Auswahl seiner Pässe.", "How accurate his passing is.");
        Add("Penalty Taking", "Elfmeter|Strafstöße",
            "Wie sicher er Elfmeter verwandelt.", "How reliably he scores penalties.");
        Add("Tackling", "Zweikampf|Tackling",
            "Wie gut er dem Gegner sauber den Ball abnimmt.", "How well he wins the ball cleanly in a tackle.");
        Add("Technique", "Technik",
            "Seine Ballbehandlung: wie schwierige Aktionen (Volley, Lupfer, Annahme) gelingen.", "His touch with the ball: how well he pulls off difficult actions.");

        // Mental attributes start here. Flair and Teamwork repeat their English name as an alias,
        // which only rewrites the same key.
        Add("Aggression", "Aggressivität",
            "Wie sehr er Zweikämpfe sucht und dazwischengeht (zu viel kann Karten bringen).", "How much he seeks physical duels (too much can mean cards).");
        Add("Anticipation", "Antizipation|Vorahnung",
            "Wie früh er ahnt, was im Spiel als Nächstes passiert.", "How well he reads what will happen next.");
        Add("Bravery", "Mut",
            "Wie entschlossen er in gefährliche Zweikämpfe und Kopfballduelle geht.", "How willing he is to put his body on the line.");
        Add("Composure", "Nervenstärke|Ruhe",
            "Wie ruhig er unter Druck bleibt, mit und ohne Ball.", "How calm he stays under pressure.");
        Add("Concentration", "Konzentration",
            "Wie lange er über das ganze Spiel hinweg aufmerksam bleibt.", "How well he stays focused for the whole match.");
        Add("Decisions", "Entscheidungen",
            "Wie oft er die richtige Entscheidung trifft.", "How often he makes the right choice.");
        Add("Determination", "Entschlossenheit|Ehrgeiz",
            "Sein Wille, Erfolg zu haben – auch nach Rückschlägen.", "His will to succeed, also after setbacks.");
        Add("Flair", "Flair|Kreativität",
            "Neigung zum Unerwarteten: Tricks, ungewöhnliche Pässe und Schüsse.", "His tendency to try the unexpected.");
        Add("Leadership", "Führungsqualitäten|Führung",
            "Wie sehr er Mitspieler auf dem Platz mitreißt und lenkt.", "How much he inspires and directs team-mates.");
        Add("Off The Ball", "Ohne Ball|Spiel ohne Ball",
            "Wie klug er sich ohne Ball bewegt und in Räume läuft.", "How cleverly he moves into space without the ball.");
        Add("Positioning", "Stellungsspiel",
            "Wie gut er in der Abwehr richtig steht und Räume schließt.", "How well he takes up good defensive positions.");
        Add("Teamwork", "Teamwork|Teamgeist",
            "Wie sehr er sich an die Vorgaben hält und für die Mannschaft spielt.", "How well he follows instructions and plays for the team.");
        Add("Vision", "Übersicht|Spielübersicht",
            "Wie gut er Möglichkeiten sieht, die andere übersehen.", "How well he spots opportunities others miss.");
        Add("Work Rate", "Laufbereitschaft|Einsatz",
            "Wie viel er läuft und arbeitet, auch ohne Ball.", "How hard he works and how much he runs.");
        // Physical attributes start here. Balance repeats its English name as an alias.
        Add("Acceleration", "Antritt|Beschleunigung",
            "Wie schnell er aus dem Stand auf Höchsttempo kommt.", "How quickly he reaches top speed.");
        Add("Agility", "Beweglichkeit|Wendigkeit",
            "Wie schnell er Richtung wechselt und sich dreht.", "How quickly he changes direction and turns.");
        Add("Balance", "Balance|Gleichgewicht",
            "Wie gut er bei Körperkontakt auf den Beinen bleibt.", "How well he stays on his feet under contact.");
        Add("Jumping Reach", "Sprungkraft|Sprunghöhe",
            "Wie hoch er bei Kopfbällen und Luftduellen kommt.", "How high he gets in aerial duels.");
        Add("Natural Fitness", "Natürliche Fitness|Grundfitness",
            "Wie schnell er sich erholt und wie lange er körperlich fit bleibt (auch im Alter).", "How quickly he recovers and how long he stays fit, also with age.");
        Add("Pace", "Schnelligkeit|Tempo",
            "Seine Höchstgeschwindigkeit.", "His top speed.");
        Add("Stamina", "Ausdauer",
            "Wie lange er ohne Leistungsabfall spielen kann.", "How long he can play at full effort.");
        Add("Strength", "Kraft|Stärke",
            "Wie gut er sich körperlich gegen Gegner durchsetzt.", "How well he holds his own physically.");

        // Goalkeeping attributes start here. Aerial Reach is a separate key from the outfield
        // Jumping Reach.
        Add("Aerial Reach", "Strafraumhöhe|Reichweite in der Luft|Luftraum",
            "Wie hoch er bei hohen Bällen hinkommt.", "How high he can reach for high balls.");
        Add("Command Of Area", "Strafraumbeherrschung",
            "Wie entschlossen er hohe Bälle im Strafraum an sich zieht.", "How confidently he takes charge of high balls in his box.");
        Add("Communication", "Kommunikation",
            "Wie gut er seine Abwehr dirigiert.", "How well he organises his defence.");
        Add("Eccentricity", "Exzentrik|Exzentrizität",
            "Neigung zu ungewöhnlichen, riskanten Aktionen (Dribblings, weites Herauslaufen).", "His tendency to do unusual, risky things.");
        Add("Handling", "Fangsicherheit|Ballsicherheit",
            "Wie sicher er Bälle festhält, statt sie abprallen zu lassen.", "How securely he holds on to the ball.");
        Add("Kicking", "Abschlag|Abstoß",
            "Weite und Genauigkeit seiner Abschläge.", "How far and accurately he kicks the ball.");
        Add("One On Ones", "Eins gegen eins|1-gegen-1",
            "Wie gut er allein vor ihm auftauchende Stürmer stoppt.", "How well he deals with a striker one on one.");
        Add("Reflexes", "Reflexe",
            "Wie schnell er auf Schüsse reagiert.", "How quickly he reacts to shots.");
        // Both the name with the (Tendency) suffix and the bare name on the next call lead to the
        // same texts. The bare German Herauslaufen is registered here as an alias.
        Add("Rushing Out (Tendency)", "Herauslaufen (Neigung)|Herauslaufen",
            "Wie oft er herauskommt, um Steilpässe abzufangen (Neigung, nicht Können).", "How often he rushes out to meet through balls (a tendency, not a skill).");
        Add("Rushing Out", "",
            "Wie oft er herauskommt, um Steilpässe abzufangen (Neigung, nicht Können).", "How often he rushes out to meet through balls (a tendency, not a skill).");
        Add("Punching (Tendency)", "Fausten (Neigung)|Fausten|Faustabwehr",
            "Wie oft er Bälle wegfaustet statt sie zu fangen (Neigung, nicht Können).", "How often he punches the ball instead of catching it (a tendency, not a skill).");
        Add("Punching", "",
            "Wie oft er Bälle wegfaustet statt sie zu fangen (Neigung, nicht Können).", "How often he punches the ball instead of catching it (a tendency, not a skill).");
        Add("Throwing", "Abwurf|Werfen",
            "Weite und Genauigkeit seiner Abwürfe.", "How far and accurately he throws the ball.");
    }

    /// <summary>
    /// Kurzerklärung für einen FM-Attributnamen in der eingestellten Sprache
    /// (Loc.T); leer, wenn der Name unbekannt ist.
    /// </summary>
    public static string Of(string name)
    {
        // Null, empty or whitespace-only names return the empty string before the lookup, so the
        // dictionary never receives a null key.
        if (string.IsNullOrWhiteSpace(name)) return "";
        // Trimming lets a padded label such as " Pace " match. The comparer ignores case, so
        // "pace" finds the same entry.
        if (!Text.TryGetValue(name.Trim(), out var info)) return "";
        // Both texts go to Loc.T with the German one first, and the caller gets whatever it
        // returns.
        return Loc.T(info.Text, info.TextEn);
    }

    /// <summary>
    /// Example: Tip("Pace", "15") gives "Pace: 15" followed by a newline and the explanation for
    /// Pace. Tip("Pace", "") starts with just "Pace". An unknown name yields only the first part,
    /// with no trailing newline. The displayed name stays untrimmed, even though Of trims it for
    /// the lookup.
    /// </summary>
    public static string Tip(string name, string value) =>
        $"{(value.Length > 0 ? $"{name}: {value}" : name)}"
        + $"{ (Of(name) is { Length: > 0 } info ? "\n" + info : "")}";
}
