/*
 * Maps football attribute names to short scouting phrases for a player report, in German and
 * English, and falls back to generated text when no phrase exists. The lookup table is built once
 * as a static field, so every caller shares it. For, the only method, reads the table, picks the
 * language each time it is called, and swaps any missing phrase for text built from the attribute
 * name and its value. Lookups ignore case and accept both English and German attribute names,
 * because both spellings appear as keys with the same phrases. Callers get a fresh four-element
 * array, so the table itself is never handed out.
 */
using System;

using System.Collections.Generic;



namespace IxveVia

{

    /// <summary>
    /// Holds no instance state, only the shared phrase table and its lookup method. The table is
    /// filled by the static initializer before first use, so For can be called at any time without
    /// an explicit setup step. Any change to the phrases must keep the four-slot layout described
    /// on the table field, because For reads slots 0 to 3 by position and relies on each language
    /// array having exactly four elements. Adding an attribute only takes new entries here; no
    /// other code in this class needs to change for it to be found.
    /// </summary>
    internal static class ReportWords

    {

        /// <summary>
        /// Each value pairs a German and an English array of four phrases: slot 0 is the strength
        /// title, 1 its reason, 2 the weakness title, 3 its reason. Most attributes appear under an
        /// English key and one or more German keys with identical phrases, so either naming
        /// resolves to the same text. The comparer ignores case, so "Off The Ball" and "Off the
        /// Ball" count as one key. Because the initializer uses the indexer, the later entry simply
        /// overwrites the earlier one instead of throwing. Leadership has null weakness slots, so
        /// For builds both weakness strings from the fallback text.
        /// </summary>
        public static readonly Dictionary<string, (string[] De, string[] En)> ByName =

            new(StringComparer.OrdinalIgnoreCase)

            {

                ["Finishing"] = (new[] { "Eiskalt vor dem Tor", "verwandelt seine Chancen sicher", "Schwach im Abschluss", "lässt vor dem Tor viel liegen" }, new[] { "Ice-cold in front of goal", "takes his chances", "Weak finisher", "wastes a lot in front of goal" }),
                ["Abschluss"] = (new[] { "Eiskalt vor dem Tor", "verwandelt seine Chancen sicher", "Schwach im Abschluss", "lässt vor dem Tor viel liegen" }, new[] { "Ice-cold in front of goal", "takes his chances", "Weak finisher", "wastes a lot in front of goal" }),
                ["First Touch"] = (new[] { "Saubere Ballannahme", "der erste Kontakt sitzt", "Unsaubere Ballannahme", "der erste Kontakt springt oft weg" }, new[] { "Clean first touch", "his first touch is reliable", "Heavy first touch", "the ball often bounces off him" }),
                ["Ballannahme"] = (new[] { "Saubere Ballannahme", "der erste Kontakt sitzt", "Unsaubere Ballannahme", "der erste Kontakt springt oft weg" }, new[] { "Clean first touch", "his first touch is reliable", "Heavy first touch", "the ball often bounces off him" }),
                ["Technique"] = (new[] { "Feine Technik", "am Ball kaum aus der Ruhe zu bringen", "Technisch begrenzt", "am Ball eher einfach gestrickt" }, new[] { "Fine technique", "hard to unsettle on the ball", "Technically limited", "keeps it simple on the ball" }),
                ["Technik"] = (new[] { "Feine Technik", "am Ball kaum aus der Ruhe zu bringen", "Technisch begrenzt", "am Ball eher einfach gestrickt" }, new[] { "Fine technique", "hard to unsettle on the ball", "Technically limited", "keeps it simple on the ball" }),
                ["Dribbling"] = (new[] { "Starker Dribbler", "geht gern ins Eins-gegen-eins", "Kein Dribbler", "sucht selten das Eins-gegen-eins" }, new[] { "Strong dribbler", "likes to take on his man", "No dribbler", "rarely takes on his man" }),
                ["Flair"] = (new[] { "Kreativer Kopf", "findet die überraschende Lösung", "Wenig Ideen im Spiel", "sucht selten die überraschende Lösung" }, new[] { "Creative mind", "finds the surprising solution", "Few ideas on the ball", "rarely tries the unexpected" }),
                ["Kreativität"] = (new[] { "Kreativer Kopf", "findet die überraschende Lösung", "Wenig Ideen im Spiel", "sucht selten die überraschende Lösung" }, new[] { "Creative mind", "finds the surprising solution", "Few ideas on the ball", "rarely tries the unexpected" }),
                ["Vision"] = (new[] { "Hat den Überblick", "sieht Pässe, die andere nicht sehen", "Wenig Übersicht", "übersieht oft den freien Mann" }, new[] { "Sees the whole pitch", "sees passes others don't", "Limited vision", "often misses the free man" }),
                ["Übersicht"] = (new[] { "Hat den Überblick", "sieht Pässe, die andere nicht sehen", "Wenig Übersicht", "übersieht oft den freien Mann" }, new[] { "Sees the whole pitch", "sees passes others don't", "Limited vision", "often misses the free man" }),
                ["Passing"] = (new[] { "Sicherer Passgeber", "bringt den Ball an den Mann", "Ungenaue Pässe", "verliert im Aufbau oft den Ball" }, new[] { "Reliable passer", "finds his man", "Inaccurate passing", "often gives the ball away in the build-up" }),
                ["Passen"] = (new[] { "Sicherer Passgeber", "bringt den Ball an den Mann", "Ungenaue Pässe", "verliert im Aufbau oft den Ball" }, new[] { "Reliable passer", "finds his man", "Inaccurate passing", "often gives the ball away in the build-up" }),
                ["Passspiel"] = (new[] { "Sicherer Passgeber", "bringt den Ball an den Mann", "Ungenaue Pässe", "verliert im Aufbau oft den Ball" }, new[] { "Reliable passer", "finds his man", "Inaccurate passing", "often gives the ball away in the build-up" }),
                ["Off The Ball"] = (new[] { "Klug ohne Ball", "findet die freien Räume", "Bietet sich selten an", "steht oft im Schatten seines Gegenspielers" }, new[] { "Clever off the ball", "finds the free spaces", "Rarely offers himself", "often hides behind his marker" }),
                ["Off the Ball"] = (new[] { "Klug ohne Ball", "findet die freien Räume", "Bietet sich selten an", "steht oft im Schatten seines Gegenspielers" }, new[] { "Clever off the ball", "finds the free spaces", "Rarely offers himself", "often hides behind his marker" }),
                ["Spiel ohne Ball"] = (new[] { "Klug ohne Ball", "findet die freien Räume", "Bietet sich selten an", "steht oft im Schatten seines Gegenspielers" }, new[] { "Clever off the ball", "finds the free spaces", "Rarely offers himself", "often hides behind his marker" }),
                ["Acceleration"] = (new[] { "Explosiv auf den ersten Metern", "zieht blitzschnell an", "Langsam auf den ersten Metern", "braucht Anlauf, um auf Tempo zu kommen" }, new[] { "Explosive over the first yards", "accelerates in a flash", "Slow over the first yards", "needs a run-up to get going" }),
                ["Antritt"] = (new[] { "Explosiv auf den ersten Metern", "zieht blitzschnell an", "Langsam auf den ersten Metern", "braucht Anlauf, um auf Tempo zu kommen" }, new[] { "Explosive over the first yards", "accelerates in a flash", "Slow over the first yards", "needs a run-up to get going" }),
                ["Pace"] = (new[] { "Sehr schnell", "auf langen Wegen kaum einzuholen", "Fehlendes Tempo", "auf langen Wegen leicht einzuholen" }, new[] { "Very fast", "hard to catch over distance", "Lacks pace", "easy to catch over distance" }),
                ["Schnelligkeit"] = (new[] { "Sehr schnell", "auf langen Wegen kaum einzuholen", "Fehlendes Tempo", "auf langen Wegen leicht einzuholen" }, new[] { "Very fast", "hard to catch over distance", "Lacks pace", "easy to catch over distance" }),
                ["Agility"] = (new[] { "Wendig", "schnell in der Drehung", "Hüftsteif", "tut sich mit schnellen Richtungswechseln schwer" }, new[] { "Agile", "turns quickly", "Stiff", "struggles with quick changes of direction" }),
                ["Beweglichkeit"] = (new[] { "Wendig", "schnell in der Drehung", "Hüftsteif", "tut sich mit schnellen Richtungswechseln schwer" }, new[] { "Agile", "turns quickly", "Stiff", "struggles with quick changes of direction" }),
                ["Composure"] = (new[] { "Nervenstark", "bleibt in engen Momenten ruhig", "Nervös in engen Momenten", "wird unter Druck hektisch" }, new[] { "Composed", "stays calm in tight moments", "Nervous in tight moments", "gets hectic under pressure" }),
                ["Nervenstärke"] = (new[] { "Nervenstark", "bleibt in engen Momenten ruhig", "Nervös in engen Momenten", "wird unter Druck hektisch" }, new[] { "Composed", "stays calm in tight moments", "Nervous in tight moments", "gets hectic under pressure" }),
                ["Decisions"] = (new[] { "Trifft gute Entscheidungen", "weiß fast immer, was zu tun ist", "Falsche Entscheidungen", "wählt oft die schlechtere Lösung" }, new[] { "Makes good decisions", "nearly always knows what to do", "Poor decisions", "often picks the worse option" }),
                ["Entscheidungen"] = (new[] { "Trifft gute Entscheidungen", "weiß fast immer, was zu tun ist", "Falsche Entscheidungen", "wählt oft die schlechtere Lösung" }, new[] { "Makes good decisions", "nearly always knows what to do", "Poor decisions", "often picks the worse option" }),
                ["Heading"] = (new[] { "Stark in der Luft", "springt hoch und köpft gut", "Schwach in der Luft", "verliert viele Kopfballduelle" }, new[] { "Strong in the air", "jumps high and heads well", "Weak in the air", "loses many headers" }),
                ["Kopfball"] = (new[] { "Stark in der Luft", "springt hoch und köpft gut", "Schwach in der Luft", "verliert viele Kopfballduelle" }, new[] { "Strong in the air", "jumps high and heads well", "Weak in the air", "loses many headers" }),
                ["Kopfballspiel"] = (new[] { "Stark in der Luft", "springt hoch und köpft gut", "Schwach in der Luft", "verliert viele Kopfballduelle" }, new[] { "Strong in the air", "jumps high and heads well", "Weak in the air", "loses many headers" }),
                ["Jumping Reach"] = (new[] { "Sprunggewaltig", "steigt höher als die anderen", "Wenig Sprungkraft", "kommt bei hohen Bällen selten hoch" }, new[] { "Huge leap", "rises above the others", "Little spring", "rarely gets up for high balls" }),
                ["Sprungkraft"] = (new[] { "Sprunggewaltig", "steigt höher als die anderen", "Wenig Sprungkraft", "kommt bei hohen Bällen selten hoch" }, new[] { "Huge leap", "rises above the others", "Little spring", "rarely gets up for high balls" }),
                ["Strength"] = (new[] { "Robust", "schwer vom Ball zu trennen", "Körperlich schwach", "wird leicht abgedrängt" }, new[] { "Robust", "hard to knock off the ball", "Physically weak", "is easily pushed off the ball" }),
                ["Kraft"] = (new[] { "Robust", "schwer vom Ball zu trennen", "Körperlich schwach", "wird leicht abgedrängt" }, new[] { "Robust", "hard to knock off the ball", "Physically weak", "is easily pushed off the ball" }),
                ["Teamwork"] = (new[] { "Echter Teamspieler", "stellt sich in den Dienst der Mannschaft", "Eigensinnig", "spielt oft für sich" }, new[] { "True team player", "puts the team first", "Selfish", "often plays for himself" }),
                ["Work Rate"] = (new[] { "Unermüdlicher Arbeiter", "läuft für die Mannschaft", "Faul gegen den Ball", "arbeitet wenig nach hinten" }, new[] { "Tireless worker", "runs for the team", "Lazy without the ball", "does little defensive work" }),
                ["Laufbereitschaft"] = (new[] { "Unermüdlicher Arbeiter", "läuft für die Mannschaft", "Faul gegen den Ball", "arbeitet wenig nach hinten" }, new[] { "Tireless worker", "runs for the team", "Lazy without the ball", "does little defensive work" }),
                ["Stamina"] = (new[] { "Ausdauernd", "hält 90 Minuten das Tempo", "Wenig Ausdauer", "baut in der Schlussphase ab" }, new[] { "Great stamina", "keeps going for 90 minutes", "Low stamina", "fades late in games" }),
                ["Ausdauer"] = (new[] { "Ausdauernd", "hält 90 Minuten das Tempo", "Wenig Ausdauer", "baut in der Schlussphase ab" }, new[] { "Great stamina", "keeps going for 90 minutes", "Low stamina", "fades late in games" }),
                ["Tackling"] = (new[] { "Starker Zweikämpfer", "gewinnt viele Tacklings", "Schwach im Zweikampf", "verliert viele Tacklings" }, new[] { "Strong in the tackle", "wins many tackles", "Weak in the tackle", "loses many tackles" }),
                ["Zweikampf"] = (new[] { "Starker Zweikämpfer", "gewinnt viele Tacklings", "Schwach im Zweikampf", "verliert viele Tacklings" }, new[] { "Strong in the tackle", "wins many tackles", "Weak in the tackle", "loses many tackles" }),
                ["Marking"] = (new[] { "Klebt am Gegenspieler", "lässt seinem Mann keinen Raum", "Lässt den Gegner laufen", "verliert seinen Mann aus den Augen" }, new[] { "Sticks to his man", "gives his man no room", "Lets his man run", "loses track of his man" }),
                ["Manndeckung"] = (new[] { "Klebt am Gegenspieler", "lässt seinem Mann keinen Raum", "Lässt den Gegner laufen", "verliert seinen Mann aus den Augen" }, new[] { "Sticks to his man", "gives his man no room", "Lets his man run", "loses track of his man" }),
                ["Positioning"] = (new[] { "Steht immer richtig", "sein Stellungsspiel ist stark", "Schwaches Stellungsspiel", "steht oft falsch" }, new[] { "Always in position", "his positioning is strong", "Poor positioning", "is often out of position" }),
                ["Stellungsspiel"] = (new[] { "Steht immer richtig", "sein Stellungsspiel ist stark", "Schwaches Stellungsspiel", "steht oft falsch" }, new[] { "Always in position", "his positioning is strong", "Poor positioning", "is often out of position" }),
                ["Anticipation"] = (new[] { "Liest das Spiel", "ahnt, wohin der Ball kommt", "Reagiert spät", "sieht Situationen spät kommen" }, new[] { "Reads the game", "senses where the ball goes", "Reacts late", "sees danger late" }),
                ["Antizipation"] = (new[] { "Liest das Spiel", "ahnt, wohin der Ball kommt", "Reagiert spät", "sieht Situationen spät kommen" }, new[] { "Reads the game", "senses where the ball goes", "Reacts late", "sees danger late" }),
                ["Concentration"] = (new[] { "Konzentriert", "leistet sich kaum Aussetzer", "Unkonzentriert", "hat immer wieder Aussetzer" }, new[] { "Focused", "rarely switches off", "Loses focus", "switches off again and again" }),
                ["Konzentration"] = (new[] { "Konzentriert", "leistet sich kaum Aussetzer", "Unkonzentriert", "hat immer wieder Aussetzer" }, new[] { "Focused", "rarely switches off", "Loses focus", "switches off again and again" }),
                ["Bravery"] = (new[] { "Furchtlos", "wirft sich in jeden Ball", "Vorsichtig", "zieht in harten Duellen zurück" }, new[] { "Fearless", "throws himself into every challenge", "Cautious", "pulls out of hard challenges" }),
                ["Mut"] = (new[] { "Furchtlos", "wirft sich in jeden Ball", "Vorsichtig", "zieht in harten Duellen zurück" }, new[] { "Fearless", "throws himself into every challenge", "Cautious", "pulls out of hard challenges" }),
                ["Crossing"] = (new[] { "Gefährliche Flanken", "bringt die Bälle präzise in den Strafraum", "Schwache Flanken", "seine Flanken finden selten den Mann" }, new[] { "Dangerous crosses", "delivers precise balls into the box", "Poor crosses", "his crosses rarely find a man" }),
                ["Flanken"] = (new[] { "Gefährliche Flanken", "bringt die Bälle präzise in den Strafraum", "Schwache Flanken", "seine Flanken finden selten den Mann" }, new[] { "Dangerous crosses", "delivers precise balls into the box", "Poor crosses", "his crosses rarely find a man" }),
                ["Long Shots"] = (new[] { "Gefährlich aus der Distanz", "trifft auch von weit draußen", "Kein Distanzschütze", "aus der Ferne harmlos" }, new[] { "Dangerous from distance", "scores from far out too", "No long-range threat", "harmless from distance" }),
                ["Weitschüsse"] = (new[] { "Gefährlich aus der Distanz", "trifft auch von weit draußen", "Kein Distanzschütze", "aus der Ferne harmlos" }, new[] { "Dangerous from distance", "scores from far out too", "No long-range threat", "harmless from distance" }),
                ["Distanzschüsse"] = (new[] { "Gefährlich aus der Distanz", "trifft auch von weit draußen", "Kein Distanzschütze", "aus der Ferne harmlos" }, new[] { "Dangerous from distance", "scores from far out too", "No long-range threat", "harmless from distance" }),
                ["Determination"] = (new[] { "Unbändiger Wille", "gibt nie auf", "Wenig Biss", "lässt sich schnell hängen" }, new[] { "Iron will", "never gives up", "Lacks bite", "gives up quickly" }),
                ["Entschlossenheit"] = (new[] { "Unbändiger Wille", "gibt nie auf", "Wenig Biss", "lässt sich schnell hängen" }, new[] { "Iron will", "never gives up", "Lacks bite", "gives up quickly" }),
                ["Leadership"] = (new[] { "Geborener Anführer", "geht voran und reißt mit", null, null }, new[] { "Born leader", "leads by example", null, null }),
                ["Führungsqualitäten"] = (new[] { "Geborener Anführer", "geht voran und reißt mit", null, null }, new[] { "Born leader", "leads by example", null, null }),
                ["Reflexes"] = (new[] { "Starke Reflexe", "hält auch die Unhaltbaren", "Langsame Reflexe", "kommt bei Schüssen oft zu spät" }, new[] { "Sharp reflexes", "saves the unsaveable", "Slow reflexes", "is often too late for shots" }),
                ["Reflexe"] = (new[] { "Starke Reflexe", "hält auch die Unhaltbaren", "Langsame Reflexe", "kommt bei Schüssen oft zu spät" }, new[] { "Sharp reflexes", "saves the unsaveable", "Slow reflexes", "is often too late for shots" }),
                ["One On Ones"] = (new[] { "Stark im Eins gegen Eins", "gewinnt die direkten Duelle", "Schwach im Eins gegen Eins", "verliert viele direkte Duelle" }, new[] { "Strong one on one", "wins the one-on-ones", "Weak one on one", "loses many one-on-ones" }),
                ["One on Ones"] = (new[] { "Stark im Eins gegen Eins", "gewinnt die direkten Duelle", "Schwach im Eins gegen Eins", "verliert viele direkte Duelle" }, new[] { "Strong one on one", "wins the one-on-ones", "Weak one on one", "loses many one-on-ones" }),
                ["Eins gegen Eins"] = (new[] { "Stark im Eins gegen Eins", "gewinnt die direkten Duelle", "Schwach im Eins gegen Eins", "verliert viele direkte Duelle" }, new[] { "Strong one on one", "wins the one-on-ones", "Weak one on one", "loses many one-on-ones" }),
                ["Handling"] = (new[] { "Sichere Hände", "lässt kaum einen Ball fallen", "Unsichere Hände", "lässt Bälle prallen" }, new[] { "Safe hands", "hardly ever drops a ball", "Unsafe hands", "spills the ball" }),
                ["Ballsicherheit"] = (new[] { "Sichere Hände", "lässt kaum einen Ball fallen", "Unsichere Hände", "lässt Bälle prallen" }, new[] { "Safe hands", "hardly ever drops a ball", "Unsafe hands", "spills the ball" }),
                ["Aerial Reach"] = (new[] { "Beherrscht den Luftraum", "pflückt Flanken sicher herunter", "Unsicher bei Flanken", "kommt bei hohen Bällen schlecht heraus" }, new[] { "Commands his area", "plucks crosses out of the air", "Unsure with crosses", "comes for high balls badly" }),
                ["Strafraumbeherrschung"] = (new[] { "Beherrscht den Luftraum", "pflückt Flanken sicher herunter", "Unsicher bei Flanken", "kommt bei hohen Bällen schlecht heraus" }, new[] { "Commands his area", "plucks crosses out of the air", "Unsure with crosses", "comes for high balls badly" }),
                ["Luftduelle"] = (new[] { "Beherrscht den Luftraum", "pflückt Flanken sicher herunter", "Unsicher bei Flanken", "kommt bei hohen Bällen schlecht heraus" }, new[] { "Commands his area", "plucks crosses out of the air", "Unsure with crosses", "comes for high balls badly" }),
                ["Command Of Area"] = (new[] { "Lautstarker Organisator", "dirigiert seine Abwehr", "Stiller Torhüter", "redet wenig mit seiner Abwehr" }, new[] { "Vocal organiser", "directs his defence", "Quiet keeper", "talks little to his defence" }),
                ["Command of Area"] = (new[] { "Lautstarker Organisator", "dirigiert seine Abwehr", "Stiller Torhüter", "redet wenig mit seiner Abwehr" }, new[] { "Vocal organiser", "directs his defence", "Quiet keeper", "talks little to his defence" }),
                ["Strafraumkontrolle"] = (new[] { "Lautstarker Organisator", "dirigiert seine Abwehr", "Stiller Torhüter", "redet wenig mit seiner Abwehr" }, new[] { "Vocal organiser", "directs his defence", "Quiet keeper", "talks little to his defence" }),
                ["Kicking"] = (new[] { "Weiter Abschlag", "leitet Konter mit dem Fuß ein", "Schwacher Abschlag", "seine Abschläge landen oft beim Gegner" }, new[] { "Long kicking", "starts counters with his feet", "Weak kicking", "his kicks often find the opponent" }),
                ["Abschlag"] = (new[] { "Weiter Abschlag", "leitet Konter mit dem Fuß ein", "Schwacher Abschlag", "seine Abschläge landen oft beim Gegner" }, new[] { "Long kicking", "starts counters with his feet", "Weak kicking", "his kicks often find the opponent" }),
                ["Throwing"] = (new[] { "Präziser Abwurf", "startet Angriffe mit der Hand", "Ungenauer Abwurf", "seine Abwürfe kommen selten an" }, new[] { "Precise throwing", "starts attacks with his hands", "Inaccurate throwing", "his throws rarely arrive" }),
                ["Abwurf"] = (new[] { "Präziser Abwurf", "startet Angriffe mit der Hand", "Ungenauer Abwurf", "seine Abwürfe kommen selten an" }, new[] { "Precise throwing", "starts attacks with his hands", "Inaccurate throwing", "his throws rarely arrive" }),
            };

        /// <summary>The four words for an attribute in the plug-in's language: strength title and
        /// reason, weakness title and reason. A missing phrase becomes the attribute and its value.</summary>
        public static string[] For(string attr, int value)
        {
            // A null attribute is replaced by an empty string before the lookup, because
            // Dictionary.TryGetValue throws on a null key; no key here is empty, so that case
            // falls through to the default. An unknown name yields a new array of four nulls,
            // which sends every slot to the fallbacks on the following lines. The Plugin.German
            // flag is read on each call, so switching it changes the language of the next result
            // without rebuilding anything. Matching ignores case: "pace" finds the Pace entry. The
            // fallback text, however, keeps the attribute exactly as the caller passed it.
            var words = ByName.TryGetValue(attr ?? "", out var w) ? (Plugin.German ? w.De : w.En) : new string[4];
            // Builds the fallback reason from the caller's own attribute text and value, in the
            // same language as the chosen phrases. The value is inserted as given and is never
            // clamped to a range, so 25 or -3 appear unchanged. Worked example: attribute "Pace"
            // with value 7 gives "Pace: 7 of 20" in English and "Pace: 7 von 20" in German. A null
            // attribute interpolates as empty text, which gives ": 7 of 20". This string is built
            // on every call even when the found phrases fill all four slots and it is never used.
            var reason = Plugin.German ? $"{attr}: {value} von 20" : $"{attr}: {value} of 20";
            // Copies the four slots into a new array, so a caller that edits the result cannot
            // change the shared table. Each null slot is filled independently: titles fall back to
            // the bare attribute name, reasons to the value text. Example: "Leadership" with 18 in
            // English gives "Born leader", "leads by example", "Leadership", "Leadership: 18 of
            // 20". Example: an unknown "Corners" with 12 in German gives "Corners", "Corners: 12
            // von 20", "Corners", "Corners: 12 von 20". With a null attribute, both title slots
            // stay null, because the fallback for a title is the attribute itself.
            return new[] { words[0] ?? attr, words[1] ?? reason, words[2] ?? attr, words[3] ?? reason };
        }

    }

}
