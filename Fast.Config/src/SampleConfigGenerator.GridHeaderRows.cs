/*
 * Supplies the fixed English/Dutch vocabulary of grid header captions for SampleConfigGenerator,
 * along with a list of theme names and the lookup tables for extra caption languages.
 * GridHeaderRows passes every caption through a local helper. The helper derives a key from the
 * English short caption with Caption.GridKey, skips empty keys and keys already registered, and
 * appends a seven-field row. The result is an array in call order. Because the first registration
 * of a key wins, the order of the calls decides which titles a key keeps. Extra and ExtraShorts
 * are built once, when the class's static fields are initialised, by their builder methods.
 */
using System.Text.Json;
using System.Xml.Linq;
using ClosedXML.Excel;

namespace Fast.Config;

public static partial class SampleConfigGenerator
{
    // ── Delivered grid header captions ───────────────────────────────────────

    /// <summary>
    /// Canonical grid header vocabulary. Each row pairs the English and Dutch
    /// short caption with its English and Dutch title, keyed by
    /// <c>Caption.GridKey</c> of the English short; captions without a key, and
    /// repeated keys, are skipped.
    /// </summary>
    private static (string Key, string EnTitle, string NlTitle,
                    string EnShort, string NlShort,
                    string EnTip, string NlTip)[] GridHeaderRows()
    {
        // The capacity of 400 is only a starting size, and the list grows past it if more rows
        // survive the duplicate check. The element tuple has no field names. ToArray's result
        // converts to the named return type by position alone, so the Add inside A must keep the
        // order Key, EnTitle, NlTitle, EnShort, NlShort, EnTip, NlTip. Swapping two of the strings
        // would still compile and would silently mislabel the fields.
        var list = new List<(string, string, string, string, string, string, string)>(400);
        // Holds every key accepted so far during this call. The comparison is ordinal, so keys
        // that differ only in letter case or in culture-sensitive form count as distinct. Any
        // folding of such differences has to happen inside Caption.GridKey.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The argument order is (enShort, nlShort, enTitle, nlTitle), which differs from the tuple
        // order. For example, A("Dil", "Verd", "Dilution", "Verdunning") adds (GridKey("Dil"),
        // "Dilution", "Verdunning", "Dil", "Verd", "Dilution", "Verdunning"). The title pair is
        // written twice, so EnTip and NlTip always equal EnTitle and NlTitle for
        // rows built here.
        void A(string enShort, string nlShort, string enTitle, string nlTitle)
        {
            // Only the English short caption decides identity; the Dutch short and both titles
            // play no part. If GridKey maps two calls to one key, the calls collide even when
            // their titles differ. If two calls share a title under different keys, both become
            // rows.
            var key = Caption.GridKey(enShort);
            // HashSet.Add returns false for a key that is already present, so the first call wins
            // and later calls with that key are dropped without notice. Moving a call earlier can
            // therefore change which titles a key carries. A null or empty key is rejected before
            // Add runs, so it never enters seen and never blocks a later caption.
            if (string.IsNullOrEmpty(key) || !seen.Add(key)) return;
            // Rows are appended in call order, and the returned array keeps that order, so the
            // sequence of A calls below is also the order of the output.
            list.Add((key, enTitle, nlTitle, enShort, nlShort, enTitle, nlTitle));
        }

        // ═══ Shared leading captions (15) — identical across all three pipelines;
        //     extracted once so the per-grid sequences can follow CSV row order ═══
        A("Sample", "Sample", "Sample", "Sample");
        // The English and Dutch shorts are identical here while the two titles differ. Each of the
        // four arguments is stored on its own, so identical shorts need no special handling.
        A("SmpKey", "SmpKey", "Sample key", "Samplekey");
        A("Type", "Type", "Type", "Type");
        A("Dose", "Dosis", "Dose", "Dosis");
        A("Comment", "Opm.", "Comment", "Opmerking");
        A("Acquired", "Verkr.", "Acquired", "Verkregen");
        // This row and the later "Dilution" row both carry the English title Dilution. They stay
        // separate rows only as long as GridKey gives "Dil" and "Dilution" different keys.
        A("Dil", "Verd", "Dilution", "Verdunning");
        A("Dil exp", "Verd exp", "Dilution exponent", "Verdunningsexponent");
        A("Pos", "Pos", "Position", "Positie");
        A("AcqKey", "AcqKey", "Acquisition key", "Acquisitiesleutel");
        A("Acq mth", "Acq mth", "Acquisition method", "Acquisitiemethode");
        A("Instr", "Instr", "Instrument", "Instrument");
        A("Serial", "Serie", "Serial number", "Serienummer");
        A("Method", "Methode", "Method", "Methode");
        A("Path", "Pad", "Path", "Pad");

        // ── Sample-grid sequence: grid-specific block (ResultsGridOptionsDialog
        //    Armed → Comment4), then the shared sample-metadata block ──
        A("Provider", "Aanbied.", "Provider", "Aanbieder");
        // The sample-grid block continues after the shared block. These shorts must not produce a
        // key already taken by the shared captions, or the row here is the one that gets dropped.
        A("File", "Bestand", "File", "Bestand");
        A("Folder", "Map", "Folder", "Map");
        A("Error", "Fout", "Error", "Fout");

        // ── Results-grid sequence: analyte result block, then ion/method columns ──
        A("Analyte", "Analyt", "Analyte", "Analyt");
        A("A cmt", "A opm", "Analyte comment", "Analytopmerking");
        A("Groups", "Groepen", "Groups", "Groepen");
        A("Quant", "Quant", "Quantifier", "Quantifier");
        A("Signal", "Signaal", "Signal", "Signaal");
        A("ISTD", "ISTD", "Internal standard", "Interne standaard");
        // The key comes from "LimitGroup" even though every other argument reads Matrix. Lookups
        // by English short therefore use LimitGroup, while the Dutch short and both titles show
        // Matrix.
        A("LimitGroup", "Matrix", "Matrix", "Matrix");
        A("Amount", "Hoeveel", "Amount", "Hoeveelheid");
        A("Bkt", "Bkt", "Bracket", "Bracket");
        A("Operator", "Operator", "Operator", "Operator");
        A("Status", "Status", "Status", "Status");
        A("In batch", "In batch", "In batch", "In batch");
        A("Summary", "Samenv.", "Summary", "Samenvatting");

        // ═══ Results-grid sequence ═══

        // ── Rejection / review radios, key rules, and overall verdict ──
        A("Peak sel", "Piek sel", "Peak selected", "Piek geselecteerd");
        A("Peak rej", "Piek afk", "Peak rejected", "Piek afgekeurd");
        A("Peak src", "Piek bron", "Peak source", "Piekbron");
        A("Result sel", "Res sel", "Result selected", "Resultaat geselecteerd");
        A("Result rej", "Res afk", "Result rejected", "Resultaat afgekeurd");
        A("Result src", "Res bron", "Result source", "Resultaatbron");
        A("Key sel", "Key sel", "Key selected", "Key geselecteerd");
        A("Key rej", "Key afk", "Key rejected", "Key afgekeurd");
        A("Key src", "Key bron", "Key source", "Keybron");
        A("Sample rej", "Smp afk", "Sample rejected", "Sample afgekeurd");
        A("Result app", "Res goed", "Result approved", "Resultaat goedgekeurd");
        A("Sample app", "Smp goed", "Sample approved", "Sample goedgekeurd");
        A("Result inj", "Res inj", "Result reinject", "Resultaat herinjecteren");
        A("Sample inj", "Smp inj", "Sample reinject", "Sample herinjecteren");
        A("R reason", "R reden", "Result reject reason", "Resultaat afkeurreden");
        A("S reason", "S reden", "Sample reject reason", "Sample afkeurreden");
        A("Inj rsn", "Inj rdn", "Sample reinject reason", "Sample herinjectiereden");
        A("Q val", "Q wrd", "Q value", "Q-waarde");
        A("ID pass", "ID ok", "Identity check", "Identiteitscontrole");
        A("Overlay", "Overlay", "Chromatogram overlay", "Chromatogram-overlay");
        A("Licensed", "Licentie", "Serial licensed", "Serie gelicentieerd");
        A("Approved", "Goedgek.", "Approved", "Goedgekeurd");
        A("R inj dil", "R inj verd", "Result reinject dilution", "Resultaat herinjectie-verdunning");
        A("S inj dil", "S inj verd", "Sample reinject dilution", "Sample herinjectie-verdunning");
        A("Man int", "Hand int", "Manually integrated", "Handmatig geïntegreerd");
        A("Man sel", "Hand sel", "Manually selected", "Handmatig geselecteerd");
        A("Auto sel", "Auto sel", "Automatically selected", "Automatisch geselecteerd");

        // ── Retention time, peak widths, chromatographic quality ──
        A("RT mth", "RT mth", "Method retention time", "Methode-retentietijd");
        A("RT exp", "RT verw", "Expected retention time", "Verwachte retentietijd");
        A("RT corr", "RT corr", "Corrected retention time", "Gecorrigeerde retentietijd");
        // The bare "RT" comes after four longer RT shorts. Its key has to differ from theirs,
        // since a clash would drop whichever call comes later.
        A("RT", "RT", "Retention time", "Retentietijd");
        A("RT avg", "RT gem", "Average retention time", "Gemiddelde retentietijd");
        A("dRT", "dRT", "Retention time delta", "Retentietijdverschil");
        // The vertical bars are passed to GridKey as part of the short. If the key GridKey derives
        // matches the one for "dRT", this absolute-delta row is dropped. The same holds for the
        // "|%Dev|" row and "%Dev".
        A("|dRT|", "|dRT|", "Absolute retention time delta", "Absoluut retentietijdverschil");
        A("RT beg", "RT beg", "Peak begin RT", "Piek begin-RT");
        A("RT end", "RT eind", "Peak end RT", "Piek eind-RT");
        A("Y beg", "Y beg", "Peak begin Y", "Piek begin-Y");
        A("Y end", "Y eind", "Peak end Y", "Piek eind-Y");
        A("Sig beg", "Sig beg", "Peak begin signal", "Piek beginsignaal");
        A("Sig end", "Sig eind", "Peak end signal", "Piek eindsignaal");
        A("Sig max", "Sig max", "Peak max signal", "Piek max-signaal");
        A("Area", "Opp", "Area", "Oppervlakte");
        A("Height", "Hoogte", "Height", "Hoogte");
        A("Rsp", "Resp", "Response", "Respons");
        A("Conc", "Conc", "Concentration", "Concentratie");
        A("FConc", "EConc", "Final concentration", "Eindconcentratie");
        A("Acc", "Nauw", "Accuracy", "Nauwkeurigheid");
        A("FW50", "FW50", "Full width at 50%", "Piekbreedte bij 50%");
        A("FW5", "FW5", "Full width at 5%", "Piekbreedte bij 5%");
        A("Sym", "Sym", "Peak symmetry", "Piekasymmetrie");

        // ── Qualifier results ──
        A("Qual n", "Qual n", "Qualifier count", "Aantal qualifiers");
        A("Q pass", "Q ok", "Qualifiers passed", "Qualifiers geslaagd");
        A("Q fail", "Q fout", "Qualifiers failed", "Qualifiers mislukt");

        // ── Calibration: regression, concentration range, ISTD, ions ──
        A("R", "R", "R", "R");
        // The superscript two is part of the short and so goes into GridKey. "R" just above is a
        // separate call with its own key.
        A("R²", "R²", "R²", "R²");
        A("Formula", "Formule", "Formula", "Formule");
        A("C min", "C min", "Concentration min", "Concentratie min");
        A("C low", "C laag", "Concentration low", "Concentratie laag");
        // Later rows "Conc High" and "Conc Low" carry the same titles as this row and "C low". All
        // of them stay as separate rows as long as their shorts give distinct keys.
        A("C high", "C hoog", "Concentration high", "Concentratie hoog");
        A("C max", "C max", "Concentration max", "Concentratie max");
        A("Conc+", "Conc+", "Concentration positive", "Concentratie positief");
        A("ISTD rsp", "ISTD rsp", "ISTD response", "ISTD-respons");
        A("ISTD conc", "ISTD conc", "ISTD concentration", "ISTD-concentratie");
        A("ISTD d%", "ISTD a%", "ISTD deviation", "ISTD-afwijking");
        A("ISTD dose", "ISTD dosis", "ISTD dose", "ISTD-dosis");
        A("Mass 1", "Massa 1", "Mass 1", "Massa 1");
        A("Mass 2", "Massa 2", "Mass 2", "Massa 2");
        A("CE", "CE", "Collision energy", "Botsingsenergie");
        A("Frag V", "Frag V", "Fragmentor voltage", "Fragmentorspanning");
        A("Polarity", "Polarit.", "Polarity", "Polariteit");
        A("SigName", "SigNaam", "Signal name", "Signaalnaam");
        A("Title", "Titel", "Title", "Titel");

        // ── Aggregate signal / flags ──
        A("TIC", "TIC", "TIC", "TIC");
        A("C flag", "C vlag", "Concentration flag", "Concentratievlag");
        A("UY flag", "UY vlag", "Unexpected Y flag", "Onverwachte-Y-vlag");
        A("CO flag", "CO vlag", "Carry-over flag", "Carry-over-vlag");
        A("%Dev", "%Afw", "Percent deviation", "Procentuele afwijking");
        A("|%Dev|", "|%Afw|", "Absolute percent deviation", "Absolute procentuele afwijking");
        A("Coeff 0", "Coëff 0", "Curve coefficient 0", "Curvecoëfficiënt 0");
        A("Coeff 1", "Coëff 1", "Curve coefficient 1", "Curvecoëfficiënt 1");
        A("Coeff 2", "Coëff 2", "Curve coefficient 2", "Curvecoëfficiënt 2");
        A("Y max", "Y max", "Curve Y max", "Curve Y max");
        A("%MRR", "%MRR", "Max relative residual", "Max. relatief residu");
        A("MRR dose", "MRR dosis", "MRR dose", "MRR-dosis");
        A("Unexp Y", "Onverw Y", "Unexpected Y", "Onverwachte Y");
        A("Unexp RT", "Onverw RT", "Unexpected RT", "Onverwachte RT");
        A("Prev rsp", "Vorig rsp", "Previous response", "Vorige respons");

        // ── Calibration-point review columns ──
        A("Use", "Gebruik", "Use", "Gebruik");
        A("Cal type", "Kal type", "Calibration type", "Kalibratietype");
        A("Resid %", "Resid %", "Residual percent", "Residu procent");
        A("Acc %", "Nauw %", "Accuracy percent", "Nauwkeurigheid procent");
        A("Act conc", "Werk conc", "Actual concentration", "Werkelijke concentratie");
        A("Sel", "Sel", "Selected", "Geselecteerd");
        // The English short "Rej" sits beside the Dutch "Afk". Only "Rej" feeds the key, so a
        // Dutch short can differ freely without affecting lookups.
        A("Rej", "Afk", "Rejected", "Afgekeurd");
        A("Action", "Actie", "Action", "Actie");

        // ═══ Sample-grid sequence ═══

        // ── Sample grid layout, shared sample metadata ──
        A("Analytes", "Analyten", "Analytes", "Analyten");
        A("Results", "Result.", "Results", "Resultaten");
        A("Signals", "Signalen", "Signals", "Signalen");
        A("Peaks", "Pieken", "Peaks", "Pieken");
        A("Info", "Info", "Info", "Info");
        A("Volume", "Volume", "Volume", "Volume");
        A("Copy", "Kopie", "Copy", "Kopie");
        A("Convert", "Omzet", "Convert", "Omzetten");
        A("File time", "Besttijd", "File time", "Bestandstijd");
        A("Prev", "Vorig", "Prev", "Vorige");
        A("Version", "Versie", "Version", "Versie");
        A("User", "Gebr", "User", "Gebruiker");
        A("Saved", "Opgesl.", "Saved", "Opgeslagen");
        A("Created", "Aangem.", "Created", "Aangemaakt");
        A("Batch", "Batch", "Batch", "Batch");

        // ── Editable MS-target/quantifier caption family + dilution UI ──
        A("Name", "Naam", "Name", "Naam");
        // "Qual" and the per-qualifier shorts built in the loop at the end are separate calls. The
        // loop's "Q1" to "Q12" rows must not produce this row's key.
        A("Qual", "Qual", "Qualifier", "Qualifier");
        A("Source", "Bron", "Source", "Bron");
        A("Regex", "Regex", "Regex", "Regex");
        A("Color", "Kleur", "Color", "Kleur");
        A("Field", "Veld", "Field", "Veld");
        A("Group", "Groep", "Group", "Groep");
        A("Points", "Punten", "Points", "Punten");
        A("Modified", "Gewijz.", "Modified", "Gewijzigd");

        // ── Integration settings family ──
        A("Data RT", "Data RT", "Data RT", "Data-RT");
        A("Beg RT", "Beg RT", "Begin RT", "Begin-RT");
        A("End RT", "Eind RT", "End RT", "Eind-RT");
        A("Beg off", "Beg off", "Begin offset", "Begin-offset");
        A("End off", "Eind off", "End offset", "Eind-offset");
        A("Data Q%", "Data Q%", "Data qualifier percent", "Data-qualifierprocent");
        A("Mth Q%", "Mth Q%", "Method qualifier percent", "Methode-qualifierprocent");
        A("Tol %", "Tol %", "Tolerance percent", "Tolerantieprocent");

        // ── Quantitation / ISTD definition family ──
        A("Analysis", "Analyse", "Analysis", "Analyse");
        A("Cal mode", "Kal modus", "Calibration mode", "Kalibratiemodus");
        // "Method file" and the shared "Method" row differ only by a trailing word. They stay
        // distinct rows as long as GridKey keeps that word in the key.
        A("Method file", "Mth best", "Method file", "Methodebestand");
        A("Mth use", "Mth gebr", "Method usage", "Methodegebruik");
        A("Data src", "Data bron", "Data source", "Databron");
        A("CO fact", "CO fact", "Carry-over factor", "Carry-over-factor");
        A("Curve", "Curve", "Curve", "Curve");
        // The single-letter short "Q" gets its own row. The "Qn" row and the "Q1" row from the
        // loop carry the same title text but are separate calls with their own keys.
        A("Q", "Q", "Qualifier chromatogram", "Qualifierchromatogram");
        A("Identify", "Identif.", "Identification", "Identificatie");
        A("Q conf", "Q bev", "Q confirmation", "Q-bevestiging");
        A("Gen Q", "Alg Q", "General Q", "Algemene Q");
        A("Eff Q", "Eff Q", "Effective Q", "Effectieve Q");
        A("Max cal Y", "Max kal Y", "Max calibration Y", "Max. kalibratie-Y");
        A("Area %", "Opp %", "Area percent", "Oppervlakteprocent");
        A("Area dose", "Opp dosis", "Area dose", "Oppervlakte-dosis");
        A("Borrow", "Leen", "Borrow", "Lenen");
        A("Use CE", "Gebr CE", "Use CE", "Gebruik CE");
        A("Use frag", "Gebr frag", "Use fragmentor", "Gebruik fragmentor");
        A("Calibrated", "Gekal.", "Calibrated", "Gekalibreerd");
        A("Cal by", "Kal door", "Calibrated by", "Gekalibreerd door");
        A("Cal ver", "Kal vers", "Calibration version", "Kalibratieversie");
        A("Doses", "Doses", "Doses", "Doses");
        A("AcqKeys", "AcqKeys", "Acquisition keys", "Acquisitiesleutels");
        A("QntKeys", "QntKeys", "Quant keys", "Quant-sleutels");
        A("Order", "Volgorde", "Order", "Volgorde");
        A("Channel", "Kanaal", "Channel", "Kanaal");
        A("Gen tol", "Alg tol", "Use general tolerance", "Algemene tolerantie gebruiken");
        A("Eff tol", "Eff tol", "Effective tolerance", "Effectieve tolerantie");
        A("Samples", "Samples", "Samples", "Samples");
        A("Default", "Standaard", "Default", "Standaard");

        // ── Exclusion group / quant-ion / ISTD configuration family ──
        A("Corr win", "Corr ven", "Correlation window", "Correlatievenster");
        A("Time win", "Tijd ven", "Time window", "Tijdvenster");
        A("Time ref", "Tijd ref", "Time reference", "Tijdreferentie");
        A("By ht", "Op hg", "Quantitate by height", "Kwantificeren op hoogte");
        A("Units", "Eenheid", "Units", "Eenheden");
        A("Sum group", "Somgroep", "Sum group", "Somgroep");
        A("Alt names", "Alt namen", "Alternative names", "Alternatieve namen");
        A("Detector", "Detector", "Detector", "Detector");
        A("Code", "Code", "Code", "Code");
        A("Quants", "Quants", "Quants", "Quants");
        A("Conc max", "Conc max", "Use concentration max", "Concentratie max gebruiken");
        A("C max val", "C max wrd", "Concentration max value", "Concentratie max-waarde");
        A("Gen area", "Alg opp", "Use general area threshold", "Algemene oppervlaktedrempel");
        A("Area thr", "Opp dremp", "Area threshold", "Oppervlaktedrempel");
        A("Eff area", "Eff opp", "Effective area threshold", "Effectieve oppervlaktedrempel");
        A("MSMS", "MSMS", "MS/MS transition", "MS/MS-overgang");
        A("M1 beg", "M1 beg", "Mass 1 begin offset", "Massa 1 begin-offset");
        A("M1 end", "M1 eind", "Mass 1 end offset", "Massa 1 eind-offset");
        A("M2 beg", "M2 beg", "Mass 2 begin offset", "Massa 2 begin-offset");
        A("M2 end", "M2 eind", "Mass 2 end offset", "Massa 2 eind-offset");
        A("Integrator", "Integrator", "Integrator", "Integrator");
        A("SG order", "SG orde", "Savitzky–Golay order", "Savitzky–Golay-orde");
        A("SG length", "SG lengte", "Savitzky–Golay length", "Savitzky–Golay-lengte");
        A("Key pins", "Key pins", "Manual key pins", "Handmatige key-pins");
        A("UY lim", "UY lim", "Unexpected Y limit", "Onverwachte-Y-limiet");
        A("Rel tol", "Rel tol", "Relative qualifier tolerance", "Relatieve qualifier-tolerantie");
        A("Has data", "Heeft data", "Has chromatogram data", "Heeft chromatogramgegevens");
        A("Int set", "Int inst", "Integrator settings", "Integratorinstellingen");
        A("Cal pts", "Kal pnt", "Has calibration points", "Heeft kalibratiepunten");
        A("Brackets", "Brackets", "Calibration brackets", "Kalibratiebrackets");
        A("A type", "A type", "Analyte type", "Analyttype");
        A("S type", "S type", "Sample type", "Sampletype");
        A("Def dose", "Std dosis", "Default dose", "Standaarddosis");
        A("Role", "Rol", "Role", "Rol");

        // ═══ Beyond the three vendor CSVs — still delivered by the app ═══
        A("Layout", "Indeling", "Layout", "Indeling");
        A("Auto-saved", "Auto-opg.", "Auto-saved", "Automatisch opgeslagen");
        A("Long hdr", "Lange kpt", "Long header", "Lange koptekst");
        A("Short hdr", "Korte kpt", "Short header", "Korte koptekst");
        A("Location", "Locatie", "Location", "Locatie");
        A("Method Name", "Mth naam", "Method name", "Methodenaam");
        A("Method Path", "Mth pad", "Method path", "Methodepad");
        // This full-word short repeats the title of the shared "Dil" row. It adds a row only if
        // its key differs from the one GridKey gave "Dil".
        A("Dilution", "Verdunning", "Dilution", "Verdunning");
        // The Dutch short "Verd exp" is the same as in the shared "Dil exp" row. Dutch shorts are
        // never checked for duplicates, so both rows keep it.
        A("Dilution exponent", "Verd exp", "Dilution exponent", "Verdunningsexponent");
        A("Position", "Positie", "Position", "Positie");
        A("Bracket", "Bracket", "Bracket", "Bracket");
        A("Width", "Breedte", "Width", "Breedte");
        A("Fill", "Vul", "Fill", "Vulfactor");
        A("Format", "Formaat", "Format", "Formaat");
        A("Description", "Beschrijv.", "Description", "Beschrijving");
        A("Alt", "Alt", "Alternate", "Alternatief");
        A("Alt title", "Alt titel", "Alternate title", "Alternatieve titel");
        A("Value", "Waarde", "Value", "Waarde");
        A("Indicator", "Indicator", "Indicator", "Indicator");
        A("Wrap", "Terugloop", "Word wrap", "Regelterugloop");
        A("Edit", "Bewerk", "Editable", "Bewerkbaar");
        // The English short "LB" pairs with the Dutch short "RB". The key comes from "LB" alone.
        A("LB", "RB", "Line break", "Regelbreuk");

        // ═══ Remaining caption vocabulary found in app sources ═══
        A("Res", "Res", "Residual", "Residu");                                  // AppendResiduals
        A("IS", "IS", "Internal standard", "Interne standaard");                // edit-panel ribbon captions
        A("Man-int", "Hand-int", "Manually integrated", "Handmatig geïntegreerd"); // edit-panel ribbon captions
        A("Coe", "Coe", "Coelution", "Co-elutie");                              // GridPlotCaptions.CoelutionShort
        A("COFactor", "COFactor", "Carry-over factor", "Carry-over-factor");    // GridPlotCaptions.CarryOverFactorShort
        // Shares both titles with the "Unexp Y" row. Matching titles never trigger the duplicate
        // check, so both rows survive if their keys differ.
        A("Extra Y", "Extra Y", "Unexpected Y", "Onverwachte Y");               // GridPlotCaptions.UnexpectedYShort
        A("ISTD resp %", "ISTD rsp %", "ISTD response percent", "ISTD-responsprocent"); // GridPlotCaptions.IstdResponsePercentShort
        A("Key", "Sleutel", "Key", "Sleutel");                                  // GridPlotCaptions.KeyShort
        A("Property", "Eigensch.", "Property", "Eigenschap");                   // status grid property column
        A("ActRT", "Werk RT", "Actual retention time", "Werkelijke retentietijd"); // Describe() temp-calc menu label
        A("Avg RT", "Gem RT", "Average retention time", "Gemiddelde retentietijd"); // Describe() temp-calc menu label
        A("Exp RT", "Verw RT", "Expected retention time", "Verwachte retentietijd"); // Describe() temp-calc menu label
        A("MRT", "MRT", "Method expected RT", "Methode-verwachte RT");          // transient DataEditPanel label
        A("AC", "AO", "Analyte comment", "Analytopmerking");                    // transient DataEditPanel label
        A("UseHght", "Gebr hg", "Quantitate by height", "Kwantificeren op hoogte"); // DataEditPanel layout control
        A("Q confirm", "Q bevest", "Q confirmation", "Q-bevestiging");          // DataEditPanel layout control
        A("Unexp Y lim", "Onverw Y lim", "Unexpected Y limit", "Onverwachte-Y-limiet"); // DataEditPanel layout control
        A("General", "Algemeen", "General", "Algemeen");                        // DataEditPanel layout control
        A("Tolerance", "Tolerantie", "Tolerance", "Tolerantie");                // DataEditPanel layout control
        A("Range", "Bereik", "Range", "Bereik");                                // ApplyConcRangeDefaults sample-grid column
        A("Fit", "Fit", "Curve fit type", "Curvefittype");                      // calibration-curve metadata propagation
        A("Origin", "Oorsprong", "Curve origin", "Curve-oorsprong");            // calibration-curve metadata propagation
        A("Weight", "Gewicht", "Curve weight", "Curvegewicht");                 // calibration-curve metadata propagation
        A("Pol", "Pol", "Ion polarity", "Ionpolariteit");                       // mass-list grid column
        A("FV", "FV", "Fragmentor voltage", "Fragmentorspanning");              // mass-list grid column
        A("Conc Above", "Conc boven", "Concentration above curve", "Concentratie boven curve"); // results conc diagnostics
        A("Conc High", "Conc hoog", "Concentration high", "Concentratie hoog"); // results conc diagnostics + ConcRanges.GridHigh
        A("Conc Low", "Conc laag", "Concentration low", "Concentratie laag");   // results conc diagnostics + ConcRanges.GridLow
        A("Conc Lower", "Conc lager", "Concentration lower", "Concentratie lager"); // results conc diagnostics
        A("Rel Path", "Rel pad", "Relative path", "Relatief pad");              // ResultsFileList grid
        A("DataProvider", "Dataprov.", "Data provider", "Dataprovider");        // ResultsFileList grid
        // The Dutch short "Acq mth" repeats the one in the shared "Acq mth" row. Only the English
        // "AcqMeth" must give a fresh key for this row to be kept.
        A("AcqMeth", "Acq mth", "Acquisition method", "Acquisitiemethode");     // ResultsFileList grid
        A("Total Signal", "Tot.signaal", "Total signal", "Totaal signaal");     // ResultsFileList grid
        A("Cal Curve", "Kal curve", "Calibration curve", "Kalibratiecurve");    // ResultsFileList grid
        A("ISConc", "ISConc", "ISTD concentration", "ISTD-concentratie");       // spreadsheet-export overrides
        A("ISResp", "ISResp", "ISTD response", "ISTD-respons");                 // spreadsheet-export overrides
        A("ISResp d%", "ISResp a%", "ISTD response deviation", "ISTD-responsafwijking"); // spreadsheet-export overrides
        A("ISTD Chrom", "ISTD chrom", "ISTD chromatogram", "ISTD-chromatogram"); // spreadsheet-export overrides
        A("Qualifier Chrom", "Qual chrom", "Qualifier chromatogram", "Qualifierchromatogram"); // spreadsheet-export overrides
        A("Quant Chrom", "Quant chrom", "Quant chromatogram", "Quantchromatogram"); // spreadsheet-export overrides
        A("SelQt", "SelQt", "Selected quant", "Geselecteerde quant");           // spreadsheet-export overrides
        // QC, QF and QP repeat the titles of the "Qual n", "Q fail" and "Q pass" rows under
        // shorter English shorts. They add rows only if their keys are new.
        A("QC", "QC", "Qualifier count", "Aantal qualifiers");                  // spreadsheet-export overrides
        A("QF", "QF", "Qualifiers failed", "Qualifiers mislukt");               // spreadsheet-export overrides
        A("QP", "QP", "Qualifiers passed", "Qualifiers geslaagd");              // spreadsheet-export overrides
        A("ConcPos", "ConcPos", "Concentration positive", "Concentratie positief"); // spreadsheet-export overrides
        // The English short "MI" pairs with the Dutch short "HI". As elsewhere, only the English
        // side determines the key.
        A("MI", "HI", "Manually integrated", "Handmatig geïntegreerd");         // spreadsheet-export overrides
        A("MaxS", "MaxS", "Maximum signal", "Maximumsignaal");                  // spreadsheet-export overrides
        A("BegS", "BegS", "Signal at integration begin", "Signaal bij integratiebegin"); // spreadsheet-export overrides
        A("BegX", "BegX", "X at integration begin", "X bij integratiebegin");   // spreadsheet-export overrides
        A("EndS", "EindS", "Signal at integration end", "Signaal bij integratie-einde"); // spreadsheet-export overrides
        A("EndX", "EindX", "X at integration end", "X bij integratie-einde");   // spreadsheet-export overrides
        A("EndB", "EindB", "Y at integration end", "Y bij integratie-einde");   // spreadsheet-export overrides
        A("BegB", "BegB", "Y at integration begin", "Y bij integratiebegin");   // spreadsheet-export overrides
        A("MRRD", "MRRD", "Dose at maximum relative residual", "Dosis bij max. relatief residu"); // spreadsheet-export overrides
        A("R rej rsn", "R afk rdn", "Result reject reason", "Resultaat afkeurreden"); // spreadsheet-export overrides
        A("S rej rsn", "S afk rdn", "Sample reject reason", "Sample afkeurreden"); // spreadsheet-export overrides
        A("S inj rsn", "S inj rdn", "Sample reinject reason", "Sample herinjectiereden"); // spreadsheet-export overrides
        A("Qn", "Qn", "Qualifier chromatogram", "Qualifierchromatogram");       // spreadsheet-export overrides
        A("Resp", "Resp", "Response", "Respons");                               // spreadsheet-export overrides
        A("SuperCell", "SuperCell", "SuperCell", "SuperCell");                  // CaptionMap raw-vendor key normaliser
        A("ISTD AcqKey", "ISTD AcqKey", "ISTD acquisition key", "ISTD-acquisitiesleutel"); // ISTD comparison checks
        A("ISTD Avg RT", "ISTD gem RT", "ISTD average RT", "ISTD gemiddelde RT"); // ISTD comparison checks
        A("ISTD BegOff", "ISTD BegOff", "ISTD begin offset", "ISTD begin-offset"); // ISTD comparison checks
        A("ISTD AC", "ISTD AO", "ISTD analyte comment", "ISTD-analytopmerking"); // ISTD comparison checks
        A("ISTD CorrWin", "ISTD CorrVen", "ISTD correlation window", "ISTD-correlatievenster"); // ISTD comparison checks
        A("ISTD EndOff", "ISTD EindOff", "ISTD end offset", "ISTD eind-offset"); // ISTD comparison checks
        A("ISTD Groups", "ISTD groepen", "ISTD groups", "ISTD-groepen");        // ISTD comparison checks
        A("ISTD Method RT", "ISTD mth RT", "ISTD method RT", "ISTD-methode-RT"); // ISTD comparison checks
        A("ISTD Quants", "ISTD Quants", "ISTD quants", "ISTD-quants");          // ISTD comparison checks
        A("ISTD TimeRef", "ISTD TijdRef", "ISTD time reference", "ISTD-tijdreferentie"); // ISTD comparison checks
        A("ISTD TimeWin", "ISTD TijdVen", "ISTD time window", "ISTD-tijdvenster"); // ISTD comparison checks
        A("ISTD Type", "ISTD Type", "ISTD type", "ISTD-type");                  // ISTD comparison checks
        A("ISTD Units", "ISTD eenh.", "ISTD units", "ISTD-eenheden");           // ISTD comparison checks
        A("ISTD UseHeight", "ISTD gebr hg", "ISTD quantitate by height", "ISTD kwantificeren op hoogte"); // ISTD comparison checks
        A("ISTD COFactor", "ISTD COFactor", "ISTD carry-over factor", "ISTD carry-over-factor"); // ISTD comparison checks
        A("Category", "Categorie", "Category", "Categorie");                    // edit-panel reject-reason radio group
        A("Update", "Bijwerken", "Update", "Bijwerken");                        // edit-panel reject-reason radio group
        A("Method RT", "Mth RT", "Method RT", "Methode-RT");                    // sample view approved-RT advisory messages
        A("Method %", "Mth %", "Method percent", "Methodeprocent");             // sample view adv{N}% headers
        A("Avg %", "Gem %", "Average percent", "Gemiddeld procent");            // sample view adv{N}% headers
        // The Greek delta is part of the short. Whether this row survives beside "dRT" and the "Δ
        // %" row depends only on the keys GridKey derives for them.
        A("Δ RT", "Δ RT", "Retention time delta", "Retentietijdverschil");      // sample view approved-RT grid column
        A("Δ %", "Δ %", "Percent delta", "Procentverschil");                    // sample view approved-RT grid column

        // ── Per-qualifier columns Q1–Q12 ──
        for (var k = 1; k <= 12; k++)
        {
            // For k = 3, this call registers "Q3" with the titles "Qualifier 3", and the following
            // calls add "Q3Exp"/"Q3Verw" through "Q3CoeR"/"Q3CoeB". That is eight shorts per index
            // and up to 96 rows across k = 1 to 12, all placed after every fixed caption.
            A($"Q{k}", $"Q{k}", $"Qualifier {k}", $"Qualifier {k}");
            // The Dutch suffixes (Verw, Werk, Afw, Beoor, CoeB) differ from the English ones, but
            // only the English suffix feeds the key.
            A($"Q{k}Exp", $"Q{k}Verw", $"Qualifier {k} expected percent", $"Qualifier {k} verwacht procent");
            A($"Q{k}Act", $"Q{k}Werk", $"Qualifier {k} actual percent", $"Qualifier {k} werkelijk procent");
            A($"Q{k}Diff", $"Q{k}Afw", $"Qualifier {k} percent difference", $"Qualifier {k} procentverschil");
            A($"Q{k}Res", $"Q{k}Res", $"Qualifier {k} residual", $"Qualifier {k} residu");
            A($"Q{k}Rev", $"Q{k}Beoor", $"Qualifier {k} review", $"Qualifier {k} beoordeling");
            A($"Q{k}Coe", $"Q{k}Coe", $"Qualifier {k} coelution", $"Qualifier {k} co-elutie");
            // "CoeR" extends "Coe" by one letter. Both rows need distinct keys from GridKey, or
            // the review row for each index is lost.
            A($"Q{k}CoeR", $"Q{k}CoeB", $"Qualifier {k} coelution review", $"Qualifier {k} co-elutie-beoordeling");
        }

        // Builds a fresh array on every call, with nothing cached here. Each caller pays for the
        // full rebuild, including every GridKey call.
        return list.ToArray();
    }

    /// <summary>
    /// Eleven theme names in a fixed order, seven plain and four with a Dark prefix. The readonly
    /// modifier fixes only the array reference; the array elements themselves can still be changed.
    /// </summary>
    public static readonly string[] CanonicalThemeNames =
    {
        "Ruby", "Forest", "Desert", "Sun", "Sky", "Light", "Dark",
        "Dark Ruby", "Dark Forest", "Dark Purple", "Dark Gold",
    };

    // ── Extra captions for the six foreign language packs, keyed by caption
    //    identity.
    private static readonly string[] ExtraLanguageCodes =
        { "de-DE", "fr-FR", "es-ES", "it-IT", "zh-Hans", "zh-Hant" };

    /// <summary>
    /// Static field initialisers in this file run in textual order, so ExtraLanguageCodes is
    /// already assigned when BuildExtra is called here. Keep that order if BuildExtra is to read
    /// the codes. An exception thrown by BuildExtra would surface as a TypeInitializationException
    /// on the first use of the class.
    /// </summary>
    private static readonly Dictionary<string, ExtraPack> Extra = BuildExtra();

    // ── Short-alias seeds for extras the app requests only by their short
    //    caption, which the long-keyed extras alone cannot cover.
    private static readonly Dictionary<string, ExtraPack> ExtraShorts = BuildExtraShorts();
}
