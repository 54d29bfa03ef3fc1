/*
 * Builds a text listing of a fixed set of app settings and converts user input to and from their
 * stored tokens. Each entry pairs a key, a display name and a kind with a reader that turns
 * AppSettings into a string. BuildSettingsText walks the entries in order and reads each one
 * through ReadValue, so a failing reader is reported and replaced instead of aborting the listing.
 * It writes one line per entry, then a microphone line and a line for the OpenRouterCle setting.
 * ParseValue and FormatValue map between free input, stored token and translated label, comparing
 * text through Simplify.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AppSettings = App.Drawing.AppSettings;
using Dictation = Domain.Dictation;
using ErrorReporter = App.Planning.ErrorReporter;
using PiperVoices = Domain.PiperVoices;
using StringResources = Resources.StringResources;
using Translator = IdeaBoard2.Translator;

namespace AiSelection;

internal static class SettingsCatalog
{
  /// <summary>
  /// One catalog entry. Valeurs holds (short token, long label) pairs and is only meaningful for
  /// Choix; Min and Max bound Nombre entries inclusively and both default to 0, so an entry must
  /// pass max explicitly.
  /// </summary>
  private sealed class SettingEntry(string cle, string nom, EntryKind genre, Func<AppSettings, string> lire, (string courte, string longue)[]? valeurs = null, int min = 0, int max = 0)
  {
    public string Key { get; } = cle;
    
    public string Name { get; } = nom;
    
    public EntryKind Genre { get; } = genre;
    
    public Func<AppSettings, string> Lire { get; } = lire;
    
    public (string courte, string longue)[] Valeurs { get; } = valeurs ?? [];
    
    public int Min { get; } = min;
    
    public int Max { get; } = max;
  }
  
  
  /// <summary>
  /// Entry order is the order of the listing and of Cles. The voice reader replaces a VoixNaturelle
  /// equal to the GetString138 resource with the first known voice key, so the listing shows a
  /// concrete voice instead. Nombre entries given only max keep min 0, e.g. volume 0 to 100.
  /// </summary>
  private static readonly SettingEntry[] Liste =
  [
    new(StringResources.nc(), StringResources.ByT(), EntryKind.Choix, c => c.DicteeMoteur, [(StringResources.mz(), StringResources.Byt()), (StringResources.GX(), StringResources.ByU()), (StringResources.mv(), StringResources.Byu())]),
    new(StringResources.Ou(), StringResources.ByV(), EntryKind.Choix, c => c.DicteePrecision, [(StringResources.oV(), StringResources.Byv()), (StringResources.gK(), StringResources.gK())]),
    new(StringResources.OI(), StringResources.ByW(), EntryKind.Choix, c => c.VoixMoteur, [(StringResources.Na(), StringResources.Byw()), (StringResources.GX(), StringResources.ByX()), (StringResources.mv(), StringResources.Byx())]),
    new(StringResources.NO(), StringResources.ByY(), EntryKind.Choix, c => c.VoixNaturelle == StringResources.GetString138() ? PiperVoices.Toutes[0].Cle : c.VoixNaturelle, PiperVoices.Toutes.Select(voix => (voix.Cle, voix.Nom)).ToArray()),
    new(StringResources.gN(), StringResources.Byy(), EntryKind.Choix, c => c.ConversationVitesse, [(StringResources.gm(), StringResources.gm()), (StringResources.gM(), StringResources.BYW()), (StringResources.gK(), StringResources.gK())]),
    new(StringResources.gn(), StringResources.ByZ(), EntryKind.Nombre, c => c.ConversationVolume.ToString(CultureInfo.InvariantCulture), max: 100),
    new(StringResources.gl(), StringResources.Byz(), EntryKind.Choix, c => c.ConversationDelai, [(StringResources.gK(), StringResources.gK()), (StringResources.gL(), StringResources.gL()), (StringResources.gk(), StringResources.gk())]),
    new(StringResources.Hz(), StringResources.BZA(), EntryKind.YesNo, c => ToYesNo(c.ConversationInstantanee)),
    new(StringResources.oj(), StringResources.BZa(), EntryKind.YesNo, c => ToYesNo(c.ConversationCoupeRapide)),
    new(StringResources.ng(), StringResources.BZB(), EntryKind.Nombre, c => c.ConversationSilence.ToString(CultureInfo.InvariantCulture), min: 1, max: 15),
    new(StringResources.oK(), StringResources.BZb(), EntryKind.YesNo, c => ToYesNo(c.ConversationInterruption)),
    new(StringResources.gh(), StringResources.BZC(), EntryKind.YesNo, c => ToYesNo(c.ConversationVeille)),
    new(StringResources.ok(), StringResources.BZc(), EntryKind.Nombre, c => c.ConversationVeilleSeuil.ToString(CultureInfo.InvariantCulture), min: 1, max: 50),
    new(StringResources.Ob(), StringResources.BZD(), EntryKind.YesNo, c => ToYesNo(c.ConversationSons)),
    new(StringResources.oi(), StringResources.BZd(), EntryKind.Nombre, c => c.ConversationSansVoix.ToString(CultureInfo.InvariantCulture), max: 120),
    new(StringResources.oG(), StringResources.BZE(), EntryKind.YesNo, c => ToYesNo(c.DicteeFiltreBruit)),
    new(StringResources.oH(), StringResources.BZe(), EntryKind.YesNo, c => ToYesNo(c.ConversationAutreChose)),
    new(StringResources.Nt(), StringResources.BZF(), EntryKind.YesNo, c => ToYesNo(c.ConversationFinAuto)),
    new(StringResources.oC(), StringResources.BZf(), EntryKind.YesNo, c => ToYesNo(c.ConversationFermerFin)),
    new(StringResources.oc(), StringResources.BZG(), EntryKind.Choix, c => c.ConversationRecherches, [(StringResources.@or(), StringResources.BZg()), (StringResources.oS(), StringResources.aPd()), (StringResources.os(), StringResources.BWF())]),
    new(StringResources.gi(), StringResources.BZH(), EntryKind.YesNo, c => ToYesNo(c.ConversationPistes)),
    new(StringResources.gJ(), StringResources.BZh(), EntryKind.Nombre, c => c.ConversationPistesMax.ToString(CultureInfo.InvariantCulture), min: 1, max: 5),
    new(StringResources.gj(), StringResources.BZI(), EntryKind.Nombre, c => c.ConversationPistesImportance.ToString(CultureInfo.InvariantCulture), min: 1, max: 10),
    new(StringResources.nt(), StringResources.BZi(), EntryKind.YesNo, c => ToYesNo(c.ModeLeger)),
    new(StringResources.nZ(), StringResources.BZJ(), EntryKind.YesNo, c => ToYesNo(c.EconomiserCredit)),
    new(StringResources.ND(), StringResources.BZj(), EntryKind.Nombre, c => c.SeuilEconomie.ToString(CultureInfo.InvariantCulture), min: 50, max: 100),
    new(StringResources.nE(), StringResources.BZK(), EntryKind.YesNo, c => ToYesNo(c.Notifications)),
    new(StringResources.na(), StringResources.BZk(), EntryKind.YesNo, c => ToYesNo(c.SonFinTache)),
    new(StringResources.od(), StringResources.BZL(), EntryKind.YesNo, c => ToYesNo(c.VibrationFinTache)),
    new(StringResources.Og(), StringResources.BZl(), EntryKind.Nombre, c => c.VolumeSons.ToString(CultureInfo.InvariantCulture), max: 100)
  ];
  
  /// <summary>
  /// Choix picks from Valeurs, YesNo uses the two ToYesNo tokens, Nombre is an integer within
  /// Min..Max.
  /// </summary>
  private enum EntryKind { Choix, YesNo, Nombre }
  
  /// <summary>
  /// Builds a new list on each access, in catalog order.
  /// </summary>
  internal static IReadOnlyList<string> Cles => [.. Liste.Select(s => s.Key)];
  
  
  private static string ToYesNo(bool valeur) => valeur ? StringResources.GetString217() : StringResources.GetString216();
  
  
  public static string BuildSettingsText(AppSettings e)
  {
    var réponse = new StringBuilder(StringResources.Byh());
    foreach (var v in Liste)
    {
      // Reading goes through ReadValue so one faulty reader yields the fallback resource instead
      // of stopping the whole listing.
      var actuelle = ReadValue(v, e);
      var signification = v.Genre switch
      {
        EntryKind.Choix => string.Join(StringResources.dB(), v.Valeurs.Select(p => p.courte + StringResources.oY() + p.longue)),
        EntryKind.YesNo => StringResources.ByI(),
        _ => StringResources.Byi() + v.Min + StringResources.asC() + v.Max
      };
      // FirstOrDefault on a tuple array yields a default tuple whose longue is null when no short
      // token matches, so the "is string" test fails and the fallback resource is used. Only a
      // Choix value that matches gets its long label appended.
      var possibles = v.Genre == EntryKind.Choix ? v.Valeurs.FirstOrDefault(p => p.courte == actuelle).longue is string longue ? StringResources.GetString262() + longue + StringResources.di() : StringResources.GetString138() : StringResources.GetString138();
      _ = réponse.AppendLine(StringResources.GetString288() + v.Key + StringResources.oY() + actuelle + possibles + StringResources.GetString235() + v.Name + StringResources.ByJ() + signification);
    }
    _ = réponse.AppendLine(StringResources.Byj() + DescribeMicrophone(e));
    // Only one of two fixed resources is written depending on whether OpenRouterCle differs from
    // the GetString138 resource; the key itself never enters the text.
    _ = réponse.AppendLine(e.OpenRouterCle != StringResources.GetString138() ? StringResources.Byk() : StringResources.ByK());
    // TrimEnd drops the newline left by the last AppendLine.
    return réponse.ToString().TrimEnd();
  }
  
  private static string ReadValue(SettingEntry s, AppSettings e)
  {
    // Only the listed exception types are caught; any other exception from a reader propagates to
    // the caller.
    try { return s.Lire(e); }
    catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IndexOutOfRangeException or IOException)
    {
      ErrorReporter.Report(ex, false);
      return StringResources.GetString138();
    }
  }
  
  private static string DescribeMicrophone(AppSettings e)
  {
    // A negative index gets its own resource and never touches the device list.
    if (e.DicteeMicro < 0) return StringResources.ByL();
    try
    {
      var liste = Dictation.GetMicrophoneNames();
      // An index past the end of the list, such as 3 with two microphones, yields a separate
      // resource instead of throwing.
      return e.DicteeMicro < liste.Count ? liste[e.DicteeMicro] : StringResources.Byl();
    }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    {
      ErrorReporter.Report(ex, false);
      // Falls back to a 1-based number, so index 2 is shown as 3.
      return StringResources.ByM() + (e.DicteeMicro + 1);
    }
  }
  
  
  /// <summary>
  /// Returns the stored token for the input, or null when the input fits nothing. YesNo accepts
  /// several spellings plus "1" and "0". Nombre needs an invariant integer in range, e.g. "20" for
  /// the 1..15 entry gives null while "7" gives "7". Choix matches simplified short or long forms,
  /// and yields null on no match because the default tuple's courte is null.
  /// </summary>
  private static string? ParseValue(SettingEntry s, string dit)
  {
    dit = Simplify(dit);
    return s.Genre switch
    {
      EntryKind.YesNo => new[] { StringResources.GetString217(), StringResources.ByQ(), StringResources.tQ(), "1", StringResources.Ts(), StringResources.dr() }.Contains(dit) ? StringResources.GetString217() : new[] { StringResources.Byq(), StringResources.qX(), StringResources.ByR(), StringResources.GetString216(), StringResources.rw(), "0", StringResources.Byr() }.Contains(dit) ? StringResources.GetString216() : null,
      EntryKind.Nombre => int.TryParse(dit, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= s.Min && n <= s.Max ? n.ToString(CultureInfo.InvariantCulture) : null,
      _ => s.Key == StringResources.nc() && dit == StringResources.ByS() ? StringResources.mz() : s.Valeurs.FirstOrDefault(v => Simplify(v.courte) == dit || Simplify(v.longue) == dit).courte
    };
  }
  
  /// <summary>
  /// Reverse of ParseValue: YesNo and Choix tokens become translated labels, numbers stay as they
  /// are. An unknown Choix token is translated as given.
  /// </summary>
  private static string FormatValue(SettingEntry s, string valeur) => s.Genre switch
  {
    EntryKind.YesNo => valeur == StringResources.GetString217() ? Translator.Translate(StringResources.BEB()) : Translator.Translate(StringResources.Bys()),
    
    EntryKind.Nombre => valeur,
    
    _ => Translator.Translate(s.Valeurs.FirstOrDefault(v => v.courte == valeur).longue ?? valeur)
  };
  
  
  /// <summary>
  /// Makes comparison loose: trims, lowercases, decomposes to NFD and drops non-spacing marks so
  /// accents vanish, then turns spaces and hyphens into underscores, e.g. " Très-Bien " becomes
  /// "tres_bien".
  /// </summary>
  private static string Simplify(string s) => new string(s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).Replace(' ', '_').Replace('-', '_');
}
